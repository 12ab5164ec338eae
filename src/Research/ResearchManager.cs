/*
 * Tracks a shared research tree in a Photon room: a fixed list of research groups, each owning
 * item asset paths and prerequisites, plus one active group, the science amounts delivered to it
 * and a progress value. Public methods send RPCs, and the matching _Networked methods apply the
 * change on every peer, so the peers keep the same state. Only the master client decides when
 * progress completes a group. Late joiners ask the master for the current state in Start and
 * receive unlocks through buffered RPCs. Most changes refresh the HUD, which appears only while a
 * research station is registered, and fire the public callbacks. Unlocked groups, the active group
 * and its amounts are saved to and loaded from a JSON file.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Photon.Pun;
using Game.UI;
using Game.Audio;
using Photon.Realtime;
using Game.Saving;
using System;
using System.IO;
using Game.ObjectScripts;
using Game.Utilities;

namespace Game.Research
{

    /// <summary>
    /// Each peer runs its own copy; the RPC pairs below keep the copies aligned.
    /// </summary>
    public class ResearchManager : Singleton<ResearchManager>
    {
        /// <summary>
        /// Filled once in Awake by SetupResearchGroups. List order decides which group answers
        /// first when an item path or a name matches more than one group.
        /// </summary>
        protected List<ResearchGroup> researchGroups = new List<ResearchGroup>();

        /// <summary>
        /// Changed through RegisterResearchStation and DeregisterResearchStation; only its count is
        /// read here, to decide whether the HUD is shown.
        /// </summary>
        [HideInInspector]
        public List<ResearchStation> researchStations = new List<ResearchStation>();

        [Header("References")]
        [SerializeField] protected GameObject researchHUD;
        [SerializeField] protected Text researchHUD_Title;
        [SerializeField] protected Image researchHUD_Icon;
        [SerializeField] protected Text researchHUD_BlueAmount;
        [SerializeField] protected Text researchHUD_OrangeAmount;
        [SerializeField] protected Text researchHUD_PurpleAmount;
        [SerializeField] protected Image researchHUD_BlueIcon;
        [SerializeField] protected Image researchHUD_OrangeIcon;
        [SerializeField] protected Image researchHUD_PurpleIcon;
        [SerializeField] protected Slider researchHUD_ProgressSlider;
        [SerializeField] protected Sprite noResearchIcon;
        /// <summary>
        /// Every RPC in this class is sent through this view, and PUN calls the [PunRPC] methods on
        /// the view's GameObject, so it has to be the view on this object.
        /// </summary>
        [SerializeField] protected PhotonView pView;
        [SerializeField] protected AudioClip researchUnlockedClip;

        /// <summary>
        /// Null means no research is running; GetReqTotal, GetNormalizedResearchProgress and
        /// CompleteResearch require it to be set.
        /// </summary>
        protected ResearchGroup activeResearchGroup;

        [Header("Settings")]
        [SerializeField] protected float scienceProcessTime = 15;//Seconds it takes for a unit of science points to be processed into research

        /// <summary>
        /// Science delivered so far to the active group, per colour; zeroed when research starts,
        /// completes, or is unlocked while active.
        /// </summary>
        protected int blueAmount;
        protected int orangeAmount;
        protected int purpleAmount;

        /// <summary>
        /// Grows through IncrementResearchProgress_Networked and is also overwritten by
        /// SetResearchData and loading; only StartActiveResearch_Networked resets it to zero.
        /// </summary>
        protected float researchProgress;

        //Properties
        public ResearchGroup pActiveResearchGroup { get { return activeResearchGroup; } }
        public int pBlueAmount { get { return blueAmount; } }
        public int pOrangeAmount { get { return orangeAmount; } }
        public int pPurpleAmount { get { return purpleAmount; } }
        public float pScienceProcessTime{ get { return scienceProcessTime; } }

        //Actions and events

        public delegate void NewResearch(string researchName);
        /// <summary>
        /// Invoked with the group name when research starts, when the master's state arrives with a
        /// non-empty name, and when a save resumes research.
        /// </summary>
        public NewResearch onNewResearchStarted;
        /// <summary>
        /// Invoked after CompleteResearch, and by UnlockResearch_Networked when it unlocks the
        /// active group.
        /// </summary>
        public Action onResearchCompleted;
        /// <summary>
        /// Invoked on each peer after every progress increment.
        /// </summary>
        public Action onResearchProgressed;
        /// <summary>
        /// Invoked on each peer after any science amount change, including negative ones.
        /// </summary>
        public Action onScienceAdded;

        //Functions

        protected override void Awake()
        {
            // Groups are built before anything else so the lookups from Start, RPCs and loading
            // find them.
            base.Awake();
            SetupResearchGroups();
            // Stays hidden until RefreshResearchHUD sees a registered station.
            researchHUD.gameObject.SetActive(false);
        }

        protected virtual void Start()
        {
            //If this machine is a client, request data from master
            if (!PhotonNetwork.IsMasterClient)
            {
                // The actor number lets the master reply to this peer alone. Unlock flags are not
                // in that reply; they reach late joiners as buffered RPCs.
                pView.RPC("SendResearchDataToClient", RpcTarget.MasterClient, PhotonNetwork.LocalPlayer.ActorNumber);
            }
        }

        protected virtual void Update()
        {
            //Only the Master controls the progress to prevent async issues
            if(activeResearchGroup != null && activeResearchGroup.isUnlocked && PhotonNetwork.IsMasterClient)
            {
                // Catches an active group that became unlocked without reaching its progress
                // threshold, for example through SetResearchUnlocked, and finishes it on all peers
                // so the active state is cleared.
                pView.RPC("CompleteResearch", RpcTarget.All);
            }
        }

        /// <summary>
        /// This function is called when this machine has just connected to the game and needs to get a valid state (Called directly by all clients)
        /// </summary>
        /// <param name="clientNumber"> The actor number of the client who sent the request </param>
        [PunRPC]
        protected void SendResearchDataToClient(int clientNumber)
        {
            // Null if the requesting player is no longer in the room, in which case no reply is
            // sent.
            Photon.Realtime.Player client = PhotonNetwork.CurrentRoom.GetPlayer(clientNumber);

            //Get a compatible state from self
            string activeResearchName = string.Empty;
            if(activeResearchGroup != null)
        {
                activeResearchName = activeResearchGroup.groupName;
            }

            if (client != null)
            {
                // Sent only to the requester, carrying the master's state as of this moment.
                pView.RPC("SetResearchData", client, activeResearchName, researchProgress, blueAmount, orangeAmount, purpleAmount);
            }
        }

        /// <summary>
        /// Takes in a state from the Master to sync with this machine
        /// </summary>
        [PunRPC]
        protected void SetResearchData(string _activeResearchName, float _researchProgress, int _blueAmount, int _orangeAmount, int _purpleAmount)
        {
            // Local values are replaced wholesale with the master's.
            researchProgress = _researchProgress;
            blueAmount = _blueAmount;
            orangeAmount = _orangeAmount;
            purpleAmount = _purpleAmount;
            // An empty name leaves the current active group as it is rather than clearing it.
            if (_activeResearchName != string.Empty)
        {
                // Case-insensitive lookup; an unknown name gives null, which the HUD shows as no
                // active research.
                activeResearchGroup = GetResearchGroup(_activeResearchName);

                if(onNewResearchStarted != null)
                {
                    onNewResearchStarted(_activeResearchName);
                }
            }
            
            RefreshResearchHUD();
        }

        public void IncrementResearchProgress(float amount)
        {
            // Calls on other peers are dropped so each increment is applied once, through the
            // master's RPC.
            if (!PhotonNetwork.IsMasterClient)//Only the Master can tell everyone to sync progress
                return;
            
            // Each peer adds the same amount, which keeps progress equal across peers.
            pView.RPC("IncrementResearchProgress_Networked", RpcTarget.All, amount);
        }

        [PunRPC]
        protected void IncrementResearchProgress_Networked(float amount)
        {
            researchProgress += amount;
            RefreshResearchHUDProgress();
            if(onResearchProgressed != null)
            {
                onResearchProgressed();
            }
            // Only the master checks the threshold, and an active group is required because
            // GetReqTotal reads it. Example with the default 15: a group needing 10 + 10 + 10 = 30
            // units completes once Mathf.Round(progress) >= 450, so 449.6 already counts.
            if (PhotonNetwork.IsMasterClient && Mathf.Round(researchProgress) >= GetReqTotal()* scienceProcessTime)
            {
                pView.RPC("CompleteResearch", RpcTarget.All);
            }
        }

        /// <summary>
        /// Builds the fixed research tree. Each group is created with its name and three required
        /// science amounts, filled with item asset paths, and linked by AddPrerequisite to group
        /// objects made earlier in this method. Names double as keys for RPCs and save files, so
        /// renaming a group stops saved unlocks under the old name from matching it.
        /// </summary>
        protected void SetupResearchGroups()
        {
            //Tier 1
            ResearchGroup igRG_01 = new ResearchGroup("Intermediate Weapons", 10,10,0);

            // These path strings are what IsItemResearchProtected and GetItemResearchGroupName
            // look for in constituentItems.
            igRG_01.AddItem("Tools/SpikedBaseballBat/SpikedBaseballBat");
            igRG_01.AddItem("Tools/ThrowingKnife/ThrowingKnife");

            researchGroups.Add(igRG_01);

            //Tier 2
            ResearchGroup igRG_02 = new ResearchGroup("Advanced Weapons", 20, 20, 10);

            igRG_02.AddItem("Tools/ElectricBaseballBat/ElectricBaseballBat");
            igRG_02.AddItem("Tools/NailGun/NailGun");
            igRG_02.AddItem("Tools/EMPGrenade/EMPGrenade");
            // A prerequisite is passed as the group object, so it has to be created above the
            // group that names it.
            igRG_02.AddPrerequisite(igRG_01);

            researchGroups.Add(igRG_02);

            // Created without a prerequisite; Power Control, Item Movers and Special Sensors
            // branch from it.
            ResearchGroup igRG_03 = new ResearchGroup("Intermediate Machines", 10, 0, 0);

            igRG_03.AddItem("Objects/Coal/Autodigger/CoalAutodigger");
            igRG_03.AddItem("Objects/Coal/WaterPump/CoalWaterPump");
            igRG_03.AddItem("Objects/Coal/Autocrafter/CoalAutocrafter");

            researchGroups.Add(igRG_03);

            ResearchGroup powerControl = new ResearchGroup("Power Control", 10, 10, 0);

            powerControl.AddItem("Objects/WallPowerNode/WallPowerNode");
            powerControl.AddItem("Objects/PowerSwitch/PowerSwitch");
            powerControl.AddItem("Objects/PowerPoleSwitch/PowerPoleSwitch");
            powerControl.AddPrerequisite(igRG_03);

            researchGroups.Add(powerControl);


            ResearchGroup solarPower = new ResearchGroup("Solar Power", 10, 10, 10);

            solarPower.AddItem("Objects/SolarPanel/SolarPanel");
            solarPower.AddItem("Objects/SmallSolarPanel/SmallSolarPanel");
            solarPower.AddPrerequisite(powerControl);

            researchGroups.Add(solarPower);


            ResearchGroup advancedElectronics = new ResearchGroup("Advanced Electronics", 10, 10, 20);
            
            advancedElectronics.AddItem("Objects/PowerBank/PowerBank");
            advancedElectronics.AddPrerequisite(solarPower);

            researchGroups.Add(advancedElectronics);

            
            ResearchGroup itemMoversAndSorters = new ResearchGroup("Item Movers", 10, 10, 0);

            itemMoversAndSorters.AddItem("Objects/ConveyorBelt/ConveyorBelt");
            itemMoversAndSorters.AddItem("Objects/ItemMerger/ItemMerger");
            itemMoversAndSorters.AddItem("Objects/ItemSplitter/ItemSplitter");
            itemMoversAndSorters.AddItem("Objects/NewVacuum/NewVacuum");
            itemMoversAndSorters.AddPrerequisite(igRG_03);

            researchGroups.Add(itemMoversAndSorters);

            
            ResearchGroup chemicalMachineBuilding = new ResearchGroup("Chemical Machines", 10, 10, 10);
            
            chemicalMachineBuilding.AddItem("Objects/Coal/Pumpjack/CoalPumpjack");
            chemicalMachineBuilding.AddItem("Objects/Coal/ChemicalCrafter/CoalChemicalCrafter");
            chemicalMachineBuilding.AddItem("Objects/NewIncinerator/NewIncinerator");
            chemicalMachineBuilding.AddPrerequisite(itemMoversAndSorters);

            researchGroups.Add(chemicalMachineBuilding);


            ResearchGroup petrol01 = new ResearchGroup("Petrol-Powered Machines I", 20, 20, 20);
            
            petrol01.AddItem("Objects/Petrol/Autominer/PetrolAutominer");
            petrol01.AddItem("Objects/Petrol/Autodigger/PetrolAutodigger");
            petrol01.AddItem("Objects/Petrol/Furnace/PetrolFurnace");
            petrol01.AddPrerequisite(chemicalMachineBuilding);

            researchGroups.Add(petrol01);


            ResearchGroup petrol02 = new ResearchGroup("Petrol-Powered Machines II", 20, 20, 20);
            
            petrol02.AddItem("Objects/Petrol/Autocrafter/PetrolAutocrafter");
            petrol02.AddItem("Objects/Petrol/WaterPump/PetrolWaterPump");
            petrol02.AddItem("Objects/Petrol/Pumpjack/PetrolPumpjack");
            petrol02.AddItem("Objects/Petrol/ChemicalCrafter/PetrolChemicalCrafter");
            petrol02.AddPrerequisite(petrol01);

            researchGroups.Add(petrol02);


            // Together with Electric Machines II this is the largest requirement in the tree: 30 +
            // 30 + 30 = 90 units, 1350 progress at the default process time.
            ResearchGroup electric01 = new ResearchGroup("Electric Machines I", 30, 30, 30);
            
            electric01.AddItem("Objects/Electric/Autominer/ElectricAutominer");
            electric01.AddItem("Objects/Electric/Autodigger/ElectricAutodigger");
            electric01.AddItem("Objects/Electric/Furnace/ElectricFurnace");
            electric01.AddPrerequisite(petrol02);

            researchGroups.Add(electric01);


            ResearchGroup electric02 = new ResearchGroup("Electric Machines II", 30, 30, 30);
            
            electric02.AddItem("Objects/Electric/Autocrafter/ElectricAutocrafter");
            electric02.AddItem("Objects/Electric/WaterPump/ElectricWaterPump");
            electric02.AddItem("Objects/Electric/Pumpjack/ElectricPumpjack");
            electric02.AddItem("Objects/Electric/ChemicalCrafter/ElectricChemicalCrafter");
            electric02.AddPrerequisite(electric01);

            researchGroups.Add(electric02);


            ResearchGroup specialSensors = new ResearchGroup("Special Sensors", 10, 10, 0);
            
            specialSensors.AddItem("Objects/DistanceSensor/DistanceSensor");
            specialSensors.AddItem("Objects/Tripwire/Tripwire");
            specialSensors.AddItem("Objects/DigitalClock/DigitalClock");
            specialSensors.AddPrerequisite(igRG_03);

            researchGroups.Add(specialSensors);


            ResearchGroup specialLights = new ResearchGroup("Special Lights", 10, 10, 10);
            
            specialLights.AddItem("Objects/FloorLamp/FloorLamp");
            specialLights.AddItem("Objects/StandingSpotlight/StandingSpotlight");
            specialLights.AddItem("Objects/OutdoorLamp/OutdoorLamp");
            specialLights.AddItem("Objects/LightBox/LightBox");
            specialLights.AddItem("Tools/Flashlight/Flashlight");
            specialLights.AddPrerequisite(specialSensors);

            researchGroups.Add(specialLights);


            // Starts the defence branch with no prerequisite.
            ResearchGroup igRG_04 = new ResearchGroup("Intermediate Defenses", 10, 10, 0);

            igRG_04.AddItem("Objects/RakeTrap/RakeTrap");
            igRG_04.AddItem("Objects/KnifeThrower/KnifeThrower");
            igRG_04.AddItem("Objects/SpinningBladeTrap/SpinningBladeTrap");
            igRG_04.AddItem("Objects/BearTrap/BearTrap");

            researchGroups.Add(igRG_04);

            ResearchGroup igRG_05 = new ResearchGroup("Advanced Defenses", 10, 10, 10);

            igRG_05.AddItem("Objects/Sentry/Sentry");
            igRG_05.AddItem("Objects/Flamethrower/Flamethrower");
            igRG_05.AddItem("Objects/EMPBomb/EMPBomb");
            igRG_05.AddPrerequisite(igRG_04);

            researchGroups.Add(igRG_05);

            ResearchGroup igRG_06 = new ResearchGroup("Epic Defenses", 20, 20, 20);

            igRG_06.AddItem("Objects/AdvancedNooseTrap/AdvancedNooseTrap");
            igRG_06.AddItem("Objects/LaserSentry/LaserSentry");
            igRG_06.AddItem("Objects/SpinningLaserTrap/SpinningLaserTrap");
            igRG_06.AddItem("Objects/AdvancedCrusher/AdvancedCrusher");
            igRG_06.AddPrerequisite(igRG_05);

            researchGroups.Add(igRG_06);
            
            // Lists Advanced Defenses as its prerequisite, as Epic Defenses does.
            ResearchGroup electrocution = new ResearchGroup("Electricity Defenses", 10, 10, 20);

            electrocution.AddItem("Objects/TeslaCoil/TeslaCoil");
            electrocution.AddPrerequisite(igRG_05);

            researchGroups.Add(electrocution);


            // Root of the building branch, created without a prerequisite; Special Doors and Steel
            // Beams both depend on it.
            ResearchGroup steel01 = new ResearchGroup("Steel Building Materials", 10, 0, 0);

            steel01.AddItem("Objects/NewBaseObjects/Steel/Foundation/Foundation_Steel");
            steel01.AddItem("Objects/NewBaseObjects/Steel/Pillar/Pillar_Steel");
            steel01.AddItem("Objects/NewBaseObjects/Steel/Post/Post_Steel");
            steel01.AddItem("Objects/NewBaseObjects/Steel/Fence/Fence_Steel");
            steel01.AddItem("Objects/NewBaseObjects/Steel/Wall/Wall_Steel");
            steel01.AddItem("Objects/NewBaseObjects/Steel/Doorway/Doorway_Steel");
            steel01.AddItem("Objects/NewBaseObjects/Steel/WindowFrame/WindowFrame_Steel");
            steel01.AddItem("Objects/NewBaseObjects/Steel/DoubleDoorway/DoubleDoorway_Steel");
            steel01.AddItem("Objects/NewBaseObjects/Steel/GarageWall/GarageWall_Steel");
            steel01.AddItem("Objects/NewBaseObjects/Steel/Roof/Roof_Steel");
            steel01.AddItem("Objects/NewBaseObjects/Steel/SkylightRoof/SkylightRoof_Steel");
            steel01.AddItem("Objects/NewBaseObjects/Steel/Roof/Roof_Steel");
            steel01.AddItem("Objects/MetalWindow/MetalWindow");
            steel01.AddItem("Objects/MetalFoundationStairs/MetalFoundationStairs");

            researchGroups.Add(steel01);


            ResearchGroup doors = new ResearchGroup("Special Doors", 20, 10, 0);

            doors.AddItem("Objects/GarageDoor/GarageDoor");
            doors.AddItem("Objects/ArmouredDoor/ArmouredDoor");
            doors.AddPrerequisite(steel01);

            researchGroups.Add(doors);


            ResearchGroup steel02 = new ResearchGroup("Steel Beams", 20, 10, 0);

            steel02.AddItem("Objects/Beams/ShortBeam");
            steel02.AddItem("Objects/Beams/LongBeam");
            steel02.AddItem("Objects/Beams/BeamTJoint");
            steel02.AddItem("Objects/Beams/BeamQuadJoint");
            steel02.AddItem("Objects/Beams/BeamCorner");
            steel02.AddPrerequisite(steel01);

            researchGroups.Add(steel02);


            // Mixes wood and steel pieces in one group, which is reached through Steel Beams.
            ResearchGroup multiLevelBuilding = new ResearchGroup("Multi-level Building", 20, 20, 10);

            multiLevelBuilding.AddItem("Objects/NewBaseObjects/Wood/EdgeStairwayRoof/EdgeStairwayRoof_Wood");
            multiLevelBuilding.AddItem("Objects/NewBaseObjects/Wood/Ramp/Ramp_Wood");
            multiLevelBuilding.AddItem("Objects/NewBaseObjects/Wood/Stairs/Stairs_Wood");
            multiLevelBuilding.AddItem("Objects/NewBaseObjects/Wood/StairwayRoof/StairwayRoof_Wood");
            multiLevelBuilding.AddItem("Objects/NewBaseObjects/Steel/EdgeStairwayRoof/EdgeStairwayRoof_Steel");
            multiLevelBuilding.AddItem("Objects/NewBaseObjects/Steel/Ramp/Ramp_Steel");
            multiLevelBuilding.AddItem("Objects/NewBaseObjects/Steel/Stairs/Stairs_Steel");
            multiLevelBuilding.AddItem("Objects/NewBaseObjects/Steel/StairwayRoof/StairwayRoof_Steel");
            multiLevelBuilding.AddPrerequisite(steel02);

            researchGroups.Add(multiLevelBuilding);
        }

        /// <summary>
        /// Returns false when the game does not require research, when the path is in no group, or
        /// when its first matching group is unlocked; it returns true only when that group is still
        /// locked.
        /// </summary>
        public bool IsItemResearchProtected(string assetPath)
        {
            if (!GameManager.Instance.researchRequired)
                return false;
            
            //Check all research groups for the item
            for(int i = 0; i < researchGroups.Count; i++)
            {
                // Stops at the first group containing the path, so a path listed in two groups is
                // judged by the earlier one in list order.
                if (researchGroups[i].constituentItems.Contains(assetPath))
                {
                    //The item was found! Now determine if the group is unlocked
                    if (researchGroups[i].isUnlocked)
                    {
                        return false;
                    }
                    else
                    {
                        return true;
                    }

                }
            }
            
            return false;
        }

        /// <summary>
        /// Returns the name of the first group holding the path, or an empty string if none does;
        /// unlike IsItemResearchProtected it ignores the researchRequired setting and the lock
        /// state.
        /// </summary>
        public string GetItemResearchGroupName(string assetPath)
        {
            //Check all research groups for the item
            for (int i = 0; i < researchGroups.Count; i++)
            {
                if (researchGroups[i].constituentItems.Contains(assetPath))
                {
                    return researchGroups[i].groupName;
                }
            }

            return string.Empty;
        }

        public ResearchGroup GetResearchGroup(string groupName)
        {
            for(int i = 0; i < researchGroups.Count; i++)
            {
                // Compares case-insensitively, so "solar power" finds "Solar Power"; returns null
                // when nothing matches.
                if (researchGroups[i].groupName.ToLower() == groupName.ToLower())
                {
                    return researchGroups[i];
                }
            }

            return null;
        }

        public void StartActiveResearch(ResearchGroup group)
        {
            // Sends only the name, and each peer resolves it with GetResearchGroup. No
            // prerequisite or lock check happens on this path.
            pView.RPC("StartActiveResearch_Networked", RpcTarget.All, group.groupName);
        }

        [PunRPC]
        protected void StartActiveResearch_Networked(string groupName)
        {

            activeResearchGroup = GetResearchGroup(groupName);
            // Starting any research discards the progress and delivered science of the previous
            // one.
            researchProgress = 0;
            blueAmount = 0;
            orangeAmount = 0;
            purpleAmount = 0;

            if(onNewResearchStarted != null)
            {
                onNewResearchStarted(groupName);
            }

            RefreshResearchHUD();
        }

        //Save/Load functionality

        public void SaveResearch()
        {
            //Get the names of all unlocked research names
            List<string> unlockedResearchNames = new List<string>();

            // Only unlocked groups are stored, and only by name.
            for(int i = 0; i < researchGroups.Count; i++)
            {
                if (researchGroups[i].isUnlocked)
                {
                    unlockedResearchNames.Add(researchGroups[i].groupName);
                }
            }

            // An empty name marks no active research, matching the check in LoadResearch.
            string activeResearchName = string.Empty;
            if (activeResearchGroup != null)
            {
                activeResearchName = activeResearchGroup.groupName;
            }

            ResearchSave researchSave = new ResearchSave(activeResearchName, researchProgress, blueAmount, orangeAmount, purpleAmount, unlockedResearchNames.ToArray());
            
            
            //Create the save text file
            var content = JsonUtility.ToJson(researchSave, true);

            // Logged before the write, so it appears even when the write fails.
            Debug.Log("Research manager saved");

            try
            {
                // Overwrites any existing file. Only IOException is caught and logged; other
                // exceptions, such as UnauthorizedAccessException, reach the caller.
                File.WriteAllText(SaveManager.Instance.researchPath, content);
            }
            catch (IOException)
            {
                Debug.LogWarning("Error saving text file: System.IO.IOException");
            }
            
        }

        /// <summary>
        /// Does nothing when no research file exists. Unlocks go through SetResearchUnlocked, so
        /// they are broadcast as buffered RPCs, while the active research and amounts are set on
        /// this machine only.
        /// </summary>
        public void LoadResearch()
        {
            //Validate save file
            if (File.Exists(SaveManager.Instance.researchPath))
            {
                var path = File.ReadAllText(SaveManager.Instance.researchPath);


                ResearchSave researchSave = null;

                try
                {
                    // Malformed JSON raises ArgumentException and leaves researchSave null, so
                    // nothing below is applied.
                    researchSave = JsonUtility.FromJson<ResearchSave>(path);
                }
                catch (ArgumentException)
                {
                    Debug.LogWarning("SaveManager FinalizeLoad: Unable to load gamesettings.txt file.");
                }

                if (researchSave != null)
                {
                    //Apply unlocked research
                    for (int i = 0; i < researchSave.unlockedResearch.Length; i++)
                    {
                        // Names that match no group change nothing, because
                        // SetResearchUnlocked_Networked compares names exactly.
                        SetResearchUnlocked(researchSave.unlockedResearch[i]);
                    }

                    //Apply active research 
                    if (researchSave.activeResearch != string.Empty && GetResearchGroup(researchSave.activeResearch) != null)
                    {

                        // In this branch activeResearchGroup keeps its current value, and the
                        // saved progress and amounts are not read.
                        if ((SaveManager.Instance.gameCreationVersion < 1232f))//This catches some odd cases where the progress save is before a bugfix and would result in "incomplete" saves where sciene launched does not line up with science progress
                        {
                            Debug.Log("Expediting research to correct for existing bug.");
                            //When dealing with an older game version, force-unlock the active research, because before completion happened after sciencemanager recognized there was science collected, even if it hadn't processed, which broke some research
                            SetResearchUnlocked(researchSave.activeResearch);
                            
                        }
                        else
                        {
                            //Is a normal research point, load normal
                            activeResearchGroup = GetResearchGroup(researchSave.activeResearch);
                            // Set directly rather than by RPC; other peers get these values when
                            // they ask through SendResearchDataToClient.
                            researchProgress = researchSave.researchProgress;
                            blueAmount = researchSave.blueAmount;
                            orangeAmount = researchSave.orangeAmount;
                            purpleAmount = researchSave.purpleAmount;

                            if (onNewResearchStarted != null)
                            {
                                onNewResearchStarted(activeResearchGroup.groupName);
                            }
                        }

                        // Runs in both branches, but only when the save named an existing group.
                        RefreshResearchHUD();
                    }
                }
            }
        }

        public void SetResearchUnlocked(string groupName)
        {
            // AllBuffered keeps the call in the room's buffer, so players who join later replay
            // every unlock.
            pView.RPC("SetResearchUnlocked_Networked", RpcTarget.AllBuffered, groupName);
        }

        [PunRPC]
        protected void SetResearchUnlocked_Networked(string groupName)
        {
            for(int i = 0; i < researchGroups.Count; i++)
            {
                // An exact, case-sensitive match, unlike GetResearchGroup; an unknown name changes
                // nothing, and a repeated unlock leaves the flag true.
                if(researchGroups[i].groupName == groupName)
                {
                    researchGroups[i].isUnlocked = true;
                }
            }
        }

        //Core functionality

        public void RegisterResearchStation(ResearchStation station)
        {
            // Each registration or removal refreshes the whole HUD, so its visibility follows the
            // station count.
            researchStations.Add(station);
            RefreshResearchHUD();
        }

        public void DeregisterResearchStation(ResearchStation station)
        {
            // Removing a station that is not in the list changes nothing but still refreshes the
            // HUD.
            researchStations.Remove(station);
            RefreshResearchHUD();
        }

        protected void RefreshResearchHUD()
        {
            // The HUD is visible only while at least one station is registered; with none it is
            // hidden and its texts are not updated.
            if(researchStations.Count > 0)
            {
                if (activeResearchGroup != null)
                {
                    researchHUD_Title.text = "Researching " + activeResearchGroup.groupName.ToLower() + "...";
                    // Borrows the sprite from the research box that ResearchInterface returns for
                    // this name, through that box's child named "Image".
                    researchHUD_Icon.sprite = ResearchInterface.Instance.GetResearchBox(activeResearchGroup.groupName).Find("Image").GetComponent<Image>().sprite;
                    researchHUD_Icon.transform.localScale = new Vector3(1, 1, 1);
                }
                else
                {
                    researchHUD_Title.text = "No active research";
                    researchHUD_Icon.sprite = noResearchIcon;
                    // The placeholder icon is drawn at half size.
                    researchHUD_Icon.transform.localScale = new Vector3(.5f, .5f, .5f);
                }

                researchHUD.gameObject.SetActive(true);
                RefreshResearchHUDProgress();
                RefreshResearchHUDAmounts();
            }
            else
            {
                researchHUD.gameObject.SetActive(false);
            }
        }

        protected void RefreshResearchHUDProgress()
        {
            // This guard is needed because GetNormalizedResearchProgress divides by GetReqTotal,
            // which reads the active group.
            if(activeResearchGroup != null)
            {
                researchHUD_ProgressSlider.value = GetNormalizedResearchProgress();
            }
            else
            {
                researchHUD_ProgressSlider.value = 0;
            }
        }

        /// <summary>
        /// Sum of the active group's three required amounts; it requires an active group.
        /// </summary>
        public int GetReqTotal()
        {
            return activeResearchGroup.blueAmount + activeResearchGroup.orangeAmount + activeResearchGroup.purpleAmount;
        }

        /// <summary>
        /// Sum of the science delivered so far toward the active group.
        /// </summary>
        public int GetGivenTotal()
        {
            return blueAmount + orangeAmount + purpleAmount;
        }

        protected void RefreshResearchHUDAmounts()
        {

            //Define colors
            Color32 grey = new Color32(125, 125, 125, 255);
            // The colours are created again on each call.
            Color32 blue = new Color32(115, 179, 244, 255);
            Color32 orange = new Color32(231, 148, 75, 255);
            Color32 purple = new Color32(176, 133, 245, 255);

            // With no active research, every row is grey and reads 0/0.
            if(activeResearchGroup == null)
            {
                researchHUD_BlueIcon.color = grey;
                researchHUD_BlueAmount.color = grey;
                researchHUD_BlueAmount.text = "0/0";
                researchHUD_OrangeIcon.color = grey;
                researchHUD_OrangeAmount.color = grey;
                researchHUD_OrangeAmount.text = "0/0";
                researchHUD_PurpleIcon.color = grey;
                researchHUD_PurpleAmount.color = grey;
                researchHUD_PurpleAmount.text = "0/0";
                return;
            }

            // A colour the group does not require is grey with 0/0, even if some was delivered. A
            // required colour shows delivered over required, e.g. "3/10".
            if(activeResearchGroup.blueAmount > 0)
            {
                researchHUD_BlueIcon.color = blue;
                researchHUD_BlueAmount.color = blue;
                researchHUD_BlueAmount.text = blueAmount + "/" + activeResearchGroup.blueAmount;
            }
            else
            {
                researchHUD_BlueIcon.color = grey;
                researchHUD_BlueAmount.color = grey;
                researchHUD_BlueAmount.text = "0/0";
            }

            if (activeResearchGroup.orangeAmount > 0)
            {
                researchHUD_OrangeIcon.color = orange;
                researchHUD_OrangeAmount.color = orange;
                researchHUD_OrangeAmount.text = orangeAmount + "/" + activeResearchGroup.orangeAmount;
            }
            else
            {
                researchHUD_OrangeIcon.color = grey;
                researchHUD_OrangeAmount.color = grey;
                researchHUD_OrangeAmount.text = "0/0";
            }

            if (activeResearchGroup.purpleAmount > 0)
            {
                researchHUD_PurpleIcon.color = purple;
                researchHUD_PurpleAmount.color = purple;
                researchHUD_PurpleAmount.text = purpleAmount + "/" + activeResearchGroup.purpleAmount;
            }
            else
            {
                researchHUD_PurpleIcon.color = grey;
                researchHUD_PurpleAmount.color = grey;
                researchHUD_PurpleAmount.text = "0/0";
            }
        }

        /// <summary>
        /// Runs on every peer and requires an active group. Each peer calls SetResearchUnlocked, so
        /// the unlock is also kept as a buffered RPC for later joiners. The popup reads the group
        /// name, so it runs before activeResearchGroup is cleared.
        /// </summary>
        [PunRPC]
        protected void CompleteResearch()
        {
            //Unlock research group completely
            SetResearchUnlocked(activeResearchGroup.groupName);
            Game.Utilities.Singleton<Game.UI.HUDSystem>.Instance.DisplayUnlockedResearch(activeResearchGroup.groupName);


            // researchProgress keeps its value; the next StartActiveResearch_Networked zeroes it.
            activeResearchGroup = null;
            blueAmount = 0;
            orangeAmount = 0;
            purpleAmount = 0;

            if(onResearchCompleted != null)
            {
                onResearchCompleted();
            }
            
            AudioManager.Instance.PlayUISound(researchUnlockedClip, 1f, .06f);

            RefreshResearchHUD();
        }

        public float GetNormalizedResearchProgress()
        {
            // Fraction of the threshold reached, e.g. 150 / (20 × 15) = 0.5. The assignment also
            // moves the slider. Requires an active group.
            return researchHUD_ProgressSlider.value = ((researchProgress) / (GetReqTotal() * scienceProcessTime));
        }

        public void ChangeBlueAmount(int change)
        {
            // The enum is sent as an int and compared back as an int in
            // ChangeScienceAmount_Networked.
            pView.RPC("ChangeScienceAmount_Networked", RpcTarget.All, (int)ScienceType.BLUE, change);
        }

        public void ChangeOrangeAmount(int change)
        {
            pView.RPC("ChangeScienceAmount_Networked", RpcTarget.All, (int)ScienceType.ORANGE, change);
        }

        public void ChangePurpleAmount(int change)
        {
            pView.RPC("ChangeScienceAmount_Networked", RpcTarget.All, (int)ScienceType.PURPLE, change);
        }

        [PunRPC]
        protected void ChangeScienceAmount_Networked(int type, int change)
        {
            // The change may be negative. A type matching none of the three leaves the amounts
            // untouched, but the HUD still refreshes and onScienceAdded still fires.
            if(type == (int)ScienceType.BLUE)
            {
                blueAmount += change;
            }
            else if (type == (int)ScienceType.ORANGE)
            {
                orangeAmount += change;
            }
            else if (type == (int)ScienceType.PURPLE)
            {
                purpleAmount += change;
            }

            RefreshResearchHUDAmounts();
            if(onScienceAdded != null)
            {
                onScienceAdded();
            }
        }

        public void UnlockResearch(string researchName)
        {
            // Sent to the peers currently in the room without buffering, unlike
            // SetResearchUnlocked.
            pView.RPC("UnlockResearch_Networked", RpcTarget.All, researchName);
        }

        [PunRPC]
        protected void UnlockResearch_Networked(string researchName)
        {
            // The name has to match a group case-insensitively; otherwise GetResearchGroup returns
            // null and this line throws.
            GetResearchGroup(researchName).isUnlocked = true;
            // When the unlocked group is the active one, research ends as in CompleteResearch but
            // without the popup, the sound or another unlock RPC. This name check is exact.
            if (activeResearchGroup != null && researchName == activeResearchGroup.groupName)
            {
                activeResearchGroup = null;
                blueAmount = 0;
                orangeAmount = 0;
                purpleAmount = 0;

                if (onResearchCompleted != null)
                {
                    onResearchCompleted();
                }
                RefreshResearchHUD();
            }
        }
    }
}
