// Replacement for the Ink runtime (Ink.Runtime): runs compiled ink story JSON (lines, tags, choices, variables, functions, external functions, save state).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ink.Runtime
{
    public class StoryException : Exception { public StoryException(string message) : base(message) { } }

    public class Object
    {
        public Object parent { get; internal set; }
    }

    public class Container : Object
    {
        public string name { get; internal set; }
        public List<Object> content { get; } = new List<Object>();
        internal readonly Dictionary<string, Container> named = new Dictionary<string, Container>();
        internal int flags; // 1 count visits, 2 count turns, 4 count only when entered at the start
        internal bool countsVisits => (flags & 1) != 0;
        internal bool countsTurns => (flags & 2) != 0;
        internal bool countStartOnly => (flags & 4) != 0;
    }

    public class StringValue : Object
    {
        public string value { get; }
        public StringValue(string value) { this.value = value ?? ""; }
        public bool isNewline => value == "\n";
        public bool isInlineWhitespace => value.All(c => c == ' ' || c == '\t');
        public bool isNonWhitespace => !isNewline && !isInlineWhitespace;
        public override string ToString() => value;
    }

    public class Choice : Object
    {
        public string text { get; internal set; }
        public int index { get; internal set; }
        public List<string> tags { get; internal set; }
        internal Container target;
        internal Flow thread;
        internal bool invisible;
    }

    public struct Pointer
    {
        public Container container;
        public int index;
        public Pointer(Container container, int index) { this.container = container; this.index = index; }
        public static readonly Pointer Null = new Pointer(null, -1);
        public bool isNull => container == null;
        /// <summary>
        /// A container with empty content at index 0 resolves to null here, whereas Ink's
        /// Pointer.Resolve returns the container itself whenever its content is empty.
        /// </summary>
        internal Object Resolve() => container == null ? null : index < 0 ? container : index < container.content.Count ? container.content[index] : null;
    }

    // ---- compiled content ----
    internal sealed class Literal : Object { public object value; }
    internal sealed class Command : Object { public string name; }
    internal sealed class Divert : Object { public string path; public bool isVar, conditional, function, tunnel, external; public int args; public Object cached; }
    internal sealed class ChoicePoint : Object { public string path; public int flags; }
    internal sealed class VarRef : Object { public string name, countPath; }
    internal sealed class VarAssign : Object { public string name; public bool global; }
    internal sealed class LegacyTag : Object { public string text; }

    // ---- runtime values and output items ----
    internal sealed class DivertTarget { public string path; public DivertTarget(string p) { path = p; } }
    internal sealed class VoidValue { public static readonly VoidValue It = new VoidValue(); }
    internal sealed class Marker { public readonly string kind; Marker(string k) { kind = k; } public static readonly Marker Glue = new Marker("<>"), Str = new Marker("str"), TagStart = new Marker("#"); }
    internal sealed class TagItem { public string text; }

    internal enum FrameType { Tunnel, Function, FromGame }

    internal sealed class Frame
    {
        public Pointer ptr; public FrameType type; public bool inEval; public int evalHeight, outStart;
        public Dictionary<string, object> temps = new Dictionary<string, object>();
        public Frame Copy() => new Frame { ptr = ptr, type = type, inEval = inEval, evalHeight = evalHeight, outStart = outStart, temps = new Dictionary<string, object>(temps) };
    }

    internal sealed class Flow
    {
        public List<Frame> frames = new List<Frame>();
        public Flow Copy() => new Flow { frames = frames.Select(f => f.Copy()).ToList() };
    }

    /// <summary>
    /// Ink's VariablesState can be enumerated over variable names and raises variableChangedEvent
    /// when a value is set; this stub has neither, so assigning through the indexer tells no
    /// observer.
    /// </summary>
    public class VariablesState
    {
        readonly Story story;
        internal VariablesState(Story story) { this.story = story; }
        public object this[string variableName]
        {
            get => story.state.globals.TryGetValue(variableName, out object v) ? Story.ToPublic(v) : null;
            set
            {
                if (!story.state.globals.ContainsKey(variableName))
                    throw new StoryException("Cannot assign to a variable (" + variableName + ") that hasn't been declared in the story");
                story.state.globals[variableName] = Story.FromPublic(value);
            }
        }
        public bool GlobalVariableExistsWithName(string variableName) => story.state.globals.ContainsKey(variableName);
    }
}
