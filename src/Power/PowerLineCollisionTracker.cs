/*
 * Keeps a list of the transforms of solid colliders that are currently overlapping this object's
 * trigger. It ignores certain layers, other triggers, its own hierarchy, and anything under a
 * power node, player, power object or bot. Trigger enter adds each qualifying transform once,
 * trigger exit removes it, and Update prunes entries whose objects were destroyed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Game.Power
{
    public class PowerLineCollisionTracker : MonoBehaviour
    {
        public List<Transform> activeCollisions = new List<Transform>();

        protected virtual void Update()
        {
            for (int i = 0; i < activeCollisions.Count; i++)
            {
                // Destroyed objects compare equal to null under Unity's overloaded ==, so they are
                // removed here.
                if (activeCollisions[i] == null)
                {
                    activeCollisions.RemoveAt(i);
                    // Stepping the index back makes sure the element that shifted into slot i
                    // after RemoveAt is still checked.
                    i--;
                }
            }
        }

        public void OnTriggerEnter(Collider other)
        {
            if (other.gameObject.layer == LayerMask.NameToLayer("SnapPoint"))
                return;
            if (other.gameObject.layer == LayerMask.NameToLayer("Ignore Raycast"))
                return;
            if (other.gameObject.layer == LayerMask.NameToLayer("OilSource"))
                return;
            if (other.isTrigger == true)
                return;
            // IsChildOf also holds for this transform itself, so colliders on this object are
            // skipped as well.
            if (other.transform.IsChildOf(this.transform) == true)
                return;
            if (other.transform.gameObject.GetComponentInParent<PowerNode>() == true)
                return;
            if (other.transform.gameObject.GetComponentInParent<Game.Player.PlayerMovement>() == true)
                return;
            if (other.transform.gameObject.GetComponentInParent<PowerObject>() == true)
                return;
            if (other.transform.gameObject.GetComponentInParent<Game.BotFramework.BotEntity>() == true)
                return;
            // Entries are keyed by transform, so several colliders on one GameObject give one
            // entry, and the first exit among them removes it.
            if (activeCollisions.Contains(other.transform) == false)
            {
                activeCollisions.Add(other.transform);
            }
        }

        public void OnTriggerExit(Collider other)
        {
            if (activeCollisions.Contains(other.transform) == true)
            {
                activeCollisions.Remove(other.transform);
            }
        }

        /// <summary>
        /// Empties the list at once, without waiting for exit events.
        /// </summary>
        public void ClearCollisions()
        {
            activeCollisions.Clear();
        }
    }
}
