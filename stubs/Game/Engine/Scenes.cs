// Stand-in for Unity's scene management (SceneManager, Scene, LoadSceneMode): a scene is a name
// whose objects the game builds in code (GameScenes.Build); loading one replaces the objects of the last.
using System;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    internal sealed class SceneData { internal string name; internal bool loaded = true; }

    public struct Scene
    {
        internal SceneData d;
        internal Scene(SceneData d) { this.d = d; }
        public string name => d?.name;
        public bool IsValid() => d != null && d.loaded;
    }

    public static class SceneManager
    {
        internal static SceneData active = new SceneData { name = "" };
        internal static readonly SceneData ddol = new SceneData { name = "DontDestroyOnLoad" };
        internal static string pending;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => new Scene(active);
        // Like Unity, the load happens at the end of the frame.
        public static void LoadScene(string name) { pending = name; }

        // Called by the player loop at the end of a frame when a load is pending.
        internal static void Swap()
        {
            string name = pending; pending = null;
            var old = active;
            foreach (var g in GameObject.live.ToArray()) if (g.transform.parent == null && g.scn != ddol && !g.destroyed) g.Kill();
            old.loaded = false;
            active = new SceneData { name = name };
            try { GameScenes.Build(name); } catch (Exception e) { Debug.LogException(e); }
            sceneLoaded?.Invoke(new Scene(active), LoadSceneMode.Single);
        }
    }
}
