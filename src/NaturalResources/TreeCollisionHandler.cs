/*
 * Passes every collision that persists on this object during a physics step to the referenced
 * Tree's Collision check.
 */
using UnityEngine;

namespace Game.NaturalResources
{
	public class TreeCollisionHandler : MonoBehaviour
    {
        [SerializeField] protected Tree tree;

        protected virtual void OnCollisionStay(Collision col)
        {
            tree.Collision(col);
        }
    }
}
