// Stand-in for UnityEngine.AI's NavMeshObstacle (Unity engine, not rebuilt): a plain component that is switched on and off.
namespace UnityEngine.AI
{
    public class NavMeshObstacle : Behaviour
    {
    }
}
