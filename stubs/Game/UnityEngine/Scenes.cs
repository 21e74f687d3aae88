// Stand-in for UnityEngine.SceneManagement and UnityEngine.AI: loaded scenes holding root game
// objects, and a navmesh that is everywhere.
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine.SceneManagement
{
    internal sealed class SceneData
    {
        public string Name;
        public bool IsLoaded = true;
        public readonly List<GameObject> Roots = new List<GameObject>();
    }

    public struct Scene
    {
        internal readonly SceneData Data;

        internal Scene(SceneData data) { Data = data; }

        public string name => Data?.Name;
        public bool isLoaded => Data != null && Data.IsLoaded;

        public Il2CppArrayBase<GameObject> GetRootGameObjects() =>
            new Il2CppReferenceArray<GameObject>(Data == null ? new GameObject[0] : Data.Roots.ToArray());

        internal List<GameObject> Roots() => Data == null ? new List<GameObject>() : new List<GameObject>(Data.Roots);
    }

    public static class SceneManager
    {
        private static readonly List<SceneData> _scenes = new List<SceneData>();

        internal static SceneData ActiveData { get; private set; }

        public static int sceneCount => _scenes.Count;
        public static Scene GetSceneAt(int index) => new Scene(_scenes[index]);
        public static Scene GetActiveScene() => new Scene(ActiveData);

        /// <summary>A new empty loaded scene; it becomes the active one when none is.</summary>
        public static Scene CreateScene(string name)
        {
            var data = new SceneData { Name = name };
            _scenes.Add(data);
            if (ActiveData == null) ActiveData = data;
            return new Scene(data);
        }

        internal static IEnumerable<Scene> Loaded()
        {
            foreach (SceneData s in _scenes.ToArray())
                if (s.IsLoaded) yield return new Scene(s);
        }

        /// <summary>Drops every scene and object; the next object starts a new world.</summary>
        internal static void Clear()
        {
            foreach (SceneData s in _scenes)
                foreach (GameObject root in s.Roots.ToArray())
                    Object.Destroy(root);
            _scenes.Clear();
            ActiveData = null;
        }
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
        public bool hit;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>Plain: every point is on the navmesh.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            // maxDistance and areaMask are ignored, and the hit is the source point itself.
            // Unity's SamplePosition returns the nearest point on the baked navmesh, and false
            // when no point lies within maxDistance.
            hit = new NavMeshHit { position = sourcePosition, hit = true };
            return true;
        }
    }
}
