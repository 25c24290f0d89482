// Stand-in for UnityEngine.SceneManagement: scenes and the scene manager.
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; set; }
        public bool isLoaded { get; set; }
        public int handle { get; set; }
        public bool IsValid() { return handle != 0; }
        public static bool operator ==(Scene a, Scene b) { return a.handle == b.handle; }
        public static bool operator !=(Scene a, Scene b) { return a.handle != b.handle; }
        public override bool Equals(object o) { return o is Scene s && s == this; }
        public override int GetHashCode() { return handle; }
    }

    public class SceneManager
    {
        static Scene active;
        public static event UnityAction<Scene> sceneUnloaded;
        public static Scene GetActiveScene() { return active; }
        /// <summary>
        /// Stores any scene and returns true, where Unity returns false for a scene that is not
        /// loaded.
        /// </summary>
        public static bool SetActiveScene(Scene scene) { active = scene; return true; }
        public static void MoveGameObjectToScene(GameObject go, Scene scene) { go.scene = scene; }
    }
}
