/*
 * Holds the state shared by welds: the GUID, the first object, the weld point in that object's
 * local space, and the strings that let Save skip unchanged writes. DestroyWeld here marks the
 * weld destroyed and deregisters its GUID; subclasses call it first.
 */
using Game.EntityFramework;
using Game.GUIDSystem;
using Game.Saving;
using Game.Utilities;
using System;
using UnityEngine;

namespace Game.Welding
{
    public abstract class BaseWeld : GUIDRegisterable
    {
        public Guid GUID { get; set; }
        public ConfigurableJoint joint { get; protected set; }
        public PlaceableObject object1 { get; protected set; }
        public Vector3 object1LocalWeldPos { get; protected set; }
        public Vector3 object1LocalWeldRot { get; protected set; }
        /// <summary>
        /// Both world getters convert on each read; the rotation vector goes through
        /// TransformDirection, so only the object's rotation affects it, not its position or scale.
        /// </summary>
        public Vector3 object1WeldWorldPos { get { return object1.transform.TransformPoint(object1LocalWeldPos); } }
        public Vector3 object1WeldWorldRot { get { return object1.transform.TransformDirection(object1LocalWeldRot); } }

        protected string originalSaveString = string.Empty;
        protected string saveString = string.Empty;
        public bool isDestroyed { get; protected set; }

        public abstract void CheckDelete();
        public abstract void GenerateSaveFile();
        public abstract void Save(string savePath);

        public virtual void DestroyWeld()
        {
            isDestroyed = true;
            Singleton<GUIDManager>.Instance.DeregisterObject(this);
        }

        public virtual bool IsSaveNecessary()
        {
            return true;
        }
    }
}
