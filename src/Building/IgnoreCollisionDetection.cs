/*
 * Declares a component with no members, so it adds no data or behaviour of its own.
 */
using UnityEngine;

namespace Game.Building
{
    public class IgnoreCollisionDetection : MonoBehaviour
    {
        
    }
}
