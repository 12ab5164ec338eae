/*
 * Runs on every player object spawned through Photon and splits its behaviour by ownership. On the
 * owning client it keeps the control scripts, announces the player's name, ID and colour with
 * buffered RPCs, and loads saved data. On other clients it strips the local-only components and
 * shows a name tag and landing animation instead. Most public methods are thin senders whose
 * [PunRPC] partner does the work, on all clients, on the owner, or on the master client. Save and
 * inventory data travel as JSON strings, and item lists are collected one RPC at a time, then
 * applied together when PushInventoryData arrives.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using Steamworks;
using Photon.Realtime;
using UnityEngine.UI;
using UnityEngine;

using Game.Utilities;
using Game.Player;
using Game.UI;
using Game.Saving;
using Game.TimeManagement;
using Game.InventoryFramework;

namespace Game.Networking
{
    public class NetworkedPlayer : MonoBehaviourPunCallbacks
    {
        #region Private Fields

        /// <summary>
        /// Distance in world units from the local PlayerCamera within which a remote player's name
        /// tag is shown, checked every frame in Update.
        /// </summary>
        [Header("Settings")]
        [SerializeField]
        protected float nameDisplayRange = 50.0f;

        /// <summary>
        /// Set only through the SetPlayerID RPC: the Steam ID as text when Steam is initialized,
        /// otherwise "Player". Start uses it as the load key on non-master owners.
        /// </summary>
        protected string steamID = string.Empty;
        protected string playerName = string.Empty;
        /// <summary>
        /// View ID of the PhotonView this player is parented to, or -1 for PlayerContainer;
        /// PushPlayerData sends it so a requester's copy ends up attached to the same object.
        /// </summary>
        protected int playerParentViewID = -1;

        /// <summary>
        /// Name pool used by Awake only when Steam is not initialized; one entry is picked at
        /// random as the display name.
        /// </summary>
        protected string[] randomNames = new string[] { "Bob", "John", "Jimmy", "Jimothy", "Tim", "Tyler", "Will", "Joel", "Cody", "Adam", "Eve",
        "Jesus", "Dude", "Sully", "Wazowski", "Steve", "Rick", "James", "Dolores", "Ford", "Jamie", "Booker", "Elizabeth", "Bill", "Peter", "Ripley", "Mortimer", "Francis",
        "Tylah", "Andrew", "Jack"};

        /// <summary>
        /// Each Provide...ItemSaveString RPC appends one parsed entry here, and both lists are
        /// handed to Inventory.Load together by PushInventoryData.
        /// </summary>
        protected List<HotbarItem_Save> hotbarItems = new List<HotbarItem_Save>();
        protected List<InventoryItem_Save> inventoryItems = new List<InventoryItem_Save>();

        #endregion
        #region Public Fields

        /// <summary>
        /// Assigned in Awake only on the client whose photonView.IsMine is true.
        /// </summary>
        [Tooltip("The local player instance. Use this to know if the local player is represented in the Scene")]
        public static GameObject LocalPlayerInstance;

        /// <summary>
        /// On remote copies DisableLocalScripts destroys pcont, pmove, the camera's GameObject,
        /// phealth, intManager, armCont and cc, so these references are only usable where
        /// photonView.IsMine.
        /// </summary>
        [Header("References")]
        [SerializeField]
        protected Game.Player.PlayerControl pcont;
        [SerializeField]
        protected PlayerMovement pmove;
        [SerializeField]
        protected PlayerCamera pcam;
        [SerializeField]
        protected Game.Player.PlayerHealth phealth;
        [SerializeField]
        protected Game.Interaction.InteractionManager intManager;
        [SerializeField]
        protected Game.AnimationFramework.ArmController armCont;
        [SerializeField]
        protected GameObject body;
        [SerializeField]
        protected Text nameText;
        [SerializeField]
        protected CharacterController cc;
        [SerializeField]
        protected Animator bodyAnim;
        /// <summary>
        /// Collision volume other players touch: GameSettingsLoaded makes it solid only with pvp
        /// on, and SetIsDead deactivates its GameObject while the player is dead.
        /// </summary>
        [SerializeField]
        protected Collider remotePlayerCollider;
        [SerializeField]
        protected AudioSource burnSound;

        /// <summary>
        /// Instantiated by CreateRagdoll on every client when this player dies.
        /// </summary>
        [Header("Prefabs")]

        [SerializeField]
        protected GameObject ragdollPrefab;

        public string pSteamID
        {
            get { return steamID; }
        }
        public string pPlayerName
        {
            get { return playerName; }
        }

        /// <summary>
        /// Changed only by the SetIsDead RPC so all copies agree; it hides the remote name tag and
        /// blocks FlinchCamera_Local.
        /// </summary>
        public bool isDead
        {
            get; protected set;
        }

        /// <summary>
        /// Written on all clients by SetReadyToSleep_Networked.
        /// </summary>
        protected bool readyToSleep;
        public bool pReadyToSleep
        {
            get { return readyToSleep; }
        }

        /// <summary>
        /// Seconds a remote copy has been off the ground, summed in Update; any value above zero at
        /// the next grounded frame fires Land once.
        /// </summary>
        protected float airTime;
        /// <summary>
        /// Last point broadcast by SetMostRecentPosPoint; Awake starts it at Vector3.zero.
        /// </summary>
        public Vector3 mostRecentPositionHistoryPoint
        {
            get; protected set;
        }

        protected bool playingBurnSound;
        protected float timeSinceBurnSoundStart;

        #endregion

        #region MonoBehaviour Callbacks

        protected void Awake()
        {
            // The owner disables its own body colliders, while remote copies lose the local-only
            // scripts first and have their Body hierarchy moved to layer 0.
            if (photonView.IsMine)
            {
                LocalPlayerInstance = gameObject;
                foreach (Collider col in body.GetComponentsInChildren<Collider>())
                {
                    col.enabled = false;
                }
            }
            else
            {
                DisableLocalScripts();
                SetLayerRecursively(transform.Find("Body").gameObject, 0);
            }

            isDead = false;

            // Name and ID go out with AllBuffered, so players who join later also receive them
            // when this object is created on their side.
            if (SteamManager.Initialized)
            {
                if (photonView.IsMine)
                {
                    photonView.RPC("SetPlayerName", RpcTarget.AllBuffered, new object[] { SteamFriends.GetPersonaName() });
                    PhotonNetwork.LocalPlayer.NickName = SteamFriends.GetPersonaName();
                    photonView.RPC("SetPlayerID", RpcTarget.AllBuffered, new object[] { SteamUser.GetSteamID().ToString() });
                }
            }
            else
            {
                if (photonView.IsMine)
                {
                    photonView.RPC("SetPlayerID", RpcTarget.AllBuffered, new object[] { "Player" });

                    // Random.Range with int bounds excludes the maximum, so with the 31 names here
                    // the index runs from 0 to 30.
                    string randomName = randomNames[UnityEngine.Random.Range(0, randomNames.Length)];
                    photonView.RPC("SetPlayerName", RpcTarget.AllBuffered, new object[] { randomName });
                    PhotonNetwork.LocalPlayer.NickName = randomName;
                }
            }

            // request game data from master client
            if (!PhotonNetwork.IsMasterClient && photonView.IsMine)
                photonView.RPC("PushGameDataToPlayer", RpcTarget.MasterClient, new object[] { PhotonNetwork.LocalPlayer.ActorNumber });

            // Every player starts under the scene object named PlayerContainer;
            // SetPlayerParent_Networked returns it there when given -1.
            transform.SetParent(GameObject.Find("PlayerContainer").transform);

            // The owner never shows its own name tag; remote copies show the name received so far.
            if (photonView.IsMine)
                nameText.enabled = false;
            else
                RefreshNameText();

            mostRecentPositionHistoryPoint = Vector3.zero; // default starting pos
        }
        /// <summary>
        /// Settings may already be loaded when this runs, so it either calls GameSettingsLoaded now
        /// or subscribes to run it once they arrive.
        /// </summary>
        protected virtual void Start()
        {
            if (GameManager.Instance.gameSettingsLoaded)
                GameSettingsLoaded();
            else
                GameManager.Instance.onGameSettingsLoaded += GameSettingsLoaded;

            if (photonView.IsMine)
            {
                // The master client loads its own data under the key "Player", while other owners
                // use steamID.
                if (PhotonNetwork.IsMasterClient)
                    SaveManager.Instance.RetrievePlayerData("Player");
                else
                    SaveManager.Instance.RetrievePlayerData(steamID);

                // The colour index comes from PlayerPrefs key PlayerColorIndex (0 when unset) and
                // is buffered so late joiners colour the body too; arm colour is applied locally
                // only.
                photonView.RPC("SetPlayerColor", RpcTarget.AllBuffered, PlayerPrefs.GetInt("PlayerColorIndex"));
                armCont.SetArmsColor(PlayerPrefs.GetInt("PlayerColorIndex"));
            }
            else
            {
                // request item and location data from player
                if (!PhotonNetwork.IsMasterClient)
                    photonView.RPC("PushPlayerData", RpcTarget.MasterClient, new object[] { PhotonNetwork.LocalPlayer.ActorNumber });

                // Remote copies play the landing animation once as they appear.
                bodyAnim.SetTrigger("Land");
            }

            TimeManager.Instance.PushTimeUpdate();

            // show joined message
            if (PhotonNetwork.IsMasterClient)
            {
                // Only the master posts the join message, and only for other players' objects, so
                // its own player is never announced.
                if (!photonView.IsMine)
                    ChatSystem.Instance.CreateSystemMessage(playerName + " joined the game", true);
            }

            // Every other client rebuilds its player list once this object has started.
            photonView.RPC("PlayerListUpdate_Networked", RpcTarget.Others);
        }

        /// <summary>
        /// Owner and remote copies take the same rule: with pvp on, the remote collider is solid;
        /// with pvp off, it becomes a trigger and every body collider is disabled.
        /// </summary>
        protected void GameSettingsLoaded()
        {
            if (photonView.IsMine)
            {
                if (GameManager.Instance.pvp)
                    remotePlayerCollider.isTrigger = false;
                else
                {
                    remotePlayerCollider.isTrigger = true;
                    foreach (Collider col in body.GetComponentsInChildren<Collider>())
                    {
                        col.enabled = false;
                    }
                }
            }
            else
            {
                if (GameManager.Instance.pvp)
                    remotePlayerCollider.isTrigger = false;
                else
                {
                    remotePlayerCollider.isTrigger = true;
                    foreach (Collider col in body.GetComponentsInChildren<Collider>())
                    {
                        col.enabled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Only remote copies do anything here: the name tag follows distance to the local camera
        /// and death state, and the body animator follows isGrounded.
        /// </summary>
        protected void Update()
        {
            if (!photonView.IsMine)
            {
                // display name above players head
                if (Vector3.Distance(transform.position, PlayerCamera.Instance.transform.position) < nameDisplayRange
                    && !isDead && !photonView.IsMine)
                    nameText.enabled = true;
                else
                    nameText.enabled = false;
            }

            if (!photonView.IsMine)
            {
                // Example: a remote player airborne for 0.4 s has airTime 0.4; on the first
                // grounded frame Land fires and airTime returns to 0, so it fires once per
                // landing.
                if (isGrounded())
                {
                    bodyAnim.SetBool("Grounded", true);

                    if (airTime > 0.0f)
                        bodyAnim.SetTrigger("Land");

                    airTime = 0.0f;
                }
                else
                    airTime += Time.deltaTime;
            }
        }

        #endregion

        #region Public Methods

        [PunRPC]
        protected void PlayerListUpdate_Networked()
        {
            NetworkedGameManager.Instance.RefreshPlayerList();
        }

        /// <summary>
        /// Depth-first: sets obj's layer, then recurses into each direct child, so the whole
        /// hierarchy ends on newLayer; a null obj returns at once.
        /// </summary>
        public void SetLayerRecursively(GameObject obj, int newLayer)
        {
            if (null == obj)
                return;

            obj.layer = newLayer;

            foreach (Transform child in obj.transform)
            {
                if (null == child)
                    continue;

                SetLayerRecursively(child.gameObject, newLayer);
            }
        }
        /// <summary>
        /// DestroyImmediate removes these before Awake carries on; the camera loses its whole
        /// GameObject, the others only the component.
        /// </summary>
        protected void DisableLocalScripts()
        {
            DestroyImmediate(pcont);
            DestroyImmediate(pmove);
            DestroyImmediate(pcam.gameObject);
            DestroyImmediate(phealth);
            DestroyImmediate(intManager);
            DestroyImmediate(armCont);
            DestroyImmediate(cc);
        }

        /// <summary>
        /// Called on the owner: the body is hidden everywhere, a ragdoll is spawned on all clients
        /// with the local controller's velocity and the local colour index, then every copy is
        /// marked dead.
        /// </summary>
        public void Died()
        {
            SetBodyActive(false);
            photonView.RPC("CreateRagdoll", RpcTarget.All, new object[] { photonView.ViewID, PlayerMovement.Instance.pController.velocity, PlayerPrefs.GetInt("PlayerColorIndex") });
            photonView.RPC("SetIsDead", RpcTarget.All, new object[] { true });
        }
        public void Respawn()
        {
            SetBodyActive(true);
            photonView.RPC("SetIsDead", RpcTarget.All, new object[] { false });
        }
        /// <summary>
        /// Body visibility is replicated to all clients, not only toggled locally.
        /// </summary>
        public void SetBodyActive(bool active)
        {
            photonView.RPC("SetBodyActive_Networked", RpcTarget.All, new object[] { active });
        }
        [PunRPC]
        public void SetBodyActive_Networked(bool active)
        {
            // The name tag follows body visibility on remote copies only; the owner's stays off
            // either way.
            body.SetActive(active);

            if (active && !photonView.IsMine)
                nameText.enabled = true;
            else
                nameText.enabled = false;
        }

        [PunRPC]
        public void CreateRagdoll(int photonId, Vector3 velocity, int colorIndex)
        {
            // Runs on every client, looking the dead player up by view ID and copying that
            // player's body position, rotation and bone pose onto a new ragdoll.
            GameObject playerObject = PhotonView.Find(photonId).gameObject;

            Transform ragdoll = Instantiate(ragdollPrefab).transform;
            ragdoll.position = playerObject.GetComponent<NetworkedPlayer>().body.transform.position;
            ragdoll.rotation = playerObject.GetComponent<NetworkedPlayer>().body.transform.rotation;

            ReplicateBoneRotations(playerObject.GetComponent<NetworkedPlayer>().body.transform, ragdoll);

            CharacterColorUtility.Instance.ApplyColorToBody(ragdoll.gameObject, colorIndex);

            // Every rigidbody gets the same velocity so the ragdoll keeps the death momentum; it
            // is destroyed after 60 seconds.
            foreach (Rigidbody rb in ragdoll.GetComponentsInChildren<Rigidbody>())
                rb.velocity = velocity;

            Destroy(ragdoll.gameObject, 60f);
        }

        /// <summary>
        /// Children are paired by index and the loop follows dest's child count, so the ragdoll
        /// prefab's bone order and counts must match the body's.
        /// </summary>
        public void ReplicateBoneRotations(Transform source, Transform dest)
        {
            for (int i = 0; i < dest.childCount; i++)
            {
                dest.GetChild(i).rotation = source.GetChild(i).rotation;
                ReplicateBoneRotations(source.GetChild(i), dest.GetChild(i));
            }
        }

        /// <summary>
        /// Pushes NetworkedGameManager game data to new player
        /// </summary>
        [PunRPC]
        public void PushGameDataToPlayer(int playerID)
        {
            // Runs on the master client and replies only to the requesting actor, with the
            // master's own spawn location index.
            Photon.Realtime.Player plr = PhotonNetwork.CurrentRoom.GetPlayer(playerID);

            photonView.RPC("SetGameData", plr, new object[] { PlayerHealth.Instance.pSpawnLocationIndex });
        }

        /// <summary>
        /// Sets game data
        /// </summary>
        [PunRPC]
        protected void SetGameData(int spawnPointIndex)
        {
            PlayerHealth.Instance.SetSpawnLocationIndex(spawnPointIndex);
        }

        /// <summary>
        /// Death always hides the collider; revival shows it again only when pvp is on, and
        /// otherwise leaves it hidden.
        /// </summary>
        [PunRPC]
        protected void SetIsDead(bool _isDead)
        {
            isDead = _isDead;

            if (isDead)
                remotePlayerCollider.gameObject.SetActive(false);
            else
            {
                if (GameManager.Instance.pvp)
                    remotePlayerCollider.gameObject.SetActive(true);
            }
        }

        public void SetReadyToSleep(bool ready)
        {
            photonView.RPC("SetReadyToSleep_Networked", RpcTarget.All, new object[] { ready });
        }
        [PunRPC]
        protected void SetReadyToSleep_Networked(bool ready)
        {
            readyToSleep = ready;
        }

        [PunRPC]
        public void SLEEP()
        {
            // Received by every copy, but only the owner starts the local sleep coroutine.
            if (photonView.IsMine)
            {
                StartCoroutine(PlayerControl.Instance.Sleep());
            }
        }

        [PunRPC]
        protected void SetPlayerName(string name)
        {
            playerName = name;

            RefreshNameText();
        }
        [PunRPC]
        protected void SetPlayerID(string id)
        {
            steamID = id;
        }

        public void RefreshNameText()
        {
            nameText.text = playerName;
        }

        [PunRPC]
        protected void PushPlayerData(int playerID)
        {
            // Answers one requester with this copy's body visibility and parent view ID, so the
            // requester's copy matches this state.
            bool bodyActive = body.gameObject.activeSelf;

            Photon.Realtime.Player plr = PhotonNetwork.CurrentRoom.GetPlayer(playerID);

            photonView.RPC("ReceievePlayerData", plr, new object[] { bodyActive, playerParentViewID });
        }
        [PunRPC]
        protected void ReceievePlayerData(bool bodyActive, int parentViewID)
        {
            body.SetActive(bodyActive);

            // Reuses the live parenting handler, so -1 and unknown view IDs are treated exactly as
            // in SetPlayerParent_Networked.
            SetPlayerParent_Networked(parentViewID);
        }

        /// <summary>
        /// Writes save data for player to master client
        /// </summary>
        public void WritePlayerData(string playerID, string saveString)
        {
            // Save files are written only on the master client; each writer here sends its strings
            // there through a matching _Networked RPC.
            photonView.RPC("WritePlayerData_Networked", RpcTarget.MasterClient, new object[] { playerID, saveString });
        }
        [PunRPC]
        protected void WritePlayerData_Networked(string playerID, string saveString)
        {
            SaveManager.Instance.WritePlayerData(playerID, saveString);
        }


        /// <summary>
        /// Writes inventory item to player file on the master client
        /// </summary>
        public void WritePlayerInventoryItem(string playerID, string fileName, string saveString)
        {
            photonView.RPC("WritePlayerInventoryItem_Networked", RpcTarget.MasterClient, new object[] { playerID, fileName, saveString });
        }
        [PunRPC]
        protected void WritePlayerInventoryItem_Networked(string playerID, string fileName, string saveString)
        {
            SaveManager.Instance.WriteInventoryItem(playerID, fileName, saveString);
        }


        /// <summary>
        /// Writes hotbar item to player file on the master client
        /// </summary>
        public void WritePlayerHotbarItem(string playerID, string fileName, string saveString)
        {
            photonView.RPC("WritePlayerHotbarItem_Networked", RpcTarget.MasterClient, new object[] { playerID, fileName, saveString });
        }
        [PunRPC]
        protected void WritePlayerHotbarItem_Networked(string playerID, string fileName, string saveString)
        {
            SaveManager.Instance.WriteHotbarItem(playerID, fileName, saveString);
        }


        /// <summary>
        /// Removes inventory and hotbar files for player on the master client
        /// </summary>
        public void RemoveInventoryAndHotbarFiles(string playerID)
        {
            photonView.RPC("RemoveInventoryAndHotbarFiles_Networked", RpcTarget.MasterClient, new object[] { playerID });
        }
        [PunRPC]
        protected void RemoveInventoryAndHotbarFiles_Networked(string playerID)
        {
            SaveManager.Instance.RemoveInventoryAndHotbarFiles(playerID);
        }


        /// <summary>
        /// Loads received player save data, or sets up a new player when there is none
        /// </summary>
        [PunRPC]
        public void ProvidePlayerSaveString(string saveString)
        {
            // An empty string means the player has no save: they are placed at the spawn point,
            // given four of each starter item, put at tutorial stage 0 and shown the boot screen.
            if (saveString != string.Empty)
            {
                Player_Save recievedData = null;
                try
                {
                    recievedData = JsonUtility.FromJson<Player_Save>(saveString);
                }
                catch (ArgumentException)
                {
                    Debug.LogWarning("SaveManager LoadPlayer: Failed to load player save file due to invalid text format.");
                }

                // Malformed JSON is only logged, leaving recievedData null and the player
                // unloaded.
                if (recievedData != null)
                {
                    PlayerControl.Instance.Load(recievedData);
                }
            }
            else
            {
                PlayerMovement.Instance.transform.position = PlayerHealth.Instance.SpawnPoint.position;
                PlayerMovement.Instance.transform.rotation = PlayerHealth.Instance.SpawnPoint.rotation;

                Inventory.Instance.AddItemToInventory("Sustenance/CoolantShot/CoolantShot", 4, false, false, 0, false);
                Inventory.Instance.AddItemToInventory("Sustenance/PowerShot/PowerShot", 4, false, false, 0, false);

                TutorialSystem.Instance.SetStage(0);

                DeathScreen.Instance.ShowBootScreen_AfterLoad();
            }
        }

        /// <summary>
        /// Receives a hotbar item save string sent via RPC
        /// </summary>
        [PunRPC]
        public void ProvideHotbarItemSaveString(string saveString)
        {
            HotbarItem_Save recievedData = null;
            recievedData = JsonUtility.FromJson<HotbarItem_Save>(saveString);

            // Items accumulate here until PushInventoryData applies the whole set.
            hotbarItems.Add(recievedData);
        }
        /// <summary>
        /// Receives an inventory item save string sent via RPC
        /// </summary>
        [PunRPC]
        public void ProvideInventoryItemSaveString(string saveString)
        {
            InventoryItem_Save recievedData = null;
            recievedData = JsonUtility.FromJson<InventoryItem_Save>(saveString);

            inventoryItems.Add(recievedData);
        }

        /// <summary>
        /// Called after providing each inventory item save string from RPC
        /// </summary>
        [PunRPC]
        public void PushInventoryData()
        {
            // Applies every hotbar and inventory entry received so far in one Load call.
            Inventory.Instance.Load(hotbarItems, inventoryItems);
        }

        /// <summary>
        ///  Requests all player sava data is written to the master client
        /// </summary>
        [PunRPC]
        public void RequestPlayerSave()
        {
            // Saves player state, then inventory, on whichever client receives this RPC.
            PlayerControl.Instance.Save();
            Inventory.Instance.SaveInventory();
        }

        // INTERACTION REQUESTS

        public void SetMovementConstricted(bool constricted)
        {
            // These interaction requests all target photonView.Owner, so any client can trigger
            // them, but the effect runs on the owner's local singletons.
            photonView.RPC("SetMovementConstricted_Networked", photonView.Owner, new object[] { constricted });
        }
        [PunRPC]
        protected void SetMovementConstricted_Networked(bool constricted)
        {
            PlayerMovement.Instance.movementConstricted = constricted;
        }

        public void FlashDamageOverlay()
        {
            photonView.RPC("FlashDamageOverlay_Networked", photonView.Owner);
        }
        [PunRPC]
        protected void FlashDamageOverlay_Networked()
        {
            HUDSystem.Instance.FlashDamageOverlay();
        }

        public void ChangeHealth(float amount)
        {
            photonView.RPC("ChangeHealth_Networked", photonView.Owner, new object[] { amount });
        }
        [PunRPC]
        protected void ChangeHealth_Networked(float amount)
        {
            Game.Player.PlayerHealth.Instance.ChangeHealth(amount);
        }

        public void SetMostRecentPosPoint(Vector3 point)
        {
            // A point counts as fresh only at 0.5 units or more from the last one: moving from
            // (0,0,0) to (0.3,0,0) sends nothing, while (0.6,0,0) is broadcast.
            if (Vector3.Distance(point, mostRecentPositionHistoryPoint) < 0.5f)
                return; // not a fresh history point

            photonView.RPC("SetMostRecentPosPoint_Networked", RpcTarget.All, new object[] { point });
        }
        [PunRPC]
        protected void SetMostRecentPosPoint_Networked(Vector3 point)
        {
            mostRecentPositionHistoryPoint = point;
        }

        public void SetPlayerParent(int parentViewID)
        {
            photonView.RPC("SetPlayerParent_Networked", RpcTarget.All, new object[] { parentViewID });
        }
        [PunRPC]
        protected void SetPlayerParent_Networked(int parentViewID)
        {
            // -1 = no parent
            if (parentViewID == -1)
            {
                playerParentViewID = -1;
                transform.SetParent(GameObject.Find("PlayerContainer").transform);
                return;
            }

            // A call was made to parent the player to an object that does not exist
            if (PhotonView.Find(parentViewID) == null)
                return;

            // The parent ID is recorded only after a successful reparent, so an unknown ID leaves
            // both the transform and playerParentViewID unchanged.
            transform.SetParent(PhotonView.Find(parentViewID).transform);
            playerParentViewID = parentViewID;
        }

        [PunRPC]
        protected void SetPlayerColor(int colorIndex)
        {
            CharacterColorUtility.Instance.ApplyColorToBody(body, colorIndex);
        }

        public void KickFromGame(string reason)
        {
            photonView.RPC("KickFromGame_Networked", photonView.Owner, new object[] { reason });
        }
        [PunRPC]
        protected void KickFromGame_Networked(string reason, PhotonMessageInfo info)
        {
            // PUN fills info itself, so KickFromGame passes only the reason; a kick from any
            // sender other than the master client is ignored.
            if (info.Sender == null || !info.Sender.IsMasterClient)
                return;

            // Player data is saved first, then the game exits without a further save.
            PlayerControl.Instance.pNetworkedPlayer.RequestPlayerSave();
            SaveManager.Instance.Exit_NoSave(reason, true);
        }

        public bool isGrounded()
        {
            // Casts a sphere of 0.75 × the local controller radius downward for half its height
            // plus 0.02; with height 2 and radius 0.5 that is a 0.375 sphere over 1.02 units.
            // Remote copies use the local controller's size.
            return Physics.SphereCast(transform.position, PlayerMovement.Instance.pController.radius * 0.75f, Vector3.down, out RaycastHit hit,
                PlayerMovement.Instance.pController.height / 2 + 0.02f);
        }

        public void FlinchCamera()
        {
            photonView.RPC("FlinchCamera_Local", photonView.Owner);
        }
        [PunRPC]
        protected void FlinchCamera_Local()
        {
            // A dead player gets no camera flinch.
            if (isDead)
                return;

            PlayerCamera.Instance.FlinchEffect();
        }

		#endregion
	}
}
