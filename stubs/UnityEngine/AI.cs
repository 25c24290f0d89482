// Stand-in for UnityEngine.AI: navigation mesh agents and queries.
namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour
    {
        public bool isOnNavMesh { get; set; }
        public int agentTypeID { get; set; }
        public int areaMask { get; set; } = -1;
        public float height { get; set; }
    }

    public struct NavMeshHit { public Vector3 position { get; set; } }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    public static class NavMesh
    {
        /// <summary>The stand-in has no navigation mesh, so no position is ever found.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter) { hit = default(NavMeshHit); return false; }
    }
}
