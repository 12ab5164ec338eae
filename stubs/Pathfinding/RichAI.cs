// Stand-in for A* Pathfinding's RichAI, Seeker, NavmeshCut and GraphUpdateScene (A* Pathfinding Project, not rebuilt): straight-line agent, plain holders.
using UnityEngine;

namespace Pathfinding
{
    /// <summary>
    /// Moves in a straight line toward destination at maxSpeed, turning at rotationSpeed, with no
    /// navmesh and no obstacle avoidance, unlike A* Pathfinding's RichAI, which follows a path that
    /// a Seeker searches on a graph.
    /// </summary>
    public class RichAI : MonoBehaviour
    {
        public float maxSpeed = 1f;
        public float rotationSpeed = 360f;
        public float endReachedDistance = 0.2f;
        public bool isStopped;
        Vector3 target = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
        bool pathFound;

        public Vector3 position { get { return transform.position; } }
        public Vector3 destination { get { return target; } set { target = value; } }
        public bool hasPath { get { return pathFound; } }
        public bool pathPending { get { return false; } }
        public float remainingDistance { get { return pathFound ? Vector3.Distance(transform.position, target) : float.PositiveInfinity; } }
        public bool reachedEndOfPath { get { return pathFound && remainingDistance <= endReachedDistance; } }

        public void SearchPath()
        {
            pathFound = !float.IsInfinity(target.x) && !float.IsNaN(target.x);
        }

        public void Teleport(Vector3 newPosition, bool clearPath = true)
        {
            transform.position = newPosition;
            if (clearPath)
            {
                pathFound = false;
            }
        }

        void Update()
        {
            if (!pathFound)
            {
                SearchPath();
            }
            if (!pathFound || isStopped || maxSpeed <= 0f)
            {
                return;
            }
            Vector3 flat = target - transform.position;
            flat.y = 0f;
            if (flat.sqrMagnitude > 1e-6f)
            {
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), rotationSpeed * Time.deltaTime);
            }
            transform.position = Vector3.MoveTowards(transform.position, target, maxSpeed * Time.deltaTime);
        }
    }

    public class Seeker : MonoBehaviour
    {
        public int[] tagPenalties = new int[32];
    }

    public class NavmeshCut : MonoBehaviour
    {
    }

    public class GraphUpdateScene : MonoBehaviour
    {
        public void Apply()
        {
        }
    }
}
