// Stand-in for UnityEngine.UI: graphics, text, input fields and the canvas scaler.
namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public Canvas canvas { get { return GetComponentInParent<Canvas>(); } }
        public RectTransform rectTransform { get { return transform as RectTransform; } }
    }

    public class Text : Graphic { public string text { get; set; } }

    public class InputField : MonoBehaviour { public string text { get; set; } }

    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }
        public enum Unit { Centimeters = 0, Millimeters = 1, Inches = 2, Points = 3, Picas = 4 }
        public ScaleMode uiScaleMode { get; set; }
        public float scaleFactor { get; set; } = 1;
        public float referencePixelsPerUnit { get; set; } = 100;
        /// <summary>
        /// Starts at zero here; Unity's CanvasScaler defaults to 800 by 600.
        /// </summary>
        public Vector2 referenceResolution { get; set; }
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
        public Unit physicalUnit { get; set; }
        /// <summary>
        /// Zero here; Unity defaults this and defaultSpriteDPI to 96.
        /// </summary>
        public float fallbackScreenDPI { get; set; }
        public float defaultSpriteDPI { get; set; }
    }
}
