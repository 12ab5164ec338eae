/*
 * A networked container that holds a list of InventoryItems for one owner, identified by Steam ID.
 * Setup sends a buffered Photon RPC so every client, including later joiners, runs
 * Setup_Networked, which sets the owner labels, deserializes the item saves and enables
 * interaction for the owner. Only the owner can Pickup, which moves each item into the local
 * inventory or drops it, then destroys the unit locally and asks the master client to destroy the
 * network object. GenerateSaveFiles must run before Save, because Save compares the fresh
 * saveString with the last written one to decide whether to rewrite the files.
 */
using System.Collections.Generic;
using UnityEngine;
using Game.GUIDSystem;
using Game.Utilities;
using Game.Player;
using Game.Saving;
using UnityEngine.UI;
using Photon.Pun;
using Game.Interaction;
using System.IO;

namespace Game.InventoryFramework
{
    public class InventoryStorageUnit : MonoBehaviour, GUIDRegisterable
    {
        /// <summary>
        /// Start assigns a new GUID only if SetGUID has not already set one, so a loaded unit keeps
        /// its saved identity.
        /// </summary>
        public System.Guid GUID { get; protected set; }

        [SerializeField] protected InteractableObject intObj;
        [SerializeField] protected PhotonView photonView;
        [SerializeField] protected Text ownerText1;
        [SerializeField] protected Text ownerText2;
        [SerializeField] protected Text ownerText3;
        [SerializeField] protected Text ownerText4;

        protected List<InventoryItem> storedItems = new List<InventoryItem>();
        /// <summary>
        /// Compared with the local player's Steam ID in Start and Setup_Networked to set isMine and
        /// interactability.
        /// </summary>
        public string owner_SteamID = "";

        protected bool isMine = false;

        /// <summary>
        /// Holds the last saveString written to disk; Save rewrites only when the two differ.
        /// </summary>
        protected string originalSaveString = "";
        protected string saveString = "";

        protected virtual void Start()
        {
            if (GUID == System.Guid.Empty)
            {
                GUID = GUIDManager.Instance.GenerateUniqueGUID();
                GUIDManager.Instance.RegisterObject(this);
            }

            if(PlayerControl.Instance.pNetworkedPlayer.pSteamID == owner_SteamID)
            {
                isMine = true;
                intObj.interactable = true;
            }
        }

        /// <summary>
        /// Null, empty or invalid strings leave the current GUID in place. Otherwise the unit is
        /// deregistered under the old GUID and registered again under the new one.
        /// </summary>
        public void SetGUID(string newGuid)
        {
            if (newGuid == null) { return; }
            if (newGuid == "") { return; }

            if (!GUIDManager.Instance.IsGUIDValid(newGuid))
            {
                Debug.LogWarning("InventoryStorageUnit Load: GUID cannot be loaded.");
                return;
            }

            GUIDManager.Instance.DeregisterObject(this);
            GUID = new System.Guid(newGuid);
            GUIDManager.Instance.RegisterObject(this);
        }

        public void Setup(string _owner_SteamID, string _ownerName, string[] items)
        {
            // AllBuffered stores the call on the server, so clients that join later also receive
            // the owner and items.
            photonView.RPC("Setup_Networked", RpcTarget.AllBuffered, new object[] {
                _owner_SteamID, _ownerName, items
            });
        }

        [PunRPC]
        protected void Setup_Networked(string _owner_SteamID, string _ownerName, string[] storedItemsSaveFiles)
        {
            // Set owner
            owner_SteamID = _owner_SteamID;
            // The same possessive label goes on all four text fields.
            string ownName = _ownerName + "'s";
            ownerText1.text = ownName;
            ownerText2.text = ownName;
            ownerText3.text = ownName;
            ownerText4.text = ownName;

            // Deserialize stored items
            List<InventoryItem> itemsToAdd = new List<InventoryItem>();
            for (int i = 0; i < storedItemsSaveFiles.Length; i++)
            {
                // Deserialize item
                InventoryItem_Save itemSave;
                try
                {
                    itemSave = JsonUtility.FromJson<InventoryItem_Save>(storedItemsSaveFiles[i]);
                }
                catch (System.ArgumentException)
                {
                    Debug.LogWarning("Could not deserialize inventory storage unit item.");
                    continue;
                }

                if(GameManager.Instance.IsItemBlacklisted(itemSave.objectAssetPath))
                {
                    Debug.LogWarning("Item (" + itemSave.objectAssetPath + ") is blacklisted. Removing.");
                    continue;
                }

                // Create item instance
                InventoryItem itemInst = new InventoryItem(itemSave, null);
                itemsToAdd.Add(itemInst);
            }

            // Add deserialized items
            AddItems(itemsToAdd);

            // Enable interaction if this unit belongs to this player
            if (PlayerControl.Instance.pNetworkedPlayer.pSteamID == owner_SteamID)
            {
                isMine = true;
                intObj.interactable = true;
            }
        }

        /// <summary>
        /// Null entries are skipped; the items are appended to any already stored.
        /// </summary>
        protected void AddItems(List<InventoryItem> items)
        {
            for(int i = 0; i < items.Count; i++)
            {
                if(items[i] == null)
                {
                    continue;
                }

                storedItems.Add(items[i]);
            }
        }

        public void Pickup()
        {
            if (!isMine)
            {
                return;
            }

            // Free slots are checked again for each item, because earlier adds in this loop may
            // have filled the inventory.
            for (int i = 0; i < storedItems.Count; i++)
            {
                bool dropInstead = false;
                if(Inventory.Instance.GetAnyFreeSlots() == false)
                {
                    // With no free slot, an item can still merge if it stacks and the player
                    // already holds some of it. Otherwise it is dropped: an infinite item drops
                    // once, and a finite one drops once per unit, so an amount of 5 gives 5 drops.
                    if(Inventory.Instance.GetAmountOfObject(storedItems[i].objectAssetPath) == 0 || storedItems[i].canStack == false)
                    {
                        dropInstead = true;
                        if (storedItems[i].isInfinite)
                        {
                            Inventory.Instance.DropObject(storedItems[i].objectAssetPath, true, storedItems[i].durability, i);
                        }
                        else
                        {
                            for (int j = 0; j < storedItems[i].amount; j++)
                            {
                                Inventory.Instance.DropObject(storedItems[i].objectAssetPath, false, storedItems[i].durability, i);
                            }
                        }
                    }
                }

                if(!dropInstead)
                {
                    Inventory.Instance.AddItemToInventory(storedItems[i].objectAssetPath, storedItems[i].amount, storedItems[i].isInfinite, false, storedItems[i].durability);
                }
            }

            // Runs after every item has been moved or dropped, so the unit is removed even if it
            // was empty.
            Destroy();
        }

        public void Destroy()
        {
            // PhotonNetwork.Destroy is run on the master client through this RPC, while the local
            // copy is removed straight away.
            GetComponent<PhotonView>().RPC("Destroy_Networked", RpcTarget.MasterClient, new object[] {});
            GameObject.Destroy(gameObject);
        }

        [PunRPC]
        protected void Destroy_Networked()
        {
            PhotonNetwork.Destroy(GetComponent<PhotonView>());
        }

        public virtual bool IsSaveNecessary()
        {
            return true;
        }

        public virtual void GenerateSaveFiles()
        {
            // The save records position, rotation, both velocities, owner and GUID; the stored
            // items are written as separate files in Save. This needs a Rigidbody on the same
            // object.
            InventoryStorageUnit_Save save = new InventoryStorageUnit_Save(
                transform.position,
                transform.rotation,
                GetComponent<Rigidbody>().velocity,
                GetComponent<Rigidbody>().angularVelocity,
                owner_SteamID,
                GUID.ToString());

            saveString = JsonUtility.ToJson(save, true);
        }

        public void Save()
        {
            // The folder name uses the first 6 characters of the GUID string.
            string buildingDir = Path.Combine(SaveManager.Instance.inventoryStorageUnitsSavePath, "InventoryStorageUnit_" + GUID.ToString().Substring(0, 6));
            string unitSaveFile = Path.Combine(buildingDir, "inventorystorageunitdata" + SaveManager.Instance.pSaveFileExtension);
            string storedItemsDir = Path.Combine(buildingDir, "StoredItems");

            SaveManager.Instance.validPaths.Add(buildingDir);

            // Unit has not changed since last save
            if (saveString == originalSaveString)
            {
                SaveManager.Instance.validPaths.Add(unitSaveFile);
                SaveManager.Instance.validPaths.Add(storedItemsDir);

                // Add all item files
                if (Directory.Exists(storedItemsDir))
                {
                    string[] itemSaves = Directory.GetFiles(storedItemsDir);
                    for (int j = 0; j < itemSaves.Length; j++)
                    {
                        SaveManager.Instance.validPaths.Add(itemSaves[j]);
                    }
                }

                return;
            }

            // Recorded before writing, so a failed item write below still counts as saved on the
            // next call.
            originalSaveString = saveString;

            SaveManager.Instance.CreateDirectory(buildingDir);
            SaveManager.Instance.WriteFile(unitSaveFile, saveString);
            SaveManager.Instance.validPaths.Add(unitSaveFile);

            Directory.CreateDirectory(storedItemsDir);
            SaveManager.Instance.validPaths.Add(storedItemsDir);

            // Generate InventoryItem_Save for each item in storage unit and write to file
            for(int i = 0; i < storedItems.Count; i++)
            {
                // Make sure item doesn't exist (wasn't deleted)
                if(storedItems[i] == null)
                {
                    continue;
                }

                // Create save data for each inventory item
                string itemSaveString = JsonUtility.ToJson(new InventoryItem_Save(
                    storedItems[i].objectAssetPath,
                    storedItems[i].amount,
                    storedItems[i].isInfinite,
                    i,
                    storedItems[i].durability), true);
                // File names come from the item's display name, made file-safe by SaveManager
                // relative to the folder.
                string itemName = SaveManager.Instance.GenerateFilesafeFileName(storedItems[i].objectName, storedItemsDir);
                string itemPath = Path.Combine(storedItemsDir, itemName + SaveManager.Instance.pSaveFileExtension);
                try
                {
                    File.WriteAllText(itemPath, itemSaveString);
                }
                catch (IOException)
                {
                    // Write errors are only logged, and the path is still added to validPaths
                    // below.
                    Debug.LogWarning("Error saving text file: System.IO.IOException");
                }
                SaveManager.Instance.validPaths.Add(itemPath);
            }
        }
    }
}
