// Stand-in for UnityEngine's engine services and asset types: Time, Application, Resources, textures, asset bundles, cameras, canvases, lights, colliders, renderers, particles, animation and audio.
using System;

namespace UnityEngine
{
    public class Time
    {
        /// <summary>
        /// These properties can be set here so that time can be driven by hand, whereas in Unity
        /// time, realtimeSinceStartup and frameCount are read-only.
        /// </summary>
        public static float time { get; set; }
        public static float realtimeSinceStartup { get; set; }
        public static int frameCount { get; set; }
        public static float timeScale { get; set; } = 1;
    }

    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
    }

    public class Resources
    {
        /// <summary>The assets that the game ships (or a test puts in), by resource path.</summary>
        public static readonly System.Collections.Generic.Dictionary<string, Object> Assets = new System.Collections.Generic.Dictionary<string, Object>();
        public static T Load<T>(string path) where T : Object { Object found; return path != null && Assets.TryGetValue(path, out found) ? found as T : null; }
    }

    public class Texture : Object
    {
        public int width { get; set; }
        public int height { get; set; }
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4 }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; }
    }

    /// <summary>A bundle for each existing file; a missing file gives null.</summary>
    public class AssetBundle : Object
    {
        public static AssetBundle LoadFromFile(string path) { return System.IO.File.Exists(path) ? new AssetBundle { name = System.IO.Path.GetFileNameWithoutExtension(path) } : null; }
        /// <summary>The assets that the bundle holds, by name.</summary>
        public readonly System.Collections.Generic.Dictionary<string, Object> Assets = new System.Collections.Generic.Dictionary<string, Object>();
        public T LoadAsset<T>(string name) where T : Object { Object found; return name != null && Assets.TryGetValue(name, out found) ? found as T : null; }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) { return new Sprite { texture = texture }; }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// No image is decoded here: any non-empty data gives true and the texture keeps its size,
        /// whereas Unity parses the PNG or JPG data and resizes the texture.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable) { return data != null && data.Length > 0; }
    }

    public class Camera : Behaviour
    {
        public Rect pixelRect { get; set; }
        public int pixelHeight { get { return (int)pixelRect.height; } }
        public int targetDisplay { get; set; }
    }

    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        /// <summary>
        /// With three nested canvases this gives the middle one for the innermost, whereas Unity's
        /// rootCanvas gives the outermost.
        /// </summary>
        public Canvas rootCanvas { get { return transform.parent ? transform.parent.GetComponentInParent<Canvas>() ?? this : this; } }
        public Rect pixelRect { get; set; }
        public int targetDisplay { get; set; }
        public int sortingOrder { get; set; }
        public float referencePixelsPerUnit { get; set; }
        public float planeDistance { get; set; }
    }

    public class RectTransformUtility
    {
        /// <summary>
        /// The world point's x and y are returned unprojected and the camera is ignored, whereas
        /// Unity projects the point through the camera.
        /// </summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) { return worldPoint; }
        // The ray runs from the screen point along the camera's forward axis to the rect's plane; a ray parallel to the plane misses, and the point is left at zero.
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            Vector3 origin = screenPoint, forward = new Vector3(0, 0, 1), direction = cam ? cam.transform.rotation * forward : forward, normal = rect.rotation * forward;
            float facing = Vector3.Dot(direction, normal);
            if (Math.Abs(facing) < 1e-5f) return false;
            worldPoint = origin + direction * (Vector3.Dot(rect.position - origin, normal) / facing);
            return true;
        }
    }

    public class Light : Behaviour { }

    public class Collider : Component { public bool enabled { get; set; } = true; }
    public class CapsuleCollider : Collider { }

    public class Renderer : Component { }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh { get; set; } }
    public class MeshFilter : Component { public Mesh sharedMesh { get; set; } public Mesh mesh { get; set; } }
    public class Mesh : Object { }

    public enum ParticleSystemShapeType { Sphere = 0, Mesh = 6, MeshRenderer = 13, SkinnedMeshRenderer = 14 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }

    public class ParticleSystem : Component
    {
        public struct ShapeModule
        {
            internal ParticleSystem system;
            public ParticleSystemShapeType shapeType { get { return system.shapeType; } set { system.shapeType = value; } }
            public MeshRenderer meshRenderer { get { return system.meshRenderer; } set { system.meshRenderer = value; } }
            public SkinnedMeshRenderer skinnedMeshRenderer { get { return system.skinnedMeshRenderer; } set { system.skinnedMeshRenderer = value; } }
        }
        ParticleSystemShapeType shapeType; MeshRenderer meshRenderer; SkinnedMeshRenderer skinnedMeshRenderer;
        /// <summary>As in Unity, the module is a handle: what is set through a copy reaches the system.</summary>
        public ShapeModule shape { get { return new ShapeModule { system = this }; } }
        public bool isPlaying { get; private set; }
        /// <summary>
        /// withChildren is ignored here, whereas in Unity it also stops or plays the child systems.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { isPlaying = false; }
        public void Play(bool withChildren) { isPlaying = true; }
    }

    public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }

    public class AnimationEvent
    {
        public float time { get; set; }
        public string functionName { get; set; }
        public int intParameter { get; set; }
        public float floatParameter { get; set; }
        public string stringParameter { get; set; }
        public Object objectReferenceParameter { get; set; }
        public SendMessageOptions messageOptions { get; set; }
    }

    public class AnimationClip : Object { public AnimationEvent[] events { get; set; } }

    public class AudioClip : Object { }
    public class AudioSource : Behaviour { public AudioClip clip { get; set; } }
}
