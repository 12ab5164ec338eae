/*
 * Manages a saved world from start to finish: it creates the Photon room and loads the scene for a
 * save folder, restores each subsystem from that folder, writes everything back on manual saves,
 * autosaves and exits, and then returns to the menu. Saving and loading both hand work to other
 * managers as coroutines, then poll boolean flags until every part reports done, so whatever sets
 * those flags controls when the sequence moves on. During a save, every file written is registered
 * in validPaths or validPermanentPaths, and a final recursive pass deletes anything in the save
 * folder that was not registered. Player data moves over RPCs: WritePlayerData and the item
 * writers store it on the master client during a save, and RetrievePlayerData serves it back once
 * the save info has been read. All folder paths are derived from savePath, which LoadSave assigns.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Game.BotFramework;
using Game.EntityFramework;
using Game.GUIDSystem;
using Game.InventoryFramework;
using Game.NaturalResources;
using Game.Networking;
using Game.Player;
using Game.Power;
using Game.Programming;
using Game.Research;
using Game.Saving;
using Game.Settings;
using Game.StorageUnitFramework;
using Game.TimeManagement;
using Game.UI;
using Game.Utilities;
using Game.Welding;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Game.Saving
{
    /*
     Save Structure:

    Savedata/

        Objects/
            id.txt   == objects.id
                    obj0.obj           == objects.names[0]
                    obj8.obj           == objects.names[1]

        Players/
            Player/
                PlayerSave.txt
                NetworkPlayerSave.txt
                HotbarItems/
                    Hotbar_Item_0.item
                InventoryItems/
                    Item_0.item

        Welding/
            ObjectWelds/
                weld0.weld
            AnchorWelds/
                anchorWeld0.weld

        StorageUnits/
            su0.su
            su8.su

        InventoryStorageUnits/
            isu0.su
            isu8.su

        Factories/
            fa.fa
            lu.fa

            CustomScoutPoints/
                p0.json
                p17.json

        Robots/
            Joes/
                joe0.bot

            Drones/
                d0.bot

            Franks/
                fr2.bot

            Dropships/
                ds0.bot

        NaturalResources/
            Ores/
                0.nr

            Trees/
                tr0.nr

            HarvestableResources/
                hr0.nr

            CrystalSources/
                cs0.nr

        PowerLines/
            plGroup0.pow

        gamesettings.txt
        saveinfo.txt

     */

    public class SaveManager : PersistentSingleton<SaveManager>
    {
        #region Variables
        /// <summary>
        /// Extension added to every text save file this class names (saveinfo, gamesettings,
        /// researchinfo, PlayerSave), and used by GenerateFilesafeFileName when it checks for
        /// clashes; the File.Exists checks on load also depend on it.
        /// </summary>
        [Header("References")]
        [SerializeField]
        protected string saveFileExtension = ".txt";
        /// <summary>
        /// PhotonView added in OnEnable; its fixed view ID lets the RetrievePlayerData RPC reach
        /// this component on the master client.
        /// </summary>
        protected PhotonView pView = null;
        #region Save Flags
        public bool gameLoaded = false; //Did we finish loading the objects, players, and other stuff at load?
        /// <summary>
        /// Per-subsystem load flags. FinalizeLoad resets them, then waits until links, player,
        /// welds, storage units, natural resources, robots and power lines are all true, so
        /// whatever sets them decides when loading ends.
        /// </summary>
        public bool objectsLoaded = false;
        public bool playerLoaded = false;
        public bool weldsLoaded = false;
        public bool storageUnitsLoaded = false;
        public bool naturalResourcesLoaded = false;
        public bool robotsLoaded = false;
        public bool powerLinesLoaded = false;
        public bool saveInfoDone = false;
        public bool wireAnchorsLoaded = false;
        public bool linksLoaded = false;
        public bool signalsLoaded = false;

        /// <summary>
        /// Per-subsystem save flags. Save clears them, starts each writer, then waits until
        /// objects, welds, storage units, natural resources, robots, power lines and links are
        /// true; each catch block in Save sets its own flag, so a writer that throws while starting
        /// cannot leave the save waiting forever.
        /// </summary>
        public bool objectsSaved = false;
        public bool weldsSaved = false;
        public bool storageUnitsSaved = false;
        public bool naturalResourcesSaved = false;
        public bool robotsSaved = false;
        public bool powerLinesSaved = false;
        public bool wireAnchorsSaved = false;
        public bool linksSaved = false;
        public bool signalsSaved = false;

        /// <summary>
        /// Player-save barrier: Save sets the target to the room's player count and zeroes the
        /// counter, WritePlayerData adds one per call, and PlayerSaveTimeout makes the two equal
        /// after 15 seconds so that a silent client cannot block the save.
        /// </summary>
        [HideInInspector]
        public int targetSavedPlayerCount = 0;
        [HideInInspector]
        public int savedPlayerCount = 0;
        /// <summary>
        /// Handle of the running PlayerSaveTimeout, so that a new save or a finished save can stop
        /// the earlier timer before it overwrites savedPlayerCount.
        /// </summary>
        protected Coroutine playerSaveTimeOut = null;

        /// <summary>
        /// Set false at the start of Save and true as its very last step; WaitForAutosaveFinish and
        /// DelaySaveAndExit poll it to know that a save has fully finished, old-file removal
        /// included.
        /// </summary>
        public bool saveCompleted = false;
        public bool autoSaving = false;
        public bool isSaving = false;
        public bool isLoading = false; //Not for normal loading; just for the loading part of a game reset-to-menu sequence
        public bool cancelSaving = false;
        /// <summary>
        /// Invoked when loading finishes, by FinalizeLoad or EnablePlayFromMain. FinalizeLoad sets
        /// it to null before starting the subsystem loads, so only handlers added during that load
        /// are called.
        /// </summary>
        public System.Action onLoadComplete;
        #endregion
        /// <summary>
        /// Seconds left until the next autosave; ResetAutoSaveCountdown sets it from the settings
        /// interval and Update decreases it.
        /// </summary>
        protected float autoSaveCountDown;
        [HideInInspector]
        public bool connectedToMaster = false;

        /// <summary>
        /// Folder of the save being played, assigned by LoadSave. Every save-path property is
        /// combined from it, so before it is assigned those paths are relative to the process's
        /// current directory.
        /// </summary>
        protected string savePath = string.Empty;
        /// <summary>
        /// Files and folders written during the current save. Save clears it at the start and the
        /// write methods here fill it; RemoveOldFiles deletes anything under the save folder that
        /// is in neither this list nor validPermanentPaths. The list is public, so code outside
        /// this class can add entries too.
        /// </summary>
        public List<string> validPaths = new List<string>();
        /// <summary>
        /// Fixed folders and files that every save keeps; SetupValidPermanentPaths rebuilds it,
        /// together with the thumbnail path, each time Save runs.
        /// </summary>
        protected List<string> validPermanentPaths = new List<string>();

        /// <summary>
        /// Stops a second exit from starting while one is in progress; DelaySaveAndExit and
        /// Exit_NoSave set it, and LoadSave and ExitMenuWait clear it.
        /// </summary>
        protected bool exitingToMenu = false;

        /// <summary>
        /// Where EnablePlayFromMain spawns the local player when a level scene is started directly.
        /// </summary>
        [Header("Play from main")]
        public Transform spawnPoint;
        public bool DEBUG_MODE;

        /// <summary>
        /// Completion flag of the root RemoveOldFiles call; Save clears it, starts the removal and
        /// waits on it.
        /// </summary>
        protected bool oldFilesRemoved = false;
        #endregion

        #region Unity Methods
        /// <summary>
        /// Runs the singleton setup. Only on the surviving instance does it then prepare folders,
        /// open an offline test room in the two level scenes, and remove a leftover Blueprints
        /// folder.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            //Destroy extra instances
            if (Singleton<SaveManager>.Instance != this)
            {
                // Later duplicates stop here, so only the kept instance touches the file system
                // and the network.
                return;
            }

            //Ensure directories exist
            Directory.CreateDirectory(Path.Combine(Application.persistentDataPath, "GameSaves"));
            // CreateDirectory does nothing for folders that already exist, so these calls are
            // harmless on every launch.
            Directory.CreateDirectory(creationsSavePath);
            Directory.CreateDirectory(localCreationsSavePath);

            //Launch into DEVTEST room if we're in debug mode on the right scene
            if (SceneManager.GetActiveScene().name == "Desert" || SceneManager.GetActiveScene().name == "GoldenValley")
            {
                // Starting directly in Desert or GoldenValley skips the menu, so an offline room
                // named DEVTEST is created here; offline mode lets CreateRoom succeed without a
                // server connection.
                PhotonNetwork.OfflineMode = true;
                PhotonNetwork.CreateRoom("DEVTEST", null);
            }

            //Delete old blueprints folder
            if(Directory.Exists(Path.Combine(Application.persistentDataPath, "Blueprints")))
            {
                // Deleted recursively; a failure is only logged, so startup continues with the
                // folder left in place.
                DirectoryInfo bpFolder = new DirectoryInfo(Path.Combine(Application.persistentDataPath, "Blueprints"));

                try
                {
                    bpFolder.Delete(true);
                }
                catch
                {
                    Debug.LogWarning("Unable to delete old blueprints folder.");
                }
            }
        }

        /// <summary>
        /// Starts the delayed check for a -loadgame launch argument and, in the two level scenes,
        /// sets the game up as already loaded.
        /// </summary>
        protected virtual void Start()
        {
            StartCoroutine(WaitForLaunchOptionLoad());

            //Play from editor in DEVTEST scene
            if (SceneManager.GetActiveScene().name == "GoldenValley" || SceneManager.GetActiveScene().name == "Desert")
            {
                EnablePlayFromMain();
            }
        }

        /// <summary>
        /// Replaces the whole LoadSave/FinalizeLoad sequence when a level scene is opened directly:
        /// it restores time and audio, raises the loaded flags, fires onLoadComplete, spawns the
        /// player at spawnPoint through Photon and notifies local-player listeners.
        /// </summary>
        protected void EnablePlayFromMain()
        {
            Time.timeScale = 1f;
            AudioListener.volume = 1f;

            // Of the per-subsystem load flags only objectsLoaded is raised here; gameLoaded is set
            // last, after the listeners have been notified.
            objectsLoaded = true;
            if(onLoadComplete != null) { onLoadComplete.Invoke(); }

            Singleton<PauseMenu>.Instance.LoadComplete();
            // PhotonNetwork.Instantiate needs a room, which Awake created offline as DEVTEST for
            // these same scenes.
            PhotonNetwork.Instantiate("Player/Player", spawnPoint.position, Quaternion.identity);
            Singleton<GameManager>.Instance.itemCraftCost_Multiplier = 0f;

            if (NetworkedGameManager.Instance.onLocalPlayerLoaded != null) { NetworkedGameManager.Instance.onLocalPlayerLoaded(); }

            gameLoaded = true;
        }

        /// <summary>
        /// Adds a PhotonView at runtime and pins its view ID to 999, so the same ID refers to this
        /// manager on every client; the RPC in RetrievePlayerData depends on that.
        /// </summary>
        protected virtual void OnEnable()
        {
            gameObject.AddComponent<PhotonView>();
            pView = GetComponent<PhotonView>();
            GetComponent<PhotonView>().ViewID = 999;
        }

        /// <summary>
        /// Waits 0.75 seconds, then loads the save named by -loadgame, but only if a folder of that
        /// name exists under GameSaves and contains a saveinfo file. The load shows the loading
        /// screen and passes lobby ID 0, so no Steam lobby message is sent.
        /// </summary>
        protected IEnumerator WaitForLaunchOptionLoad()
        {
            yield return new WaitForSeconds(0.75f); //I hate this 

            string saveToLoad_LaunchParam = GetLoadGameArg();
            if (saveToLoad_LaunchParam != null)
            {
                // The argument is a folder name relative to the GameSaves folder; for example,
                // -loadgame MyWorld resolves to GameSaves/MyWorld.
                string filePath = Path.Combine(Singleton<SaveManager>.Instance.pGameSavesFolderPath, saveToLoad_LaunchParam);
                if (Directory.Exists(filePath) && File.Exists(Path.Combine(filePath, "saveinfo" + Singleton<SaveManager>.Instance.pSaveFileExtension)))
                {
                    Singleton<SaveManager>.Instance.LoadSave(filePath, true, 0);
                }
            }
        }

        /// <summary>
        /// Find *everything* (even single-quoted strings w/ spaces) and pop it in a string.
        /// </summary>
        /// <returns></returns>
        protected static string GetLoadGameArg()
        {
            // Looks for -loadgame in any letter case, followed by at least one more argument.
            // Characters between a pair of single quotes are gathered across the following
            // arguments, with a space added after each argument, so 'My and World' give My World
            // when the closing quote is reached. With no quote pair the scan runs to the end and
            // the argument right after -loadgame is returned, so -loadgame Save1 gives Save1. Null
            // means the flag is absent or is the last argument.
            string[] args = System.Environment.GetCommandLineArgs();

            string levelName = string.Empty;

            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].ToLower() == "-loadgame" && args.Length > i + 1)
                {
                    bool validquote = false;
                    for (int y = i + 1; y < args.Length; y++)
                    {
                        for (int c = 0; c < args[y].Length; c++)
                        {
                            Debug.Log(args[y].Substring(c, 1));
                            if (args[y].Substring(c, 1) == "\'")
                            {
                                if (validquote)
                                {
                                    return levelName;
                                }
                                else
                                {
                                    validquote = true;
                                }
                            }
                            else
                            {
                                if (validquote)
                                {
                                    levelName += args[y].Substring(c, 1);
                                }
                            }
                        }
                        levelName += " ";
                    }
                    return args[i + 1];
                }
            }
            return null;
        }

        /// <summary>
        /// Counts the autosave timer down only while a loaded game is not saving and the autosave
        /// setting is active; every client counts down, but only the master client calls Autosave
        /// when the timer reaches zero.
        /// </summary>
        protected virtual void Update()
        {
            //Skip while saving
            if (isSaving || !gameLoaded) { return; }

            //Skip nullcheck
            if (!SettingsManager.InstanceExists) { return; }

            //Skip if autosaves are set to off or max
            if (Singleton<SettingsManager>.Instance.pAutoSaveInterval == 0 ||
                Singleton<SettingsManager>.Instance.pAutoSaveInterval == 31) { return; }

            //Subtract time
            autoSaveCountDown -= Time.deltaTime;

            if(autoSaveCountDown <= 0 && PhotonNetwork.IsMasterClient)
            {
                Autosave();
            }
        }
        #endregion

        #region Save/Load
        /// <summary>
        /// The setting is in minutes and the timer in seconds; an interval of 5 gives 300 seconds.
        /// Intervals of 0 and 31 give 0 and 1860 here, but Update ignores both values.
        /// </summary>
        public void ResetAutoSaveCountdown()
        {
            //minutes
            autoSaveCountDown = 60 * Singleton<SettingsManager>.Instance.pAutoSaveInterval;
        }

        /// <summary>
        /// Starts a save, plus a watcher that clears autoSaving when the save completes. It refuses
        /// when an autosave is already running, when the game is not loaded, or when this client is
        /// not the master; the first two cases share one log message.
        /// </summary>
        public void Autosave()
        {
            if(autoSaving || !gameLoaded)
            {
                Debug.LogWarning("Already autosaving!");
                return;
            }

            if(!PhotonNetwork.IsMasterClient)
            {
                Debug.LogWarning("Skipping autosave; this is not masterclient.");
                return;
            }

            Debug.Log("Autosaving...");

            autoSaving = true;
            // Cleared before starting, so WaitForAutosaveFinish cannot see the previous save's
            // true value and finish at once.
            saveCompleted = false;

            StartCoroutine(Save());
            StartCoroutine(WaitForAutosaveFinish());
        }

        /// <summary>
        /// Waits for Save to set saveCompleted, then clears the autosave flag and resets the timer;
        /// Save also resets the timer, so the countdown restarts from the full interval either way.
        /// </summary>
        protected IEnumerator WaitForAutosaveFinish()
        {
            yield return new WaitUntil(() => saveCompleted);
            autoSaving = false;

            ResetAutoSaveCountdown();
        }

        /// <summary>
        /// Lists every fixed subfolder and file that a save keeps. RemoveOldFiles checks both
        /// validPaths and this list, so registering gamesettings in validPaths instead has the same
        /// effect for that save.
        /// </summary>
        protected void SetupValidPermanentPaths()
        {
            //Folder Paths aren't cleared between saves so permanent paths can be saved on initial save
            validPermanentPaths.Add(objectsSavePath);
            validPermanentPaths.Add(playersSavePath);
            validPermanentPaths.Add(weldsSavePath);
            validPermanentPaths.Add(objectWeldsSavePath);
            validPermanentPaths.Add(anchorWeldsSavePath);
            validPermanentPaths.Add(storageUnitsSavePath);
            validPermanentPaths.Add(inventoryStorageUnitsSavePath);
            validPermanentPaths.Add(factorySavePath);
            validPermanentPaths.Add(robotSavePath);
            validPermanentPaths.Add(joeSavePath);
            validPermanentPaths.Add(droneSavePath);
            validPermanentPaths.Add(frankSavePath);
            validPermanentPaths.Add(dropshipSavePath);
            validPermanentPaths.Add(naturalResourceSavePath);
            validPermanentPaths.Add(oresSavePath);
            validPermanentPaths.Add(treesSavePath);
            validPermanentPaths.Add(harvestableResourceSavePath);
            validPermanentPaths.Add(crystalSourceSavePath);
            validPermanentPaths.Add(customScoutPointSavePath);
            validPermanentPaths.Add(powerLineSavePath);
            validPermanentPaths.Add(wireAnchorSavePath);
            validPermanentPaths.Add(linkSavePath);
            validPermanentPaths.Add(signalSavePath);
            validPaths.Add(Path.Combine(savePath, "gamesettings" + pSaveFileExtension)); //Include game settings file
            validPermanentPaths.Add(infoPath);
            validPermanentPaths.Add(researchPath);
        }
        #region Saving
        /// <summary>
        /// Writes the whole world to savePath. Each subsystem writer starts inside its own try, so
        /// a failure is logged and that writer's done-flag is forced true. The coroutine then waits
        /// for all flags, updates saveinfo, deletes files not registered during this save, and
        /// finally sets saveCompleted. It returns at once when no game is loaded, and isSaving
        /// pauses the autosave countdown meanwhile.
        /// </summary>
        public IEnumerator Save()
        {
            if (!gameLoaded) { yield break; }

            if (!PhotonNetwork.IsMasterClient)
            {
                Debug.LogWarning("Skipping save call; this is not the masterclient");
            }

            Debug.Log("Saving...");
            saveCompleted = false;
            isSaving = true;
            if (Singleton<HUDSystem>.InstanceExists)
            {
                Singleton<HUDSystem>.Instance.ShowAutosaveIndicator();
            }
            // Both path lists and the player folder list start empty on each save, so a file kept
            // last time is deleted this time unless it is registered again.
            validPaths.Clear();
            validPermanentPaths.Clear();
            playerSavesWrittenNow.Clear();
            SetupValidPermanentPaths();

            objectsSaved = false;
            weldsSaved = false;
            storageUnitsSaved = false;
            naturalResourcesSaved = false;
            robotsSaved = false;
            powerLinesSaved = false;
            wireAnchorsSaved = false;
            linksSaved = false;
            signalsSaved = false;

            // The thumbnail is captured from the current camera view before any writer starts, and
            // its path is kept through cleanup.
            validPermanentPaths.Add(CaptureThumbnail(savePath));
            // These writers only start coroutines and return at once; the catch sets the flag
            // because the coroutine that would have set it never started.
            try { SaveNaturalResources_ASync(); } catch { Debug.LogWarning("Failed saving natural resources"); naturalResourcesSaved = true; }
            try { SaveRobots_ASync(); } catch { Debug.LogWarning("Failed saving robots"); robotsSaved = true; }
            // Factories and inventory storage units are saved synchronously and have no flag to
            // wait on.
            try { SaveFactories(); } catch { Debug.LogWarning("Failed saving factories"); }
            try { SaveStorageUnits_ASync(); } catch { Debug.LogWarning("Failed saving storage units"); storageUnitsSaved = true; }
            try { SaveInventoryStorageUnits(); } catch { Debug.LogWarning("Failed saving inventory storage units"); }
            try
            {
                // One player save is expected per player in the room, host included; with 3
                // players, Save waits for 3 WritePlayerData calls or for the 15-second timeout.
                targetSavedPlayerCount = PhotonNetwork.CurrentRoom.PlayerCount;
                savedPlayerCount = 0;
                if (playerSaveTimeOut != null) { StopCoroutine(playerSaveTimeOut); }
                playerSaveTimeOut = StartCoroutine(PlayerSaveTimeout());

                // RequestPlayerSave goes to every client, this one included. savedPlayerCount
                // moves only through WritePlayerData and PlayerSaveTimeout; if anything here
                // throws, the counter is set to the target so the barrier is already met.
                Singleton<PlayerControl>.Instance.pNetworkedPlayer.photonView.RPC("RequestPlayerSave", RpcTarget.All);
            }
            catch { Debug.LogWarning("Failed saving player"); savedPlayerCount = targetSavedPlayerCount; }
            try { SaveAllObjects(); } catch { Debug.LogWarning("Failed saving objects"); objectsSaved = true; }
            try { StartCoroutine(SaveWelds_ASync()); } catch { Debug.LogWarning("Failed saving welds"); weldsSaved = true; }
            try { SavePowerLines_ASync(); } catch { Debug.LogWarning("Failed saving power lines"); powerLinesSaved = true; }
            try { StartCoroutine(Singleton<LinkManager>.Instance.SaveLinks()); } catch { Debug.LogWarning("Failed saving links"); linksSaved = true; }

            // Research is written synchronously to researchPath, which is already on the permanent
            // list.
            Singleton<ResearchManager>.Instance.SaveResearch();

            // The coroutine moves past each wait only once that condition is true when checked, so
            // it reaches the saveinfo step only after every listed writer has reported done.
            yield return new WaitUntil(() => objectsSaved);
            yield return new WaitUntil(() => savedPlayerCount == targetSavedPlayerCount);
            yield return new WaitUntil(() => weldsSaved);
            yield return new WaitUntil(() => storageUnitsSaved);
            yield return new WaitUntil(() => naturalResourcesSaved);
            yield return new WaitUntil(() => robotsSaved);
            yield return new WaitUntil(() => powerLinesSaved);
            yield return new WaitUntil(() => linksSaved);

            // Stops the player-save timer so it cannot fire during a later save and overwrite that
            // save's counter.
            if (playerSaveTimeOut != null)
            {
                StopCoroutine(playerSaveTimeOut);
                playerSaveTimeOut = null;
            }

            // saveinfo is updated only after every writer has finished, so its date and clock
            // values describe a completed save.
            SaveGameDataFile();

            // Cleanup runs last, so files written by all the writers above are already registered
            // and survive.
            oldFilesRemoved = false;
            StartCoroutine(RemoveOldFiles(savePath, true));
            yield return new WaitUntil(() => oldFilesRemoved);

            Debug.Log("Everything saved");
            Singleton<HUDSystem>.Instance.HideAutosaveIndicator();
            ResetAutoSaveCountdown();

            isSaving = false;
            saveCompleted = true;
        }

        /// <summary>
        /// Number of child RemoveOldFiles calls still running; the root call waits until it is back
        /// to zero.
        /// </summary>
        protected int subRemovals = 0; //For counting active subroutines
        /// <summary>
        /// Deletes each file and folder under parentFolder that is in neither validPaths nor
        /// validPermanentPaths, and recurses into the folders that are listed. Matching is exact
        /// string equality, so registered paths must be built the same way Directory.GetFiles and
        /// GetDirectories report them. Child calls reach no yield when their folder exists, so they
        /// finish inside StartCoroutine and the counter is back to zero before the root waits.
        /// </summary>
        protected IEnumerator RemoveOldFiles(string parentFolder, bool root)
        {
            // The root call resets the counter; each child adds one on entry and removes one on
            // exit.
            if (root) { subRemovals = 0; }
            else { subRemovals++; }

            string targetFolder = parentFolder;

            if (!Directory.Exists(targetFolder))
            {
                Debug.LogWarning("Directory does not exist!");
                yield return 0;
            }

            string[] files = Directory.GetFiles(targetFolder);
            for (int i = 0; i < files.Length; i++)
            {
                if (!validPaths.Contains(files[i]) && !validPermanentPaths.Contains(files[i]))
                {
                    DeleteFile(files[i]);
                }
            }

            string[] directories = Directory.GetDirectories(targetFolder);
            for (int i = 0; i < directories.Length; i++)
            {
                //Hold up: don't remove "player saves" until save is complete
                if (targetFolder == playersSavePath)
                {
                    // Inside the Players folder, a player's folder is visited or deleted only if
                    // it is in playerSavesWrittenNow; all other player folders are left untouched.
                    if (!playerSavesWrittenNow.Contains(directories[i]))
                    {
                        continue;
                    }
                }

                if (!validPaths.Contains(directories[i]) && !validPermanentPaths.Contains(directories[i]))
                {
                    DeleteDirectory(directories[i]);
                }
                else
                {
                    StartCoroutine(RemoveOldFiles(directories[i], false));
                }
            }

            if (root)
            {
                // Only the root waits for the children, then raises oldFilesRemoved for Save.
                yield return new WaitUntil(() => subRemovals == 0);
                Debug.Log("All files removed");
                oldFilesRemoved = true;
            }
            else
            {
                subRemovals--;
            }
        }

        // Used to update the save info file after saves
        protected void SaveGameDataFile()
        {
            // Reads saveinfo, stamps it with the current local date and the TimeManager clock and
            // day counters, and writes it back. Fields not set here, such as the creation version
            // and spawn location index, keep the values read from the file. Only IOException on
            // the write is caught.
            string gameSave_Json = File.ReadAllText(infoPath);
            GameSave gameSave = null;

            try { gameSave = JsonUtility.FromJson<GameSave>(gameSave_Json); }
            catch { gameSave = null; }

            if (gameSave != null)
            {
                // Format G is the current culture's general date and long time pattern, so the
                // text differs between machines.
                gameSave.lastPlayedDate = System.DateTime.Now.ToString("G");
                gameSave.timeOfDay = Singleton<TimeManager>.Instance.time;
                gameSave.timeSinceGameCreated = Singleton<TimeManager>.Instance.timeSinceSaveCreated;
                gameSave.elapsedDays = Singleton<TimeManager>.Instance.elapsedDays;
                // postUpdate and crystalsRandomized are written as true. FinalizeLoad calls
                // DisableCrystals only when crystalsRandomized is false, so after the first save
                // following such a load it no longer runs.
                gameSave.postUpdate = true;
                gameSave.daysSurvived = Singleton<TimeManager>.Instance.daysSurvived;
                gameSave.crystalsRandomized = true;
            }

            gameSave_Json = JsonUtility.ToJson(gameSave, true);

            try
            {
                File.WriteAllText(infoPath, gameSave_Json);
            }
            catch (IOException)
            {
                Debug.LogWarning("Error saving text file: System.IO.IOException");
            }
        }
        #endregion
        #region Exit
        /// <summary>
        /// Public entry point for exiting with a save; the work happens in DelaySaveAndExit.
        /// </summary>
        public void SaveAndExit()
        {
            StartCoroutine(DelaySaveAndExit());
        }

        /// <summary>
        /// Shows the loading screen and fades the audio. On the master client it then waits for any
        /// save in progress, runs a fresh Save and waits for it before leaving; other clients leave
        /// without saving.
        /// </summary>
        private IEnumerator DelaySaveAndExit()
        {
            // A second call during an exit returns here, so only one save-and-exit sequence runs.
            if (exitingToMenu) { yield break; }
            exitingToMenu = true;

            // Realtime waits keep working while Time.timeScale is 0, which scaled waits would not.
            yield return new WaitForSecondsRealtime(0.05f);

            Singleton<LoadingScreen>.Instance.Show();

            //Fade out sound volume
            StartCoroutine(FadeMasterVolume());

            //Save if we're the masterclient or waiting on a server
            if (PhotonNetwork.IsMasterClient)
            {
                //Wait for last autosave to end then clear save completed flag
                yield return new WaitUntil(() => !isSaving);
                // Cleared after the earlier save ends, so the wait below sees only the completion
                // of the Save started next.
                saveCompleted = false;

                yield return new WaitForSecondsRealtime(0.4f);
                StartCoroutine(Save());
                yield return new WaitUntil(() => saveCompleted);
            }

            // Puts time back to normal before leaving, since FinalizeLoad holds it at 0 while
            // loading.
            Time.timeScale = 1f;
            ExitToMenu();
        }

        //For when exiting without saving (i.e. kicked from server)
        public void Exit_NoSave(string menuMessage, bool waitForInventoryWave)
        {
            // Returns before showing anything when an exit is already running.
            if (exitingToMenu)
            {
                Debug.LogWarning("Already exiting");
                return;
            }

            Singleton<LoadingScreen>.Instance.Show();

            //Fade out sound volume
            StartCoroutine(FadeMasterVolume());

            exitingToMenu = true;
            // The stored message is shown once by ExitMenuWait after the menu loads, then cleared.
            menuInfoMessage = menuMessage;

            //Wait for inventory save before exiting (prevent appearance of item loss).
            if (waitForInventoryWave)
            {
                // Waits for Inventory.invSaveDone before disconnecting, so leaving the room does
                // not cut the inventory save short.
                StartCoroutine(WaitForInventorySaveToComplete());
            }
            else
            {
                ExitToMenu();
            }
        }

        /// <summary>
        /// Polls Inventory.invSaveDone every frame, then exits; if that flag never becomes true,
        /// the exit never happens.
        /// </summary>
        protected IEnumerator WaitForInventorySaveToComplete()
        {
            Debug.Log("Start");
            yield return new WaitUntil(() => Singleton<Inventory>.Instance.invSaveDone);
            Debug.Log("Done");
            ExitToMenu();
        }

        /// <summary>
        /// Marks the game unloaded, which stops Update's autosave countdown and makes Save return
        /// at once; it also restores the menu lighting values and disconnects from Photon when in a
        /// room. No scene load is started here.
        /// </summary>
        protected void ExitToMenu()
        {
            gameLoaded = false;
            Debug.Log("Exiting");

            RenderSettings.ambientIntensity = 2f;
            RenderSettings.skybox.SetFloat("_Exposure", 1.2f);
            RenderSettings.skybox.SetColor("_Tint", new Color32(110, 110, 110, 255));

            if (PhotonNetwork.CurrentRoom != null)
            {
                PhotonNetwork.Disconnect();
            }
        }

        /// <summary>
        /// Takes the menu scene's load operation and runs the post-exit cleanup once that operation
        /// is done.
        /// </summary>
        public void StartExitMenuWait(AsyncOperation op)
        {
            StartCoroutine(ExitMenuWait(op));
        }

        protected IEnumerator ExitMenuWait(AsyncOperation op)
        {
            // A null operation skips the wait and goes straight to the cleanup.
            if(op != null) { yield return new WaitUntil(() => op.isDone); } //Just in case?

            if (Singleton<MainMenuFadeIn>.InstanceExists)
            {
                Singleton<MainMenuFadeIn>.Instance.gameObject.SetActive(false);
            }
            // This is scaled time, so it only passes while Time.timeScale is above 0.
            yield return new WaitForSeconds(1f);

            if (menuInfoMessage != string.Empty)
            {
                Singleton<InfoPopup>.Instance.Show(menuInfoMessage);
                menuInfoMessage = string.Empty;
            }

            // Cleared here, after the menu is showing, so another exit can start only once this
            // one has finished.
            exitingToMenu = false;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            Singleton<LoadingScreen>.Instance.Hide();
        }

        #endregion
        #region Loading
        /// <summary>
        /// Starts playing a save folder: it checks the folder, creates a hidden Photon room
        /// (offline when not connected), makes sure every subfolder exists, then starts the scene
        /// load, audio fade and FinalizeLoad coroutines side by side. It returns early with no room
        /// when the folder is missing or a connected client is not ready; a directory failure after
        /// CreateRoom cancels the load. lobbyID is a Steam lobby to notify and leave once the room
        /// exists, with 0 meaning none; DEVTEST makes the room visible and names it DEVTEST.
        /// </summary>
        public void LoadSave(string saveFolderPath, bool showLoadingScreen, ulong lobbyID, bool DEVTEST = false)
        {
            //Abort if we can't find the save folder
            if (!Directory.Exists(saveFolderPath)) { return; }
            // Cleared first, so player-data requests queued through RetrievePlayerData wait for
            // this load's saveinfo rather than an earlier one.
            saveInfoDone = false;

            //Create room
            RoomOptions roomOptions = new RoomOptions();
            // With IsVisible false the room is left out of Photon's lobby listing; its name
            // reaches other players through the Steam lobby message sent by FinalizeLoad or
            // RoomCreated.
            roomOptions.MaxPlayers = Lobby.maxPlayers;
            roomOptions.IsVisible = false; //Not lobby
            roomOptions.PublishUserId = true;
            roomOptions.IsOpen = true;

            if (DEVTEST) { roomOptions.IsVisible = true; } //lemme meet myself

            //If offline, set offline mode flag
            if (!PhotonNetwork.IsConnected)
            {
                PhotonNetwork.OfflineMode = true;
            }
            //Otherwise, skip if not online & ready
            else
            {
                PhotonNetwork.OfflineMode = false;

                // Connected but not ready: the load is abandoned before any room is created.
                if (!PhotonNetwork.IsConnectedAndReady) { return; }
            }

            //Generate random number to attach to room name. Otherwise we can get room name collisions
            string randomID = "OFFLINE-" + UnityEngine.Random.Range(0f, 10000000000f);
            if (SteamManager.Initialized)
            {
                if (SteamUser.BLoggedOn())
                {
                    // Room names must differ between hosts, for example a Steam ID followed by
                    // -482913, or OFFLINE- plus a random float when Steam is unavailable or not
                    // logged on.
                    randomID = SteamUser.GetSteamID() + "-" + UnityEngine.Random.Range(0, 999999);
                }
            }

            if (DEVTEST)
            {
                randomID = "DEVTEST";
                UnityEngine.Debug.Log("Loading DEVTEST room");
            }

            // CreateRoom only sends the request; LoadSceneASync waits for CurrentRoom before
            // loading the scene, and CreateRoomFailed handles a refusal.
            PhotonNetwork.CreateRoom(randomID, roomOptions);

            // Stays true until FinalizeLoad finishes or CancelLoad runs.
            isLoading = true;

            exitingToMenu = false;
            // Assigned before the directory checks below, because they all derive from it.
            savePath = saveFolderPath;

            //Populate path lists
            if(!TryCreateDirectory(Path.Combine(savePath, "Objects"))) { return; }

            if(!TryCreateDirectory(Path.Combine(savePath, "Players"))) { return; }
            if(!TryCreateDirectory(Path.Combine(Path.Combine(savePath, "Players"), "Player"))) { return; }
            if(!TryCreateDirectory(Path.Combine(Path.Combine(Path.Combine(savePath, "Players"), "Player"), "HotbarItems"))) { return; }
            if(!TryCreateDirectory(Path.Combine(Path.Combine(Path.Combine(savePath, "Players"), "Player"), "InventoryItems"))) { return; }

            if(!TryCreateDirectory(objectWeldsSavePath)) { return; }
            if(!TryCreateDirectory(anchorWeldsSavePath)) { return; }

            if(!TryCreateDirectory(storageUnitsSavePath)) { return; }
            if(!TryCreateDirectory(inventoryStorageUnitsSavePath)) { return; }

            if(!TryCreateDirectory(objectWeldsSavePath)) { return; }
            if(!TryCreateDirectory(anchorWeldsSavePath)) { return; }

            if(!TryCreateDirectory(factorySavePath)) { return; }
            if(!TryCreateDirectory(customScoutPointSavePath)) { return; }

            if(!TryCreateDirectory(robotSavePath)) { return; }
            if(!TryCreateDirectory(joeSavePath)) { return; }
            if(!TryCreateDirectory(droneSavePath)) { return; }
            if(!TryCreateDirectory(frankSavePath)) { return; }
            if(!TryCreateDirectory(dropshipSavePath)) { return; }

            if(!TryCreateDirectory(naturalResourceSavePath)) { return; }
            if(!TryCreateDirectory(oresSavePath)) { return; }
            if(!TryCreateDirectory(treesSavePath)) { return; }
            if(!TryCreateDirectory(harvestableResourceSavePath)) { return; }
            if(!TryCreateDirectory(crystalSourceSavePath)) { return; }

            if(!TryCreateDirectory(powerLineSavePath)) { return; }

            // Audio is silenced before the scene switch; FinalizeLoad fades it back in later with
            // FadeInVol.
            AudioListener.volume = 0f; //Fade out game audio in prep for loading

            //Load scene
            StartCoroutine(LoadSceneASync("Desert", showLoadingScreen));

            //Fade in game audio
            StartCoroutine(FadeMasterVolume());

            //Wait for player spawns, which occurs when blackout concludes
            StartCoroutine(FinalizeLoad(lobbyID));
        }

        /// <summary>
        /// Creates one folder. On IOException it hides the loading screen, shows an error popup and
        /// cancels the load, returning false so that LoadSave stops; other exception types are not
        /// caught here.
        /// </summary>
        protected bool TryCreateDirectory(string path)
        {
            try { Directory.CreateDirectory(path); }
            catch (IOException)
            {
                Debug.LogError("Failed to create directory.");
                Singleton<LoadingScreen>.Instance.Hide();
                Singleton<InfoPopup>.Instance.Show("Failed to load game (CreateDirectory IOException)");
                CancelLoad();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Shows the room-creation error code to the player and rolls the load back.
        /// </summary>
        public void CreateRoomFailed(short returnCode)
        {
            Singleton<InfoPopup>.Instance.Show("Failed to create game (Error code " + returnCode.ToString() + ")");
            CancelLoad();
        }

        /// <summary>
        /// Clears isLoading, leaves the room if one was joined, then disconnects from Photon.
        /// </summary>
        protected void CancelLoad()
        {
            isLoading = false;
            if (PhotonNetwork.InRoom)
            {
                PhotonNetwork.LeaveRoom();
            }

            PhotonNetwork.Disconnect();
        }

        /// <summary>
        /// Waits for the room, then loads the scene asynchronously and gives the operation to the
        /// loading screen; the else branch stores it directly in LoadingScreen.operation, the field
        /// FinalizeLoad polls. The coroutine ends once the scene has loaded.
        /// </summary>
        protected IEnumerator LoadSceneASync(string sceneName, bool showLoadingScreen)
        {
            //Wait for room to be ready
            yield return new WaitUntil(() => PhotonNetwork.CurrentRoom != null);

            //Initiate load
            AsyncOperation asyncLoad = UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(sceneName);

            //Apply to loading screen
            if (showLoadingScreen)
            {
                Singleton<LoadingScreen>.Instance.Show(asyncLoad, 2f);
            }
            else
            {
                Singleton<LoadingScreen>.Instance.operation = asyncLoad;
            }

            while (!asyncLoad.isDone)
            {
                yield return null;
            }
        }

        /// <summary>
        /// Fades AudioListener volume in a straight line from 1 to 0 over 0.5 seconds, then pins it
        /// to 0; after 0.25 s the volume is 0.5. Time.deltaTime is scaled, so at a timeScale of 0
        /// the loop does not advance.
        /// </summary>
        protected IEnumerator FadeMasterVolume()
        {
            float fadeTime = 0.5f;

            for (float i = 0; i < fadeTime; i += Time.deltaTime)
            {
                AudioListener.volume = Mathf.Lerp(1f, 0f, i / fadeTime);
                yield return new WaitForEndOfFrame();
            }

            AudioListener.volume = 0f;
        }

        /// <summary>
        /// Runs after the scene has loaded. It restores the clock and difficulty from saveinfo and
        /// gamesettings and loads research, then freezes time, starts every subsystem loader in
        /// dependency order, waits for all load flags, runs the post-load hooks and deferred
        /// functions, and unfreezes the game. It ends by notifying and leaving the Steam lobby,
        /// firing onLoadComplete and hiding the loading screen.
        /// </summary>
        protected IEnumerator FinalizeLoad(ulong lobbyID)
        {
            yield return new WaitUntil(() => Singleton<LoadingScreen>.Instance.operation != null);
            yield return new WaitUntil(() => Singleton<LoadingScreen>.Instance.operation.isDone);

            // Two end-of-frame waits let the new scene's objects run a frame before they are used.
            yield return new WaitForEndOfFrame();
            yield return new WaitForEndOfFrame();

            // gameLoaded is raised here, before the subsystems finish loading, so Update's
            // autosave countdown starts from this point.
            ResetAutoSaveCountdown();
            gameLoaded = true;

            #region Load Save File Preparation
            GameSave savefile = null;

            // Camera look stays off until loading ends.
            Singleton<PlayerCamera>.Instance.canLook = false;

            #region GameSave File
            //Apply saveinfo file
            if (File.Exists(Path.Combine(savePath, "saveinfo" + pSaveFileExtension)))
            {
                string gameSave_JSON = File.ReadAllText(Path.Combine(savePath, "saveinfo" + pSaveFileExtension));

                // Only ArgumentException is handled; with an unreadable file, the clock and day
                // counters keep their scene defaults.
                try { savefile = JsonUtility.FromJson<GameSave>(gameSave_JSON); }
                catch (System.ArgumentException)
                {
                    Debug.LogWarning("SaveManager FinalizeLoad: Unable to load saveinfo.txt file. Ingame time will default.");
                }

                if (savefile != null)
                {
                    Singleton<TimeManager>.Instance.SetTime(savefile.timeOfDay);
                    Singleton<TimeManager>.Instance.timeSinceSaveCreated = savefile.timeSinceGameCreated;
                    Singleton<TimeManager>.Instance.elapsedDays = savefile.elapsedDays;
                    Singleton<TimeManager>.Instance.daysSurvived = savefile.daysSurvived;
                    Singleton<PlayerHealth>.Instance.SetSpawnLocationIndex(savefile.spawnLocationIndex);

                    // A save whose crystalsRandomized is false gets DisableCrystals(0.74f) on this
                    // load; SaveGameDataFile writes the flag as true afterwards.
                    if (!savefile.crystalsRandomized)
                    {
                        Singleton<NaturalResourceManager>.Instance.DisableCrystals(0.74f);
                    }

                    // Keeps its previous value (0 on the first load) when saveinfo is missing or
                    // unreadable.
                    gameCreationVersion = savefile.creationVersion;
                }
            }
            else
            {
                Debug.LogError("No save info found!");
            }
            // Set even when saveinfo is missing or unreadable, so queued RetrievePlayerData
            // requests go ahead in every case.
            saveInfoDone = true;
            #endregion
            #region Game Difficulty Settings
            GameDifficultySave gamesettings = null;

            //Retrieve gamesettings file
            if (File.Exists(Path.Combine(savePath, "gamesettings" + pSaveFileExtension)))
            {
                string gameSave_JSON = File.ReadAllText(Path.Combine(savePath, "gamesettings" + pSaveFileExtension));

                try { gamesettings = JsonUtility.FromJson<GameDifficultySave>(gameSave_JSON); }
                catch (System.ArgumentException)
                {
                    Debug.LogWarning("SaveManager FinalizeLoad: Unable to load gamesettings.txt file.");
                }

                //Apply gamesettings save
                if (gamesettings != null)
                {
                    Singleton<GameManager>.Instance.LoadDifficultySettings(gamesettings, gameSave_JSON);
                }
            }
            #endregion
            #region Player Data

            //Load Research
            Singleton<ResearchManager>.Instance.LoadResearch();
            #endregion
            #endregion

            #region Load Everything

            // Cleared here, so the waits below cannot pass on values left over from an earlier
            // load.
            objectsLoaded = false;
            playerLoaded = false;
            weldsLoaded = false;
            storageUnitsLoaded = false;
            naturalResourcesLoaded = false;
            robotsLoaded = false;
            powerLinesLoaded = false;
            wireAnchorsLoaded = false;
            linksLoaded = false;
            signalsLoaded = false;

            // Functions deferred during an earlier load are dropped; only those queued during this
            // load run in ResumeFunctions.
            functionsToResume.Clear();
            // With timeScale at 0, scaled waits and deltaTime-driven movement stop, but WaitUntil
            // polling and end-of-frame waits still advance, so the load coroutines keep running.
            Time.timeScale = 0f; //Stop game from running while robots respawn

            //Reset onload function
            onLoadComplete = null;

            // Robots, storage units, inventory storage units, factories and natural resources
            // start together. Objects wait for robotsLoaded, and welds wait for objectsLoaded
            // because weld parsing looks objects up by GUID.
            LoadRobots();
            LoadStorageUnits();
            LoadInventoryStorageUnits();
            LoadFactories();
            LoadNaturalResources();

            yield return new WaitUntil(() => robotsLoaded);
            LoadAllObjects();
            yield return new WaitUntil(() => objectsLoaded);
            // Welds load in the background; the wait for weldsLoaded comes further down.
            StartCoroutine(LoadWelds_ASync());

            // playerLoaded is set directly here, so it never holds up the waits below.
            playerLoaded = true;

            //Load signal relevant stuff
            Singleton<PowerManager>.Instance.deferNetworkUpdates = true;
            // StartCoroutine runs LoadPowerLines_ASync up to its first yield before returning, so
            // deferNetworkUpdates is true only for that first part.
            LoadPowerLines();
            Singleton<PowerManager>.Instance.deferNetworkUpdates = false;
            Singleton<GUIDManager>.Instance.ClearRedirections();

            //Refresh antialiasing
            Singleton<SettingsManager>.Instance.RefreshInGameAA();

            //Increase point light count
            QualitySettings.pixelLightCount = 3;

            LoadLinks();

            #endregion

            // These waits only check that every flag is true; their order does not matter.
            yield return new WaitUntil(() => linksLoaded);
            yield return new WaitUntil(() => playerLoaded);
            yield return new WaitUntil(() => weldsLoaded);
            yield return new WaitUntil(() => storageUnitsLoaded);
            yield return new WaitUntil(() => naturalResourcesLoaded);
            yield return new WaitUntil(() => robotsLoaded);
            yield return new WaitUntil(() => powerLinesLoaded);

            // PostLoad runs on the objects only after welds, power lines and links have reported
            // loaded.
            CallPostLoads();

            // Deferred functions run after PostLoad and before time resumes.
            ResumeFunctions();

            Time.timeScale = 1f;

            // A player who loads inside a vehicle keeps movement off.
            if (!Singleton<PlayerControl>.Instance.isInVehicle)
            {
                Singleton<PlayerMovement>.Instance.movementEnabled_Master = true;
            }

            Singleton<PlayerCamera>.Instance.canLook = true;
            StartCoroutine(FadeInVol());

            // Scaled time again, now that timeScale is back to 1.
            yield return new WaitForSeconds(1f);

            // If RoomCreated has already run, the Steam lobby gets a joinroom:<region>:<room name>
            // message and is left now; otherwise the lobby ID is stored, and RoomCreated sends the
            // same message when it runs.
            if (roomCreated)
            {
                //Send join event and leave lobby
                if (lobbyID != 0)
                {
                    byte[] message = Encoding.ASCII.GetBytes("joinroom:" + PhotonNetwork.CloudRegion + ":" + PhotonNetwork.CurrentRoom.Name);
                    SteamMatchmaking.SendLobbyChatMsg(new CSteamID(lobbyID), message, message.Length);
                    SteamMatchmaking.LeaveLobby(new CSteamID(lobbyID));
                }
            }
            //Not ready yet, store lobby ID for written room callback;
            else if (lobbyID != 0)
            {
                lobbyID_Temp = lobbyID;
            }

            //Invoke on load event
            if (onLoadComplete != null) { onLoadComplete.Invoke(); }

            //Wake up pause menu
            Singleton<PauseMenu>.Instance.LoadComplete();

            // isLoading is cleared only after onLoadComplete and the pause menu have been told.
            isLoading = false;

            Singleton<LoadingScreen>.Instance.Hide();
        }

        /// <summary>
        /// Fades volume from its current level to 1 over one second of scaled time; starting from
        /// 0, it is 0.5 after 0.5 s. The volume is set after each wait, so the first frame keeps
        /// the starting level.
        /// </summary>
        protected IEnumerator FadeInVol()
        {
            float startVol = AudioListener.volume;
            float endVol = 1f;

            float time = 1f;
            for (float i = 0; i < time; i += Time.deltaTime)
            {
                yield return new WaitForEndOfFrame();
                AudioListener.volume = Mathf.Lerp(startVol, endVol, i / time);
            }
            AudioListener.volume = endVol;
        }

        /// <summary>
        /// Set by RoomCreated; FinalizeLoad checks it to decide whether to message the Steam lobby
        /// itself or leave that to RoomCreated.
        /// </summary>
        private bool roomCreated = false;
        /// <summary>
        /// Lobby ID held for RoomCreated when FinalizeLoad ran first; 0 means nothing is pending.
        /// </summary>
        private ulong lobbyID_Temp = 0;
        /// <summary>
        /// Marks the room as created and sends any pending Steam lobby notification, then clears
        /// the pending ID so that the message goes out only once.
        /// </summary>
        public void RoomCreated()
        {
            roomCreated = true;

            if(lobbyID_Temp != 0)
            {
                byte[] message = Encoding.ASCII.GetBytes("joinroom:" + PhotonNetwork.CloudRegion + ":" + PhotonNetwork.CurrentRoom.Name);
                SteamMatchmaking.SendLobbyChatMsg(new CSteamID(lobbyID_Temp), message, message.Length);
                SteamMatchmaking.LeaveLobby(new CSteamID(lobbyID_Temp));
            }
            lobbyID_Temp = 0;
        }
        #endregion
        #region Saving/Loading Data
        /// <summary>
        /// Makes requestedName safe as a file name and unique in parentDirectory. Each invalid
        /// character becomes '-', then _1, _2 and so on are appended until no file of that name
        /// plus saveFileExtension exists. The returned name has no extension: a/b, when a-b.txt and
        /// a-b_1.txt exist, returns a-b_2. A missing parentDirectory returns the name unchanged,
        /// invalid characters included.
        /// </summary>
        public string GenerateFilesafeFileName(string requestedName, string parentDirectory)
        {
            //Abort if directory doesn't exist
            if (!Directory.Exists(parentDirectory))
            {
                Debug.LogWarning("Parent directory does not exist! Returning unmodified and unchecked name.");
                return requestedName;
            }

            //Remove invalid filename characters
            char[] invalidFileNameChars = Path.GetInvalidFileNameChars();
            foreach (char c in invalidFileNameChars)
            {
                requestedName = requestedName.Replace(c, '-');
            }

            //Name the save, we do it here to reduce recalculation and tripping framerate
            int tryCount = 0;
            bool nameAssigned = false;
            while (!nameAssigned)
            {
                if (tryCount == 0)
                {
                    if (!File.Exists(Path.Combine(parentDirectory, requestedName + saveFileExtension)))
                    {
                        nameAssigned = true;
                        break;
                    }
                    else
                    {
                        tryCount++;
                    }
                }
                else
                {
                    if (!File.Exists(Path.Combine(parentDirectory, requestedName + "_" + tryCount + saveFileExtension)))
                    {
                        requestedName = requestedName + "_" + tryCount;
                        nameAssigned = true;
                        break;
                    }
                    else
                    {
                        tryCount++;
                    }
                }
            }

            return requestedName;
        }

        /// <summary>
        /// Same scheme as GenerateFilesafeFileName, but it checks for existing folders and adds no
        /// extension; World, with World and World_1 present, returns World_2.
        /// </summary>
        public string GenerateFilesafeDirectoryName(string requestedName, string parentDirectory)
        {
            //Abort if directory doesn't exist
            if (!Directory.Exists(parentDirectory))
            {
                Debug.LogWarning("Parent directory does not exist! Returning unmodified and unchecked name.");
                return requestedName;
            }

            //Remove invalid filename characters
            char[] invalidFileNameChars = Path.GetInvalidFileNameChars();
            foreach (char c in invalidFileNameChars)
            {
                requestedName = requestedName.Replace(c, '-');
            }

            //Name the save, we do it here to reduce recalculation and tripping framerate
            int tryCount = 0;
            bool nameAssigned = false;
            while (!nameAssigned)
            {
                if (tryCount == 0)
                {
                    if (!Directory.Exists(Path.Combine(parentDirectory, requestedName)))
                    {
                        nameAssigned = true;
                        break;
                    }
                    else
                    {
                        tryCount++;
                    }
                }
                else
                {
                    if (!Directory.Exists(Path.Combine(parentDirectory, requestedName + "_" + tryCount)))
                    {
                        requestedName = requestedName + "_" + tryCount;
                        nameAssigned = true;
                        break;
                    }
                    else
                    {
                        tryCount++;
                    }
                }
            }

            return requestedName;
        }

        /// <summary>
        /// Only replaces invalid file-name characters with '-'; there is no existence check, so the
        /// result may name a file that already exists.
        /// </summary>
        public string GenerateFilesafeName_IgnoreDupes(string requestedName)
        {
            //Remove invalid filename characters
            char[] invalidFileNameChars = Path.GetInvalidFileNameChars();
            foreach (char c in invalidFileNameChars)
            {
                requestedName = requestedName.Replace(c, '-');
            }

            return requestedName;
        }

        /// <summary>
        /// Starts ObjectManager's loader as a coroutine on this object, so it stops if this object
        /// is disabled or destroyed; FinalizeLoad then waits on objectsLoaded.
        /// </summary>
        protected void LoadAllObjects()
        {
            StartCoroutine(Singleton<ObjectManager>.Instance.LoadObjects_ASync());
        }

        /// <summary>
        /// Starts LinkManager's loader; FinalizeLoad waits on linksLoaded afterwards.
        /// </summary>
        protected void LoadLinks()
        {
            StartCoroutine(Singleton<LinkManager>.Instance.LoadLinks());
        }

        //Run any functions that had to be delayed due to weld loading
        protected void ResumeFunctions()
        {
            // Each deferred function runs inside its own try, in queue order, so one failure is
            // logged and the rest still run.
            for (int i = 0; i < functionsToResume.Count; i++)
            {
                try { functionsToResume[i].Execute(); }
                catch { Debug.LogWarning("Error resuming function"); }
            }
        }

        /// <summary>
        /// Makes sure the Objects folder exists before starting ObjectManager's save coroutine,
        /// which Save waits on through objectsSaved.
        /// </summary>
        protected void SaveAllObjects()
        {
            Directory.CreateDirectory(Path.Combine(savePath, "Objects"));
            StartCoroutine(Singleton<ObjectManager>.Instance.SaveObjects_ASync());
        }

        /// <summary>
        /// Renders the screenshot camera once at 1600x900, using the player camera's field of view,
        /// into a temporary render texture; it reads the pixels back and writes them as
        /// thumbnail.jpg in parentPath, returning that path so Save can keep the file. The camera
        /// is switched on only for the capture.
        /// </summary>
        protected string CaptureThumbnail(string parentPath)
        {
            int resWidth = 1600;
            int resHeight = 900;

            Camera screenShotCam = Singleton<PlayerCamera>.Instance.pScreenshotCamera;
            screenShotCam.gameObject.SetActive(true);
            screenShotCam.fieldOfView = Singleton<PlayerCamera>.Instance.pPlayerCam.fieldOfView; //Reflect field of view
            RenderTexture rt = new RenderTexture(resWidth, resHeight, 24);
            screenShotCam.targetTexture = rt;
            Texture2D screenShot = new Texture2D(resWidth, resHeight, TextureFormat.RGB24, false);
            screenShotCam.Render();
            RenderTexture.active = rt;
            screenShot.ReadPixels(new Rect(0, 0, resWidth, resHeight), 0, 0);
            // The camera target and the active render texture are cleared before the texture is
            // destroyed, so nothing is left rendering into or reading from a destroyed texture.
            screenShotCam.targetTexture = null;
            RenderTexture.active = null; // added to avoid errors
            Destroy(rt);
            byte[] bytes = screenShot.EncodeToJPG();

            string path = Path.Combine(parentPath, "thumbnail.jpg");
            File.WriteAllBytes(path, bytes);

            screenShotCam.gameObject.SetActive(false);

            return path;
        }

        /// <summary>
        /// Creates the player's folder with its HotbarItems and InventoryItems subfolders, and
        /// registers all three in validPaths so RemoveOldFiles keeps them during this save. An
        /// empty ID, or one that resolves outside Players, is refused with a warning.
        /// </summary>
        protected void CreateFileStructuresForPlayer(string playerID)
        {
            if (playerID == string.Empty)
            {
                Debug.LogWarning("ID empty!");
                return;
            }

            // IsPathInside rejects IDs such as ../Objects that would climb out of the Players
            // folder.
            if (!IsPathInside(Path.Combine(playersSavePath, playerID), playersSavePath))
            {
                Debug.LogWarning("Invalid player ID.");
                return;
            }

            Directory.CreateDirectory(Path.Combine(Path.Combine(savePath, "Players"), playerID));
            validPaths.Add(Path.Combine(Path.Combine(savePath, "Players"), playerID));

            Directory.CreateDirectory(Path.Combine(Path.Combine(Path.Combine(savePath, "Players"), playerID), "HotbarItems"));
            validPaths.Add(Path.Combine(Path.Combine(Path.Combine(savePath, "Players"), playerID), "HotbarItems"));

            Directory.CreateDirectory(Path.Combine(Path.Combine(Path.Combine(savePath, "Players"), playerID), "InventoryItems"));
            validPaths.Add(Path.Combine(Path.Combine(Path.Combine(savePath, "Players"), playerID), "InventoryItems"));
        }

        /// <summary>
        /// Player folders under Players that RemoveOldFiles may walk into or delete; cleared at the
        /// start of every Save.
        /// </summary>
        protected List<string> playerSavesWrittenNow = new List<string>();

        /// <summary>
        /// True only when path resolves strictly below baseFolder. GetFullPath collapses ..
        /// segments first, so with base /s/Players the path /s/Players/../x resolves to /s/x and is
        /// rejected. The separator added to the base stops a sibling such as PlayersOld from
        /// matching. baseFolder itself is rejected because it lacks the trailing separator, and any
        /// path error returns false.
        /// </summary>
        private static bool IsPathInside(string path, string baseFolder)
        {
            try
            {
                string root = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // Ordinal comparison is case-sensitive, so paths that differ only in letter case
                // do not match.
                return Path.GetFullPath(path).StartsWith(root, System.StringComparison.Ordinal);
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Waits 15 seconds of scaled time, then counts every player as saved so that Save can
        /// continue; Save stops this timer once all its flags are met.
        /// </summary>
        protected IEnumerator PlayerSaveTimeout()
        {
            yield return new WaitForSeconds(15f);

            savedPlayerCount = targetSavedPlayerCount;
            playerSaveTimeOut = null;
        }

        /// <summary>
        /// Stores one player's save string as Players/&lt;id&gt;/PlayerSave plus the extension and
        /// registers it so cleanup keeps it. Every call, a refused ID included, adds one to
        /// savedPlayerCount, and the count goes up before the write, so a failed write still counts
        /// toward the barrier in Save.
        /// </summary>
        public void WritePlayerData(string playerID, string saveString)
        {
            if (!IsPathInside(Path.Combine(playersSavePath, playerID), playersSavePath))
            {
                Debug.LogWarning("Invalid player ID.");
                savedPlayerCount++;
                return;
            }

            CreateFileStructuresForPlayer(playerID);

            string path = Path.Combine(Path.Combine(Path.Combine(savePath, "Players"), playerID), "PlayerSave" + Singleton<SaveManager>.Instance.pSaveFileExtension);
            validPaths.Add(path);

            savedPlayerCount++;

            //Write
            try 
            { 
                File.WriteAllText(path, saveString);
            }
            catch (IOException)
            {
                Debug.LogWarning("Error saving text file: System.IO.IOException");
            }
        }

        /// <summary>
        /// Deletes every file in the player's InventoryItems and HotbarItems folders but keeps the
        /// folders; a failure on one file is logged and the rest are still deleted.
        /// </summary>
        public void RemoveInventoryAndHotbarFiles(string playerID)
        {
            if (!IsPathInside(Path.Combine(playersSavePath, playerID), playersSavePath))
            {
                Debug.LogWarning("Invalid player ID.");
                return;
            }

            DirectoryInfo dirA = new DirectoryInfo(Path.Combine(Path.Combine(Path.Combine(savePath, "Players"), playerID), "InventoryItems"));
            foreach (FileInfo file in dirA.GetFiles())
            {
                try { file.Delete(); }
                catch (IOException) { Debug.LogWarning("Failed to delete player inventory files."); }
            }

            DirectoryInfo dirB = new DirectoryInfo(Path.Combine(Path.Combine(Path.Combine(savePath, "Players"), playerID), "HotbarItems"));
            foreach (FileInfo file in dirB.GetFiles())
            {
                try { file.Delete(); }
                catch (IOException) { Debug.LogWarning("Failed to delete player inventory files."); }
            }
        }

        /// <summary>
        /// Writes one item file under the player's InventoryItems folder and registers it for
        /// cleanup. Two checks apply: the item folder must lie under Players, and the file must lie
        /// under the item folder, so a fileName such as ../PlayerSave.txt, which would resolve to
        /// the player folder, is refused.
        /// </summary>
        public void WriteInventoryItem(string playerID, string fileName, string saveString)
        {
            string itemDir = Path.Combine(Path.Combine(Path.Combine(savePath, "Players"), playerID), "InventoryItems");
            string path = Path.Combine(itemDir, fileName);
            if (!IsPathInside(itemDir, playersSavePath) || !IsPathInside(path, itemDir))
            {
                Debug.LogWarning("Invalid inventory item path.");
                return;
            }
            validPaths.Add(path);

            //Write
            try { File.WriteAllText(path, saveString); }
            catch (IOException)
            {
                Debug.LogWarning("Error saving text file: System.IO.IOException");
            }
        }

        /// <summary>
        /// Hotbar counterpart of WriteInventoryItem, with the same two containment checks against
        /// the HotbarItems folder.
        /// </summary>
        public void WriteHotbarItem(string playerID, string fileName, string saveString)
        {
            string itemDir = Path.Combine(Path.Combine(Path.Combine(savePath, "Players"), playerID), "HotbarItems");
            string path = Path.Combine(itemDir, fileName);
            if (!IsPathInside(itemDir, playersSavePath) || !IsPathInside(path, itemDir))
            {
                Debug.LogWarning("Invalid hotbar item path.");
                return;
            }
            validPaths.Add(path);

            //Write
            try { File.WriteAllText(path, saveString); }
            catch (IOException)
            {
                Debug.LogWarning("Error saving text file: System.IO.IOException");
            }
        }

        /// <summary>
        /// Asks the master client, through this manager's PhotonView, to send playerID's saved data
        /// back to the local player's actor number.
        /// </summary>
        public void RetrievePlayerData(string playerID)
        {
            pView.RPC("RetrievePlayerData_Wrapper", RpcTarget.MasterClient, playerID, PhotonNetwork.LocalPlayer.ActorNumber);
        }

        /// <summary>
        /// RPC entry point on the master. The reply is held back until saveInfoDone is set, so a
        /// request that arrives mid-load waits instead of reading a folder that is not ready.
        /// </summary>
        [PunRPC]
        protected void RetrievePlayerData_Wrapper(string playerID, int actorToSendResultsTo)
        {
            StartCoroutine(RetrievePlayerData_WaitForLoad(playerID, actorToSendResultsTo));
        }

        protected IEnumerator RetrievePlayerData_WaitForLoad(string playerID, int actorToResultResultsTo)
        {
            yield return new WaitUntil(() => saveInfoDone);
            RetrievePlayerData_Networked(playerID, actorToResultResultsTo);
        }

        /// <summary>
        /// Sends one player's data to the requesting actor as a series of RPCs. First comes the
        /// PlayerSave string (empty when missing, invalid or unreadable), then each hotbar item
        /// file and each inventory item file as raw JSON, skipping unparsable and blacklisted
        /// items, and finally PushInventoryData. PushInventoryData is sent even when no items were
        /// found.
        /// </summary>
        protected void RetrievePlayerData_Networked(string playerID, int actorToSendResultsTo)
        {
            #region Player Data
            string savestring = string.Empty;
            // Computed once; an ID outside Players gets an empty save and no items.
            bool playerFolderValid = IsPathInside(Path.Combine(playersSavePath, playerID), playersSavePath);
            try
            {
                if (playerFolderValid && Directory.Exists(Path.Combine(Path.Combine(savePath, "Players"), playerID)))
                {
                    if (File.Exists(Path.Combine(Path.Combine(Path.Combine(savePath, "Players"), playerID), "PlayerSave" + pSaveFileExtension)))
                    {
                        savestring = File.ReadAllText(Path.Combine(Path.Combine(Path.Combine(savePath, "Players"), playerID), "PlayerSave" + pSaveFileExtension));
                    }
                }
                else
                {
                    Debug.Log("Directory for this player doesn't exist");
                }
            }
            catch 
            { 
                Debug.LogError("Player data load failed"); 
            }
            
            // The requester is looked up by actor number in the current room.
            Photon.Realtime.Player actorToSendResultsToPlayer = PhotonNetwork.CurrentRoom.GetPlayer(actorToSendResultsTo);
            Singleton<PlayerControl>.Instance.pNetworkedPlayer.photonView.RPC("ProvidePlayerSaveString", actorToSendResultsToPlayer, savestring);
            #endregion

            #region Inventory/Hotbar Items
            string hotbarDir = Path.Combine(Path.Combine(Path.Combine(savePath, "Players"), playerID), "HotbarItems");
            string invDir = Path.Combine(Path.Combine(Path.Combine(savePath, "Players"), playerID), "InventoryItems");

            //Hotbar Items
            if (playerFolderValid && Directory.Exists(hotbarDir))
            {
                string[] files = Directory.GetFiles(hotbarDir);

                for (int i = 0; i < files.Length; i++)
                {
                    //Abort invalid files
                    if (!File.Exists(Path.Combine(hotbarDir, files[i])))
                    {
                        Debug.LogWarning("Failed to load HotbarItem.");
                        continue;
                    }

                    //Load and abort errors
                    string hotbarItem_JSON = File.ReadAllText(Path.Combine(hotbarDir, files[i]));
                    HotbarItem_Save hotbarItem = null;
                    try { hotbarItem = JsonUtility.FromJson<HotbarItem_Save>(hotbarItem_JSON); }
                    catch (System.ArgumentException)
                    {
                        Debug.LogWarning("Failed to load variable");
                        continue;
                    }

                    //Abort item if not in GameManager.itemList
                    if (hotbarItem != null && Singleton<GameManager>.Instance.IsItemBlacklisted(hotbarItem.objectAssetPath))
                    {
                        Debug.LogWarning("Item (" + hotbarItem.objectAssetPath + ") is blacklisted. Removing.");
                        continue;
                    }

                    if (hotbarItem != null)
                    {
                        Singleton<PlayerControl>.Instance.pNetworkedPlayer.photonView.RPC("ProvideHotbarItemSaveString", actorToSendResultsToPlayer, hotbarItem_JSON);
                    }
                }
            }

            //Inventory items
            if (playerFolderValid && Directory.Exists(invDir))
            {
                string[] files = Directory.GetFiles(invDir);

                for (int i = 0; i < files.Length; i++)
                {
                    //Abort invalid files
                    if (!File.Exists(Path.Combine(invDir, files[i])))
                    {
                        Debug.LogWarning("Failed to load InventoryItem.");
                        continue;
                    }

                    //Load and abort errors
                    string inventoryItem_JSON = File.ReadAllText(Path.Combine(invDir, files[i]));
                    InventoryItem_Save inventoryItem = null;
                    try { inventoryItem = JsonUtility.FromJson<InventoryItem_Save>(inventoryItem_JSON); }
                    catch (System.ArgumentException)
                    {
                        Debug.LogWarning("Failed to load variable");
                        continue;
                    }

                    //Abort item if not in GameManager.itemList
                    if (inventoryItem != null && Singleton<GameManager>.Instance.IsItemBlacklisted(inventoryItem.objectAssetPath))
                    {
                        Debug.LogWarning("Item (" + inventoryItem.objectAssetPath + ") is blacklisted. Removing.");
                        continue;
                    }

                    //Send data
                    if (inventoryItem != null)
                    {
                        Singleton<PlayerControl>.Instance.pNetworkedPlayer.photonView.RPC("ProvideInventoryItemSaveString", actorToSendResultsToPlayer, inventoryItem_JSON);
                    }
                }
            }
            #endregion

            // Sent last to the same actor, after all the item RPCs.
            Singleton<PlayerControl>.Instance.pNetworkedPlayer.photonView.RPC("PushInventoryData", actorToSendResultsToPlayer);
        }
        #endregion
        #region Save/Load Welding
        /// <summary>
        /// Gathers the welds that report IsSaveNecessary, object welds first and then anchor welds,
        /// has each build its save data, then writes them to their folders at most 20 per frame
        /// before setting weldsSaved. The counter carries over between the two loops: with 25
        /// object welds and 30 anchor welds, it yields after the 20th object weld and after the
        /// 15th anchor weld.
        /// </summary>
        protected IEnumerator SaveWelds_ASync()
        {
            //Data
            List<ObjectWeld> objWeldsToSave = new List<ObjectWeld>();
            List<AnchorWeld> anchorWeldsToSave = new List<AnchorWeld>();

            //Populate object welds list
            for (int i = 0; i < Singleton<WeldingSystem>.Instance.welds.Count; i++)
            {
                // Null entries in the weld list are skipped.
                if (Singleton<WeldingSystem>.Instance.welds[i] == null) { continue; }

                //Object welds
                if (Singleton<WeldingSystem>.Instance.welds[i] is ObjectWeld)
                {
                    ObjectWeld weld = (ObjectWeld)Singleton<WeldingSystem>.Instance.welds[i];

                    if (weld.IsSaveNecessary())
                    {
                        weld.GenerateSaveFile();
                        objWeldsToSave.Add(weld);
                    }
                }
            }

            //Populate anchor welds list
            for (int i = 0; i < Singleton<WeldingSystem>.Instance.welds.Count; i++)
            {
                if (Singleton<WeldingSystem>.Instance.welds[i] == null) { continue; }

                //Anchor welds
                if (Singleton<WeldingSystem>.Instance.welds[i] is AnchorWeld)
                {
                    AnchorWeld weld = (AnchorWeld)Singleton<WeldingSystem>.Instance.welds[i];

                    if (weld.IsSaveNecessary())
                    {
                        weld.GenerateSaveFile();
                        anchorWeldsToSave.Add(weld);
                    }
                }
            }

            //Save per-frame vars
            int savesPerFrame = 20;
            int savesThisFrame = 0;

            //Save object welds
            for (int i = 0; i < objWeldsToSave.Count; i++)
            {
                objWeldsToSave[i].Save(objectWeldsSavePath);
                savesThisFrame++;

                if (savesThisFrame >= savesPerFrame)
                {
                    savesThisFrame = 0;
                    yield return new WaitForEndOfFrame();
                }
            }

            //Save anchor welds
            for (int i = 0; i < anchorWeldsToSave.Count; i++)
            {
                anchorWeldsToSave[i].Save(anchorWeldsSavePath);
                savesThisFrame++;

                if (savesThisFrame >= savesPerFrame)
                {
                    savesThisFrame = 0;
                    yield return new WaitForEndOfFrame();
                }
            }

            Debug.Log("Welds saved");
            weldsSaved = true;
        }

        /// <summary>
        /// Calls PostLoad on every object in ObjectManager's list, in list order.
        /// </summary>
        protected void CallPostLoads()
        {
            for (int i = 0; i < Singleton<ObjectManager>.Instance.objects.Count; i++)
            {
                Singleton<ObjectManager>.Instance.objects[i].PostLoad();
            }
        }

        /// <summary>
        /// Reads every object weld file, then every anchor weld file, yielding one frame before
        /// each tenth file; with 25 object weld files it yields before the 10th and the 20th. Each
        /// file is handled inside its own try, so a bad file is logged and skipped, and weldsLoaded
        /// is set once both folders have been read.
        /// </summary>
        protected IEnumerator LoadWelds_ASync()
        {
            string[] objWeldFiles = Directory.GetFiles(objectWeldsSavePath);

            int SKIPINDEX = 0;
            for (int i = 0; i < objWeldFiles.Length; i++)
            {
                SKIPINDEX++;

                if (SKIPINDEX == 10)
                {
                    SKIPINDEX = 0;
                    yield return new WaitForEndOfFrame();
                }

                try
                {
                    // This local hides the savePath field inside the loop.
                    string savePath = Path.Combine(objectWeldsSavePath, objWeldFiles[i]);

                    if (!File.Exists(savePath))
                    {
                        Debug.LogWarning("ObjectWeld save file not found.");
                        continue;
                    }

                    string save = File.ReadAllText(savePath);
                    ObjectWeld_Save weldSave = null;

                    try { weldSave = JsonUtility.FromJson<ObjectWeld_Save>(save); }
                    catch (System.ArgumentException)
                    {
                        Debug.LogWarning("SaveManager LoadWelds: Failed to load ObjectWeld save from file.");
                        continue;
                    }

                    // Both objects must already be registered with GUIDManager, which is why
                    // FinalizeLoad starts this only after objectsLoaded.
                    ParseObjectWeldSave(weldSave);
                }
                catch { Debug.LogWarning("Object weld load failed"); }
            }

            SKIPINDEX = 0;
            string[] anchorWeldFiles = Directory.GetFiles(anchorWeldsSavePath);

            for (int i = 0; i < anchorWeldFiles.Length; i++)
            {
                SKIPINDEX++;

                if (SKIPINDEX == 10)
                {
                    SKIPINDEX = 0;
                    yield return new WaitForEndOfFrame();
                }

                try
                {
                    string savePath = Path.Combine(anchorWeldsSavePath, anchorWeldFiles[i]);

                    if (!File.Exists(savePath))
                    {
                        Debug.LogWarning("AnchorWeld save file not found.");
                        continue;
                    }

                    string save = File.ReadAllText(savePath);
                    AnchorWeld_Save weldSave = null;

                    try { weldSave = JsonUtility.FromJson<AnchorWeld_Save>(save); }
                    catch (System.ArgumentException)
                    {
                        Debug.LogWarning("SaveManager LoadWelds: Failed to load AnchorWeld save from file.");
                        continue;
                    }

                    if (weldSave != null)
                    {
                        ParseAnchorWeldSave(weldSave);
                    }
                }
                catch { Debug.LogWarning("Anchor weld load failed"); }
            }

            weldsLoaded = true;
        }

        /// <summary>
        /// Rebuilds an object weld between two placeable objects found by GUID, using the stored
        /// position and rotation on the first object and the stored weld GUID. A missing GUID
        /// string or an object that cannot be found is logged and skipped; a string that is not a
        /// valid Guid makes the Guid constructor throw to the caller.
        /// </summary>
        public void ParseObjectWeldSave(ObjectWeld_Save save)
        {
            if (save.object1GUID == null || save.object2GUID == null)
            {
                Debug.LogWarning("Weld init: could not load object1 or object2.");
                return;
            }

            PlaceableObject obj1 = Singleton<GUIDManager>.Instance.GetObject<PlaceableObject>(new System.Guid(save.object1GUID));
            PlaceableObject obj2 = Singleton<GUIDManager>.Instance.GetObject<PlaceableObject>(new System.Guid(save.object2GUID));

            if (obj1 == null || obj2 == null)
            {
                Debug.LogWarning("ObjectWeld init: obj1 or obj2 null.");
                return;
            }

            ObjectWeld newWeld = new ObjectWeld(obj1, obj2, save.obj1WeldPos, save.obj1WeldRot, save.weldGUID);
        }

        /// <summary>
        /// Single-object counterpart of ParseObjectWeldSave, for anchor welds.
        /// </summary>
        public void ParseAnchorWeldSave(AnchorWeld_Save save)
        {
            if (save.object1GUID == null)
            {
                Debug.LogWarning("Weld init: could not load object1.");
                return;
            }

            PlaceableObject obj1 = Singleton<GUIDManager>.Instance.GetObject<PlaceableObject>(new System.Guid(save.object1GUID));

            if (obj1 == null)
            {
                Debug.LogWarning("ObjectWeld init: obj1 or obj2 null.");
                return;
            }

            AnchorWeld newWeld = new AnchorWeld(obj1, save.obj1WeldPos, save.obj1WeldRot, save.weldGUID);
        }
        #endregion
        #region Save/Load Other
        /// <summary>
        /// Each save wrapper here creates its target folders, then hands the work to the manager
        /// that owns the data; the _ASync ones start that manager's coroutine on this object, and
        /// Save waits on the matching flag.
        /// </summary>
        protected void SaveStorageUnits_ASync()
        {
            Directory.CreateDirectory(storageUnitsSavePath);
            StartCoroutine(Singleton<StorageUnitManager>.Instance.SaveStorageUnits_ASync());
        }

        protected void LoadStorageUnits()
        {
            StartCoroutine(Singleton<StorageUnitManager>.Instance.Load_ASync());
        }

        protected void SaveInventoryStorageUnits()
        {
            Directory.CreateDirectory(inventoryStorageUnitsSavePath);
            Singleton<StorageUnitManager>.Instance.SaveInventoryStorageUnits();
        }

        protected void LoadInventoryStorageUnits()
        {
            Singleton<StorageUnitManager>.Instance.LoadInventoryStorageUnits();
        }

        protected void SaveFactories()
        {
            Directory.CreateDirectory(factorySavePath);
            Directory.CreateDirectory(customScoutPointSavePath);
            Singleton<RobotsManager>.Instance.SaveFactories();
        }

        protected void LoadFactories()
        {
            Singleton<RobotsManager>.Instance.LoadFactories();
        }

        protected void SaveRobots()
        {
            Directory.CreateDirectory(robotSavePath);
            Directory.CreateDirectory(joeSavePath);
            Directory.CreateDirectory(droneSavePath);
            Directory.CreateDirectory(frankSavePath);
            Directory.CreateDirectory(dropshipSavePath);

            Singleton<RobotsManager>.Instance.SaveRobots();
        }

        /// <summary>
        /// Save uses this coroutine version; the folders for all four robot types are created
        /// first.
        /// </summary>
        protected void SaveRobots_ASync()
        {
            Directory.CreateDirectory(robotSavePath);
            Directory.CreateDirectory(joeSavePath);
            Directory.CreateDirectory(droneSavePath);
            Directory.CreateDirectory(frankSavePath);
            Directory.CreateDirectory(dropshipSavePath);

            StartCoroutine(Singleton<RobotsManager>.Instance.SaveRobots_ASync());
        }

        protected void LoadRobots()
        {
            StartCoroutine(Singleton<RobotsManager>.Instance.LoadRobots_ASync());
        }

        protected void SaveNaturalResources_ASync()
        {
            Directory.CreateDirectory(naturalResourceSavePath);
            Directory.CreateDirectory(oresSavePath);
            Directory.CreateDirectory(treesSavePath);
            Directory.CreateDirectory(harvestableResourceSavePath);
            Directory.CreateDirectory(crystalSourceSavePath);

            StartCoroutine(Singleton<NaturalResourceManager>.Instance.SaveNaturalResources_ASync());
        }

        protected void LoadNaturalResources()
        {
            StartCoroutine(Singleton<NaturalResourceManager>.Instance.Load_ASync());
        }

        protected void SavePowerLines_ASync()
        {
            Directory.CreateDirectory(powerLineSavePath);
            StartCoroutine(Singleton<PowerManager>.Instance.SavePowerLines_ASync());
        }

        protected void LoadPowerLines()
        {
            StartCoroutine(Singleton<PowerManager>.Instance.LoadPowerLines_ASync());
        }
        #endregion
        #region General
        public float GetVersion()
        {
            string gameVersionString = Application.version;
            float gameversion = float.Parse(new string(gameVersionString.Where(c => char.IsDigit(c)).ToArray()));
            for (; gameversion < 1000; gameversion *= 10) { }
            for (; gameversion > 10000; gameversion /= 10) { }

            return gameversion;
        }
        #endregion
        #region File Utility
        /// <summary>
        /// The file helpers below catch only IOException and log it, so callers are not told of a
        /// failure; other exception types pass through to the caller.
        /// </summary>
        public void WriteFile(string path, string contents)
        {
            //Write
            try
            {
                File.WriteAllText(path, contents);
            }
            catch (IOException)
            {
                Debug.LogWarning("Error saving text file: System.IO.IOException");
            }
        }
        public void CreateDirectory(string path)
        {
            //Create
            try
            {
                Directory.CreateDirectory(path);
            }
            catch (IOException)
            {
                Debug.LogWarning("Error creating directory: System.IO.IOException");
            }
        }
        public void DeleteFile(string path)
        {
            //Delete
            try
            {
                File.Delete(path);
            }
            catch (IOException)
            {
                Debug.LogWarning("Error deleting text file: System.IO.IOException");
            }
        }
        /// <summary>
        /// Recursive: the folder and everything inside it are deleted.
        /// </summary>
        public void DeleteDirectory(string path)
        {
            try
            {
                Directory.Delete(path, true);
            }
            catch (IOException)
            {
                Debug.LogWarning("Error deleting directory: System.IO.IOException");
            }
        }
        #endregion
        #region Properties
        /// <summary>
        /// Apart from the GameSaves and Creations ones, the paths below are rebuilt from savePath
        /// on every read, so they always follow the save that is currently loaded.
        /// </summary>
        public string pGameSavesFolderPath
        {
            get { return Path.Combine(Application.persistentDataPath, "GameSaves"); }
        }

        public string pSavePath { get { return savePath; } }

        public string pSaveFileExtension
        {
            get { return saveFileExtension; }
        }

        public string objectsSavePath
        {
            get { return Path.Combine(savePath, "Objects"); }
        }

        public string playersSavePath
        {
            get { return Path.Combine(savePath, "Players"); }
        }

        public string weldsSavePath
        {
            get { return Path.Combine(savePath, "Welding"); }
        }

        public string objectWeldsSavePath
        {
            get { return Path.Combine(weldsSavePath, "ObjectWelds"); }
        }

        public string anchorWeldsSavePath
        {
            get { return Path.Combine(weldsSavePath, "AnchorWelds"); }
        }

        public string storageUnitsSavePath
        {
            get { return Path.Combine(savePath, "StorageUnits"); }
        }

        public string inventoryStorageUnitsSavePath
        {
            get { return Path.Combine(savePath, "InventoryStorageUnits"); }
        }

        public string factorySavePath
        {
            get { return Path.Combine(savePath, "Factories"); }
        }

        public string robotSavePath
        {
            get { return Path.Combine(savePath, "Robots"); }
        }

        public string joeSavePath
        {
            get { return Path.Combine(robotSavePath, "Joes"); }
        }

        public string droneSavePath
        {
            get { return Path.Combine(robotSavePath, "Drones"); }
        }

        public string frankSavePath
        {
            get { return Path.Combine(robotSavePath, "Franks"); }
        }

        public string dropshipSavePath
        {
            get { return Path.Combine(robotSavePath, "Dropships"); }
        }

        public string naturalResourceSavePath
        {
            get { return Path.Combine(savePath, "NaturalResources"); }
        }

        public string oresSavePath
        {
            get { return Path.Combine(naturalResourceSavePath, "Ores"); }
        }

        public string treesSavePath
        {
            get { return Path.Combine(naturalResourceSavePath, "Trees"); }
        }

        public string harvestableResourceSavePath
        {
            get { return Path.Combine(naturalResourceSavePath, "HarvestableResources"); }
        }

        public string crystalSourceSavePath
        {
            get { return Path.Combine(naturalResourceSavePath, "CrystalSources"); }
        }

        public string customScoutPointSavePath
        {
            get { return Path.Combine(factorySavePath, "CustomScoutPoints"); }
        }

        public string powerLineSavePath
        {
            get { return Path.Combine(savePath, "PowerLines"); }
        }

        public string wireAnchorSavePath
        {
            get { return Path.Combine(savePath, "WireAnchors"); }
        }

        public string linkSavePath
        {
            get { return Path.Combine(savePath, "LinkSegments"); }
        }

        public string signalSavePath
        {
            get { return Path.Combine(savePath, "Signals"); }
        }

        protected string thumbnailPath
        {
            get { return Path.Combine(savePath, "thumbnail.jpg"); }
        }

        protected string infoPath
        {
            get { return Path.Combine(savePath, "saveinfo" + pSaveFileExtension); }
        }

        public string researchPath
        {
            get { return Path.Combine(savePath, "researchinfo" + pSaveFileExtension); }
        }

        protected string creationsSavePath
        {
            get { return Path.Combine(Application.persistentDataPath, "Creations"); }
        }

        public string localCreationsSavePath
        {
            get { return Path.Combine(creationsSavePath, "Local"); }
        }

        /// <summary>
        /// Set from saveinfo's creationVersion in FinalizeLoad.
        /// </summary>
        public float gameCreationVersion { get; protected set; } //Used for save compatibility when loading older games
        #endregion

        /// <summary>
        /// Cleared at the start of FinalizeLoad and run in order by ResumeFunctions once all the
        /// load flags are true.
        /// </summary>
        public List<MFunction> functionsToResume = new List<MFunction>(); //Functions that enabled robots, etc. to override load ordering issues. Will be resumed after weld load
        /// <summary>
        /// Set by Exit_NoSave, shown once by ExitMenuWait and then reset to empty.
        /// </summary>
        protected string menuInfoMessage = string.Empty;

        #endregion
    }
}
