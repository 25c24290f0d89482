using UnityEngine;

namespace AetherialInjected
{
    /// <summary>
    /// Copied into the bank mod by Repairs016.Bank (TemplateInjector016: static members only, no
    /// nested types, overloads, generic methods or constants).
    /// </summary>
    public static class Bank016
    {
        /// <summary>
        /// Called in BankBody.AttachCloneGO right after the cloned body is stored in
        /// s_currentBody, with AttachCloneGO's argument 0 and the body. A body without a collider
        /// gets one, so the banker can be bumped into.
        /// </summary>
        public static void AddCollision(object owner, GameObject body)
        {
            if (body && !body.GetComponent<Collider>()) body.AddComponent<CapsuleCollider>();
        }
    }
}
