using Game.GUIDSystem;
using System;
using UnityEngine;

namespace Game.EntityFramework {
    /// <summary>
    /// Base for named objects identified by GUID. Awake names the GameObject after entityName, and
    /// CraftableObject.Start later appends the GUID.
    /// </summary>
    public class Entity : MonoBehaviour, GUIDRegisterable {
        [Header("Entity Data")]
        [SerializeField] protected string entityName;
        [SerializeField] protected string entityDesc;

        //Properties
        public string pEntityName { get { return entityName; } }
        public string pEntityDesc { get { return entityDesc; } }
        /// <summary>
        /// Stays Guid.Empty until assigned. CraftableObject treats Empty as "no GUID yet".
        /// </summary>
        public System.Guid GUID { get; protected set; }

        /// <summary>
        /// Called when the script instance is being loaded.
        /// </summary>
        protected virtual void Awake() {
            this.name = entityName;
        }

        /// <summary>
        /// Called on the frame when a script is enabled, just before any of the Update methods is called the first time.
        /// </summary>
        protected virtual void Start() {

        }
        
        protected virtual void Update() {

        }
    }
}
