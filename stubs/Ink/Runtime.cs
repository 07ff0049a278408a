// Replacement for the Ink runtime (Ink.Runtime): the Story interpreter that steps through compiled ink content.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Ink.Runtime
{
    public class Story : Object
    {
        public delegate object ExternalFunction(object[] args);

        static readonly HashSet<string> Commands = new HashSet<string> {
            "ev", "/ev", "out", "pop", "du", "~ret", "->->", "str", "/str", "nop", "choiceCnt", "turns", "turn", "readc",
            "rnd", "srnd", "visit", "seq", "thread", "done", "end", "#", "/#", "<>", "listInt", "range", "lrnd" };
        static readonly HashSet<string> Natives = new HashSet<string> {
            "+", "-", "/", "*", "%", "_", "==", ">", "<", ">=", "<=", "!=", "!", "&&", "||", "MIN", "MAX", "POW",
            "FLOOR", "CEILING", "INT", "FLOAT", "?", "!?", "^", "LIST_COUNT", "LIST_MIN", "LIST_MAX", "LIST_ALL",
            "LIST_INVERT", "LIST_VALUE", "L^" };
        static readonly HashSet<string> Unary = new HashSet<string> { "_", "!", "FLOOR", "CEILING", "INT", "FLOAT" };

        readonly Container root;
        readonly Dictionary<string, (ExternalFunction fn, bool safe)> externals = new Dictionary<string, (ExternalFunction, bool)>();
        Pointer? diverted;
        bool startThread, exitedFromGame, lookingAhead;
        sealed class LookaheadAbort : Exception { }

        public Container mainContentContainer => root;
        public StoryState state { get; }
        public VariablesState variablesState { get; }

        public Story(string jsonString)
        {
            using (JsonDocument doc = JsonDocument.Parse((jsonString ?? "").TrimStart('\uFEFF')))
            {
                JsonElement top = doc.RootElement;
                if (top.TryGetProperty("inkVersion", out JsonElement v) && v.GetInt32() < 19)
                    throw new StoryException("Ink version " + v.GetInt32() + " is too old for this runtime");
                root = ParseContainer(top.GetProperty("root"));
            }
            state = new StoryState(this);
            variablesState = new VariablesState(this);
            if (root.named.TryGetValue("global decl", out Container decl))
            {
                state.ResetFlow(new Pointer(decl, 0));
                for (int guard = 0; !state.ptr.isNull && guard < 1000000; guard++) Step();
            }
            state.visits.Clear(); state.turnIdx.Clear(); state.output.Clear(); state.evalStack.Clear();
            state.ResetFlow(new Pointer(root, 0));
        }

        // ---------- public API ----------
        public bool canContinue => !state.ptr.isNull;
        public string currentText => StoryState.Clean(state.TextOf(state.output));
        public List<string> currentTags => state.output.OfType<TagItem>().Select(t => t.text).ToList();
        public List<Choice> currentChoices
        {
            get
            {
                var list = new List<Choice>();
                foreach (Choice c in state.choices) if (!c.invisible) { c.index = list.Count; list.Add(c); }
                return list;
            }
        }

        public string Continue()
        {
            if (!canContinue) throw new StoryException("Can't continue - should check canContinue before calling Continue");
            StoryState st = state;
            st.output.Clear();
            lookingAhead = false;
            StoryState snap = null;
            int mark = 0;
            for (int guard = 0; ; guard++)
            {
                // This stub throws a StoryException once a single Continue call passes two million
                // steps. The ink runtime has no such step limit.
                if (guard > 2000000) throw new StoryException("The story looped without producing a line");
                if (!canContinue)
                {
                    snap = null; lookingAhead = false;
                    if (FollowInvisibleDefault()) continue;
                    break;
                }
                try { Step(); }
                catch (LookaheadAbort) { st.CopyFrom(snap); snap = null; lookingAhead = false; break; }
                if (snap != null)
                {
                    if (st.output.Count < mark || !"\n".Equals(st.output[mark - 1])) { snap = null; lookingAhead = false; }
                    else if (st.HasLineContentFrom(mark)) { st.CopyFrom(snap); snap = null; lookingAhead = false; break; }
                }
                if (snap == null && canContinue && st.EndsInNewline()) { snap = st.Copy(); mark = st.output.Count; lookingAhead = true; }
            }
            return currentText;
        }

        public void ChooseChoiceIndex(int choiceIdx)
        {
            List<Choice> choices = currentChoices;
            if (choiceIdx < 0 || choiceIdx >= choices.Count) throw new StoryException("Choice out of range: " + choiceIdx);
            Choice c = choices[choiceIdx];
            state.threads.Clear();
            state.threads.Add(c.thread.Copy());
            ChoosePath(c.target, true);
        }

        public void ChoosePathString(string path, bool resetCallstack = true, params object[] arguments)
        {
            Object target = Resolve(root, path);
            if (target == null) throw new StoryException("ChoosePathString: content not found at path: " + path);
            if (resetCallstack) state.ResetFlow(Pointer.Null);
            foreach (object a in arguments ?? Array.Empty<object>()) state.evalStack.Add(FromPublic(a));
            ChoosePath(target, true);
        }

        /// <summary>
        /// Any text the function writes is thrown away, because the saved output is put back
        /// afterwards. The ink runtime also has an overload that returns that text through an out
        /// parameter.
        /// </summary>
        public object EvaluateFunction(string functionName, params object[] arguments)
        {
            if (functionName == null || !root.named.TryGetValue(functionName, out Container fn))
                throw new StoryException("Function doesn't exist: '" + functionName + "'");
            StoryState st = state;
            var savedOutput = new List<object>(st.output);
            st.output.Clear();
            int height = st.evalStack.Count;
            st.thread.frames.Add(new Frame { ptr = new Pointer(fn, 0), type = FrameType.FromGame, evalHeight = height });
            foreach (object a in arguments ?? Array.Empty<object>()) st.evalStack.Add(FromPublic(a));
            exitedFromGame = false;
            for (int guard = 0; !exitedFromGame; guard++)
            {
                if (guard > 2000000) throw new StoryException("Function " + functionName + " did not return");
                if (st.ptr.isNull && st.frame.type == FrameType.FromGame) { PopFrame(); break; }
                Step();
            }
            exitedFromGame = false;
            object result = null;
            if (st.evalStack.Count > height) result = ToPublic(st.Pop());
            if (st.evalStack.Count > height) st.evalStack.RemoveRange(height, st.evalStack.Count - height);
            st.output.Clear(); st.output.AddRange(savedOutput);
            return result;
        }

        public void BindExternalFunctionGeneral(string funcName, ExternalFunction func, bool lookaheadSafe = true)
        {
            if (externals.ContainsKey(funcName)) throw new StoryException("Function '" + funcName + "' has already been bound.");
            externals[funcName] = (func, lookaheadSafe);
        }
        /// <summary>
        /// Only zero-argument and one-argument typed overloads exist here. The ink runtime also has
        /// typed overloads for functions with more arguments.
        /// </summary>
        public void BindExternalFunction(string funcName, Action act, bool lookaheadSafe = false) =>
            BindExternalFunctionGeneral(funcName, args => { act(); return null; }, lookaheadSafe);
        public void BindExternalFunction(string funcName, Func<object> func, bool lookaheadSafe = false) =>
            BindExternalFunctionGeneral(funcName, args => func(), lookaheadSafe);
        public void BindExternalFunction<T>(string funcName, Func<T, object> func, bool lookaheadSafe = false) =>
            BindExternalFunctionGeneral(funcName, args => func(Arg<T>(args, 0)), lookaheadSafe);

        static T Arg<T>(object[] args, int i)
        {
            if (i >= args.Length) throw new StoryException("External function expected more arguments");
            object a = args[i];
            return a is T t ? t : (T)Convert.ChangeType(a, typeof(T), CultureInfo.InvariantCulture);
        }

        // ---------- values ----------
        internal static object ToPublic(object v) => v is VoidValue ? null : v is DivertTarget d ? d.path : v;
        internal static object FromPublic(object v)
        {
            switch (v)
            {
                case null: return VoidValue.It;
                case int _: case float _: case string _: case bool _: return v;
                case double d: return (float)d;
                case long l: return (int)l;
                default: throw new StoryException("Invalid value passed to ink: " + v.GetType().Name);
            }
        }
        internal static bool Truthy(object v) => v switch
        {
            bool b => b, int i => i != 0, float f => f != 0f, string s => s.Length > 0, DivertTarget _ => true, _ => false
        };
        internal static string Text(object v) => v switch
        {
            string s => s, int i => i.ToString(CultureInfo.InvariantCulture),
            float f => f.ToString("0.#######", CultureInfo.InvariantCulture), bool b => b ? "true" : "false",
            DivertTarget d => d.path, _ => ""
        };

        // ---------- paths ----------
        internal Object Resolve(Object origin, string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string[] parts = path.Split('.');
            Object cur = root;
            int i = 0;
            if (path[0] == '.') { cur = origin; i = 1; }
            for (; i < parts.Length && cur != null; i++)
            {
                string p = parts[i];
                if (p == "^") { cur = cur.parent; continue; }
                if (!(cur is Container c)) return null;
                if (int.TryParse(p, NumberStyles.Integer, CultureInfo.InvariantCulture, out int idx))
                    cur = idx >= 0 && idx < c.content.Count ? c.content[idx] : null;
                else cur = c.named.TryGetValue(p, out Container sub) ? sub : null;
            }
            return cur;
        }

        internal static string PathOf(Object o)
        {
            var parts = new List<string>();
            for (; o?.parent is Container p; o = p)
                parts.Add(o is Container c && c.name != null ? c.name : p.content.IndexOf(o).ToString(CultureInfo.InvariantCulture));
            parts.Reverse();
            return string.Join(".", parts);
        }

        static Pointer PointerTo(Object o)
        {
            if (o is Container c) return new Pointer(c, 0);
            if (o?.parent is Container p) return new Pointer(p, p.content.IndexOf(o));
            return Pointer.Null;
        }

        Object Target(DivertTarget d) => Resolve(root, d.path) ?? throw new StoryException("Divert target not found: " + d.path);

        // ---------- parsing ----------
        Container ParseContainer(JsonElement arr)
        {
            var c = new Container();
            int n = arr.GetArrayLength(), i = 0;
            foreach (JsonElement e in arr.EnumerateArray())
            {
                if (i++ == n - 1)
                {
                    if (e.ValueKind != JsonValueKind.Object) break;
                    foreach (JsonProperty p in e.EnumerateObject())
                    {
                        if (p.Name == "#f") c.flags = p.Value.GetInt32();
                        else if (p.Name == "#n") c.name = p.Value.GetString();
                        else
                        {
                            Container sub = ParseContainer(p.Value);
                            sub.name = p.Name; sub.parent = c;
                            c.named[p.Name] = sub;
                        }
                    }
                    break;
                }
                Object o = Parse(e);
                if (o == null) continue;
                o.parent = c;
                c.content.Add(o);
            }
            foreach (Object o in c.content) if (o is Container cc && cc.name != null) c.named[cc.name] = cc;
            return c;
        }

        Object Parse(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Array: return ParseContainer(e);
                case JsonValueKind.True: return new Literal { value = true };
                case JsonValueKind.False: return new Literal { value = false };
                case JsonValueKind.Number:
                    string raw = e.GetRawText();
                    if (raw.IndexOfAny(new[] { '.', 'e', 'E' }) >= 0) return new Literal { value = (float)e.GetDouble() };
                    return new Literal { value = e.GetInt32() };
                case JsonValueKind.String:
                    string s = e.GetString();
                    if (s.StartsWith("^")) return new StringValue(s.Substring(1));
                    if (s == "\n") return new StringValue("\n");
                    if (s == "void") return new Literal { value = VoidValue.It };
                    if (Commands.Contains(s) || Natives.Contains(s)) return new Command { name = s };
                    throw new StoryException("Unknown ink content: " + s);
                case JsonValueKind.Object:
                    string Str(string k) => e.TryGetProperty(k, out JsonElement x) ? x.GetString() : null;
                    bool Flag(string k) => e.TryGetProperty(k, out JsonElement x) && x.ValueKind == JsonValueKind.True;
                    if (Str("^->") is string dt) return new Literal { value = new DivertTarget(dt) };
                    if (Str("->") is string to) return new Divert { path = to, isVar = Flag("var"), conditional = Flag("c") };
                    if (Str("f()") is string fn) return new Divert { path = fn, function = true, conditional = Flag("c") };
                    if (Str("->t->") is string tn) return new Divert { path = tn, tunnel = true, conditional = Flag("c") };
                    if (Str("x()") is string ex)
                        return new Divert { path = ex, external = true, conditional = Flag("c"), args = e.TryGetProperty("exArgs", out JsonElement a) ? a.GetInt32() : 0 };
                    if (Str("*") is string cp) return new ChoicePoint { path = cp, flags = e.TryGetProperty("flg", out JsonElement f) ? f.GetInt32() : 0 };
                    if (Str("VAR?") is string vr) return new VarRef { name = vr };
                    if (Str("CNT?") is string cnt) return new VarRef { countPath = cnt };
                    if (Str("VAR=") is string vg) return new VarAssign { name = vg, global = true };
                    if (Str("temp=") is string vt) return new VarAssign { name = vt };
                    if (Str("#") is string tag) return new LegacyTag { text = tag };
                    // An ink LIST literal becomes a "list" command, which DoCommand rejects. So a
                    // story that uses LISTs throws in this stub, while the ink runtime supports
                    // them.
                    if (e.TryGetProperty("list", out _)) return new Command { name = "list" };
                    // Any other object content throws here, including the variable pointers ink
                    // uses for by-reference parameters. The ink runtime accepts those.
                    throw new StoryException("Unknown ink content: " + e.GetRawText());
                default: return null;
            }
        }

        // ---------- stepping ----------
        void Step()
        {
            StoryState st = state;
            Pointer p = st.ptr;
            if (p.isNull) return;
            Object obj = p.Resolve();
            while (obj is Container c)
            {
                Visit(c, true);
                if (c.content.Count == 0) break;
                p = new Pointer(c, 0);
                obj = p.Resolve();
            }
            st.ptr = p;
            bool flow = Perform(obj);
            if (exitedFromGame || st.ptr.isNull) return;
            if (!flow && (obj is StringValue || obj is Literal))
            {
                object v = obj is StringValue sv ? sv.value : ((Literal)obj).value;
                if (st.inEval) st.evalStack.Add(v);
                else st.PushText(Text(v));
            }
            NextContent();
            if (startThread) { startThread = false; st.threads.Add(st.thread.Copy()); }
        }

        void NextContent()
        {
            StoryState st = state;
            if (diverted.HasValue)
            {
                Pointer prev = st.ptr;
                st.ptr = diverted.Value; diverted = null;
                VisitChanged(prev, st.ptr);
                if (!st.ptr.isNull) return;
            }
            if (Increment()) return;
            bool popped = false;
            if (st.frame.type == FrameType.Function && st.thread.frames.Count > 1)
            {
                PopFrame();
                if (st.inEval) st.evalStack.Add(VoidValue.It);
                popped = true;
            }
            else if (st.threads.Count > 1) { st.threads.RemoveAt(st.threads.Count - 1); popped = true; }
            else if (st.frame.type == FrameType.FromGame) { PopFrame(); exitedFromGame = true; return; }
            if (popped && !st.ptr.isNull) NextContent();
        }

        bool Increment()
        {
            StoryState st = state;
            Pointer p = st.ptr;
            p.index++;
            while (p.index >= p.container.content.Count)
            {
                int idx = p.container.parent is Container parent ? parent.content.IndexOf(p.container) : -1;
                if (idx < 0) { st.ptr = Pointer.Null; return false; }
                p = new Pointer((Container)p.container.parent, idx + 1);
            }
            st.ptr = p;
            return true;
        }

        void PopFrame()
        {
            StoryState st = state;
            Frame f = st.frame;
            if (f.type != FrameType.Tunnel) st.TrimFunctionEnd(f.outStart);
            st.thread.frames.RemoveAt(st.thread.frames.Count - 1);
        }

        void PushFrame(FrameType type)
        {
            StoryState st = state;
            st.thread.frames.Add(new Frame { ptr = st.ptr, type = type, evalHeight = st.evalStack.Count, outStart = st.output.Count });
        }

        void ChoosePath(Object target, bool incrementTurn)
        {
            StoryState st = state;
            st.choices.Clear();
            Pointer prev = st.ptr;
            st.ptr = PointerTo(target);
            if (incrementTurn) st.turn++;
            VisitChanged(prev, st.ptr);
        }

        bool FollowInvisibleDefault()
        {
            List<Choice> all = state.choices;
            if (all.Count == 0 || all.Any(c => !c.invisible)) return false;
            Choice c = all[0];
            state.threads.Clear();
            state.threads.Add(c.thread.Copy());
            ChoosePath(c.target, false);
            return true;
        }

        void Visit(Container c, bool atStart)
        {
            if (c.countStartOnly && !atStart) return;
            if (c.countsVisits) state.visits[c] = state.VisitCount(c) + 1;
            if (c.countsTurns) state.turnIdx[c] = state.turn;
        }

        void VisitChanged(Pointer prev, Pointer next)
        {
            if (next.isNull) return;
            var before = new HashSet<Container>();
            for (Object c = prev.container; c is Container pc; c = pc.parent) before.Add(pc);
            Container anc = next.container;
            Object child = next.Resolve();
            int idx = next.index;
            bool allStart = true;
            while (anc != null && (!before.Contains(anc) || anc.countStartOnly))
            {
                bool atStart = allStart && idx == 0;
                if (!atStart) allStart = false;
                Visit(anc, atStart);
                child = anc;
                anc = anc.parent as Container;
                idx = anc != null ? anc.content.IndexOf(child) : -1;
            }
        }

        bool Perform(Object obj)
        {
            StoryState st = state;
            switch (obj)
            {
                case Divert d:
                    if (d.conditional && !Truthy(st.Pop())) return true;
                    if (d.external) { CallExternal(d.path, d.args); return true; }
                    Object target;
                    if (d.isVar)
                    {
                        object v = st.GetVar(d.path);
                        target = v is DivertTarget dt ? Target(dt) : throw new StoryException("Variable " + d.path + " is not a divert target");
                    }
                    else target = d.cached ??= Resolve(d, d.path) ?? throw new StoryException("Divert target not found: " + d.path);
                    if (d.function) PushFrame(FrameType.Function);
                    else if (d.tunnel) PushFrame(FrameType.Tunnel);
                    diverted = PointerTo(target);
                    return true;
                case Command c: DoCommand(c.name); return true;
                case VarAssign a:
                    object val = st.Pop();
                    if (a.global) st.globals[a.name] = val; else st.frame.temps[a.name] = val;
                    return true;
                case VarRef r:
                    if (r.countPath != null) st.evalStack.Add(st.VisitCount(Resolve(r, r.countPath) as Container));
                    else st.evalStack.Add(st.GetVar(r.name));
                    return true;
                case ChoicePoint cp: MakeChoice(cp); return true;
                case LegacyTag t: st.output.Add(new TagItem { text = t.text.Trim() }); return true;
                default: return false;
            }
        }

        void MakeChoice(ChoicePoint cp)
        {
            StoryState st = state;
            bool show = true;
            if ((cp.flags & 1) != 0) show = Truthy(st.Pop());
            string only = (cp.flags & 4) != 0 ? Text(st.Pop()) : "";
            string start = (cp.flags & 2) != 0 ? Text(st.Pop()) : "";
            var target = Resolve(cp, cp.path) as Container ?? throw new StoryException("Choice target not found: " + cp.path);
            if ((cp.flags & 16) != 0 && st.VisitCount(target) > 0) show = false;
            List<string> tags = new List<string>(st.pendingTags);
            st.pendingTags.Clear();
            if (!show) return;
            st.choices.Add(new Choice
            {
                text = (start + only).Trim(' ', '\t'), target = target, invisible = (cp.flags & 8) != 0,
                thread = st.thread.Copy(), tags = tags
            });
        }

        void CallExternal(string name, int argCount)
        {
            StoryState st = state;
            if (!externals.TryGetValue(name, out var ext))
            {
                // With no binding, this stub always falls back to an ink function of the same
                // name. The ink runtime does that only when allowExternalFunctionFallbacks is set,
                // and otherwise reports the missing binding.
                if (root.named.TryGetValue(name, out Container fallback)) { PushFrame(FrameType.Function); diverted = new Pointer(fallback, 0); return; }
                throw new StoryException("Missing function binding for external '" + name + "'");
            }
            if (lookingAhead && !ext.safe) throw new LookaheadAbort();
            var args = new object[argCount];
            for (int i = argCount - 1; i >= 0; i--) args[i] = ToPublic(st.Pop());
            st.evalStack.Add(FromPublic(ext.fn(args)));
        }

        void DoCommand(string name)
        {
            StoryState st = state;
            switch (name)
            {
                case "ev": st.inEval = true; break;
                case "/ev": st.inEval = false; break;
                case "out": st.PushText(Text(st.Pop())); break;
                case "pop": st.Pop(); break;
                case "du": st.evalStack.Add(st.evalStack[st.evalStack.Count - 1]); break;
                case "nop": break;
                case "<>": st.PushGlue(); break;
                case "str": st.output.Add(Marker.Str); st.inEval = false; break;
                case "/str":
                    {
                        int at = Math.Max(0, st.output.LastIndexOf(Marker.Str));
                        var sb = new StringBuilder();
                        for (int i = at; i < st.output.Count; i++)
                        {
                            if (st.output[i] is string s) sb.Append(s);
                            else if (st.output[i] is TagItem t) st.pendingTags.Add(t.text);
                        }
                        st.output.RemoveRange(at, st.output.Count - at);
                        st.inEval = true;
                        st.evalStack.Add(sb.ToString());
                        break;
                    }
                case "#": st.output.Add(Marker.TagStart); break;
                case "/#":
                    {
                        int at = st.output.LastIndexOf(Marker.TagStart);
                        string text = StoryState.Clean(string.Concat(st.output.Skip(at + 1).OfType<string>())).Trim();
                        if (at >= 0) st.output.RemoveRange(at, st.output.Count - at);
                        st.output.Add(new TagItem { text = text });
                        break;
                    }
                case "~ret":
                    if (st.frame.type == FrameType.FromGame) { PopFrame(); exitedFromGame = true; }
                    else if (st.frame.type == FrameType.Function && st.thread.frames.Count > 1) PopFrame();
                    else throw new StoryException("Found return while not in a function");
                    break;
                case "->->":
                    {
                        object over = st.evalStack.Count > 0 && (st.evalStack[^1] is VoidValue || st.evalStack[^1] is DivertTarget) ? st.Pop() : null;
                        if (st.frame.type != FrameType.Tunnel || st.thread.frames.Count <= 1) throw new StoryException("Found tunnel return while not in a tunnel");
                        PopFrame();
                        if (over is DivertTarget dt) diverted = PointerTo(Target(dt));
                        break;
                    }
                case "done":
                    if (st.threads.Count > 1) st.threads.RemoveAt(st.threads.Count - 1);
                    else st.ptr = Pointer.Null;
                    break;
                case "end":
                    st.ResetFlow(Pointer.Null);
                    st.choices.Clear();
                    break;
                case "thread": startThread = true; break;
                case "choiceCnt": st.evalStack.Add(st.choices.Count); break;
                case "turn": st.evalStack.Add(st.turn + 1); break;
                case "turns":
                    {
                        var c = st.Pop() is DivertTarget dt ? Target(dt) as Container : null;
                        st.evalStack.Add(c != null && st.turnIdx.TryGetValue(c, out int t) ? st.turn - t : -1);
                        break;
                    }
                case "readc":
                    st.evalStack.Add(st.Pop() is DivertTarget d ? st.VisitCount(Target(d) as Container) : 0);
                    break;
                case "visit": st.evalStack.Add(st.VisitCount(st.ptr.container) - 1); break;
                case "seq":
                    {
                        int count = Convert.ToInt32(st.Pop()), seen = Convert.ToInt32(st.Pop());
                        int loop = seen / Math.Max(1, count), iter = seen % Math.Max(1, count);
                        int hash = PathOf(st.ptr.container).Sum(ch => ch);
                        var rng = new Random(hash + loop + st.seed);
                        var left = Enumerable.Range(0, count).ToList();
                        int pick = 0;
                        for (int i = 0; i <= iter && left.Count > 0; i++) { int k = rng.Next(left.Count); pick = left[k]; left.RemoveAt(k); }
                        st.evalStack.Add(pick);
                        break;
                    }
                case "rnd":
                    {
                        int max = Convert.ToInt32(st.Pop()), min = Convert.ToInt32(st.Pop());
                        if (max < min) throw new StoryException("RANDOM was called with minimum greater than maximum");
                        int r = new Random(st.seed + st.prevRandom).Next(min, max + 1);
                        st.prevRandom = r;
                        st.evalStack.Add(r);
                        break;
                    }
                case "srnd":
                    st.seed = Convert.ToInt32(st.Pop()); st.prevRandom = 0; st.evalStack.Add(VoidValue.It);
                    break;
                default:
                    if (Natives.Contains(name)) { NativeOp(name); break; }
                    // The list commands "listInt", "range" and "lrnd" are not in Natives, so they
                    // end in this exception. The ink runtime runs them.
                    throw new StoryException("This runtime does not support ink LISTs (" + name + ")");
            }
        }

        void NativeOp(string op)
        {
            StoryState st = state;
            if (Unary.Contains(op))
            {
                object x = st.Pop();
                object r = op switch
                {
                    "!" => !Truthy(x),
                    "_" => x is float f ? -f : (object)(-Num(x)),
                    "FLOOR" => x is float f1 ? MathF.Floor(f1) : x,
                    "CEILING" => x is float f2 ? MathF.Ceiling(f2) : x,
                    "INT" => x is float f3 ? (int)f3 : Num(x),
                    _ => x is float f4 ? f4 : (float)Num(x)
                };
                st.evalStack.Add(r);
                return;
            }
            object b = st.Pop(), a = st.Pop();
            st.evalStack.Add(Binary(op, a, b));
        }

        static int Num(object v) => v switch { int i => i, bool b => b ? 1 : 0, float f => (int)f, _ => 0 };
        static float Flt(object v) => v is float f ? f : Num(v);

        static object Binary(string op, object a, object b)
        {
            if (op == "&&") return Truthy(a) && Truthy(b);
            if (op == "||") return Truthy(a) || Truthy(b);
            if (a is string || b is string)
            {
                string sa = Text(a), sb = Text(b);
                switch (op)
                {
                    case "+": return sa + sb;
                    case "==": return sa == sb;
                    case "!=": return sa != sb;
                    case "?": return sa.Contains(sb);
                    case "!?": return !sa.Contains(sb);
                }
                throw new StoryException("Operator " + op + " can't be used on strings");
            }
            if (a is DivertTarget || b is DivertTarget)
            {
                bool same = a is DivertTarget da && b is DivertTarget db && da.path == db.path;
                if (op == "==") return same;
                if (op == "!=") return !same;
                throw new StoryException("Operator " + op + " can't be used on divert targets");
            }
            if (a is float || b is float || op == "POW")
            {
                float x = Flt(a), y = Flt(b);
                switch (op)
                {
                    case "+": return x + y; case "-": return x - y; case "*": return x * y; case "/": return x / y;
                    case "%": return x % y; case "POW": return MathF.Pow(x, y);
                    case "MIN": return Math.Min(x, y); case "MAX": return Math.Max(x, y);
                    case "==": return x == y; case "!=": return x != y; case "<": return x < y; case ">": return x > y;
                    case "<=": return x <= y; case ">=": return x >= y;
                }
            }
            else
            {
                int x = Num(a), y = Num(b);
                switch (op)
                {
                    case "+": return x + y; case "-": return x - y; case "*": return x * y;
                    case "/": if (y == 0) throw new StoryException("Division by zero"); return x / y;
                    case "%": if (y == 0) throw new StoryException("Division by zero"); return x % y;
                    case "MIN": return Math.Min(x, y); case "MAX": return Math.Max(x, y);
                    case "==": return x == y; case "!=": return x != y; case "<": return x < y; case ">": return x > y;
                    case "<=": return x <= y; case ">=": return x >= y;
                }
            }
            // List operators such as LIST_COUNT, LIST_VALUE or L^ match no case above and throw
            // here, so stories using them fail in this stub.
            throw new StoryException("This runtime does not support ink LISTs (" + op + ")");
        }
    }
}
