/*
 * Pins one placeable object in place. The constructor gives the weld a GUID, makes the object's
 * rigidbody kinematic and stops its colliders from touching the WeldingSystem's anchor ignore
 * list. It also adds the weld to both the system's and the object's weld lists. Every
 * WeldingSystem onUpdate runs CheckDelete, which hands the weld to WeldingSystem.DestroyWeld once
 * the object is gone; DestroyWeld here reverses those steps. Saving takes two calls:
 * GenerateSaveFile builds the JSON, then Save writes it if it changed.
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
    public class AnchorWeld : BaseWeld
    {
        public AnchorWeld(PlaceableObject obj1, Vector3 obj1LocalWeldPos, Vector3 obj1WeldLocalRot, string guidString = "")
        {
            // A null object returns before any GUID or list entry is made, leaving a weld that
            // nothing tracks.
            if (obj1 == null)
            {
                Debug.LogWarning("ObjectWeld init: obj1, obj2 or objToAnchor null.");
                return;
            }

            // An empty string means a new weld; otherwise the GUID is restored from a save, and
            // new Guid throws FormatException if the string is malformed.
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
            object1LocalWeldPos = obj1LocalWeldPos;
            object1LocalWeldRot = obj1WeldLocalRot;

            if (object1.GetComponent<Rigidbody>() != null)
                object1.GetComponent<Rigidbody>().isKinematic = true;

            var objColliders = object1.GetComponentsInChildren<Collider>();
            // Every child collider is paired with every ignore-list entry; 3 colliders and 4
            // entries give 12 ignored pairs, which DestroyWeld re-enables the same way.
            for (int i = 0; i < objColliders.Length; i++)
            {
                for (int j = 0; j < Singleton<WeldingSystem>.Instance.anchorWeldColliderIgnoreList.Count; j++)
                    Physics.IgnoreCollision(objColliders[i], Singleton<WeldingSystem>.Instance.anchorWeldColliderIgnoreList[j], true);
            }

            Singleton<WeldingSystem>.Instance.welds.Add(this);
            obj1.welds.Add(this);

            Singleton<WeldingSystem>.Instance.onUpdate += CheckDelete;

            if (PhotonNetwork.IsMasterClient)
                Singleton<WeldingSystem>.Instance.UpdateWeldGroup(object1, true);
        }

        public override void CheckDelete()
        {
            if (object1 == null)
            {
                Singleton<WeldingSystem>.Instance.DestroyWeld(this);
                return;
            }

            if (object1.gameObject == null)
            {
                Singleton<WeldingSystem>.Instance.DestroyWeld(this);
            }
        }

        public override void DestroyWeld()
        {
            base.DestroyWeld();

            // Unsubscribing stops CheckDelete from polling a weld that is already destroyed.
            Singleton<WeldingSystem>.Instance.onUpdate -= CheckDelete;
            Singleton<WeldingSystem>.Instance.welds.Remove(this);

            if (object1 != null)
                object1.GetComponent<PlaceableObject>().welds.Remove(this);

            if (object1 != null)
            {
                var objColliders = object1.GetComponentsInChildren<Collider>();
                for (int i = 0; i < objColliders.Length; i++)
                {
                    for (int j = 0; j < Singleton<WeldingSystem>.Instance.anchorWeldColliderIgnoreList.Count; j++)
                        Physics.IgnoreCollision(objColliders[i], Singleton<WeldingSystem>.Instance.anchorWeldColliderIgnoreList[j], false);
                }
            }

            if (object1 != null)
                Singleton<WeldingSystem>.Instance.UpdateWeldGroup(object1, false);
        }

        public override void GenerateSaveFile()
        {
            AnchorWeld_Save save = GetSaveClass();
            saveString = JsonUtility.ToJson(save, true);
        }

        public override void Save(string savePath)
        {
            string filePath = Path.Combine(Singleton<SaveManager>.Instance.anchorWeldsSavePath, "AnchorWeld_" + GUID.ToString().Substring(0, 6) + Singleton<SaveManager>.Instance.pSaveFileExtension);
            // The path is recorded as valid even when nothing is written below, so an unchanged
            // file still counts as part of the save.
            Singleton<SaveManager>.Instance.validPaths.Add(filePath);

            // Writes only when the JSON differs from what was last written; if GenerateSaveFile
            // was never called, both strings are empty and nothing is written.
            if (saveString == originalSaveString)
                return;

            originalSaveString = saveString;

            Singleton<SaveManager>.Instance.WriteFile(filePath, saveString);

        }

        /// <summary>
        /// Builds fresh JSON and writes it into the given folder every time, without touching
        /// originalSaveString or validPaths.
        /// </summary>
        public virtual void Save_Creation(string savePath)
        {
            string filePath = Path.Combine(savePath, "AnchorWeld_" + GUID.ToString().Substring(0, 6) + Singleton<SaveManager>.Instance.pSaveFileExtension);


            Singleton<SaveManager>.Instance.WriteFile(filePath, JsonUtility.ToJson(GetSaveClass(), true));
        }

        public AnchorWeld_Save GetSaveClass()
        {
            // The empty string fills the second object's slot, since an anchor weld has only one
            // object.
            return new AnchorWeld_Save(GUID.ToString(), object1.GUID.ToString(), string.Empty, object1LocalWeldPos, object1LocalWeldRot);
        }
    }
}
