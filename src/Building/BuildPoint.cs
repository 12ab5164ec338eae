using Game.Audio;
using Game.EntityFramework;
using Game.Networking;
using UnityEngine;

/// <summary>
/// A specific point on an object that can be used to connect it to another object
/// </summary>
namespace Game.Building
{
    public class BuildPoint : MonoBehaviour
    {
        [SerializeField]
        protected GameObject objectToWeldTo = default;     // The object we're connected to. Only usable by weldable objects
        public GameObject pObjectToWeldTo { get { return objectToWeldTo; } }

        #region Initialization
        protected virtual void Awake()
        {
            // If the object we're welded to is manually set, make sure it's valid
            if (objectToWeldTo != null)
            {
                // If the object we're designating as our weld parent doesn't have a rigidbody,
                // someting is wrong, and we need a rigidbody on objects we're welded to.
                // We don't want to base our decision off if the objects we're placed on are welded because
                // we may not be welded yet.
                if (objectToWeldTo.GetComponent<Rigidbody>() == false)
                {
                    Debug.LogWarning("Designated objectToWeldTo does not have rigidbody. objectToWeldTo will be returned to null.");
                    objectToWeldTo = null;
                    return;
                }
            }
            else if (GetComponentInParent<PlaceableObject>() != null)
            {
                objectToWeldTo = GetComponentInParent<PlaceableObject>().gameObject;
            }
        }
        #endregion
    }
}
