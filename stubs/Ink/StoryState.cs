// Replacement for the Ink runtime (Ink.Runtime): the story's state (call stack, variables, visit counts, output) and its JSON save form.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace Ink.Runtime
{
    public class StoryState
    {
        readonly Story story;
        internal List<Flow> threads = new List<Flow>();
        internal List<object> evalStack = new List<object>(), output = new List<object>();
        internal Dictionary<string, object> globals = new Dictionary<string, object>();
        internal Dictionary<Container, int> visits = new Dictionary<Container, int>(), turnIdx = new Dictionary<Container, int>();
        internal List<Choice> choices = new List<Choice>();
        internal List<string> pendingTags = new List<string>();
        internal int turn = -1, seed = new Random().Next(100), prevRandom;

        internal StoryState(Story story) { this.story = story; }

        public Pointer currentPointer => threads.Count > 0 ? ptr : Pointer.Null;
        internal Flow thread => threads[threads.Count - 1];
        internal Frame frame => thread.frames[thread.frames.Count - 1];
        internal Pointer ptr { get => frame.ptr; set => frame.ptr = value; }
        internal bool inEval { get => frame.inEval; set => frame.inEval = value; }

        internal void ResetFlow(Pointer start)
        {
            threads.Clear();
            var f = new Flow();
            f.frames.Add(new Frame { ptr = start, type = FrameType.Tunnel });
            threads.Add(f);
        }

        internal object Pop()
        {
            if (evalStack.Count == 0) throw new StoryException("Evaluation stack is empty");
            object v = evalStack[evalStack.Count - 1];
            evalStack.RemoveAt(evalStack.Count - 1);
            return v;
        }

        internal object GetVar(string name)
        {
            if (frame.temps.TryGetValue(name, out object v) || globals.TryGetValue(name, out v)) return v;
            throw new StoryException("Variable not found: " + name);
        }

        internal int VisitCount(Container c) => c != null && visits.TryGetValue(c, out int n) ? n : 0;

        // ---------- output ----------
        static bool IsBlank(string s) => s.All(c => c == ' ' || c == '\t');

        internal void PushText(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            string[] parts = text.Split('\n');
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i].Length > 0) output.Add(parts[i]);
                if (i < parts.Length - 1) PushNewline();
            }
        }

        // A newline is kept only after real text of the current line, and never right after glue.
        void PushNewline()
        {
            int start = frame.type == FrameType.Tunnel ? 0 : frame.outStart;
            for (int i = output.Count - 1; i >= start; i--)
            {
                object o = output[i];
                if (o == Marker.Glue || o == Marker.Str || "\n".Equals(o)) return;
                if (o is string s && !IsBlank(s)) { output.Add("\n"); return; }
            }
        }

        // Glue joins this line to the next: trailing newlines before it go.
        internal void PushGlue()
        {
            for (int i = output.Count - 1; i >= 0; i--)
            {
                object o = output[i];
                if ("\n".Equals(o)) output.RemoveAt(i);
                else if (o is string s && !IsBlank(s) || o is Marker) break;
            }
            output.Add(Marker.Glue);
        }

        internal void TrimFunctionEnd(int start)
        {
            for (int i = output.Count - 1; i >= start && i >= 0; i--)
            {
                if (output[i] is Marker) break;
                if (!(output[i] is string s)) continue;
                if (s == "\n" || IsBlank(s)) output.RemoveAt(i); else break;
            }
        }

        internal bool EndsInNewline()
        {
            for (int i = output.Count - 1; i >= 0; i--)
            {
                object o = output[i];
                if (o is TagItem) continue;
                return "\n".Equals(o);
            }
            return false;
        }

        // True once real text (outside an open string evaluation) or a tag follows position `from`.
        internal bool HasLineContentFrom(int from)
        {
            for (int i = from; i < output.Count; i++)
            {
                object o = output[i];
                if (o == Marker.Str) return false;
                if (o == Marker.TagStart || o is TagItem || o is string s && s != "\n" && !IsBlank(s)) return true;
            }
            return false;
        }

        internal string TextOf(List<object> items)
        {
            var sb = new StringBuilder();
            bool inTag = false;
            foreach (object o in items)
            {
                if (o == Marker.TagStart) inTag = true;
                else if (o == Marker.Str) break;
                else if (o is TagItem) inTag = false;
                else if (o is string s && !inTag) sb.Append(s);
            }
            return sb.ToString();
        }

        // Runs of spaces become one; spaces at the start and end of each line go.
        internal static string Clean(string text)
        {
            var sb = new StringBuilder();
            foreach (string line in text.Split('\n'))
            {
                var l = new StringBuilder();
                bool space = false;
                foreach (char c in line)
                {
                    if (c == ' ' || c == '\t') { space = true; continue; }
                    if (space && l.Length > 0) l.Append(' ');
                    space = false;
                    l.Append(c);
                }
                sb.Append(l).Append('\n');
            }
            sb.Length--;
            return sb.ToString();
        }

        // ---------- copies (for lookahead) ----------
        internal StoryState Copy()
        {
            var s = new StoryState(story);
            s.CopyFrom(this);
            return s;
        }

        internal void CopyFrom(StoryState o)
        {
            threads = o.threads.Select(t => t.Copy()).ToList();
            evalStack = new List<object>(o.evalStack); output = new List<object>(o.output);
            globals = new Dictionary<string, object>(o.globals);
            visits = new Dictionary<Container, int>(o.visits); turnIdx = new Dictionary<Container, int>(o.turnIdx);
            choices = new List<Choice>(o.choices); pendingTags = new List<string>(o.pendingTags);
            turn = o.turn; seed = o.seed; prevRandom = o.prevRandom;
        }

        // ---------- save / load ----------
        public string ToJson()
        {
            // The save written here has its own key layout (threads, variables, choices with whole
            // flows) under inkSaveVersion 1, which is not the layout the Ink runtime writes, so
            // saved states cannot be moved between this stub and Ink itself.
            var j = new JsonObject
            {
                ["inkSaveVersion"] = 1,
                ["threads"] = new JsonArray(threads.Select(SaveFlow).ToArray()),
                ["evalStack"] = new JsonArray(evalStack.Select(SaveValue).ToArray()),
                ["output"] = new JsonArray(output.Select(SaveOutput).ToArray()),
                ["variables"] = SaveDict(globals),
                ["visitCounts"] = SaveCounts(visits),
                ["turnIndices"] = SaveCounts(turnIdx),
                ["turnIdx"] = turn, ["storySeed"] = seed, ["previousRandom"] = prevRandom,
                ["choices"] = new JsonArray(choices.Select(c => (JsonNode)new JsonObject
                {
                    ["text"] = c.text, ["target"] = Story.PathOf(c.target), ["invisible"] = c.invisible,
                    ["thread"] = SaveFlow(c.thread), ["tags"] = new JsonArray(c.tags.Select(t => (JsonNode)JsonValue.Create(t)).ToArray())
                }).ToArray())
            };
            return j.ToJsonString();
        }

        public void LoadJson(string json)
        {
            JsonObject j = JsonNode.Parse(json)?.AsObject() ?? throw new StoryException("Empty save state");
            // Only version 1 is accepted here; Ink's own saves carry a higher inkSaveVersion and
            // are refused, whereas Ink loads any version within its supported compatible range.
            if ((int?)j["inkSaveVersion"] != 1) throw new StoryException("Unknown save state version");
            var s = new StoryState(story)
            {
                threads = j["threads"].AsArray().Select(LoadFlow).ToList(),
                evalStack = j["evalStack"].AsArray().Select(LoadValue).ToList(),
                output = j["output"].AsArray().Select(LoadOutput).ToList(),
                globals = LoadDict(j["variables"]),
                visits = LoadCounts(j["visitCounts"]), turnIdx = LoadCounts(j["turnIndices"]),
                turn = (int)j["turnIdx"], seed = (int)j["storySeed"], prevRandom = (int)j["previousRandom"],
                choices = j["choices"].AsArray().Select(n => new Choice
                {
                    text = (string)n["text"], target = Find(story.mainContentContainer, (string)n["target"]) as Container,
                    invisible = (bool)n["invisible"], thread = LoadFlow(n["thread"]),
                    tags = n["tags"].AsArray().Select(t => (string)t).ToList()
                }).ToList()
            };
            if (s.threads.Count == 0) throw new StoryException("Save state has no flow");
            CopyFrom(s);
        }

        static Object Find(Container root, string path)
        {
            Object cur = root;
            if (!string.IsNullOrEmpty(path))
                foreach (string p in path.Split('.'))
                {
                    if (!(cur is Container c)) { cur = null; break; }
                    cur = int.TryParse(p, out int i) ? (i >= 0 && i < c.content.Count ? c.content[i] : null) : c.named.TryGetValue(p, out Container sub) ? sub : null;
                }
            return cur ?? throw new StoryException("Saved path no longer exists in the story: " + path);
        }

        JsonNode SaveFlow(Flow f) => new JsonArray(f.frames.Select(fr => (JsonNode)new JsonObject
        {
            ["type"] = (int)fr.type, ["ev"] = fr.inEval, ["evalHeight"] = fr.evalHeight, ["outStart"] = fr.outStart,
            ["container"] = fr.ptr.isNull ? null : Story.PathOf(fr.ptr.container), ["index"] = fr.ptr.index, ["temps"] = SaveDict(fr.temps)
        }).ToArray());

        Flow LoadFlow(JsonNode n) => new Flow
        {
            frames = n.AsArray().Select(f => new Frame
            {
                type = (FrameType)(int)f["type"], inEval = (bool)f["ev"], evalHeight = (int)f["evalHeight"], outStart = (int)f["outStart"],
                ptr = f["container"] == null ? Pointer.Null : new Pointer(Find(story.mainContentContainer, (string)f["container"]) as Container
                    ?? throw new StoryException("Saved pointer is not a container"), (int)f["index"]),
                temps = LoadDict(f["temps"])
            }).ToList()
        };

        static JsonObject SaveDict(Dictionary<string, object> d)
        {
            var o = new JsonObject();
            foreach (var kv in d) o[kv.Key] = SaveValue(kv.Value);
            return o;
        }
        static Dictionary<string, object> LoadDict(JsonNode n) => n.AsObject().ToDictionary(kv => kv.Key, kv => LoadValue(kv.Value));

        static JsonObject SaveCounts(Dictionary<Container, int> d)
        {
            var o = new JsonObject();
            foreach (var kv in d) o[Story.PathOf(kv.Key)] = kv.Value;
            return o;
        }
        Dictionary<Container, int> LoadCounts(JsonNode n) =>
            n.AsObject().ToDictionary(kv => Find(story.mainContentContainer, kv.Key) as Container ?? throw new StoryException("Bad count path " + kv.Key), kv => (int)kv.Value);

        static JsonNode SaveValue(object v) => v switch
        {
            int i => JsonValue.Create(i), float f => new JsonObject { ["f"] = f }, bool b => JsonValue.Create(b),
            string s => JsonValue.Create("^" + s), DivertTarget d => new JsonObject { ["^->"] = d.path }, _ => JsonValue.Create("void")
        };
        static object LoadValue(JsonNode n)
        {
            if (n is JsonObject o) return o["f"] != null ? (object)(float)o["f"] : new DivertTarget((string)o["^->"]);
            JsonValue v = n.AsValue();
            if (v.TryGetValue(out bool b)) return b;
            if (v.TryGetValue(out string s)) return s.StartsWith("^") ? s.Substring(1) : (object)VoidValue.It;
            return (int)v;
        }

        static JsonNode SaveOutput(object o) => o switch
        {
            string s => JsonValue.Create("^" + s), TagItem t => new JsonObject { ["#"] = t.text },
            Marker m => JsonValue.Create(m.kind), _ => null
        };
        static object LoadOutput(JsonNode n)
        {
            if (n is JsonObject o) return new TagItem { text = (string)o["#"] };
            string s = (string)n;
            return s.StartsWith("^") ? s.Substring(1) : s == "<>" ? Marker.Glue : s == "str" ? Marker.Str : (object)Marker.TagStart;
        }
    }
}
