// Stand-in for the Unity engine: scenes. The start registers each scene by name with the code that builds it;
// loading one replaces the current scene's objects (DontDestroyOnLoad ones stay) at the end of the frame.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; internal set; }
        public int buildIndex { get; internal set; }
        public bool IsValid() => name != null;
    }

    public static class SceneManager
    {
        private static readonly List<(string name, Action build)> scenes = new List<(string, Action)>();
        private static Scene active;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;

        internal static void Reset()
        {
            scenes.Clear();
            active = default;
            sceneLoaded = null;
            sceneUnloaded = null;
        }

        /// <summary>Registers a scene; its build index is the order of registration.</summary>
        public static void RegisterScene(string name, Action build) => scenes.Add((name, build));

        public static int sceneCountInBuildSettings => scenes.Count;
        public static Scene GetActiveScene() => active;

        public static void LoadScene(string sceneName) => LoadScene(IndexOf(sceneName));
        public static void LoadScene(int sceneBuildIndex)
        {
            if (!Exists(sceneBuildIndex)) return;
            EngineHost.endOfFrame += () => Load(sceneBuildIndex);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(IndexOf(sceneName));
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex)
        {
            if (!Exists(sceneBuildIndex)) return null;
            var op = new SceneLoadOperation(sceneBuildIndex);
            op.Schedule();
            return op;
        }

        private static int IndexOf(string name)
        {
            int i = scenes.FindIndex(s => s.name == name);
            if (i < 0) Debug.LogError($"Scene '{name}' couldn't be loaded because it has not been added to the build settings");
            return i;
        }

        private static bool Exists(int index)
        {
            if (index >= 0 && index < scenes.Count) return true;
            if (index >= 0) Debug.LogError($"Scene with build index {index} couldn't be loaded because it is not in the build settings");
            return false;
        }

        /// <summary>Loads a scene now: unloads the current one, builds and wakes the new one, raises the events.</summary>
        public static void Load(string name) => Load(IndexOf(name));

        public static void Load(int index)
        {
            Scene old = active;
            if (old.IsValid())
            {
                EngineHost.UnloadSceneObjects();
                sceneUnloaded?.Invoke(old);
            }
            active = new Scene { name = scenes[index].name, buildIndex = index };
            EngineHost.Print($"[scene] {active.name} loaded");
            EngineHost.Build(scenes[index].build);
            // The mode passed is always Single, since this stub has no additive loading, while
            // Unity can also load scenes additively and reports Additive for them.
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }

        private sealed class SceneLoadOperation : AsyncOperation
        {
            private readonly int index;
            private int frames;
            private bool allow = true;
            public SceneLoadOperation(int index) { this.index = index; }
            public override bool allowSceneActivation { get => allow; set => allow = value; }

            internal void Schedule() => EngineHost.endOfFrame += Tick;

            private void Tick()
            {
                frames++;
                // Progress here is counted in frames instead of load work: 0.3, 0.6 and then 0.9
                // at the third end of frame, where the scene loads if activation is allowed.
                // Unity's progress follows the real loading.
                progressValue = Mathf.Min(0.9f, frames * 0.3f);
                if (progressValue >= 0.9f && allow)
                {
                    Load(index);
                    doneFlag = true;
                    return;
                }
                EngineHost.endOfFrame += Tick;
            }
        }
    }
}
