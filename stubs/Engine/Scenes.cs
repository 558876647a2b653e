// Stand-in for the engine's (Unity's) scene management: the active scene, the scene that survives
// loads (DontDestroyOnLoad), build-settings scene list, and single-mode loads that finish at the end
// of the frame. What a scene holds is made by the builder the game registers for its name.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    internal sealed class SceneData
    {
        internal int handle;
        internal string name = "";
        internal bool loaded = true;
    }

    public enum LoadSceneMode { Single }

    public struct Scene : IEquatable<Scene>
    {
        internal readonly SceneData d;
        internal Scene(SceneData data) { d = data; }
        public string name => d?.name ?? "";
        public int handle => d?.handle ?? 0;
        public bool Equals(Scene o) => d == o.d;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        static int s_Handle;
        static readonly List<string> s_Build = new List<string>();
        static readonly Dictionary<string, Action> s_Builders = new Dictionary<string, Action>();
        static readonly List<(string name, AsyncOperation op)> s_Pending = new List<(string, AsyncOperation)>();
        internal static SceneData Active = new SceneData { handle = ++s_Handle, name = "Boot" };
        internal static readonly SceneData DontDestroy = new SceneData { handle = ++s_Handle, name = "DontDestroyOnLoad" };

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>Stand-in hook: the game names a scene in its build list and gives what builds its content.</summary>
        public static void Register(string name, Action build)
        {
            if (!s_Build.Contains(name)) s_Build.Add(name);
            s_Builders[name] = build;
        }

        public static int sceneCountInBuildSettings => s_Build.Count;
        public static Scene GetActiveScene() => new Scene(Active);
        internal static string PathOf(int i) => i >= 0 && i < s_Build.Count ? "Assets/Scenes/" + s_Build[i] + ".unity" : "";

        public static AsyncOperation LoadSceneAsync(string name) => LoadSceneAsync(name, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string name, LoadSceneMode mode)
        {
            if (!s_Builders.ContainsKey(name))
            {
                Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings");
                return null;
            }
            var op = new AsyncOperation();
            s_Pending.Add((name, op));
            return op;
        }

        // loads asked for during a frame happen at its end, as the engine does
        internal static void FinishLoads()
        {
            while (s_Pending.Count > 0)
            {
                var (name, op) = s_Pending[0];
                s_Pending.RemoveAt(0);
                LoadNow(name);
                op.isDone = true;
            }
        }

        /// <summary>Stand-in hook: loads a scene at once (used by the game stand-in's GameBoot at boot).</summary>
        public static void LoadNow(string name)
        {
            SceneData old = Active;
            foreach (GameObject g in GameObject.s_All.ToArray())
                if (!g.m_Destroyed && g.transform.m_Parent == null && g.m_Scene == old) g.DestroyNow();
            old.loaded = false;
            Active = new SceneData { handle = ++s_Handle, name = name };
            s_Builders[name]();
            sceneLoaded?.Invoke(new Scene(Active), LoadSceneMode.Single);
        }
    }

    public static class SceneUtility
    {
        public static string GetScenePathByBuildIndex(int buildIndex) => SceneManager.PathOf(buildIndex);
    }
}
