// Stands in for Unity's scene management (UnityEngine.SceneManagement): one active scene that holds every root
// GameObject (the host "loads" a scene by creating its objects).
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        readonly bool _valid;
        internal Scene(bool valid) { _valid = valid; }
        public bool IsValid() => _valid;
        public GameObject[] GetRootGameObjects() => _valid ? GameObject.All.Where(g => g.transform.parent == null).ToArray() : new GameObject[0];
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene(true);
        public static void MoveGameObjectToScene(GameObject go, Scene scene) { }
    }
}
