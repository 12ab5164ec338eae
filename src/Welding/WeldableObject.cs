/*
 * Gives each weldable object a newly generated GUID in Awake, registers it with GUIDManager and
 * adds it to WeldingSystem's weldableObjects list; OnDestroy reverses both steps.
 */
using Game.GUIDSystem;
using Game.Utilities;
using System;
using UnityEngine;

namespace Game.Welding
{
    [RequireComponent(typeof(Collider))]
    public class WeldableObject : MonoBehaviour, GUIDRegisterable
    {
        #region Public Properties
        public Guid GUID { get; set; }
        #endregion

        #region Public Variables
        #endregion

        #region Protected Variables
        #endregion

        #region Unity Callbacks
        protected virtual void Awake()
        {
            //GUID register
            GUID = GUIDManager.Instance.GenerateUniqueGUID();
            // GUID is assigned first so the manager stores the object under its final value, which
            // GetObject lookups by Guid depend on.
            GUIDManager.Instance.RegisterObject(this);
            WeldingSystem.Instance.weldableObjects.Add(this);
        }

        protected virtual void OnDestroy()
        {
            // During teardown either singleton may already be gone; if either is missing the
            // method returns, and neither the deregistration nor the list removal runs.
            if (!GUIDManager.InstanceExists)
            {
                return;
            }

            if (!WeldingSystem.InstanceExists)
            {
                return;
            }

            GUIDManager.Instance.DeregisterObject(this);
            WeldingSystem.Instance.weldableObjects.Remove(this);
        }
        #endregion

        #region Public Functions
        #endregion

        #region Protected Functions
        #endregion

        #region Private Functions
        #endregion
    }
}
