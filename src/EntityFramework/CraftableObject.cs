/*
 * Holds the inventory and crafting data of an entity that can be picked up or built: its type
 * label, stacking and crafting flags, starting durability, prefab asset path, icon, colour,
 * requirement strings and display attributes. Start makes sure the object has a registered GUID,
 * then renames the GameObject after it. DestroyObject deregisters the object, raises
 * objectDestroyed, and mirrors the destroy to other Photon clients. Load restores name, type and
 * GUID from a JSON save, and hands out a fresh GUID with a redirect when the saved one is already
 * in use.
 */
using Game.GUIDSystem;
using Game.InventoryFramework;
using Game.Saving;
using Game.Utilities;
using System;
using UnityEngine;
using Photon.Pun;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace Game.EntityFramework {
    public class CraftableObject : Entity {
        [Header("Craftable Data")]
        [SerializeField] protected string objectType = "Object";
        [SerializeField] protected bool canStackInInventory = true;
        [SerializeField] protected bool canBeCraftedInInventory = true;
        [SerializeField] protected float startDurability = 100f;
        [SerializeField] protected string prefabAssetPath;
        [SerializeField] protected Sprite objectIcon;
        [SerializeField] protected Inventory.ItemColour inventoryColour;
        [SerializeField] protected string[] requirements;
        [SerializeField] protected bool showDurability;

        [Header("Object attribute stuff")]
        public List<ObjectAttribute> objectAttributes = new List<ObjectAttribute>();

        //Properties
        public string pObjectType { get { return objectType; } }
        public string pPrefabAssetPath { get { return prefabAssetPath; } set { prefabAssetPath = value; } }
        public Sprite pObjectIcon { get { return objectIcon; } }
        public Game.InventoryFramework.Inventory.ItemColour pInventoryColour { get { return inventoryColour; } }
        public bool pCanStackInInventory { get { return canStackInInventory; } }
        public string[] pRequirements { get { return requirements; } }
        public bool pCanBeCraftedInInventory { get { return canBeCraftedInInventory; } }
        public bool pShowDurability { get { return showDurability; } }
        public float pStartDurability { get { return startDurability; } }

        //Private Variables
        protected bool appQuiting = false;

        /// <summary>
        /// Raised inside DestroyObject before the GameObject is destroyed, so subscribers can still
        /// read this object.
        /// </summary>
        public Action objectDestroyed;
        /// <summary>
        /// Set by both the wrapper and the base SetupAttributes, so calls through
        /// SetupAttributes_Wrapper run the setup at most once per instance.
        /// </summary>
        private bool attributesSetup = false;

        /// <summary>
        /// An object that already has a GUID, for example one set by Load, keeps it. Only an empty
        /// GUID gets a new one generated and registered here.
        /// </summary>
        protected override void Start() {
            base.Start();

            //If needed, create guid
            if (GUID == Guid.Empty) {
                GUID = GUIDManager.Instance.GenerateUniqueGUID();
                GUIDManager.Instance.RegisterObject(this);
            }

            //Renaming to make it easier when debugging
            this.gameObject.name = entityName + "(" + GUID.ToString() + ")";

            // AppQuit only sets appQuiting. The flag is protected, so derived classes can tell a
            // quit-time teardown from a normal destroy.
            Application.quitting += AppQuit;
        }

        protected void AppQuit() {
            appQuiting = true;
        }

        /// <summary>
        /// One method serves as both the local call and the RPC target. Remote copies receive
        /// replicate=false, so they do not send the RPC on again and no echo loop forms.
        /// </summary>
        [PunRPC]
        public virtual void DestroyObject(bool replicate = true) {
            //Deregistering object reference from GUIDManager
            if (GUIDManager.InstanceExists)
                GUIDManager.Instance.DeregisterObject(this);

            // Unity overloads == for destroyed objects, so this check fails once the object has
            // been destroyed.
            if (this != null && objectDestroyed != null)
                objectDestroyed();

            if (gameObject != null) {
                PhotonView photonView = PhotonView.Get(this);
                if (replicate)
                    photonView.RPC("DestroyObject", RpcTarget.Others, false);

                // PhotonNetwork.Destroy on the master removes the networked object on every
                // client. Other clients only remove their local GameObject, which the RPC above
                // has them all do.
                if (PhotonNetwork.IsMasterClient) { //if not local destroy, master client will destroy it for everyone
                    PhotonNetwork.Destroy(gameObject);
                }
                else //if local destroy do this instead so there are no issues with owner not being master client
                    Destroy(gameObject);
            }
        }

        /// <summary>
        /// Empty in this class, so calling it on a plain CraftableObject writes nothing.
        /// </summary>
        public virtual void Save(string parentPath) {

        }

        /// <summary>
        /// Expects JSON of CraftableObject_Save. Unparseable JSON or a GUID string that GUIDManager
        /// rejects makes it return with only a warning, and nothing on the object is changed.
        /// </summary>
        public virtual void Load(string loadedString, string pathToObjectFolder) {
            CraftableObject_Save objectSave;

            try {
                objectSave = JsonUtility.FromJson<CraftableObject_Save>(loadedString);
            }
            catch (System.ArgumentException) {
                Debug.LogWarning("CraftableObject Load: Save file invalid. Object won't be loaded");
                return;
            }

            if (!GUIDManager.Instance.IsGUIDValid(objectSave.objectGUID)) {
                Debug.LogWarning("CraftableObject Load: Object GUID cannot be loaded. Object won't be loaded.");
                return;
            }

            this.entityName = objectSave.entityName;

            // If the same save is loaded twice, the second load finds its GUID already taken. It
            // gets a new GUID, and the old GUID is redirected to the new one so lookups by the
            // saved value still resolve.
            if (GUIDManager.Instance.IsGUIDAlreadyRegistered(new Guid(objectSave.objectGUID))) {
                //Force a new GUID generation and remember the old one
                GUID = GUIDManager.Instance.GenerateUniqueGUID();
                GUIDManager.Instance.AddRedirect(new Guid(objectSave.objectGUID), GUID);
            }
            else {
                // Drops the registration under the current GUID, such as one made in Start, before
                // the GUID is replaced. The object is then registered again below under its final
                // GUID.
                GUIDManager.Instance.DeregisterObject(this);
                GUID = new Guid(objectSave.objectGUID);
            }
            GUIDManager.Instance.RegisterObject(this);

            // Sets the GameObject name to the bare entity name, replacing the name-plus-GUID form
            // that Start gives it.
            this.name = objectSave.entityName;
            objectType = objectSave.objectType;
        }

        public void SetupAttributes_Wrapper() {
            if (attributesSetup)
                return;

            attributesSetup = true;
            SetupAttributes();
        }

        /// <summary>
        /// The base version only marks the setup as done. Overrides are where attributes get filled
        /// in.
        /// </summary>
        protected virtual void SetupAttributes() {
            attributesSetup = true;
        }
    }
}
