/*
 * Moves tracked UI views from a HUD canvas onto a copy canvas that is shown on player two's
 * display. This only happens in horizontal split screen with two local players. For returns one
 * overlay per canvas, and Track records each view's original parent. RefreshDisplay, called from
 * Track and every LateUpdate, works out the target display from player two's camera. When
 * following the native HUD, it also picks that player's root canvas if it renders to the same
 * display. When the display or native canvas changes, it reparents every view: onto the copy when
 * the display is above zero, and back to the original parent at zero. The copy canvas is created
 * lazily in Place and destroyed when the native canvas changes or the overlay is destroyed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace AetherialEndeavorsFixes
{
    internal sealed class SecondaryPlayerOverlay : MonoBehaviour
    {
        struct Placement
        {
            internal Transform OriginalParent;
            internal bool KeepWorldPosition;
        }

        /// <summary>
        /// Maps each tracked view to where it came from; entries are never removed.
        /// </summary>
        readonly Dictionary<Transform, Placement> views = new Dictionary<Transform, Placement>();
        Canvas original;
        Canvas secondary;
        Canvas nativeRoot;
        bool followNativeHud;
        int display;

        /// <summary>
        /// followHud is applied only when the overlay is created; later calls return the existing
        /// overlay unchanged.
        /// </summary>
        internal static SecondaryPlayerOverlay For(Canvas root, bool followHud = false)
        {
            SecondaryPlayerOverlay overlay = root.GetComponent<SecondaryPlayerOverlay>();
            if (overlay)
            {
                return overlay;
            }

            overlay = root.gameObject.AddComponent<SecondaryPlayerOverlay>();
            overlay.original = root;
            overlay.followNativeHud = followHud;
            return overlay;
        }

        internal void Track(Transform view, bool keepWorldPosition)
        {
            if (!view || views.ContainsKey(view))
            {
                return;
            }

            // Confirm the current target display before reparenting.
            RefreshDisplay();
            Placement placement = new Placement
            {
                OriginalParent = view.parent,
                KeepWorldPosition = keepWorldPosition
            };
            views.Add(view, placement);
            Place(view, placement);
        }

        void LateUpdate()
        {
            RefreshDisplay();
        }

        internal static bool SecondaryHud()
        {
            SplitScreenManager split = SplitScreenManager.Instance;
            // Checking LocalPlayers.Count keeps the index 1 used by the display lookups in range.
            return split && split.LocalPlayerCount == 2 && split.LocalPlayers.Count > 1 &&
                split.CurrentSplitType == SplitScreenManager.SplitType.Horizontal;
        }

        internal static Camera CanvasCamera(Canvas canvas)
        {
            // Overlay canvases ignore worldCamera, so they report no camera.
            return canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        }

        /// <summary>
        /// Called only when SecondaryHud holds. The display comes from the root canvas's camera,
        /// falls back to the canvas's own targetDisplay, and is 0 if there is no canvas.
        /// </summary>
        static Canvas FindNativeHud(int display)
        {
            SplitPlayer player = SplitScreenManager.Instance.LocalPlayers[1];
            CharacterUI ui = player.CharUI;
            Canvas local = (ui ? ui.GetComponentInParent<Canvas>() : null);
            Canvas root = (local ? local.rootCanvas : null);
            Camera camera = CanvasCamera(root);
            int actual = (camera ? camera.targetDisplay : (root ? root.targetDisplay : 0));
            return actual == display ? root : null;
        }

        void RefreshDisplay()
        {
            // Stays 0, meaning the views live under their original parents, unless player two has
            // a camera on a secondary HUD.
            int target = 0;
            if (SecondaryHud())
            {
                Camera camera = SplitScreenManager.Instance.LocalPlayers[1].CameraScript;
                if (camera)
                {
                    target = camera.targetDisplay;
                }
            }
            Canvas nativeHud = (followNativeHud && target > 0 ? FindNativeHud(target) : null);
            // Views are first sent home (display is forced to 0) and only then is the copy
            // destroyed, so they are not destroyed with it. The block below then rebuilds the copy
            // with the new camera. For example, if the native root changes to canvas X with target
            // 2, the views return home, the copy is destroyed, then display becomes 2 and Place
            // creates a new copy using X's camera.
            if (!ReferenceEquals(nativeRoot, nativeHud))
            {
                display = 0;
                foreach (KeyValuePair<Transform, Placement> view in views)
                {
                    Place(view.Key, view.Value);
                }
                ReleaseCanvas();
                nativeRoot = nativeHud;
            }
            if (display != target)
            {
                display = target;
                if (secondary)
                {
                    secondary.targetDisplay = display;
                }
                foreach (KeyValuePair<Transform, Placement> view in views)
                {
                    Place(view.Key, view.Value);
                }
            }
            if (secondary)
            {
                // The copy is only visible while a secondary display is in use
                // and the source HUD is active.
                secondary.enabled = display > 0 && original.enabled &&
                    original.gameObject.activeInHierarchy;
            }
        }

        void Place(Transform view, Placement placement)
        {
            // Views whose original parent is gone are left where they are.
            if (!view || !placement.OriginalParent)
            {
                return;
            }

            if (display > 0 && !secondary)
            {
                CreateSecondaryCanvas();
            }

            Transform parent = display > 0 ? secondary.transform : placement.OriginalParent;
            if (view.parent != parent)
            {
                // Under a native camera canvas, world position is never kept, so the view keeps
                // its local layout.
                view.SetParent(parent, !nativeRoot && placement.KeepWorldPosition);
            }
        }

        /// <summary>
        /// Copies sorting, pixels-per-unit and scaler settings so the moved views scale as they did
        /// on the original. DontDestroyOnLoad keeps the copy across scene loads.
        /// </summary>
        void CreateSecondaryCanvas()
        {
            GameObject canvasObject = new GameObject(original.name + " - Player 2",
                typeof(RectTransform));
            DontDestroyOnLoad(canvasObject);
            secondary = canvasObject.AddComponent<Canvas>();
            secondary.sortingOrder = original.sortingOrder;
            secondary.referencePixelsPerUnit = original.referencePixelsPerUnit;
            Camera nativeCamera = CanvasCamera(nativeRoot);
            // Uses the native HUD's camera and plane distance when there is one; otherwise it
            // renders as an overlay on the target display.
            secondary.renderMode = nativeCamera ? RenderMode.ScreenSpaceCamera : RenderMode.ScreenSpaceOverlay;
            secondary.worldCamera = nativeCamera;
            if (nativeCamera)
            {
                secondary.planeDistance = nativeRoot.planeDistance;
            }
            secondary.targetDisplay = display;

            CanvasScaler source = original.GetComponent<CanvasScaler>();
            if (!source)
            {
                return;
            }

            CanvasScaler target = canvasObject.AddComponent<CanvasScaler>();
            target.uiScaleMode = source.uiScaleMode;
            target.scaleFactor = source.scaleFactor;
            target.referencePixelsPerUnit = source.referencePixelsPerUnit;
            target.referenceResolution = source.referenceResolution;
            target.screenMatchMode = source.screenMatchMode;
            target.matchWidthOrHeight = source.matchWidthOrHeight;
            target.physicalUnit = source.physicalUnit;
            target.fallbackScreenDPI = source.fallbackScreenDPI;
            target.defaultSpriteDPI = source.defaultSpriteDPI;
        }

        /// <summary>
        /// LateUpdate stops while the overlay is disabled, so the copy is hidden here until a
        /// refresh enables it again.
        /// </summary>
        void OnDisable()
        {
            if (secondary)
            {
                secondary.enabled = false;
            }
        }

        void ReleaseCanvas()
        {
            if (secondary)
            {
                Destroy(secondary.gameObject);
            }
            secondary = null;
        }

        void OnDestroy()
        {
            ReleaseCanvas();
        }
    }

}
