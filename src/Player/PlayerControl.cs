/*
 * Handles the local player's actions other than movement: saving and loading player state,
 * punching from mouse input, showing harvest progress for whatever the camera is aimed at, the
 * sleep sequence, and a query for nearby bots. Update runs every frame. It tidies input-field
 * focus, then queues a punch or starts the Punch coroutine when every UI and mode flag allows it,
 * then refreshes the hover display. Punch and UpdateHoverText cast the same camera ray and pick
 * the same neighbouring resource node, so the indicator shows the node a punch would strike. Load
 * can put off finding the respawn bed until the save manager reports that loading is complete,
 * passing the id through _bedGUID.
 */
using UnityEngine;
using Photon.Pun;
using System.Collections;
using System;
using Game.Networking;
using Game.Utilities;
using Game.InventoryFramework;
using Game.BotFramework;
using Game.NaturalResources;
using Game.Building;
using Game.ObjectScripts;
using Game.GUIDSystem;
using Game.Programming;
using Game.Power;
using Game.Effects;

using Game.Saving;
using Game.UI;
using Game.Settings;

using Game.Interaction;
using Game.CreationFramework;
using Game.Audio;
using Game.AnimationFramework;
using System.Collections.Generic;
using Tree = Game.NaturalResources.Tree;

namespace Game.Player
{
    /// <summary>
    /// Derives from Singleton, so other code, including Punch itself, reaches the player through
    /// PlayerControl.Instance.
    /// </summary>
    public class PlayerControl : Singleton<PlayerControl>
    {
        public enum ePlayerState { Idle, Walking, Sprinting, Jumping }

        [Header("References")]

        [SerializeField] protected PlayerCamera playerCamera;
        public PlayerCamera pPlayerCamera => playerCamera;
        [SerializeField] protected PlayerMovement playerMovement;
        public PlayerMovement pPlayerMovement => playerMovement;
        [SerializeField] protected PlayerHealth playerHealth;
        public PlayerHealth pPlayerHealth => playerHealth;
        [SerializeField] protected Transform wristContainer;
        public Transform pWristContainer => wristContainer;
        [SerializeField] protected NetworkedPlayer networkedPlayer;
        public NetworkedPlayer pNetworkedPlayer => networkedPlayer;

        [SerializeField] protected NetworkUtilityInterface netUtils;
        public NetworkUtilityInterface pNetUtils => netUtils;

        /// <summary>
        /// Set from outside through SetIsTypingInputField. Update clears it when Return is held or
        /// when nothing is selected in the event system any more.
        /// </summary>
        protected bool isUsingInputField = false;
        protected bool isUsingDropdown = false;

        [HideInInspector] public bool blueprintMenuOpen = false;
        /// <summary>
        /// While true, Update will not start a punch.
        /// </summary>
        [HideInInspector] public bool isInVehicle = false;
        [HideInInspector] public GameObject currentVehicle = null;

        protected float scrollRate = 20f;
        public float pScrollRate => scrollRate;

        [Header("Punch Settings")]
        [SerializeField] protected float punchRange = 2f;
        /// <summary>
        /// Scaled by playerDamage_Multiplier against bots and by pvpDamageMultiplier against other
        /// players.
        /// </summary>
        [SerializeField] protected float punchDamage = 10f;
        /// <summary>
        /// Added to a resource node's hitProgress, which finishes at 100. With the default of 12.5,
        /// eight punches take a node from 0 to 100.
        /// </summary>
        [SerializeField] protected float resourceHitDamage = 12.5f;
        [SerializeField] protected float punchStaminaDrain = 5f;
        /// <summary>
        /// Guards against overlapping punches. It is true from the start of Punch until its final
        /// lines, or until CancelPunchIfNecessary resets it.
        /// </summary>
        protected bool isPunching = false;
        /// <summary>
        /// Stores a click made during a punch, so a new punch starts on the first frame after the
        /// current one ends.
        /// </summary>
        protected bool punchQueued = false;
        /// <summary>
        /// Kept so that CancelPunchIfNecessary can stop the running punch partway through.
        /// </summary>
        protected Coroutine punchCoroutine = null;
        [SerializeField] protected LayerMask punchLayerMask;

        [SerializeField] protected AudioClip[] punchWhooshClips;
        [SerializeField] protected AudioSource punchWhooshSource;
        [SerializeField] protected AudioClip[] metalImpactClips;
        [SerializeField] protected AudioClip[] woodImpactClips;
        [SerializeField] protected AudioClip[] oreImpactClips;
        [SerializeField] protected AudioClip[] glassImpactClips;

        public bool pIsTypingInputField => isUsingInputField;
        public bool pIsUsingDropdown => isUsingDropdown;

        /// <summary>
        /// Holds the respawn bed id between Load and LoadComplete. An empty string means no bed was
        /// saved.
        /// </summary>
        string _bedGUID = string.Empty;

        /// <summary>
        /// Restores position, camera pitch, movement, equipped slot, building options, vitalities
        /// and tutorial stage from the save. If a load is in progress, finding the respawn bed is
        /// deferred by subscribing LoadComplete to onLoadComplete; otherwise the bed is looked up
        /// at once.
        /// </summary>
        public virtual void Load(Player_Save save)
        {
            transform.position = save.playerPosition;
            transform.rotation = save.playerRotation;
            playerCamera.transform.localRotation = save.playerCameraRotation;
            pPlayerMovement.SetMovementVector(save.movementVector);
            Inventory.Instance.EquipSlot(save.equipIndex);

            BuildingSystem.Instance.autoWeld = save.autoWeldEnabled;
            BuildingSystem.Instance.UpdateAutoweldDisplay();
            BuildingSystem.Instance.objectFacesPlayer = save.objectFacesPlayer;
            BuildingSystem.Instance.UpdateObjectAlignmentDisplay();

            BuildingSystem.Instance.SetRotation(save.objectRotationDelta);

            PlayerHealth.Instance.LoadVitalities(save);
            TutorialSystem.Instance.SetStage(save.tutorialStage);

            // Save writes string.Empty when there is no bed, so only a real id reaches new Guid,
            // which throws FormatException on a string that is not a GUID.
            if (save.mostRecentBedGUID != string.Empty)
            {
                if (SaveManager.Instance.isLoading)
                {
                    _bedGUID = save.mostRecentBedGUID;
                    SaveManager.Instance.onLoadComplete += LoadComplete;
                }
                else
                {
                    // If no Bed is registered under the id, respawnBed keeps its current value.
                    if (GUIDManager.Instance.GetObject<Bed>(new Guid(save.mostRecentBedGUID)) != null)
                    {
                        playerHealth.respawnBed = GUIDManager.Instance.GetObject<Bed>(new Guid(save.mostRecentBedGUID));
                    }
                }
            }
        }

        /// <summary>
        /// Unsubscribes first, so this handler runs once for each subscription Load made, then
        /// resolves the bed from the id Load stored.
        /// </summary>
        protected void LoadComplete()
        {
            SaveManager.Instance.onLoadComplete -= LoadComplete;
            if (_bedGUID != string.Empty)
            {
                if (GUIDManager.Instance.GetObject<Bed>(new Guid(_bedGUID)) != null)
                {
                    playerHealth.respawnBed = GUIDManager.Instance.GetObject<Bed>(new Guid(_bedGUID));
                }
            }
        }

        /// <summary>
        /// Collects position, rotation, camera, movement, inventory, building, vitality and
        /// tutorial state into a Player_Save, serialises it to pretty-printed JSON, and hands it to
        /// the networked player together with a name key.
        /// </summary>
        public virtual void Save()
        {
            // Stays empty when there is no respawn bed, which Load reads as having no bed.
            string respawnBedGUID = string.Empty;

            if (PlayerHealth.Instance.respawnBed != null)
            {
                respawnBedGUID = PlayerHealth.Instance.respawnBed.GUID.ToString();
            }

            string jsonString = JsonUtility.ToJson(new Player_Save(
                transform.position,
                transform.rotation,
                playerCamera.transform.localRotation,
                playerMovement.pMovement,
                Inventory.Instance.equipIndex,
                BuildingSystem.Instance.autoWeld,
                BuildingSystem.Instance.objectFacesPlayer,
                BuildingSystem.Instance.pTargetYAxisRot,
                PlayerHealth.Instance.currentHealth,
                PlayerHealth.Instance.currentStamina,
                PlayerHealth.Instance.pCurrentPower,
                PlayerHealth.Instance.pCurrentCoolant,
                PlayerHealth.Instance.pTimeUntilNextVitalityCheck,
                TutorialSystem.Instance.pCurrentStage,
                respawnBedGUID),
                true);

            // The master client always writes under the name "Player". A non-master client that is
            // logged on to Steam writes under its Steam ID instead, so each remote player has its
            // own entry.
            string playerName = "Player";
            if (SteamManager.Initialized && Steamworks.SteamUser.BLoggedOn())
            {
                if (!PhotonNetwork.IsMasterClient)
                {
                    playerName = Steamworks.SteamUser.GetSteamID().ToString();
                }
            }

            networkedPlayer.WritePlayerData(playerName, jsonString);
        }

        /// <summary>
        /// The order of steps matters. A click during a punch is queued before the punch check
        /// reads punchQueued, and hover text is refreshed last on every frame, whether or not a
        /// punch starts.
        /// </summary>
        protected virtual void Update()
        {
            if (isUsingInputField == true && Input.GetKey(KeyCode.Return))
            {
                // Clearing the selection ends typing when Return is held. The check below also
                // catches focus lost in other ways, such as clicking elsewhere.
                UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(null);
                isUsingInputField = false;
            }

            if (Input.GetMouseButtonDown(0))
            {
                if (isPunching == true)
                {
                    punchQueued = true;
                }
            }

            if (pIsTypingInputField && UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject == null)
            {
                Debug.Log("No longer using input field!");
                SetIsTypingInputField(false);
            }


            // A queued punch gets here without a new click. Example: click at 0.2 s into a punch,
            // the punch ends at about 0.5 s, and the next frame starts a second punch.
            if (Input.GetMouseButtonDown(0) || punchQueued)
            {
                if (!isPunching)
                {
                    // The queue is cleared before the gate below is checked, so a queued punch
                    // blocked by an open menu is dropped rather than kept for later.
                    punchQueued = false;
                    
                    // Only punch if no item is equipped or the equipped item has its hot bar disabled
                    if (Inventory.Instance.equippedItem == null || Inventory.Instance.equippedItem.hotBarEnabled == false)
                    {
                        // Every listed condition must hold. A hovered interactable means the click
                        // belongs to interaction, and the power-line and linking flags keep a
                        // click used for those tools from also punching.
                        if (Inventory.Instance.isOpen == false &&
                            PauseMenu.Instance.pIsPaused == false &&
                            isInVehicle == false && 
                            PlayerHealth.Instance.isDead == false && 
                            ResearchInterface.Instance.isOpen == false && 
                            CreationMenu.Instance.isOpen == false && 
                            ObjectInventoryDisplay.Instance.isOpen == false && 
                            VariableDisplay.Instance.isOpen == false &&
                            InteractionManager.Instance.pHoveredInteractableObject == null &&
                            LinkManager.Instance.isLinking == false &&
                            PowerManager.Instance.creatingPowerLine == false &&
                            PowerManager.Instance.justCreatedPowerLine == false &&
                            ProgrammingManager.Instance.programmingMode == false && 
                            RadialMenu.Instance.isOpen == false && 
                            isInVehicle == false)
                        {
                            punchCoroutine = StartCoroutine(Punch());
                        }
                    }
                }
            }

            UpdateHoverText();
        }

        /// <summary>
        /// Stopping the coroutine skips its ending, where the arms are hidden and the flags reset.
        /// This method does that cleanup itself and also stops the arm animation. Unlike the normal
        /// ending, it hides the arms even in programming mode.
        /// </summary>
        public void CancelPunchIfNecessary()
        {
            if (isPunching)
            {
                StopCoroutine(punchCoroutine);
                punchQueued = false;
                isPunching = false;
                ArmController.Instance.pAnimations.Stop();
                ArmController.Instance.HideArms();
            }
        }

        public void SetIsTypingInputField(bool isTyping)
        {
            isUsingInputField = isTyping;
        }


        /// <summary>
        /// True takes effect at once. False is applied at the end of the frame through a coroutine,
        /// so code that checks pIsUsingDropdown later in the same frame still sees the dropdown as
        /// in use.
        /// </summary>
        public void SetIsUsingDropDown(bool isUsing)
        {
            if (isUsing)
            {
                StopCoroutine(setUsingDropdownFalseDelay());
                isUsingDropdown = isUsing;
            }
            else
            {
                StartCoroutine(setUsingDropdownFalseDelay());
            }
        }

        IEnumerator setUsingDropdownFalseDelay()
        {
            yield return new WaitForEndOfFrame();
            isUsingDropdown = false;
        }

        

        /// <summary>
        /// Timeline: at 0 s the arm and camera animations, the whoosh sound and the body animation
        /// trigger start. At 0.1 s the hit is resolved with a camera raycast. After another 0.4 s
        /// the punch ends, so one punch takes about 0.5 s.
        /// </summary>
        protected IEnumerator Punch()
        {
            if (isPunching)
                yield break;

            isPunching = true;

            ArmController.Instance.ShowArms();

            ArmController.Instance.PlayAnimation("Arms_Punch", 1f, 0f, true);

            playerCamera.PlayAnimation("Camera_PunchJolt");

            punchWhooshSource.clip = punchWhooshClips[UnityEngine.Random.Range(0, punchWhooshClips.Length)];
            // The base volume 0.1 is scaled by the effects setting taken as a percentage. For
            // example, effectsVolume 80 gives 0.08.
            punchWhooshSource.volume = 0.1f * SettingsManager.Instance.effectsVolume / 100f;
            punchWhooshSource.pitch = UnityEngine.Random.Range(0.9f, 1.1f);
            punchWhooshSource.Play();
            // The local source plays for this player, and the sound is sent by clip name to the
            // other clients only (RpcTarget.Others), so the puncher does not hear it twice.
            AudioManager.Instance.PlayEffectSound(punchWhooshSource.transform.position, punchWhooshClips[UnityEngine.Random.Range(0, punchWhooshClips.Length)].name, 0.075f, UnityEngine.Random.Range(0.9f, 1.1f), 1f, 20f, RpcTarget.Others);

            // RpcTarget.All includes this client, so the body animation also plays on the local
            // networked model.
            pNetUtils.SendBodyAnimTrigger("Punch", RpcTarget.All);
            
            yield return new WaitForSeconds(0.1f);

            if (Physics.Raycast(playerCamera.transform.position, playerCamera.transform.forward, out RaycastHit hit, punchRange, punchLayerMask))
            {
                // Bots are matched by the "Robot" layer name, and the BotEntity is looked up on
                // the parent, so a hit on any child collider counts.
                if (hit.transform.gameObject.layer == LayerMask.NameToLayer("Robot"))
                {
                    BotEntity bot = hit.transform.gameObject.GetComponentInParent<BotEntity>();

                    if (bot != null)
                    {
                        if(bot is Robot)
                        {
                            // A Robot with no target is made to target the puncher through this
                            // player's PhotonView id.
                            if (((Robot)bot).pTargetPlayer == null)
                            {
                                var netPlayer = PlayerControl.Instance.pNetworkedPlayer;
                                ((Robot)bot).SetTargetPlayer(netPlayer.photonView.ViewID);
                            }

                            var currentBehaviour = ((Robot)bot).currentBehaviour;

                            // The aggression value is always 95. Only the boolean argument
                            // changes: it is false when the robot is already attacking and true
                            // otherwise.
                            if (currentBehaviour != Robot.Behaviour.Attacking)
                            {
                                bot.ChangeAggression(95f, true, 1f);
                            }
                            else
                            {
                                bot.ChangeAggression(95f, false, 1f);
                            }
                        }
                        else
                        {
                            bot.ChangeAggression(95f, true, 1f);
                        }
                        // Damage, impulse and torque all scale with playerDamage_Multiplier. With
                        // the default punchDamage of 10 and a multiplier of 2, the bot takes 20
                        // damage, an impulse of 40 along the view direction and a torque of 320
                        // about the player's up axis.
                        bot.Damage(punchDamage * GameManager.Instance.playerDamage_Multiplier, networkedPlayer);
                        bot.ApplyForce(playerCamera.transform.forward * 20f * GameManager.Instance.playerDamage_Multiplier, ForceMode.Impulse);
                        bot.ApplyTorque(playerMovement.transform.up * 160f * GameManager.Instance.playerDamage_Multiplier);

                        AudioManager.Instance.PlayEffectSound(transform.position, metalImpactClips[UnityEngine.Random.Range(0, metalImpactClips.Length)].name, 0.05f, UnityEngine.Random.Range(1.1f, 1.2f), 1f, 50f, RpcTarget.All);
                        EffectsManager.Instance.CreateSparks(hit.point, hit.normal, 0.4f);
                    }
                }
                else if (hit.collider.gameObject.GetComponentInParent<Tree>())
                {
                    Tree tree = hit.collider.gameObject.GetComponentInParent<Tree>();

                    AudioManager.Instance.PlayEffectSound(hit.point, woodImpactClips[UnityEngine.Random.Range(0, woodImpactClips.Length)].name, 0.15f, UnityEngine.Random.Range(0.75f, 0.95f), 1f, 50f, RpcTarget.All);
                    EffectsManager.Instance.CreateWoodImpactEffects(hit.point, hit.normal, 1f);

                    // A punch counts as half of one normal hit. For example, pScaledHitAmount 4
                    // gives 1/4 × 0.5 = 0.125.
                    tree.Hit(1f / tree.pScaledHitAmount * 0.5f, hit.point, hit.normal);
                }
                else if (hit.collider.gameObject.GetComponentInParent<CrystalSource>())
                {
                    CrystalSource source = hit.collider.gameObject.GetComponentInParent<CrystalSource>();

                    AudioManager.Instance.PlayEffectSound(hit.point, glassImpactClips[UnityEngine.Random.Range(0, glassImpactClips.Length)].name, 0.25f, UnityEngine.Random.Range(0.95f, 1.15f), 1f, 50f, RpcTarget.All);
                    EffectsManager.Instance.CreateSparks(hit.point, hit.normal, 0.6f);

                    // This uses the same half-hit rule as trees. For example, pNormalHitsRequired
                    // 5 gives 0.1.
                    source.Hit(1f / source.pNormalHitsRequired * 0.5f, hit.point, hit.normal);
                }
                else if (hit.collider.isTrigger)
                {
                    var resource = hit.collider.gameObject.GetComponent<NaturalResource>();
                    if (resource)
                    {
                        // Stock is added up across the node and its neighbours. A punch on an
                        // empty node still works as long as a neighbour has stock left.
                        var amount = resource.amount;

                        for (int i = 0; i < resource.neighbourResources.Count; i++)
                        {
                            amount += resource.neighbourResources[i].amount;
                        }

                        if (amount > 0)
                        {
                            // The hit goes to the node with the most progress. A strict comparison
                            // keeps the hit node, or the first neighbour found, when values are
                            // tied, so a node already being worked on is finished first.
                            var highestHitProgress = resource.hitProgress;
                            var highestProgressResource = resource;

                            for (int i = 0; i < resource.neighbourResources.Count; i++)
                            {
                                if (resource.neighbourResources[i].hitProgress > highestHitProgress)
                                {
                                    highestHitProgress = resource.neighbourResources[i].hitProgress;
                                    highestProgressResource = resource.neighbourResources[i];
                                }
                            }

                            // When no node has any progress, the one with the largest amount is
                            // chosen instead. For example, if the hit node has amount 3 and a
                            // neighbour has amount 5, both at 0 progress, the neighbour is chosen.
                            if (highestHitProgress == 0f)
                            {
                                var highestAmount = resource.amount;
                                highestProgressResource = resource;

                                for (int i = 0; i < resource.neighbourResources.Count; i++)
                                {
                                    if (resource.neighbourResources[i].amount > highestAmount)
                                    {
                                        highestAmount = resource.neighbourResources[i].amount;
                                        highestProgressResource = resource.neighbourResources[i];
                                    }
                                }
                            }

                            // The particle effect is chosen by comparing the drop's name string.
                            // Any other name gets no particle effect but still plays an impact
                            // sound.
                            if (highestProgressResource.pResourceToDrop.pEntityName == "Iron Ore")
                            {
                                EffectsManager.Instance.CreateIronImpactEffects(hit.point, hit.normal, 1f);
                            }
                            else if (highestProgressResource.pResourceToDrop.pEntityName == "Copper Ore")
                            {
                                EffectsManager.Instance.CreateCopperImpactEffects(hit.point, hit.normal, 1f);
                            }
                            else if (highestProgressResource.pResourceToDrop.pEntityName == "Lithium Ore")
                            {
                                EffectsManager.Instance.CreateLithiumImpactEffects(hit.point, hit.normal, 1f);
                            }
                            else if (highestProgressResource.pResourceToDrop.pEntityName == "Coal")
                            {
                                EffectsManager.Instance.CreateCoalImpactEffects(hit.point, hit.normal, 1f);
                            }

                            // The punch that takes progress to 100 or beyond gets a louder,
                            // higher-pitched clip and sparks. For example, 87.5 + 12.5 reaches
                            // 100.
                            if (highestProgressResource.hitProgress + resourceHitDamage >= 100f)
                            {
                                AudioManager.Instance.PlayEffectSound(hit.point, oreImpactClips[UnityEngine.Random.Range(0, oreImpactClips.Length)].name, 0.075f, UnityEngine.Random.Range(1.1f, 1.3f), 1f, 50f, RpcTarget.All);
                                EffectsManager.Instance.CreateSparks(hit.point, hit.normal, 0.35f);
                            }
                            else
                            {
                                AudioManager.Instance.PlayEffectSound(hit.point, oreImpactClips[UnityEngine.Random.Range(0, oreImpactClips.Length)].name, 0.05f, UnityEngine.Random.Range(0.75f, 0.95f), 1f, 50f, RpcTarget.All);
                            }

                            // Damage goes to the chosen node, which may be a neighbour rather than
                            // the collider the ray struck.
                            highestProgressResource.Hit(hit.point, hit.normal, resourceHitDamage);
                        }
                    }
                }
                else if(hit.collider.gameObject.GetComponentInParent<NetworkedPlayer>())
                {
                    // Hitting your own networked body does nothing. Other players lose punchDamage
                    // × pvpDamageMultiplier, passed as a negative health change.
                    if(hit.collider.gameObject.GetComponentInParent<NetworkedPlayer>() != networkedPlayer)
                    {
                        Debug.Log(hit.collider.gameObject.name);
                        hit.collider.gameObject.GetComponentInParent<NetworkedPlayer>().ChangeHealth(-punchDamage * GameManager.Instance.pvpDamageMultiplier);
                        hit.collider.gameObject.GetComponentInParent<NetworkedPlayer>().FlashDamageOverlay();
                        hit.collider.gameObject.GetComponentInParent<NetworkedPlayer>().FlinchCamera();
                    }
                }
            }
            
            yield return new WaitForSeconds(0.4f);

            // In programming mode the arms stay visible when the punch ends.
            if (ProgrammingManager.Instance.programmingMode == false) // if not in programming mode 
            {
                ArmController.Instance.HideArms();
            }

            isPunching = false;
            punchCoroutine = null;
        }

        /// <summary>
        /// Returns early when there is no InteractionManager, when an interactable is hovered, or
        /// when the inventory is open. This method only turns the indicator and text on and never
        /// turns them off.
        /// </summary>
        protected void UpdateHoverText()
        {
            if (InteractionManager.InstanceExists == false)
                return;

            if (InteractionManager.Instance.pHoveredInteractableObject != null)
                return;

            if (Inventory.InstanceExists && Inventory.Instance.isOpen == true)
                return;

            if (Physics.Raycast(playerCamera.transform.position, playerCamera.transform.forward, out RaycastHit hit, punchRange, punchLayerMask))
            {
                if (hit.collider.gameObject.GetComponentInParent<Tree>())
                {
                    Tree tree = hit.collider.gameObject.GetComponentInParent<Tree>();

                    // Tree and crystal progress are written to fillAmount unchanged. Resource node
                    // progress runs from 0 to 100, so it is divided by 100 further down.
                    HUDSystem.Instance.pRadialIndicator.fillAmount = tree.hitProgress;
                    HUDSystem.Instance.pRadialIndicator.enabled = true;
                }
                else if (hit.collider.gameObject.GetComponentInParent<CrystalSource>())
                {
                    CrystalSource source = hit.collider.gameObject.GetComponentInParent<CrystalSource>();

                    HUDSystem.Instance.pRadialIndicator.fillAmount = source.hitProgress;
                    HUDSystem.Instance.pRadialIndicator.enabled = true;
                }
                else if (hit.collider.isTrigger)
                {
                    var resource = hit.collider.gameObject.GetComponent<NaturalResource>();
                    if (resource)
                    {
                        // Determine max amount
                        var maxAmount = resource.pMaxAmount;

                        for (int i = 0; i < resource.neighbourResources.Count; i++)
                        {
                            maxAmount += resource.neighbourResources[i].pMaxAmount;
                        }

                        // Determine available amount
                        var availableAmount = resource.amount;

                        for (int i = 0; i < resource.neighbourResources.Count; i++)
                        {
                            availableAmount += resource.neighbourResources[i].amount;
                        }

                        HUDSystem.Instance.pActionText.text = resource.pResourceToDrop.pEntityName + " (" + availableAmount + " / " + maxAmount + ")";
                        HUDSystem.Instance.pActionText.enabled = true;


                        // This is the same highest-progress choice as in Punch, without the
                        // fallback to the largest amount. When no node has progress, the hit
                        // node's 0 is shown.
                        var highestHitProgress = resource.hitProgress;
                        var highestProgressResource = resource;

                        for (int i = 0; i < resource.neighbourResources.Count; i++)
                        {
                            if (resource.neighbourResources[i].hitProgress > highestHitProgress)
                            {
                                highestHitProgress = resource.neighbourResources[i].hitProgress;
                                highestProgressResource = resource.neighbourResources[i];
                            }
                        }

                        HUDSystem.Instance.pRadialIndicator.fillAmount = highestProgressResource.hitProgress / 100f;
                        HUDSystem.Instance.pRadialIndicator.enabled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Locks movement and looking for about 2.5 s in total, 0.75 s plus 1.75 s, while the sleep
        /// overlay plays. Callers must run it with StartCoroutine.
        /// </summary>
        public IEnumerator Sleep()
        {
            StartCoroutine(HUDSystem.Instance.DisplaySleepOverlay());
            playerMovement.canMove = false;
            playerCamera.canLook = false;

            yield return new WaitForSeconds(0.75f);

            // Only the master client autosaves, and only when save-on-sleep is enabled and no save
            // is already running.
            if (PhotonNetwork.IsMasterClient == true) // if master
            {
                if (SettingsManager.Instance.pSaveOnSleep == true)
                {
                    if (SaveManager.Instance.isSaving == false)
                    {
                        SaveManager.Instance.Autosave();
                    }
                }
            }

            // Heals only when power and coolant are both at least 75, by a quarter of their sum.
            // For example, 80 and 100 heal 45.
            if (PlayerHealth.Instance.pCurrentPower >= 75f && PlayerHealth.Instance.pCurrentCoolant >= 75f)
            {
                PlayerHealth.Instance.ChangeHealth((PlayerHealth.Instance.pCurrentPower + PlayerHealth.Instance.pCurrentCoolant) / 4f);
            }

            yield return new WaitForSeconds(1.75f);

            playerMovement.canMove = true;
            playerCamera.canLook = true;
        }

        /// <summary>
        /// Returns a new list of every bot whose distance from the camera is at most range,
        /// boundary included. The list is empty when none qualify.
        /// </summary>
        public List<BotEntity> GetEnemiesInRange(float range)
        {
            List<BotEntity> enemies = new List<BotEntity>();

            for (int i = 0; i < RobotsManager.Instance.pBots.Count; i++)
            {
                if (Vector3.Distance(RobotsManager.Instance.pBots[i].transform.position, playerCamera.pCameraTransform.position) <= range)
                {
                    enemies.Add(RobotsManager.Instance.pBots[i]);
                }
            }

            return enemies;
        }
    }
}
