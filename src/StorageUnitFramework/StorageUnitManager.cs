/*
 * Spawns, saves, loads and keeps in sync across the Photon room the physical storage units
 * parented under storageUnitContainer, plus the inventory storage units kept in their own folders.
 * Every create, destroy or state change is sent as an RPC through pView that carries the unit's
 * GUID as a string, and each receiving client looks the unit up through GUIDManager, so the GUID
 * is the only thing tying the copies together. A client that is not the master asks the master on
 * Awake to replay every existing unit to it, spread over several frames. Saving and loading go
 * through paths and flags held by SaveManager, and loaded units are recreated with their saved
 * GUID through the same create RPC that new units use.
 */
using System.Collections;

using System.Collections.Generic;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;
using System.IO;
using System;
using Game.GUIDSystem;
using Game.Saving;
using Game.Networking;
using Game.Utilities;
using Game.InventoryFramework;
using Game.Interaction;





namespace Game.StorageUnitFramework
{
    public class StorageUnitManager : Singleton<StorageUnitManager>
    {
        #region VARIABLES

        [Header("References")]
        [SerializeField] protected Transform storageUnitContainer;
        /// <summary>
        /// The save, replication and destroy-all passes find units only by searching this object's
        /// children, so a unit parented anywhere else is not saved, replicated or destroyed by
        /// them.
        /// </summary>
        public Transform pStorageUnitContainer { get { return storageUnitContainer; } }

        /// <summary>
        /// Only SaveInventoryStorageUnits searches this container; LoadInventoryStorageUnits spawns
        /// its units from a resource path and does not parent them here itself.
        /// </summary>
        [SerializeField] protected Transform inventoryStorageUnitContainer;
        public Transform pInventoryStorageUnitContainer { get { return inventoryStorageUnitContainer; } }

        /// <summary>
        /// Every RPC this class sends goes through this view, and PUN finds the [PunRPC] methods on
        /// components that share the view's GameObject.
        /// </summary>
        [SerializeField] protected PhotonView pView; //For network replication

        [Header("Prefabs")]
        [SerializeField] protected GameObject storageUnitPrefab;
        public GameObject pStorageUnitPrefab { get { return storageUnitPrefab; } }

        [SerializeField] protected GameObject inventoryStorageUnit;
        public GameObject pInventoryStorageUnitPrefab { get { return inventoryStorageUnit; } }

        #endregion



        #region CORE


        protected override void Awake()
        {
            base.Awake();


            // The master already holds every unit, so only other clients ask for a replay. The
            // local actor number is sent so the master can target its replies at this player
            // alone.
            if (!PhotonNetwork.IsMasterClient)   //If we are not the master, fetch the replicated list of storage units from the master client
            {

                pView.RPC("ReplicateStorageUnitsToPlayer", RpcTarget.MasterClient, PhotonNetwork.LocalPlayer.ActorNumber);

            }
            


        }

        protected virtual void Update()
        {
            if(Input.GetMouseButtonDown(0))
            {

                // GetComponentInParent also checks the hovered object itself, so clicking either
                // the unit's root or any child collider starts the drag.
                if (InteractionManager.Instance.pHoveredInteractableObject != null && InteractionManager.Instance.pHoveredInteractableObject.GetComponentInParent<StorageUnit>() != null)
                {
                    

                    InteractionManager.Instance.pHoveredInteractableObject.GetComponentInParent<StorageUnit>().DragStart();
                }

            }
        }



        public void Save()
        {
            // Unlike SaveStorageUnits_ASync, this saves every child unit without calling
            // IsSaveNecessary or GenerateSaveFile first, all in one frame.
            StorageUnit[] storageUnits = storageUnitContainer.GetComponentsInChildren<StorageUnit>();

            for (int i = 0; i < storageUnits.Length; i++)
            {
                try
                {
                    storageUnits[i].Save();
                }
                catch//If the save fails, at least try the others
                {
                    Debug.LogWarning("Failed saving storage unit");
                }
                
            }
        }


        /// <summary>
        /// Works in two phases. The first loop builds save data for every unit that needs it, all
        /// within one frame, so the snapshots match one another. The second loop writes them out 10
        /// per frame: with 25 units it saves 10, yields, saves 10, yields, then saves 5, and then
        /// sets SaveManager.storageUnitsSaved.
        /// </summary>
        public IEnumerator SaveStorageUnits_ASync()
        {

            StorageUnit[] storageUnits = storageUnitContainer.GetComponentsInChildren<StorageUnit>();

            List<StorageUnit> storageUnitsToSave = new List<StorageUnit>();

            for (int i = 0; i < storageUnits.Length; i++)
            {
                // A destroyed unit compares equal to null under Unity's overloaded equality, so
                // this skips units destroyed since the children were gathered.
                if (storageUnits[i] != null)
                {
                    if (storageUnits[i].IsSaveNecessary())
                    {
                        storageUnits[i].GenerateSaveFile();
                           
                        storageUnitsToSave.Add(storageUnits[i]);
  
                    }
                }
            }

            int savesPerFrame = 10;
            int savesThisFrame = 0;
            for (int i = 0; i < storageUnitsToSave.Count; i++)
            {

                storageUnitsToSave[i].Save();

                savesThisFrame++;

                if(savesThisFrame >= savesPerFrame)
                {
                    savesThisFrame = 0;
                    yield return new WaitForEndOfFrame();
                }


            }



            Debug.Log("Storage units saved");
            SaveManager.Instance.storageUnitsSaved = true;


        }




        /// <summary>
        /// Recreates one storage unit per file in the save folder. batchIndex is incremented before
        /// the check, so the first yield comes before the fifth file (i = 4) and later ones come
        /// every five files (i = 9, 14, ...). The first frame therefore handles 4 files and each
        /// later frame handles 5.
        /// </summary>
        public IEnumerator Load_ASync()
        {



            string[] storageUnitFiles = Directory.GetFiles(SaveManager.Instance.storageUnitsSavePath);

            int BATCHCOUNT = 5;

            int batchIndex = 0;

            for (int i = 0; i < storageUnitFiles.Length; i++)
            {
                batchIndex++;

                if(batchIndex >= BATCHCOUNT)
                {
                    batchIndex = 0;
                    yield return new WaitForEndOfFrame();
                }


                // The file may be removed between listing and reading, so existence is checked
                // again before ReadAllText.
                string path = Path.Combine(SaveManager.Instance.storageUnitsSavePath, storageUnitFiles[i]);

                if (!File.Exists(path))
                {
                    Debug.LogWarning("StorageUnit save file not found.");
                    continue;
                }
                

                string data = File.ReadAllText(path);


                StorageUnit_Save save = null;

                try
                {
                    // JsonUtility.FromJson throws ArgumentException on malformed JSON, and the
                    // catch skips that file. IO errors from ReadAllText are not caught here.
                    save = JsonUtility.FromJson<StorageUnit_Save>(data);
                }
                catch (ArgumentException)
                {
                    Debug.LogWarning("StorageUnitManager Load: Failed to load storageunit save from file.");
                    continue;
                }


                // A unit is recreated only when its saved GUID is valid and nothing with that GUID
                // is registered yet, so a unit already in the scene is not duplicated. The
                // networked create handler repeats both checks on every client.
                if(GUIDManager.Instance.IsGUIDValid(save.GUID) && !GUIDManager.Instance.IsGUIDAlreadyRegistered(new Guid(save.GUID)))
                {


                    // For a blacklisted asset path no unit is spawned; this code only logs the
                    // path and leaves the file in place.
                    if (GameManager.Instance.IsItemBlacklisted(save.storedObjectAssetPath))
                    {
                        Debug.LogWarning("Item (" + save.storedObjectAssetPath + ") is blacklisted. Removing.");
                    }
                    else
                    {
                        // Passing the saved GUID keeps the unit's identity across sessions. Start
                        // force and torque are zero, so the unit comes back with only its saved
                        // velocities.
                        StorageUnitManager.Instance.CreateStorageUnit(save.storedObjectAssetPath, save.storedObjectDurability, save.position, save.rotation, save.velocity, save.angularVelocity, Vector3.zero, Vector3.zero, save.canDespawn, save.GUID);
                    }

                }

            }
            


            SaveManager.Instance.storageUnitsLoaded = true;


        }







        /// <summary>
        ///  Saves all inventory storageunits
        /// </summary>
        public void SaveInventoryStorageUnits()
        {
            InventoryStorageUnit[] storageUnits = inventoryStorageUnitContainer.GetComponentsInChildren<InventoryStorageUnit>();

            List<InventoryStorageUnit> storageUnitsToSave = new List<InventoryStorageUnit>();

            for (int i = 0; i < storageUnits.Length; i++)
            {
                if (storageUnits[i].IsSaveNecessary())
                {
                    storageUnits[i].GenerateSaveFiles();

                    storageUnitsToSave.Add(storageUnits[i]);

                }
            }


            for(int i = 0; i < storageUnitsToSave.Count; i++)
            {
                storageUnitsToSave[i].Save();
            }

        }


        /// <summary>
        ///     Loads all the saved inventory storageunits
        /// </summary>
        public void LoadInventoryStorageUnits()
        {
            // Each subfolder holds one unit: a data file named inventorystorageunitdata plus the
            // save extension, and a StoredItems folder with one file per item. The outer try wraps
            // each folder, so a failure logs a warning and loading moves on to the next folder.
            string[] storageUnitFolders = Directory.GetDirectories(SaveManager.Instance.inventoryStorageUnitsSavePath);


            for(int i = 0; i < storageUnitFolders.Length; i++)
            {
                try
                {
                    string inventoryStorageUnitFolderPath = Path.Combine(SaveManager.Instance.inventoryStorageUnitsSavePath, storageUnitFolders[i]);

                    string path = Path.Combine(inventoryStorageUnitFolderPath, "inventorystorageunitdata" + SaveManager.Instance.pSaveFileExtension);

                    if (!File.Exists(path))
                    {
                        Debug.LogWarning("InventoryStorageUnit data file not found.");
                        continue;
                    }
                     

                    string data = File.ReadAllText(path);


                    InventoryStorageUnit_Save save = null;

                    try
                    {
                        save = JsonUtility.FromJson<InventoryStorageUnit_Save>(data);
                    }
                    catch (ArgumentException)
                    {
                        Debug.LogWarning("StorageUnitManager Load: Failed to load inventorystorageunit save file.");
                        continue;
                    }


                    // PhotonNetwork.InstantiateRoomObject creates an object owned by the room, not
                    // by a player, and PUN accepts it only from the master client.
                    InventoryStorageUnit unit = PhotonNetwork.InstantiateRoomObject("StorageUnits/DeathStorageUnit", save.position, save.rotation).GetComponent<InventoryStorageUnit>();


                    // Stays "Player" unless Steam is up and logged on, owner_SteamID parses as a
                    // UInt64, and Steam returns a non-empty persona name. A parse failure is
                    // caught by the inner catch, so loading goes on with the default name.
                    string ownerName = "Player";


                    if(SteamManager.Initialized && Steamworks.SteamUser.BLoggedOn())
                    {



                        try
                        {
                            Steamworks.CSteamID steamID = new Steamworks.CSteamID(System.UInt64.Parse(save.owner_SteamID));


                            if (Steamworks.SteamFriends.GetFriendPersonaName(steamID) != string.Empty)
                            {
                                ownerName = Steamworks.SteamFriends.GetFriendPersonaName(steamID);
                                
                            }
                        }
                        catch
                        {
                            Debug.LogWarning("Unable to parse InventoryStorageUnit owner name");
                        }


                    }

                    unit.gameObject.GetComponent<Rigidbody>().velocity = save.velocity;
                    unit.gameObject.GetComponent<Rigidbody>().angularVelocity = save.angularVelocity;




                    //We have to load the stored items into the new unit
                    List<string> storedItemSaveFilesSerialized = new List<string>();


                    // CreateDirectory does nothing when the folder exists; otherwise it creates
                    // it, so GetFiles below finds an empty folder for a unit with no stored items
                    // and does not throw.
                    Directory.CreateDirectory(Path.Combine(inventoryStorageUnitFolderPath, "StoredItems"));

                    string storedItemsFolderPath = Path.Combine(inventoryStorageUnitFolderPath, "StoredItems");

                    string[] storedItemFiles = Directory.GetFiles(storedItemsFolderPath);
                    for (int x = 0; x < storedItemFiles.Length; x++)
                    {
                        string filePath = Path.Combine(storedItemsFolderPath, storedItemFiles[x]);

                        if (File.Exists(filePath))
                        {
                            // Each item file's raw text goes to Setup unparsed, in the order
                            // Directory.GetFiles returns.
                            string serializedSeed = File.ReadAllText(filePath);
                            storedItemSaveFilesSerialized.Add(serializedSeed);
                        }
                    }


                    string[] itemSaveFilesSerialized = storedItemSaveFilesSerialized.ToArray();


                    // Setup runs before SetGUID, so the unit is filled with its owner and items
                    // before it takes on its saved GUID.
                    unit.Setup(save.owner_SteamID, ownerName, itemSaveFilesSerialized);


                    unit.SetGUID(save.GUID);


                }
                catch
                {
                    Debug.LogWarning("Inventory storage unit load failed");
                }

                




            }


        }







        /// <summary>
        /// Runs on every client the RPC reaches and builds a local, non-Photon copy under
        /// storageUnitContainer. Rejecting invalid or already-registered GUIDs means a repeated
        /// message, such as a replay to a client that already has the unit, does not spawn a second
        /// copy.
        /// </summary>
        [PunRPC]
        protected void CreateStorageUnit_Networked(string assetPath, float durability, Vector3 pos, Quaternion rot, Vector3 velocity, Vector3 angularVelocity, Vector3 startForce, Vector3 startTorque, bool enableDespawning, string GUID)
        {

            if (!GUIDManager.Instance.IsGUIDValid(GUID))
            {
                Debug.LogWarning("CreateStorageUnit_Networked: GUID not valid!");

                return;
            }
            if (GUIDManager.Instance.IsGUIDAlreadyRegistered(new Guid(GUID)))
            {
                Debug.LogWarning("CreateStorageUnit_Networked: GUID already registered.");
                return;
            }   





            GameObject g = Instantiate(pStorageUnitPrefab, pos, rot, storageUnitContainer);


            g.GetComponent<StorageUnit>().SetStoredObject(assetPath, false, 1, durability);

            g.GetComponent<Rigidbody>().velocity = velocity;


            // A zero vector means no start force, so AddForce is skipped; the same holds for
            // torque below.
            if(startForce != Vector3.zero)
            {
                g.GetComponent<Rigidbody>().AddForce(startForce);
            }

            if(startTorque != Vector3.zero)
            {
                g.GetComponent<Rigidbody>().AddTorque(startTorque);
            }

            if(enableDespawning)
            {
                g.GetComponent<StorageUnit>().EnableDespawning();
            }

            g.GetComponent<StorageUnit>().SetGUID(GUID);

        }


        

        /// <summary>
        /// The GUID is made once on the caller and sent to all clients, including the caller, so
        /// every copy registers the same identity. Velocities, forces and despawning are left at
        /// zero and false.
        /// </summary>
        public void CreateStorageUnit(string assetPath, float durability, Vector3 pos, Quaternion rot)
        {
            string GUID = GUIDManager.Instance.GenerateUniqueGUID().ToString();

            pView.RPC("CreateStorageUnit_Networked", RpcTarget.All, assetPath, durability, pos, rot, Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero, false, GUID);//pass the generated guid so that the incrementors stay synced
        }



        public void CreateStorageUnit(string assetPath, float durability, Vector3 pos, Quaternion rot, Vector3 velocity, Vector3 angularVelocity, Vector3 startForce, Vector3 startTorque, bool enableDespawning, string GUID = "")
        {
            // An empty string means "make a new GUID". Any other value is sent as is, which is how
            // Load_ASync restores saved identities.
            if(GUID == "")
            {
                GUID = GUIDManager.Instance.GenerateUniqueGUID().ToString();
                
            }

            pView.RPC("CreateStorageUnit_Networked", RpcTarget.All, assetPath, durability, pos, rot, velocity, angularVelocity, startForce, startTorque, enableDespawning, GUID);

        }


        /// <summary>
        /// Sends the create RPC to one player, with no start force or torque. GetPlayer returns
        /// null when that actor number is not in the room, and then nothing is sent.
        /// </summary>
        public void CreateStorageUnit_Targeted(string assetPath, float durability, Vector3 pos, Quaternion rot, Vector3 velocity, Vector3 angularVelocity, bool enableDespawning, string GUID, int playerNumber)
        {
            Photon.Realtime.Player player = PhotonNetwork.CurrentRoom.GetPlayer(playerNumber);

            if(player != null)
            {
                pView.RPC("CreateStorageUnit_Networked", player, assetPath, durability, pos, rot, velocity, angularVelocity, Vector3.zero, Vector3.zero, enableDespawning, GUID);
            }
            

        }



        
        public void DestroyStorageUnit(string GUID)
        {
            // Broadcast to all clients, including the caller, so each destroys its own local copy
            // through the handler below.
            pView.RPC("DestroyStorageUnit_Networked", RpcTarget.All, GUID);
        }

        [PunRPC]
        protected void DestroyStorageUnit_Networked(string GUID)
        {
            if (!GUIDManager.Instance.IsGUIDValid(GUID))
            {
                return;
            }
            // The second condition uses Unity's implicit bool on the looked-up object, so a unit
            // that is registered but already destroyed is skipped.
            if (GUIDManager.Instance.IsGUIDAlreadyRegistered(new Guid(GUID)) && GUIDManager.Instance.GetObject<StorageUnit>(new Guid(GUID)))
            {
                GUIDManager.Instance.GetObject<StorageUnit>(new Guid(GUID)).Destroy_Networked();
            }
        }








        public void SetStorageUnitPosition(StorageUnit unit, Vector3 pos)
        {
            // Sent to RpcTarget.All, so the caller's own copy is moved by its own handler, like
            // every other client's. The rotation and velocity setters below work the same way.
            pView.RPC("SetStorageUnitPosition_Networked", RpcTarget.All, unit.GUID.ToString(), pos);
        }

        [PunRPC]
        protected void SetStorageUnitPosition_Networked(string unitGUID, Vector3 pos)
        {
            // If this client has no unit with that GUID, it logs a warning and ignores the
            // message.
            if (GUIDManager.Instance.GetObject<StorageUnit>(new Guid(unitGUID)) == null)
            {
                Debug.LogWarning("Storage unit not found!");
                return;
            }

            GUIDManager.Instance.GetObject<StorageUnit>(new Guid(unitGUID)).transform.position = pos;

        }



        public void SetStorageUnitRotation(StorageUnit unit, Quaternion rot)
        {
            pView.RPC("SetStorageUnitRotation_Networked", RpcTarget.All, unit.GUID.ToString(), rot);
        }

        [PunRPC]
        protected void SetStorageUnitRotation_Networked(string unitGUID, Quaternion rot)
        {
            if (GUIDManager.Instance.GetObject<StorageUnit>(new Guid(unitGUID)) == null)
            {
                Debug.LogWarning("Storage unit not found!");
                return;
            }

            GUIDManager.Instance.GetObject<StorageUnit>(new Guid(unitGUID)).transform.rotation = rot;
        }












        public void SetStorageUnitVelocity(StorageUnit unit, Vector3 vel)
        {
            pView.RPC("SetStorageUnitVelocity_Networked", RpcTarget.All, unit.GUID.ToString(), vel);
        }

        [PunRPC]
        protected void SetStorageUnitVelocity_Networked(string unitGUID, Vector3 vel)
        {
            if (GUIDManager.Instance.GetObject<StorageUnit>(new Guid(unitGUID)) == null)
            {
                Debug.LogWarning("Storage unit not found!");
                return;
            }

            GUIDManager.Instance.GetObject<StorageUnit>(new Guid(unitGUID)).rb.velocity = vel;
        }

        /// <summary>
        /// Goes to SetStorageUnitForce_Networked, which adds the force on each client's own
        /// Rigidbody, so each copy simulates the push on its own.
        /// </summary>
        public void AddStorageUnitForce(StorageUnit unit, Vector3 force)
        {
            pView.RPC("SetStorageUnitForce_Networked", RpcTarget.All, unit.GUID.ToString(), force);
        }

        [PunRPC]
        protected void SetStorageUnitForce_Networked(string unitGUID, Vector3 force)
        {
            if (GUIDManager.Instance.GetObject<StorageUnit>(new Guid(unitGUID)) == null)
            {
                Debug.LogWarning("Storage unit not found!");
                return;
            }

            GUIDManager.Instance.GetObject<StorageUnit>(new Guid(unitGUID)).GetComponent<Rigidbody>().AddForce(force);

        }





        public void SetStorageUnitDragging(StorageUnit unit, bool interacting)
        {
            // Uses RpcTarget.Others, so the calling client's own unit is not changed by this call;
            // only remote copies get the dragging state.
            pView.RPC("SetStorageUnitDragging_Networked", RpcTarget.Others, unit.GUID.ToString(), interacting);
        }


        [PunRPC]
        protected void SetStorageUnitDragging_Networked(string unitGUID, bool interacting)
        {
            if (GUIDManager.Instance.GetObject<StorageUnit>(new Guid(unitGUID)) == null)
            {
                Debug.LogWarning("Storage unit not found!");
                return;
            }

            GUIDManager.Instance.GetObject<StorageUnit>(new Guid(unitGUID)).SetIsDragging(interacting);
        }











        public void DestroyAllStorageUnits()
        {
            // Only the master client runs this; on other clients it returns at once.
            if(!PhotonNetwork.IsMasterClient)
            {
                return;
            }


            StorageUnit[] units = storageUnitContainer.GetComponentsInChildren<StorageUnit>();


            foreach(StorageUnit u in units)//Foreach so that we can ignore the networking manager only existing on master client flag
            {
                u.Destroy();
            }
        }







        [PunRPC]
        protected void ReplicateStorageUnitsToPlayer(int plrNumber)
        {

            // The RPC handler returns at once and hands the work to a coroutine, so a large scene
            // is replayed over several frames.
            StartCoroutine(ReplicateStorageUnitsToPlayer_Staggered(plrNumber));

        }


        /// <summary>
        /// Replays each unit to one player, up to ReplicationManager.storageUnitsPerFrame per
        /// frame. With 23 units and a limit of 10 it yields after the 10th and 20th, sends the last
        /// 3 on the third frame, and then reports completion through SendStorageUnitsReplicated. A
        /// limit of 0 or less yields after every unit.
        /// </summary>
        protected IEnumerator ReplicateStorageUnitsToPlayer_Staggered(int plrNumber)
        {
            StorageUnit[] units = StorageUnitManager.Instance.pStorageUnitContainer.GetComponentsInChildren<StorageUnit>();
            int callsThisFrame = 0;

            for (int i = 0; i < units.Length; i++)
            {

                units[i].ReplicateStorageUnitToPlayer(plrNumber);

                callsThisFrame++;

                if (callsThisFrame >= ReplicationManager.Instance.storageUnitsPerFrame)
                {
                    callsThisFrame = 0;
                    yield return new WaitForEndOfFrame();
                }


            }

            ReplicationManager.Instance.SendStorageUnitsReplicated(plrNumber);

        }

        #endregion
    }
}
