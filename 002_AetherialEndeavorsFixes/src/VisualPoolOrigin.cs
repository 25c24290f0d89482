/*
 * Unity component that records one item ID, SourceItemID, on a GameObject.
 */
using UnityEngine;

namespace AetherialEndeavorsFixes
{
    internal sealed class VisualPoolOrigin : MonoBehaviour
    {
        public int SourceItemID;
    }
}
