// Stand-in for UnityEngine (core module): plain replacement so the game's scripts run without Unity.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityStandIn;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        readonly int m_handle;
        internal Scene(int handle) { m_handle = handle; }
        SceneManager.Data D => SceneManager.s_scenes.TryGetValue(m_handle, out var d) ? d : null;
        public int handle => m_handle;
        public string name => D?.name;
        /// <summary>
        /// The path is built from the scene name under Assets/Scenes for any scene with a build
        /// index, whereas Unity reports the real location of the scene asset, so the two differ for
        /// scenes stored in other folders.
        /// </summary>
        public string path => D?.path;
        public int buildIndex => D?.buildIndex ?? -1;
        public bool isLoaded => D?.loaded ?? false;
        public bool IsValid() => D != null;
        /// <summary>
        /// Roots are listed even for a scene that is not valid or not loaded; Unity throws an
        /// ArgumentException in that case.
        /// </summary>
        public GameObject[] GetRootGameObjects() => Roots().ToArray();
        public void GetRootGameObjects(List<GameObject> rootGameObjects) { rootGameObjects.Clear(); rootGameObjects.AddRange(Roots()); }
        internal List<GameObject> Roots()
        {
            int h = m_handle;
            return Object.Live().OfType<GameObject>().Where(g => g.m_scene == h && g.transform.parent is null).ToList();
        }
        public bool Equals(Scene other) => m_handle == other.m_handle;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => m_handle;
        public static bool operator ==(Scene a, Scene b) => a.m_handle == b.m_handle;
        public static bool operator !=(Scene a, Scene b) => a.m_handle != b.m_handle;
    }

    public static class SceneManager
    {
        internal sealed class Data { public string name, path; public int buildIndex; public bool loaded; }
        internal static readonly Dictionary<int, Data> s_scenes = new Dictionary<int, Data>();
        static int s_nextHandle, s_active, s_ddol;
        static readonly List<(string name, LoadSceneMode mode, AsyncOperation op, int frame)> s_pending = new List<(string, LoadSceneMode, AsyncOperation, int)>();

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;

        static int NewScene(string name, int buildIndex)
        {
            int h = ++s_nextHandle;
            s_scenes[h] = new Data { name = name, buildIndex = buildIndex, loaded = true, path = buildIndex >= 0 ? $"Assets/Scenes/{name}.unity" : "" };
            return h;
        }
        /// The scene new GameObjects go to (an untitled one before any scene is loaded).
        internal static int ActiveHandle { get { if (s_active == 0) s_active = NewScene("", -1); return s_active; } }
        internal static Scene DontDestroyScene { get { if (s_ddol == 0) s_ddol = NewScene("DontDestroyOnLoad", -1); return new Scene(s_ddol); } }

        public static int sceneCount => s_scenes.Count(kv => kv.Value.loaded && kv.Key != s_ddol);
        public static Scene GetActiveScene() => new Scene(ActiveHandle);

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            // An invalid scene or an object that has a parent makes this return silently, whereas
            // Unity throws an ArgumentException for both.
            if (go == null || !scene.IsValid() || go.transform.parent != null) return;
            go.SetSceneRecursive(scene.handle);
        }

        // Loading happens at the start of the next frame, as Unity does.
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) { if (Check(sceneName)) s_pending.Add((sceneName, mode, null, Time.frameCount)); }
        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            if (!Check(sceneName)) return null;
            var op = new AsyncOperation();
            s_pending.Add((sceneName, mode, op, Time.frameCount));
            return op;
        }

        static bool Check(string name)
        {
            if (Host.HasScene(name)) return true;
            Debug.LogError($"Scene '{name}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
            return false;
        }

        /// Runs loads requested before this frame (async ones once activation is allowed).
        internal static void ProcessPending()
        {
            for (int i = 0; i < s_pending.Count; i++)
            {
                var p = s_pending[i];
                if (p.frame >= Time.frameCount) continue;
                if (p.op != null)
                {
                    p.op.m_progress = 0.9f;
                    if (!p.op.allowSceneActivation) continue;
                }
                s_pending.RemoveAt(i--);
                LoadNow(p.name, p.mode);
                p.op?.Complete();
            }
        }

        /// adopt: a scene whose objects move into the new one instead of being unloaded (the untitled
        /// scene that [RuntimeInitializeOnLoadMethod] code created objects in before the first load).
        internal static void LoadNow(string name, LoadSceneMode mode, int adopt = 0)
        {
            if (!Host.HasScene(name)) { Check(name); return; }
            if (mode == LoadSceneMode.Single)
            {
                var old = s_scenes.Where(kv => kv.Value.loaded && kv.Key != s_ddol && kv.Key != adopt).Select(kv => kv.Key).ToList();
                List<GameObject> roots; int rounds = 0;
                // OnDestroy may create objects in the closing scene: repeat until it is empty.
                while ((roots = Object.Live().OfType<GameObject>().Where(g => g.transform.parent is null && old.Contains(g.m_scene)).ToList()).Count > 0 && rounds++ < 8)
                    foreach (var go in roots) Object.DestroyImmediate(go);
                foreach (var h in old)
                {
                    s_scenes[h].loaded = false;
                    Host.Fire(sceneUnloaded, a => a(new Scene(h)));
                    s_scenes.Remove(h);
                }
            }
            int handle = NewScene(name, Host.SceneIndex(name));
            if (mode == LoadSceneMode.Single || s_active == 0) s_active = handle;
            int saved = s_active; s_active = handle;
            if (adopt != 0)
            {
                foreach (var go in Object.Live().OfType<GameObject>().Where(g => g.m_scene == adopt).ToList()) go.m_scene = handle;
                s_scenes.Remove(adopt);
            }
            Host.BuildScene(name);
            if (mode == LoadSceneMode.Additive) s_active = saved;
            Host.Fire(sceneLoaded, a => a(new Scene(handle), mode));
        }

        internal static void ResetAll()
        {
            s_scenes.Clear(); s_pending.Clear(); s_active = s_ddol = 0;
        }
    }
}
