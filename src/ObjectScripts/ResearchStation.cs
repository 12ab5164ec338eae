/*
 * Runs one research station: it registers with the shared research manager, shows the active
 * research group on its screen, and turns inserted science tokens into processing time that feeds
 * research progress. Tokens arrive by player interaction on a tube or, on the master client, by a
 * collider reporting a storage unit. Both paths broadcast InsertScience_Networked, so every client
 * plays the arm animation and adds pScienceProcessTime to providedTime, while only the master
 * changes the manager's totals. Update drains providedTime into progress and drives spinner,
 * lights, liquid and audio. Manager events refresh the screen and tube covers, and non-master
 * clients fetch the master's state in Start.
 */
using System;
using System.Collections;
using Game.Effects;
using Game.EntityFramework;
using Game.Interaction;
using Game.InventoryFramework;
using Game.Research;
using Game.Saving;
using Game.Settings;
using Game.StorageUnitFramework;
using Game.UI;
using Game.Utilities;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.UI;

namespace Game.ObjectScripts
{
    /// <summary>
    /// Script that handles all the logic for the research stations.
    /// </summary>
    public class ResearchStation : PlaceableObject
    {
        /// <summary>
        /// Converts spinSpeed, which ramps between about 0 and 1, into degrees per second for the
        /// spinner in Update. At spinSpeed 1 and the default of 100, the spinner turns 100 degrees
        /// each second.
        /// </summary>
        [Header("Settings")]
        [SerializeField]
        protected float spinSpeedMultiplier = 100f;

        /// <summary>
        /// Screen interactable; ScreenHovered switches it off while the research interface is
        /// already open.
        /// </summary>
        [Header("References")]
        [SerializeField]
        protected InteractableObject intObj;

        [SerializeField]
        protected Image screen_Icon;

        [SerializeField]
        protected Text screen_Title;

        [SerializeField]
        protected Text screen_BlueAmount;

        [SerializeField]
        protected Text screen_OrangeAmount;

        [SerializeField]
        protected Text screen_PurpleAmount;

        [SerializeField]
        protected Image screen_BlueIcon;

        [SerializeField]
        protected Image screen_OrangeIcon;

        [SerializeField]
        protected Image screen_PurpleIcon;

        [SerializeField]
        protected Slider screen_Slider;

        /// <summary>
        /// Shown at half scale on the screen when no research group is active.
        /// </summary>
        [SerializeField]
        protected Sprite noResearchIcon;

        /// <summary>
        /// Per-colour arm animation. InsertScience_Process also compares the passed animation
        /// against these references to tell which colour has finished.
        /// </summary>
        [SerializeField]
        protected Animation anim_Blue;

        /// <summary>
        /// The static token is visible while the arm reaches for it. The dynamic token replaces it
        /// while the arm carries it up.
        /// </summary>
        [SerializeField]
        protected GameObject staticScience_Blue;

        [SerializeField]
        protected GameObject dynamicScience_Blue;

        [SerializeField]
        protected Animation anim_Orange;

        [SerializeField]
        protected GameObject staticScience_Orange;

        [SerializeField]
        protected GameObject dynamicScience_Orange;

        [SerializeField]
        protected Animation anim_Purple;

        [SerializeField]
        protected GameObject staticScience_Purple;

        [SerializeField]
        protected GameObject dynamicScience_Purple;

        /// <summary>
        /// Tube interactables are switched off for the length of each insertion. They come back on
        /// only while the group still needs that colour, or when ScienceHovered enables them again.
        /// </summary>
        [SerializeField]
        protected InteractableObject intObj_Blue;

        [SerializeField]
        protected InteractableObject intObj_Orange;

        [SerializeField]
        protected InteractableObject intObj_Purple;

        /// <summary>
        /// Covers rotate about their local Z axis: 145 degrees when open, 0 when closed.
        /// </summary>
        [SerializeField]
        protected Transform blueCover;

        [SerializeField]
        protected Transform orangeCover;

        [SerializeField]
        protected Transform purpleCover;

        /// <summary>
        /// Only the local Z scale of each liquid is used, as the fill level. A full tube
        /// (scienceCapacity tokens) corresponds to 0.2, and the light ranges are derived from it.
        /// </summary>
        [SerializeField]
        protected Transform blueLiquid;

        [SerializeField]
        protected Transform orangeLiquid;

        [SerializeField]
        protected Transform purpleLiquid;

        [SerializeField]
        protected Transform spinnyThing;

        /// <summary>
        /// Renderers that are switched between the lit and unlit panel materials by SetPanelsLit.
        /// </summary>
        [SerializeField]
        protected MeshRenderer[] lightMeshes;

        [SerializeField]
        protected Material panelLight_LitMat;

        [SerializeField]
        protected Material panelLight_UnlitMat;

        [SerializeField]
        protected Light mainLight;

        [SerializeField]
        protected ParticleSystem particles;

        [SerializeField]
        protected Light blueLight;

        [SerializeField]
        protected Light orangeLight;

        [SerializeField]
        protected Light purpleLight;

        /// <summary>
        /// Position and up direction used for the level-up effect when research completes.
        /// </summary>
        [SerializeField]
        protected Transform levelUpParticlePoint;

        /// <summary>
        /// Volume and pitch of the motor hum follow spinSpeed in UpdateAudio. The electricity hum
        /// plays only while providedTime is positive.
        /// </summary>
        [SerializeField]
        protected AudioSource motorHum;

        [SerializeField]
        protected AudioSource electricityHum;

        [SerializeField]
        protected AudioSource startSound;

        [SerializeField]
        protected AudioSource armExtendSound;

        [SerializeField]
        protected AudioSource armRetractSound;

        /// <summary>
        /// Number of tokens of one colour that fill a tube. It is static, so every station shares
        /// it. Example: 5 blue tokens give a target of 5/20 = 0.25 of full, which is a Z scale of
        /// 0.05.
        /// </summary>
        private static int scienceCapacity = 20;
        /// <summary>
        /// Seconds of processing this station still owes. Each insertion adds pScienceProcessTime,
        /// and Update spends it one frame at a time.
        /// </summary>
        protected float providedTime;
        /// <summary>
        /// Track where each cover was last sent, so SetTubeOpen starts a cover coroutine only when
        /// the requested state differs.
        /// </summary>
        protected bool blueTubeOpen;
        protected bool orangeTubeOpen;
        protected bool purpleTubeOpen;
        /// <summary>
        /// Tokens inserted into this station for the current group; they drive only the liquid
        /// targets. These are separate from the manager's pBlueAmount and related totals, which
        /// count across all stations and decide limits and screen text.
        /// </summary>
        protected int blueAmount;
        protected int orangeAmount;
        protected int purpleAmount;

        /// <summary>
        /// Ramps toward 1 while processing and toward 0 when idle, at 0.2 per second. A single
        /// frame's step can carry it slightly past 1.
        /// </summary>
        private float spinSpeed;
        /// <summary>
        /// True while the arm animation for that colour runs. They block a second insertion of the
        /// same colour until InsertScience_Process clears them about 2 seconds later.
        /// </summary>
        protected bool insertingBlueScience;
        protected bool insertingOrangeScience;
        protected bool insertingPurpleScience;

        // Start is run after all base Awakes() are run.
        protected override void Start()
        {
            // Base setup runs first, so pView and the other inherited state exist before the RPC
            // and subscriptions below.
            base.Start();

            // Registration and the four subscriptions are undone in DestroyObject. Registering
            // before RefreshResearchHUD also makes the station count check there pass.
            Singleton<ResearchManager>.Instance.RegisterResearchStation(this);

            Singleton<ResearchManager>.Instance.onNewResearchStarted += ResearchStarted;
            Singleton<ResearchManager>.Instance.onResearchCompleted += ResearchCompleted;
            Singleton<ResearchManager>.Instance.onResearchProgressed += RefreshResearchHUDProgress;
            Singleton<ResearchManager>.Instance.onScienceAdded += RefreshResearchHUDAmounts;

            // Fills the screen immediately instead of waiting for the first manager event.
            RefreshResearchHUD();

            // Set active tubes if research is already active
            if (Singleton<ResearchManager>.Instance.pActiveResearchGroup != null)
            {
                // A station placed while research is already running opens exactly the tubes whose
                // colours the active group requires.
                ResearchGroup researchGroup = Singleton<ResearchManager>.Instance.pActiveResearchGroup;

                // Open Blue
                if (researchGroup.blueAmount > 0)
                {
                    SetTubeOpen(0, true);
                }
                else
                {
                    SetTubeOpen(0, false);
                }

                // Open Orange
                if (researchGroup.orangeAmount > 0)
                {
                    SetTubeOpen(1, true);
                }
                else
                {
                    SetTubeOpen(1, false);
                }

                // Open Purple
                if (researchGroup.purpleAmount > 0)
                {
                    SetTubeOpen(2, true);
                }
                else
                {
                    SetTubeOpen(2, false);
                }
            }

            // Sync the research data if not master
            if (!PhotonNetwork.IsMasterClient)
            {
                // A non-master client asks the master for its copy of this station's state. The
                // master replies with SetResearchData, sent only to this client's actor number.
                pView.RPC("SendResearchDataToClient", RpcTarget.MasterClient, PhotonNetwork.LocalPlayer.ActorNumber);
            }

            // The flicker coroutine runs for the station's whole lifetime; it only alters the
            // light while the light is enabled.
            StartCoroutine(Flicker());
        }

        /// <summary>
        /// Clears per-station state so a reused object starts empty. SetTubeOpen animates a cover
        /// only if its flag was still open.
        /// </summary>
        public override void ResetObjectForCreation()
        {
            base.ResetObjectForCreation();

            providedTime = 0;
            blueAmount = 0;
            orangeAmount = 0;
            purpleAmount = 0;

            ZeroLiquidScales();

            SetTubeOpen(0, false);
            SetTubeOpen(1, false);
            SetTubeOpen(2, false);
        }

        /// <summary>
        /// Sends research data to specific client.
        /// </summary>
        /// <param name="clientNumber"></param>
        [PunRPC]
        protected void SendResearchDataToClient(int clientNumber)
        {   
            // GetPlayer returns null when no player in the room has that actor number, for example
            // after the requester has left; in that case nothing is sent.
            var clientPlayer = PhotonNetwork.CurrentRoom.GetPlayer(clientNumber);
            if(clientPlayer != null)
            {
                // The current liquid Z scales are sent as well as the counts, so the client shows
                // the same fill at once rather than refilling from zero.
                pView.RPC("SetResearchData", clientPlayer, providedTime, blueAmount, orangeAmount, purpleAmount, blueLiquid.localScale.z, orangeLiquid.localScale.z, purpleLiquid.localScale.z);
            }
        }

        /// <summary>
        /// Sets the required data of the recipe on the masterclient.
        /// </summary>
        /// <param name="_providedTime"></param>
        /// <param name="_blueAmount"></param>
        /// <param name="_orangeAmount"></param>
        /// <param name="_purpleAmount"></param>
        /// <param name="blueLiquidScale"></param>
        /// <param name="orangeLiquidScale"></param>
        /// <param name="purpleLiquidScale"></param>
        [PunRPC]
        protected void SetResearchData(float _providedTime, int _blueAmount, int _orangeAmount, int _purpleAmount, float blueLiquidScale, float orangeLiquidScale, float purpleLiquidScale)
        {
            // Overwrites local state with the master's values, including providedTime, so this
            // client's Update continues draining from the same point.
            providedTime = _providedTime;
            blueAmount = _blueAmount;
            orangeAmount = _orangeAmount;
            purpleAmount = _purpleAmount;

            blueLiquid.localScale = new Vector3(blueLiquid.localScale.x, blueLiquid.localScale.y, blueLiquidScale);
            orangeLiquid.localScale = new Vector3(orangeLiquid.localScale.x, orangeLiquid.localScale.y, orangeLiquidScale);
            purpleLiquid.localScale = new Vector3(purpleLiquid.localScale.x, purpleLiquid.localScale.y, purpleLiquidScale);

            // Redraws the screen so it reflects the newly received counts.
            RefreshResearchHUD();
        }

        protected override void Update()
        {
            base.Update();

            // Rotation runs every frame, even when idle, so the spinner coasts to a stop as
            // spinSpeed falls.
            spinnyThing.Rotate(Vector3.forward, spinSpeed * spinSpeedMultiplier * Time.deltaTime, Space.Self);

            // With 0.2 per second, the spinner takes about 5 seconds to reach full speed from
            // rest, and about 5 seconds to stop.
            float acceleration = 0.2f;
            float speedTemp;
            // Processing needs both owed time and an active group. Because InsertScience_Networked
            // adds time on every client, each client drains its own copy here.
            if (providedTime > 0 && Singleton<ResearchManager>.Instance.pActiveResearchGroup != null)
            {
                // A processing station cannot be picked up; the else branch allows pickup again
                // once it is idle.
                canBePickedUp = false;
                noPickUpReason = "Currently processing science...";

                // The same delta is subtracted and forwarded, so one second of providedTime
                // becomes one second of research progress. Example: with pScienceProcessTime at
                // 10, each token yields 10 seconds of progress.
                providedTime -= Time.deltaTime;
                Singleton<ResearchManager>.Instance.IncrementResearchProgress(Time.deltaTime);
                SetPanelsLit(true);
                mainLight.enabled = true;
                if (!particles.isPlaying)
                {
                    particles.Play();
                }
                if (spinSpeed < 1f)
                {
                    speedTemp = spinSpeed;
                    speedTemp += acceleration * Time.deltaTime;
                    spinSpeed = speedTemp;
                }
            }
            else
            {
                // Setting exactly 0 clears any small negative leftover from the last subtraction.
                // This lets InsertScience_Networked test for an idle station with == 0. It also
                // drops owed time whenever no group is active.
                providedTime = 0f;
                if (spinSpeed > 0f)
                {
                    speedTemp = spinSpeed;
                    speedTemp -= acceleration * Time.deltaTime;
                    spinSpeed = speedTemp;
                }
                canBePickedUp = true;
                mainLight.enabled = false;
                if (particles.isPlaying)
                {
                    particles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
                SetPanelsLit(false);
            }
            
            // These visual and audio updates run every frame, whether or not the station is
            // processing.
            UpdateLiquidScales();
            UpdateLightScales();
            UpdateAudio();
        }

        /// <summary>
        /// Light range is proportional to fill: Z divided by 0.2 gives the fraction of a full tube,
        /// multiplied by 10. Example: a Z of 0.1 is half full, giving a range of 5.
        /// </summary>
        protected void UpdateLightScales()
        {
            float con = 10;
            blueLight.range = (blueLiquid.localScale.z / 0.2f) * con;
            orangeLight.range = (orangeLiquid.localScale.z / 0.2f) * con;
            purpleLight.range = (purpleLiquid.localScale.z / 0.2f) * con;
        }

        /// <summary>
        /// Flicker effect.
        /// </summary>
        /// <returns></returns>
        protected IEnumerator Flicker()
        {
            // Each pass waits a random 0.01 to 0.06 seconds, so the light changes at an irregular
            // rate.
            while (gameObject != null)
            {
                // Intensity is drawn between about 1.43 and 2, and range between about 8.57 and
                // 12, that is, between 1/1.4 of the maximum and the maximum.
                if (mainLight.enabled)
                {
                    float intense = 2;
                    float ran = 12;

                    mainLight.intensity = UnityEngine.Random.Range(intense / 1.4f, intense);
                    mainLight.range = UnityEngine.Random.Range(ran / 1.4f, ran);
                }

                yield return new WaitForSeconds(UnityEngine.Random.Range(0.01f, 0.06f));
            }
        }

        protected void UpdateAudio()
        {
            // The volume target is spinSpeed × 0.12, scaled by the effects volume setting read as
            // a 0 to 100 percentage. Example: spinSpeed 0.5 and setting 80 give 0.048. Lerp with t
            // = deltaTime × 3 eases toward the target rather than jumping.
            float motorVolTemp = motorHum.volume;
            float motorHumTarget = spinSpeed * 0.12f * Singleton<SettingsManager>.Instance.effectsVolume / 100f;
            motorHum.volume = Mathf.Lerp(motorVolTemp, motorHumTarget, Time.deltaTime * 3f);

            float motorPitchTemp = motorHum.pitch;
            // Pitch runs from 1.2 at rest to 1.7 at full speed. The clamp keeps a spinSpeed that
            // slightly overshoots 1 from raising the pitch further.
            float motorHumPitchTarget = 1.2f + (.5f * (Mathf.Clamp(spinSpeed, 0, 1)));
            motorHum.pitch = Mathf.Lerp(motorPitchTemp, motorHumPitchTarget, Time.deltaTime * 3f);

            // The motor hum is kept playing at all times; it falls silent only because its volume
            // target drops to zero with spinSpeed.
            if (!motorHum.isPlaying)
            {
                motorHum.Play();
            }

            // The electricity hum follows processing directly, with no easing: it plays at a fixed
            // scaled volume while time is owed and stops once providedTime is zero.
            if (providedTime > 0)
            {
                electricityHum.volume = 0.015f * Singleton<SettingsManager>.Instance.effectsVolume / 100f;

                if (!electricityHum.isPlaying)
                {
                    electricityHum.Play();
                }
            }
            else
            {
                if (electricityHum.isPlaying)
                {
                    electricityHum.Stop();
                }
            }
        }

        /// <summary>
        /// This is an RPC, so remote clients can trigger it too. The station unregisters and
        /// unsubscribes before base destruction, so manager events no longer reach it.
        /// </summary>
        [PunRPC]
        public override void DestroyObject(bool replicate = true)
        {
            Singleton<ResearchManager>.Instance.DeregisterResearchStation(this);

            Singleton<ResearchManager>.Instance.onNewResearchStarted -= ResearchStarted;
            Singleton<ResearchManager>.Instance.onResearchCompleted -= ResearchCompleted;
            Singleton<ResearchManager>.Instance.onResearchProgressed -= RefreshResearchHUDProgress;
            Singleton<ResearchManager>.Instance.onScienceAdded -= RefreshResearchHUDAmounts;

            // Give back the progress
            if (providedTime > 0)
            {
                // All time still owed is handed to the manager in one step, instead of being spent
                // frame by frame.
                Singleton<ResearchManager>.Instance.IncrementResearchProgress(providedTime);
            }

            base.DestroyObject(replicate);
        }

        /// <summary>
        /// Handles onNewResearchStarted. Per-station counts, owed time and liquid are cleared
        /// because they belonged to the previous group. The group is then looked up by the passed
        /// name to decide which tubes to open.
        /// </summary>
        protected void ResearchStarted(string name)
        {
            providedTime = 0;
            blueAmount = 0;
            orangeAmount = 0;
            purpleAmount = 0;
            ZeroLiquidScales();
            // The wrapper ignores the name; the refresh reads the active group from the manager.
            RefreshResearchHUD_Wrapper(name);

            ResearchGroup group = Singleton<ResearchManager>.Instance.GetResearchGroup(name);

            //Open Blue
            if (group.blueAmount > 0)
            {
                SetTubeOpen(0, true);
            }
            else
            {
                SetTubeOpen(0, false);
            }

            //Open Orange
            if (group.orangeAmount > 0)
            {
                SetTubeOpen(1, true);
            }
            else
            {
                SetTubeOpen(1, false);
            }

            //Open Purple
            if (group.purpleAmount > 0)
            {
                SetTubeOpen(2, true);
            }
            else
            {
                SetTubeOpen(2, false);
            }
        }

        /// <summary>
        /// Handles onResearchCompleted: closes every tube and plays the level-up effect. The
        /// per-station counts are not reset here; ResearchStarted does that.
        /// </summary>
        protected void ResearchCompleted()
        {
            RefreshResearchHUD();
            providedTime = 0;
            SetTubeOpen(0, false);
            SetTubeOpen(1, false);
            SetTubeOpen(2, false);

            Singleton<EffectsManager>.Instance.CreateLevelUp(levelUpParticlePoint.position, levelUpParticlePoint.up, 1f);

            // Invoke looks the method up by its string name, so renaming ZeroLiquidScales would
            // silently stop this call. The one-second delay leaves the filled tubes visible during
            // the level-up effect.
            Invoke("ZeroLiquidScales", 1f);
        }

        /// <summary>
        /// Called on the master-client when the collider recognises a science token being (sent as a unit) placed into its layer.
        /// </summary>
        public void ScienceCollisionStay(StorageUnit unit, int type)
        {
            // Only the master consumes physical units. InsertScience then broadcasts the insertion
            // to every client.
            if (PhotonNetwork.IsMasterClient)
            {
                // Check if there is an active recipe
                if (Singleton<ResearchManager>.Instance.pActiveResearchGroup != null)
                {
                    // Each colour needs three things: the group requires it, the manager's
                    // group-wide total is below the requirement, and this station is not already
                    // animating that colour. If any fails, the unit is left untouched.
                    if (type == 0) // If type = blue
                    {
                        // Only process if the recipe has blue science and the amount of blue in the station is lower than the needed
                        if (Singleton<ResearchManager>.Instance.pActiveResearchGroup.blueAmount > 0 && Singleton<ResearchManager>.Instance.pBlueAmount < Singleton<ResearchManager>.Instance.pActiveResearchGroup.blueAmount && !insertingBlueScience)
                        {
                            // Destroy the item
                            unit.Destroy();

                            // Do the insertion
                            InsertScience(0);
                        }
                    }
                    else if (type == 1) // If type = orange
                    {
                        // Only process if the recipe has orange science and the amount orange science in the station is lower than the needed
                        if (Singleton<ResearchManager>.Instance.pActiveResearchGroup.orangeAmount > 0 && Singleton<ResearchManager>.Instance.pOrangeAmount < Singleton<ResearchManager>.Instance.pActiveResearchGroup.orangeAmount && !insertingOrangeScience)
                        {
                            // Destroy the item
                            unit.Destroy();

                            // Do the insertion
                            InsertScience(1);
                        }
                    }
                    else if (type == 2) // If type = purple
                    {
                        // Only process if the recipe has purple and the amount purple science in the station is lower than the needed
                        if (Singleton<ResearchManager>.Instance.pActiveResearchGroup.purpleAmount > 0 && Singleton<ResearchManager>.Instance.pPurpleAmount < Singleton<ResearchManager>.Instance.pActiveResearchGroup.purpleAmount && !insertingPurpleScience)
                        {
                            // Destroy the item
                            unit.Destroy();

                            // Do the insertion
                            InsertScience(2);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Opens the shared research interface; the screen interactable calls this.
        /// </summary>
        public void ScreenInteracted()
        {
            Singleton<ResearchInterface>.Instance.Open();
        }

        /// <summary>
        /// Disables the screen interaction while the interface is open, so hovering does not offer
        /// to open it a second time.
        /// </summary>
        public void ScreenHovered()
        {
            if (Singleton<ResearchInterface>.Instance.isOpen)
            {
                intObj.interactable = false;
            }
            else
            {
                intObj.interactable = true;
            }
        }

        /// <summary>
        /// The string parameter is unused; this overload takes a research name and forwards to the
        /// parameterless refresh.
        /// </summary>
        protected void RefreshResearchHUD_Wrapper(string trash)
        {
            RefreshResearchHUD();
        }

        protected void RefreshResearchHUD()
        {
            // The refresh runs only when the manager holds at least one station. Start registers
            // this station before its first refresh, so calls from here pass.
            if (Singleton<ResearchManager>.Instance.researchStations.Count > 0)
            {
                if (Singleton<ResearchManager>.Instance.pActiveResearchGroup != null)
                {
                    screen_Title.text = "Researching " + Singleton<ResearchManager>.Instance.pActiveResearchGroup.groupName.ToLower() + "...";
                    // The icon is copied from the research interface's box for the group. That box
                    // must have a direct child named "Image" carrying an Image component, or Find
                    // returns null and the chain throws.
                    screen_Icon.sprite = Singleton<ResearchInterface>.Instance.GetResearchBox(Singleton<ResearchManager>.Instance.pActiveResearchGroup.groupName).Find("Image").GetComponent<Image>().sprite;
                    // Real research icons use full scale; the placeholder below uses half scale.
                    screen_Icon.transform.localScale = new Vector3(1, 1, 1);

                }
                else
                {
                    screen_Title.text = "No active research";
                    screen_Icon.sprite = noResearchIcon;
                    screen_Icon.transform.localScale = new Vector3(.5f, .5f, .5f);
                }

                // Progress and amounts are refreshed together here. The manager events call them
                // separately.
                RefreshResearchHUDProgress();
                RefreshResearchHUDAmounts();
            }
        }

        protected void RefreshResearchHUDProgress()
        {
            if (Singleton<ResearchManager>.Instance.pActiveResearchGroup != null)
            {
                // The slider shows the manager's normalised progress for the active group; with no
                // group it is reset to 0.
                screen_Slider.value = Singleton<ResearchManager>.Instance.GetNormalizedResearchProgress();

            }
            else
            {
                screen_Slider.value = 0;
            }
        }

        protected void RefreshResearchHUDAmounts()
        {
            // Required colours use their own tint. Colours the group does not use, or every colour
            // when no group is active, are greyed and show "0/0".
            Color32 gray = new Color32(125, 125, 125, 255);
            Color32 blue = new Color32(115, 179, 244, 255);
            Color32 orange = new Color32(231, 148, 75, 255);
            Color32 purple = new Color32(176, 133, 245, 255);

            if (Singleton<ResearchManager>.Instance.pActiveResearchGroup != null)
            {
                // Blue
                if (Singleton<ResearchManager>.Instance.pActiveResearchGroup.blueAmount > 0)
                {
                    screen_BlueIcon.color = blue;
                    screen_BlueAmount.color = blue;

                    // The text shows the manager's totals across all stations against the
                    // requirement, for example "3/10", not this station's own blueAmount.
                    screen_BlueAmount.text = Singleton<ResearchManager>.Instance.pBlueAmount + "/" + Singleton<ResearchManager>.Instance.pActiveResearchGroup.blueAmount;
                }
                else
                {
                    screen_BlueIcon.color = gray;
                    screen_BlueAmount.color = gray;

                    screen_BlueAmount.text = "0/0";
                }

                // Orange
                if (Singleton<ResearchManager>.Instance.pActiveResearchGroup.orangeAmount > 0)
                {
                    screen_OrangeIcon.color = orange;
                    screen_OrangeAmount.color = orange;

                    screen_OrangeAmount.text = Singleton<ResearchManager>.Instance.pOrangeAmount + "/" + Singleton<ResearchManager>.Instance.pActiveResearchGroup.orangeAmount;
                }
                else
                {
                    screen_OrangeIcon.color = gray;
                    screen_OrangeAmount.color = gray;

                    screen_OrangeAmount.text = "0/0";
                }

                // Purple
                if (Singleton<ResearchManager>.Instance.pActiveResearchGroup.purpleAmount > 0)
                {
                    screen_PurpleIcon.color = purple;
                    screen_PurpleAmount.color = purple;

                    screen_PurpleAmount.text = Singleton<ResearchManager>.Instance.pPurpleAmount + "/" + Singleton<ResearchManager>.Instance.pActiveResearchGroup.purpleAmount;
                }
                else
                {
                    screen_PurpleIcon.color = gray;
                    screen_PurpleAmount.color = gray;

                    screen_PurpleAmount.text = "0/0";
                }
            }
            else
            {
                screen_BlueIcon.color = gray;
                screen_BlueAmount.color = gray;
                screen_BlueAmount.text = "0/0";
                screen_OrangeIcon.color = gray;
                screen_OrangeAmount.color = gray;
                screen_OrangeAmount.text = "0/0";
                screen_PurpleIcon.color = gray;
                screen_PurpleAmount.color = gray;
                screen_PurpleAmount.text = "0/0";
            }
        }

        /// <summary>
        /// Called when the science tubes are interacted with.
        /// </summary>
        /// <param name="type">Blue, Orange, purple.</param>
        public void ScienceInteracted(int type)
	    {
            // Local-player path. The insertion is broadcast, then one matching token is removed
            // from this player's inventory. ScienceHovered enables the tube only when the player
            // holds such a token.
            InsertScience(type);

            // Remove from players inventory
            if(type == 0)
            {
                // These path strings must match the identifiers the inventory uses for the tokens;
                // the same strings are checked in ScienceHovered.
                Singleton<Inventory>.Instance.RemoveAmountOfObject("Components/ScienceToken/ScienceToken_Blue", 1);
            }
            else if(type == 1)
            {
                Singleton<Inventory>.Instance.RemoveAmountOfObject("Components/ScienceToken/ScienceToken_Orange", 1);
            }
            else if (type == 2)
            {
                Singleton<Inventory>.Instance.RemoveAmountOfObject("Components/ScienceToken/ScienceToken_Purple", 1);
            }
        }

        /// <summary>
        /// Called when some science is inserted either by player or AI
        /// </summary>
        /// <param name="type">Blue, Orange or Purple</param>
	    protected void InsertScience(int type)
        {
            // Then start networking
            pView.RPC("InsertScience_Networked", RpcTarget.All, type);
        }

        /// <summary>
        /// The networked function for inserting science.
        /// </summary>
        /// <param name="type"></param>
        [PunRPC]
        protected void InsertScience_Networked(int type)
        {
            // Get instance variables according to the type
            Animation animation = null;
            // Runs on every client, the sender included. Each client selects the colour's arm
            // parts, disables that tube, sets its inserting flag and increments its own count.
            // Only the master changes the manager total, so it rises once per token. Type must be
            // 0, 1 or 2, because the coroutine uses the selected parts without null checks.
            GameObject staticScience = null;
            GameObject dynamicScience = null;

            // Set some booleans
            if (type == 0)
            {
                animation = anim_Blue;
                staticScience = staticScience_Blue;
                dynamicScience = dynamicScience_Blue;

                if (PhotonNetwork.IsMasterClient)
                {
                    Singleton<ResearchManager>.Instance.ChangeBlueAmount(1);
                }
                intObj_Blue.interactable = false;

                insertingBlueScience = true;

                blueAmount++;
            }
            else if (type == 1)
            {
                animation = anim_Orange;
                staticScience = staticScience_Orange;
                dynamicScience = dynamicScience_Orange;

                if (PhotonNetwork.IsMasterClient)
                {
                    Singleton<ResearchManager>.Instance.ChangeOrangeAmount(1);
                }
                intObj_Orange.interactable = false;

                insertingOrangeScience = true;

                orangeAmount++;
            }
            else if (type == 2)
            {
                animation = anim_Purple;
                staticScience = staticScience_Purple;
                dynamicScience = dynamicScience_Purple;

                if (PhotonNetwork.IsMasterClient)
                {
                    Singleton<ResearchManager>.Instance.ChangePurpleAmount(1);
                }
                intObj_Purple.interactable = false;

                insertingPurpleScience = true;

                purpleAmount++;
            }

            //Start sound
            if (providedTime == 0f)
            {
                // The start sound plays only when the station was idle. Update sets providedTime
                // to exactly 0 when idle, which makes this equality test reliable; later tokens
                // extend processing silently.
                startSound.volume = 0.05f * Singleton<SettingsManager>.Instance.effectsVolume / 100f;
                startSound.Play();
            }

            //Increment Progress
            providedTime += Singleton<ResearchManager>.Instance.pScienceProcessTime;

            // Prepare the arm
            StartCoroutine(InsertScience_Process(animation, staticScience, dynamicScience));
        }

        /// <summary>
        /// Timeline per insertion: at 0 s the grab animation plays with the static token shown; at
        /// 0.5 s the carried token replaces it; at 0.65 s the retract sound plays. The token
        /// disappears at 1.4 s, and at 2.0 s the flag clears and the tube may be re-enabled.
        /// </summary>
        protected IEnumerator InsertScience_Process(Animation anim, GameObject staticScience, GameObject dynamicScience)
        {
            // Play the animation
            anim.Play("Arm_GrabScience");
            staticScience.SetActive(true);
            dynamicScience.SetActive(false);
            armExtendSound.volume = 0.02f * Singleton<SettingsManager>.Instance.effectsVolume / 100f;
            armExtendSound.Play();

            // Wait for the arm to grab the science
            yield return new WaitForSeconds(0.5f);

            // Show the dynamic science
            staticScience.SetActive(false);
            // Gap between showing the carried token and the retract sound. The following wait
            // subtracts it, so the token still vanishes 0.9 s after the swap.
            dynamicScience.SetActive(true);
            float delay = 0.15f;

            // Wait delay amount
            yield return new WaitForSeconds(delay);

            // Play retract sound
            armRetractSound.volume = 0.015f * Singleton<SettingsManager>.Instance.effectsVolume / 100f;
            armRetractSound.Play();

            // Wait the rest
            yield return new WaitForSeconds(0.9f - delay);

            // The carried token is hidden once the arm has lifted it into the tube.
            dynamicScience.SetActive(false);

            // Wait for the arm to lower down
            yield return new WaitForSeconds(0.6f);

            // Enable interactable according to type
            if (anim == anim_Blue)
            {
                // Enable the interaction again
                if (Singleton<ResearchManager>.Instance.pActiveResearchGroup != null && Singleton<ResearchManager>.Instance.pBlueAmount < Singleton<ResearchManager>.Instance.pActiveResearchGroup.blueAmount)
                {
                    // The tube is re-enabled only if research is still active and the manager's
                    // blue total is still short. Otherwise it stays disabled until ScienceHovered
                    // decides again.
                    intObj_Blue.interactable = true;
                }

                // The flag clears whatever the outcome above, so both the collision path and the
                // hover path can accept the next blue token.
                insertingBlueScience = false;
            }
            else if (anim == anim_Orange)
            {
                // Enable the interaction again
                if (Singleton<ResearchManager>.Instance.pActiveResearchGroup != null && Singleton<ResearchManager>.Instance.pOrangeAmount < Singleton<ResearchManager>.Instance.pActiveResearchGroup.orangeAmount)
                {
                    intObj_Orange.interactable = true;
                }

                insertingOrangeScience = false;
            }
            else if (anim == anim_Purple)
            {
                // Enable the interaction again
                if (Singleton<ResearchManager>.Instance.pActiveResearchGroup != null && Singleton<ResearchManager>.Instance.pPurpleAmount < Singleton<ResearchManager>.Instance.pActiveResearchGroup.purpleAmount)
                {
                    intObj_Purple.interactable = true;
                }

                insertingPurpleScience = false;
            }
        }

        /// <summary>
        /// Recomputes a tube's interactable on hover. It is enabled only when the group needs that
        /// colour, the group total is below the requirement, the local inventory holds at least one
        /// matching token, and no insertion of that colour is running. With no active group, all
        /// three tubes are disabled whatever the type.
        /// </summary>
        public void ScienceHovered(int type)
        {
            if (Singleton<ResearchManager>.Instance.pActiveResearchGroup == null)
            {
                intObj_Blue.interactable = false;
                intObj_Orange.interactable = false;
                intObj_Purple.interactable = false;
            }
            else
            {
                if (type == 0)
                {
                    if (Singleton<ResearchManager>.Instance.pActiveResearchGroup.blueAmount > 0 && Singleton<ResearchManager>.Instance.pBlueAmount < Singleton<ResearchManager>.Instance.pActiveResearchGroup.blueAmount && Singleton<Inventory>.Instance.GetAmountOfObject("Components/ScienceToken/ScienceToken_Blue") > 0)
                    {
                        if (!insertingBlueScience)
                        {
                            intObj_Blue.interactable = true;
                            // Returning early keeps the tube enabled; every other path falls
                            // through to the disable below.
                            return;
                        }
                    }
                    intObj_Blue.interactable = false;

                }
                else if (type == 1)
                {
                    if (Singleton<ResearchManager>.Instance.pActiveResearchGroup.orangeAmount > 0 && Singleton<ResearchManager>.Instance.pOrangeAmount < Singleton<ResearchManager>.Instance.pActiveResearchGroup.orangeAmount && Singleton<Inventory>.Instance.GetAmountOfObject("Components/ScienceToken/ScienceToken_Orange") > 0)
                    {
                        if (!insertingOrangeScience)
                        {
                            intObj_Orange.interactable = true;
                            return;
                        }
                    }
                    intObj_Orange.interactable = false;
                }
                else if (type == 2)
                {
                    if (Singleton<ResearchManager>.Instance.pActiveResearchGroup.purpleAmount > 0 && Singleton<ResearchManager>.Instance.pPurpleAmount < Singleton<ResearchManager>.Instance.pActiveResearchGroup.purpleAmount && Singleton<Inventory>.Instance.GetAmountOfObject("Components/ScienceToken/ScienceToken_Purple") > 0)
                    {
                        if (!insertingPurpleScience)
                        {
                            intObj_Purple.interactable = true;
                            return;
                        }
                    }
                    intObj_Purple.interactable = false;
                }
            }
        }

        /// <summary>
        /// Moves the tube covers to a certain position.
        /// </summary>
        /// <param name="tubeIndex"> 0 - Blue, 1 - Orange, 2 - Purple</param>
        /// <param name="open">Open or close.</param>
        public void SetTubeOpen(int tubeIndex, bool open)
        {
            // Index 0, 1 or 2 selects blue, orange or purple; any other index does nothing. A
            // coroutine starts only when the flag changes, so repeated calls with the same state
            // leave the cover alone.
            if (tubeIndex == 0)
            {
                if (blueTubeOpen != open)
                {
                    if (open)
                    {
                        blueTubeOpen = true;
                        // 145 degrees about local Z is the open position; 0 is closed.
                        StartCoroutine(LerpTubeCoverRot(blueCover, 145));
                    }
                    else
                    {
                        blueTubeOpen = false;
                        StartCoroutine(LerpTubeCoverRot(blueCover, 0));
                    }
                }
            }
            else if (tubeIndex == 1)
            {
                if (orangeTubeOpen != open)
                {
                    if (open)
                    {
                        orangeTubeOpen = true;
                        StartCoroutine(LerpTubeCoverRot(orangeCover, 145));
                    }
                    else
                    {
                        orangeTubeOpen = false;
                        StartCoroutine(LerpTubeCoverRot(orangeCover, 0));
                    }
                }
            }
            else if (tubeIndex == 2)
            {
                if (purpleTubeOpen != open)
                {
                    if (open)
                    {
                        purpleTubeOpen = true;
                        StartCoroutine(LerpTubeCoverRot(purpleCover, 145));
                    }
                    else
                    {
                        purpleTubeOpen = false;
                        StartCoroutine(LerpTubeCoverRot(purpleCover, 0));
                    }
                }
            }
        }

        protected IEnumerator LerpTubeCoverRot(Transform cover, float endAngle)
        {
            // The motion starts from the cover's current rotation, so a reversal begins wherever
            // the cover is.
            Quaternion startRotation = cover.localRotation;
            float moveTime = 0.75f;

            for (float i = 0; i < moveTime; i += Time.deltaTime)
            {
                // i/moveTime rises from 0 toward 1 over 0.75 seconds, advanced by each frame's
                // deltaTime. The loop stops just short of 1, which is why the exact final angle is
                // set after it.
                cover.localRotation = Quaternion.Lerp(startRotation, Quaternion.Euler(new Vector3(0, 0, endAngle)), i / moveTime);
                yield return new WaitForEndOfFrame();
            }

            cover.localRotation = Quaternion.Euler(new Vector3(0, 0, endAngle));
        }

        /// <summary>
        /// Sets liquid scales to 0.
        /// </summary>
        protected void ZeroLiquidScales()
        {
            // Only the fill axis is zeroed; X and Y keep their scale. ResearchCompleted reaches
            // this through Invoke by name.
            blueLiquid.localScale = new Vector3(blueLiquid.localScale.x, blueLiquid.localScale.y, 0);
            orangeLiquid.localScale = new Vector3(orangeLiquid.localScale.x, orangeLiquid.localScale.y, 0);
            purpleLiquid.localScale = new Vector3(purpleLiquid.localScale.x, purpleLiquid.localScale.y, 0);
        }

        /// <summary>
        /// Increases the liquid scales according to progress.
        /// </summary>
        protected void UpdateLiquidScales()
        {
            // Levels only rise here and are lowered only by ZeroLiquidScales. Each frame, a tube
            // below its target grows by 0.2/scienceCapacity, multiplied by
            // deltaTime/pScienceProcessTime. One token's share of 0.01 therefore fills in exactly
            // pScienceProcessTime seconds, matching how long that token keeps providedTime
            // positive.
            if (Singleton<ResearchManager>.Instance.pActiveResearchGroup == null)
            {
                return;
            }

            // The target fraction times 0.2 gives the Z scale to reach. Example: 4 tokens give
            // 4/20 × 0.2 = 0.04. The last step can pass the target by up to one frame's increment.
            if (blueLiquid.localScale.z < (GetLiquidTargetScale(0) * 0.2f))
            {
                blueLiquid.localScale = new Vector3(blueLiquid.localScale.x, blueLiquid.localScale.y, blueLiquid.localScale.z + ((0.2f / scienceCapacity) * (Time.deltaTime / Singleton<ResearchManager>.Instance.pScienceProcessTime)));
            }

            if (orangeLiquid.localScale.z < (GetLiquidTargetScale(1) * 0.2f))
            {
                orangeLiquid.localScale = new Vector3(orangeLiquid.localScale.x, orangeLiquid.localScale.y, orangeLiquid.localScale.z + ((0.2f / scienceCapacity) * (Time.deltaTime / Singleton<ResearchManager>.Instance.pScienceProcessTime)));
            }

            if (purpleLiquid.localScale.z < (GetLiquidTargetScale(2) * 0.2f))
            {
                purpleLiquid.localScale = new Vector3(purpleLiquid.localScale.x, purpleLiquid.localScale.y, purpleLiquid.localScale.z + ((0.2f / scienceCapacity) * (Time.deltaTime / Singleton<ResearchManager>.Instance.pScienceProcessTime)));
            }
        }

        protected float GetLiquidTargetScale(int type)
        {
            // The fraction comes from this station's own count, clamped to 0 to 1, and is 0 when
            // the group does not use the colour. Any type other than 0 or 1 is treated as purple.
            // Example: 25 orange tokens give 25/20 = 1.25, clamped to 1.
            if (Singleton<ResearchManager>.Instance.pActiveResearchGroup == null)
            {
                return 0;
            }
            else
            {
                if (type == 0)
                {
                    if (Singleton<ResearchManager>.Instance.pActiveResearchGroup.blueAmount == 0)
                    {
                        return 0;
                    }
                    else
                    {
                        return Mathf.Clamp((float)blueAmount / scienceCapacity, 0, 1);
                    }
                }
                else if (type == 1)
                {
                    if (Singleton<ResearchManager>.Instance.pActiveResearchGroup.orangeAmount == 0)
                    {
                        return 0;
                    }
                    else
                    {
                        return Mathf.Clamp((float)orangeAmount / scienceCapacity, 0, 1);
                    }
                }
                else
                {
                    if (Singleton<ResearchManager>.Instance.pActiveResearchGroup.purpleAmount == 0)
                    {
                        return 0;
                    }
                    else
                    {
                        return Mathf.Clamp((float)purpleAmount / scienceCapacity, 0, 1);
                    }
                }
            }
        }

        public override void GenerateSaveFiles()
        {
            // The base data is written first. Velocities stay zero when the object has no
            // rigidbody.
            base.GenerateSaveFiles();

            // Save movement data if rigidbody
            Vector3 velocity = Vector3.zero;
            Vector3 angularVelocity = Vector3.zero;

            if (rb != null)
            {
                // These capture the rigidbody's current linear and angular velocity, so the saved
                // object keeps its motion.
                velocity = rb.velocity;
                angularVelocity = rb.angularVelocity;
            }

            // Create the save file instance
            ResearchStation_Save save = new ResearchStation_Save(entityName, GUID.ToString(), objectType, transform.position, transform.rotation, prefabAssetPath, velocity, angularVelocity, (currentHealth / maxHealth) * 100, providedTime, blueAmount, orangeAmount, purpleAmount, blueLiquid.localScale.z, orangeLiquid.localScale.z, purpleLiquid.localScale.z);

            // The pretty-printed JSON is stored in saveString. Health is saved as a percentage,
            // for example 30 of 40 becomes 75, alongside owed time, per-colour counts and liquid Z
            // scales.
            saveString = JsonUtility.ToJson(save, true);
        }

        public override void Load(string loadedString, string pathToObjectFolder)
        {
            // Base loading runs first. If JsonUtility rejects the string, a warning is logged and
            // this station keeps its current values.
            base.Load(loadedString, pathToObjectFolder);

            // Turn the string into an object
            ResearchStation_Save saveFile = null;

            try
            {
                saveFile = JsonUtility.FromJson<ResearchStation_Save>(loadedString);
            }
            catch (ArgumentException)
            {
                Debug.LogWarning("FunctionalObject Load: Save file invalid. Object won't be loaded");
                return;
            }

            // Assign the read variables
            providedTime = saveFile.providedTime;
            // The save names providedBlueScience and related fields map onto blueAmount,
            // orangeAmount and purpleAmount.
            blueAmount = saveFile.providedBlueScience;
            orangeAmount = saveFile.providedOrangeScience;
            purpleAmount = saveFile.providedPurpleScience;

            // Liquid levels are restored directly rather than refilled, so a loaded station shows
            // the same fill it was saved with.
            blueLiquid.localScale = new Vector3(blueLiquid.localScale.x, blueLiquid.localScale.y, saveFile.liquidScale_Blue);
            orangeLiquid.localScale = new Vector3(orangeLiquid.localScale.x, orangeLiquid.localScale.y, saveFile.liquidScale_Orange);
            purpleLiquid.localScale = new Vector3(purpleLiquid.localScale.x, purpleLiquid.localScale.y, saveFile.liquidScale_Purple);
        }

        protected void SetPanelsLit(bool lit)
        {
            // Update calls this every frame with the processing state. It assigns the lit or unlit
            // material to every panel renderer in lightMeshes.
            if (lit)
            {
                for (int i = 0; i < lightMeshes.Length; i++)
                {
                    lightMeshes[i].material = panelLight_LitMat;
                }
            }
            else
            {
                for (int i = 0; i < lightMeshes.Length; i++)
                {
                    lightMeshes[i].material = panelLight_UnlitMat;
                }
            }
        }
    }
}
