using Game.EntityFramework;
using Game.Utilities;
using Photon.Pun;
using Photon.Realtime;
using System.Collections.Generic;
using UnityEngine;

/*
 * WeldGroup.cs
 * 
 * Welding system is how buildings are made fixed and rigid in the world
 * Connected objects that are welded together will move as one object
 * 
 * Welding Technical:
 *  Weld objects are tracked in the WeldingSystem class
 *	PlaceableObject.welds contains all welds associated with the object
 *	
 *  A group of welded objects is created when a weld is formed
 *	Maintaining of this data is done by the welded objects
 *	      
 */

namespace Game.Welding
{
    [RequireComponent(typeof(Rigidbody))]
    public class WeldGroup : MonoBehaviour
    {
        #region Public Properties
        public Rigidbody pRb { get { return rb; } }
        public PhotonView photonView { get { return pView; } }
        #endregion

        #region Public Variables
        #endregion

        #region Protected Variables
        [SerializeField] protected Rigidbody rb = default;
        [SerializeField] protected PhotonView pView = default;
        protected List<PlaceableObject> objects = new List<PlaceableObject>();
        #endregion

        #region Unity Callbacks
        protected virtual void Start()
        {
            // Non-master clients ask the master client for the current rigidbody state. The master
            // client answers only this player through PushWeldGroupData.
            if(!PhotonNetwork.IsMasterClient)
            {
                pView.RPC("PushWeldGroupData", RpcTarget.MasterClient, PhotonNetwork.LocalPlayer.ActorNumber);
            }
        }

        protected virtual void Update()
        {
            
        }

        protected virtual void FixedUpdate()
        {
            
        }
        #endregion

        #region Public Functions
        //recalculate mass and center of mass
        public void RecalculatePhysics()
        {
            // This is the mass-weighted average of member positions. For example, mass 1 at x=0
            // and mass 3 at x=4 give a total mass of 4 and a centre at x=3. At least one
            // PlaceableObject child with nonzero mass is needed, otherwise the division yields
            // NaN.
            Vector3 newCenter = Vector3.zero;
            float totalMass = 0f;
            // Members are read from the hierarchy under this transform, not from the objects list.
            List<PlaceableObject> objects = new List<PlaceableObject>(GetComponentsInChildren<PlaceableObject>());
            for(int i = 0; i < objects.Count; i++)
            {
                newCenter += objects[i].transform.position * objects[i].rigidBody_Mass;
                totalMass += objects[i].rigidBody_Mass;
            }
            newCenter /= totalMass;

            rb.mass = totalMass;
            // centerOfMass is local to the rigidbody, so the world-space centre is converted
            // first.
            rb.centerOfMass = transform.InverseTransformPoint(newCenter);

            UpdateKinematic();

            // WakeUp comes last so a sleeping body picks up the new mass and centre at once.
            rb.WakeUp();
        }

        /// <summary>
        /// Returns true if any tracked member is always anchored or carries an AnchorWeld. Only
        /// members in the objects list are checked, not children found in the hierarchy.
        /// </summary>
        protected bool IsAnyGroupMemberAnchored()
        {
            for(int i = 0; i < objects.Count; i++)
            {
                if(objects[i].pAlwaysAnchored)
                {
                    return true;
                }

                for (int j = 0; j < objects[i].welds.Count; j++)
                {
                    if (objects[i].welds[j] is AnchorWeld)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public void AddMember(PlaceableObject obj)
        {
            //check for duplicate
            if (objects.Contains(obj))
            {
                Debug.LogWarning("Object already in WeldGroup");
                return;
            }

            objects.Add(obj);
        }

        public void RemoveMember(PlaceableObject obj)
        {
            //check if in list
            if (!objects.Contains(obj))
            {
                Debug.LogWarning("Object not in WeldGroup");
                return;
            }

            objects.Remove(obj);

            //restore collisions between all child colliders of old object and the group
            Collider[] newObjColliders = obj.GetComponentsInChildren<Collider>();
            // Every collider under the group is paired with every collider of the leaving object,
            // re-enabling pairs that SetupJoint set to ignore.
            Collider[] oldObjColliders = GetComponentsInChildren<Collider>();
            for (int j = 0; j < newObjColliders.Length; j++)
            {
                for (int k = 0; k < oldObjColliders.Length; k++)
                {
                    Physics.IgnoreCollision(newObjColliders[j], oldObjColliders[k], false);
                }
            }

            //clean up any null references
            for (int i = 0; i < objects.Count; i++)
            {
                if (objects[i] == null)
                {
                    objects.RemoveAt(i);
                    // Step back so the element shifted into slot i is checked too.
                    i--;
                }
            }

            //destruct check
            if (objects.Count == 0 && transform.childCount == 0)
            {
                // The group object is kept while it still has children, even with no tracked
                // members.
                Destroy(gameObject);
            }
        }

        public void CheckForIllegalMembers()
        {
            if (objects.Count == 0)
            {
                return;
            }

            // Connectivity is recomputed from the first member. Anything not reachable through
            // object welds no longer belongs here.
            List<PlaceableObject> group = WeldingSystem.Instance.CalculateWeldGroup(objects[0], new List<PlaceableObject>());
            // Iterate a snapshot so the loop does not depend on objects staying unchanged while
            // members leave.
            List<PlaceableObject> oldMembers = new List<PlaceableObject>(objects);
            List<PlaceableObject> illegalMembers = new List<PlaceableObject>();
            bool anyIllegalMembers = false;
            //find all illegal members in WeldGroup
            for (int i = 0; i < oldMembers.Count; i++)
            {
                if (!group.Contains(oldMembers[i]))
                {
                    oldMembers[i].LeaveWeldGroup(false);
                    illegalMembers.Add(oldMembers[i]);
                    anyIllegalMembers = true;
                }
            }

            //put all illegal members into new group
            for (int i = 0; i < illegalMembers.Count; i++)
            {
                // A member already regrouped by an earlier iteration is skipped, so each split-off
                // cluster is grouped once.
                if (illegalMembers[i].pCurrentWeldGroup == null)
                {
                    WeldingSystem.Instance.UpdateWeldGroup(illegalMembers[i], false);
                }
            }

            if (anyIllegalMembers)
            {
                RecalculatePhysics();
            }
        }

        /// <summary>
        /// Only one client simulates a group. Anchored groups are kinematic everywhere, ownerless
        /// groups run on the master client, and owned groups run only on their owner.
        /// </summary>
        public void UpdateKinematic()
        {
            //any anchors in group
            if (IsAnyGroupMemberAnchored())
            {
                rb.isKinematic = true;
            }
            //no owner found
            else if (pView.Owner == null)
            {
                //edge case where anchors bought/destroyed and this object does not realize there is no anchor yet
                if (PhotonNetwork.IsMasterClient)
                {
                    rb.isKinematic = false;
                }
                else
                {
                    rb.isKinematic = true;
                }
            }
            //owner is this client
            else if (pView.Owner == PhotonNetwork.LocalPlayer)
            {
                rb.isKinematic = false;
            }
            //else all other objects are kinematic
            else
            {
                rb.isKinematic = true;
            }
        }
        #endregion

        #region Protected Functions
        [PunRPC]
        protected void PushWeldGroupData(int playerActorNumber)
        {
            // The requester may have left the room; in that case no reply is sent.
            Photon.Realtime.Player player = PhotonNetwork.CurrentRoom.GetPlayer(playerActorNumber);
            if (player != null)
            {
                pView.RPC("SetWeldGroupData", player, rb.mass, rb.centerOfMass, rb.isKinematic);
            }
        }

        [PunRPC]
        protected void SetWeldGroupData(float mass, Vector3 localCoM, bool kinematic)
        {
            rb.mass = mass;
            rb.centerOfMass = localCoM;
            rb.isKinematic = true;
        }
        #endregion

        #region Private Functions
        #endregion
    }
}
