/*
 * Links two placeable objects. The constructor gives the weld a GUID, stores both objects, adds
 * the weld to the WeldingSystem's list and to both objects' weld lists, and subscribes CheckDelete
 * to the system's onUpdate. When either object is gone, CheckDelete hands the weld to
 * WeldingSystem.DestroyWeld. DestroyWeld here removes the weld from every list, destroys any joint
 * along with its OnJointBreakHandler, turns collisions between the two objects back on and
 * refreshes both objects' weld groups. Saving takes two calls, GenerateSaveFile then Save.
 */
using Game.GUIDSystem;
using Game.Saving;
using Game.EntityFramework;
using System;
using System.Collections.Generic;
using UnityEngine;
using Game.Utilities;
using System.IO;
using UnityEngine.Rendering;
using Photon.Pun;

namespace Game.Welding
{
    /*
     * ONLY MAKE THIS FOR PHYSICS WELDS. DO NOT USE IT FOR ANCHOR WELDS.
     */

    public class ObjectWeld : BaseWeld
    {
        public PlaceableObject object2 { get; protected set; }

        protected GameObject object2WeldObject;

        Rigidbody rb2;

        public ObjectWeld(PlaceableObject obj1, PlaceableObject obj2, Vector3 localWeldPos, Vector3 localWeldRot, string guidString = "")
        {
            // Returns before any GUID or list entry exists if either object is null.
            if (obj1 == null || obj2 == null)
            {
                Debug.LogWarning("ObjectWeld init: obj1 or obj2 null.");
                return;
            }

            // An empty string means a new weld; otherwise the GUID comes from a save, and new Guid
            // throws FormatException on a malformed string.
            if (guidString == "")
            {
                GUID = Singleton<GUIDManager>.Instance.GenerateUniqueGUID();
                Singleton<GUIDManager>.Instance.RegisterObject(this);
            }

            else
            {
                GUID = new Guid(guidString);
                Singleton<GUIDManager>.Instance.RegisterObject(this);
            }

            object1 = obj1;
            object2 = obj2;
            object1LocalWeldPos = localWeldPos;
            object1LocalWeldRot = localWeldRot;

            Singleton<WeldingSystem>.Instance.welds.Add(this);
            obj1.welds.Add(this);
            obj2.welds.Add(this);

            Singleton<WeldingSystem>.Instance.onUpdate += CheckDelete;

            // Only the master client refreshes the weld group, and only through the first object.
            if (PhotonNetwork.IsMasterClient)
                Singleton<WeldingSystem>.Instance.UpdateWeldGroup(obj1, true);
        }

        public override void CheckDelete()
        {
            // Either end being gone destroys the weld; object1 is checked first, then object2.
            if (object1 == null)
            {
                Singleton<WeldingSystem>.Instance.DestroyWeld(this);
            }

            else if (object1.gameObject == null)
            {
                Singleton<WeldingSystem>.Instance.DestroyWeld(this);
            }

            if (object2 == null)
            {
                Singleton<WeldingSystem>.Instance.DestroyWeld(this);
                return;
            }

            if (object2.gameObject == null)
            {
                Singleton<WeldingSystem>.Instance.DestroyWeld(this);
            }
        }

        /// <summary>
        /// Takes no parameters, so it fits an Action such as OnJointBreakHandler.onJointBreak, and
        /// it goes through WeldingSystem.DestroyWeld rather than calling the override directly.
        /// </summary>
        public void DestroyWeld_Wrapper()
        {
            Singleton<WeldingSystem>.Instance.DestroyWeld(this);
        }

        public override void DestroyWeld()
        {
            base.DestroyWeld();

            Singleton<WeldingSystem>.Instance.onUpdate -= CheckDelete;
            Singleton<WeldingSystem>.Instance.welds.Remove(this);

            if (object1 != null)
                object1.welds.Remove(this);

            if (object2 != null)
                object2.welds.Remove(this);

            if (joint != null)
            {
                // The handler is removed along with the joint so that it does not later find the
                // joint missing and raise onJointBreak for a weld that is already gone.
                GameObject.Destroy(joint.gameObject.GetComponent<OnJointBreakHandler>());
                GameObject.Destroy(joint);
            }

            if (object1 != null && object2 != null)
            {
                var object1Colliders = object1.GetComponentsInChildren<Collider>();
                var object2Colliders = object2.GetComponentsInChildren<Collider>();
                // Every collider pair across the two objects is re-enabled; 2 and 3 colliders give
                // 6 calls.
                for (int i = 0; i < object1Colliders.Length; i++)
                {
                    for (int j = 0; j < object2Colliders.Length; j++)
                        Physics.IgnoreCollision(object1Colliders[i], object2Colliders[j], false);
                }
            }

            // Both ends are refreshed because this weld is now gone from both objects' weld lists.
            if (object1 != null)
                Singleton<WeldingSystem>.Instance.UpdateWeldGroup(object1, false);

            if (object2 != null)
                Singleton<WeldingSystem>.Instance.UpdateWeldGroup(object2, false);
        }

        public override void GenerateSaveFile()
        {
            ObjectWeld_Save save = GetSaveClass();
            saveString = JsonUtility.ToJson(save, true);
        }

        public override void Save(string savePath)
        {
            string filePath = Path.Combine(Singleton<SaveManager>.Instance.objectWeldsSavePath, "ObjectWeld_" + GUID.ToString().Substring(0, 6) + Singleton<SaveManager>.Instance.pSaveFileExtension);
            Singleton<SaveManager>.Instance.validPaths.Add(filePath);

            // Writes only when the JSON has changed since the last write; the path above is still
            // recorded as valid when it has not.
            if (saveString == originalSaveString)
                return;

            originalSaveString = saveString;

            Singleton<SaveManager>.Instance.WriteFile(filePath, saveString);

        }

        public virtual void Save_Creation(string savePath)
        {
            string filePath = Path.Combine(savePath, "ObjectWeld_" + GUID.ToString().Substring(0, 6) + Singleton<SaveManager>.Instance.pSaveFileExtension);


            Singleton<SaveManager>.Instance.WriteFile(filePath, JsonUtility.ToJson(GetSaveClass(), true));
        }

        /// <summary>
        /// Returns the opposite end: object1 gives object2 and the reverse, while null or an object
        /// not in this weld gives null.
        /// </summary>
        public PlaceableObject GetOtherObject(PlaceableObject firstObject)
        {
            if (firstObject == null || (firstObject != object1 && firstObject != object2))
                return null;

            if (firstObject == object1)
                return object2;

            if (firstObject == object2)
                return object1;

            return null;
        }

        public ObjectWeld_Save GetSaveClass()
        {
            return new ObjectWeld_Save(GUID.ToString(), object1.GUID.ToString(), string.Empty, object1LocalWeldPos, object2.GUID.ToString(), string.Empty, object1LocalWeldRot);
        }
    }
}
