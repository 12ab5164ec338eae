/*
 * Forwards trigger overlaps from its own object into the activeCollisions list of the nearest
 * CollisionTracker on this object or above it, using nearly the same filters as CollisionTracker.
 * Unlike CollisionTracker, it does not skip trigger colliders. It leaves pruning of destroyed or
 * deactivated entries to that tracker's Update.
 */
using UnityEngine;
using System.Collections.Generic;
using Game.Effects;

namespace Game.Building
{
    public class CollisionTracker_SubRB : MonoBehaviour
    {
        public List<Transform> activeCollisions = new List<Transform>();
        public List<Transform> ignoreList = new List<Transform>();

        public void OnTriggerEnter(Collider other)
        {
            if (other.gameObject == BuildingSystem.Instance.pTemplateObject)
                return;

            if (other.gameObject.layer == LayerMask.NameToLayer("SnapPoint"))
                return;

            if (other.gameObject.layer == LayerMask.NameToLayer("Ignore Raycast"))
                return;

            if (other.gameObject.layer == LayerMask.NameToLayer("OilSource"))
                return;

            if (other.transform.IsChildOf(this.transform))
                return;

            if (other.transform.gameObject == BuildingSystem.Instance.pWeldIndicator)
                return;

            if (ignoreList.Contains(other.transform))
                return;

            // Checking the shared list keeps a transform from being added twice when both trackers
            // see it.
            if (GetComponentInParent<CollisionTracker>().activeCollisions.Contains(other.transform))
                return;

            GetComponentInParent<CollisionTracker>().activeCollisions.Add(other.transform);
        }

        public void OnTriggerExit(Collider other)
        {
            if (GetComponentInParent<CollisionTracker>().activeCollisions.Contains(other.transform))
            {
                GetComponentInParent<CollisionTracker>().activeCollisions.Remove(other.transform);
            }
        }
    }
}
