/*
 * Holds the world's difficulty settings as inspector-tunable fields, replaces them from a
 * GameDifficultySave, and shares them over Photon. On the master client, LoadDifficultySettings
 * also receives the raw JSON. After applying it, the master sends that JSON out as a buffered RPC.
 * Each other client parses it in LoadDifficultySettings_Networked and applies it without the
 * string, so it is not sent again. Code that waits on the values can read gameSettingsLoaded or
 * subscribe to onGameSettingsLoaded. Update keeps openToMultiplayer in step with the room's player
 * count, and Awake fills a fixed list of blacklisted asset paths.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Game.Utilities;
using Game.Saving;
using UnityEngine.Rendering;
using Photon.Pun;
using Photon.Realtime;
using System.Runtime.CompilerServices;
using Game.EntityFramework;

/*
 * Contains global settings that designers can configure.
 */
namespace Game
{
    /** The game manager class instance stores the world settings:
     *  - Difficulty multipliers loaded from the game settings.
     *  - List of blacklisted items.
     * */
    public class GameManager : Singleton<GameManager>
    {
        /// <summary>
        /// The Range attributes only bound edits made in the inspector; LoadDifficultySettings
        /// copies save values in without clamping them.
        /// </summary>
        [SerializeField][Range(0.1f, 10f)] public float orePatchAmount_Multiplier = 1f;
        [SerializeField][Range(0.1f, 10f)] public float treeWoodAmount_Multiplier = 1f;
        [SerializeField][Range(0f, 1f)] public float oreRegenPerDay_Percentage = 0.05f;
        [SerializeField][Range(0f, 1f)] public float treeRegenRate_Percentage = 1f;
        [SerializeField][Range(0f, 5f)] public float defenseDamageAgainstRobots_Multiplier = 1f;
        [SerializeField][Range(0f, 5f)] public float defenseDamageAgainstPlayer_Multiplier = .5f;
        [SerializeField][Range(0f, 10f)] public float robotDamage_Multiplier = 1f;
        [SerializeField][Range(0f, 10f)] public float playerDamage_Multiplier = 1f;
        [SerializeField][Range(0f, 5f)] public float pvpDamageMultiplier = .5f;
        [SerializeField][Range(0f, 5f)] public float robotDamageAgainstObjectsMultiplier = 1f;
        [SerializeField][Range(0f, 2f)] public float itemCraftCost_Multiplier = 1f;
        /// <summary>
        /// LoadDifficultySettings never sets the day length, so it keeps its inspector value.
        /// </summary>
        [SerializeField][Range(2, 72)] public int ingameDayLength = 36;
        [SerializeField]
        [Range(0f, 10f)]
        public float playerVitalityDrainRate_Multiplier = 1f;
        [SerializeField][Range(0f, 10f)] public float playerStaminaDrainRate_Multiplier = 1f;
        [SerializeField][Range(.5f, 5f)] public float playerSpeedMultiplier = 1f;
        [SerializeField][Range(0, 4)] public int robotWaveFrequencyMultiplier = 2;
        [SerializeField][Range(0f, 4f)] public float robotWaveSizeMultiplier = 1f;
        [SerializeField][Range(0, 50)] public int maxWanderingRobotAmount = 16;
        [SerializeField] public bool pvp = false;

        /// <summary>
        /// Filled in Awake and matched by exact string in IsItemBlacklisted.
        /// </summary>
        protected List<string> blacklistedItems = new List<string>();
        [SerializeField] protected PhotonView pView;
        public Action onGameSettingsLoaded;
        /// <summary>
        /// True only while in a room with at least two players; recomputed every frame.
        /// </summary>
        public bool openToMultiplayer { get; protected set; }
        public bool gameSettingsLoaded { get; protected set; }
        public bool researchRequired { get; protected set; }

        protected override void Awake()
        {
            base.Awake();

            gameSettingsLoaded = false;

            blacklistedItems.Add("Objects/NonFunctional/CookingStation/CookingStation");
            blacklistedItems.Add("Objects/NonFunctional/Agriculture/PotatoSeeds/PotatoSeeds");
            blacklistedItems.Add("Objects/NonFunctional/Agriculture/BlueberrySeeds/BlueberrySeeds");
            blacklistedItems.Add("Objects/NonFunctional/Agriculture/WheatSeeds/WheatSeeds");
            blacklistedItems.Add("Sustenance/RawPotato/RawPotato");

            // -1 lets the platform's default frame rate apply instead of a fixed target.
            Application.targetFrameRate = -1;
        }

        // Update is called once per frame
        protected virtual void Update()
        {
            // Outside a room, or alone in one, multiplayer counts as closed; for example, a room
            // with 1 player gives false and one with 2 gives true.
            if (PhotonNetwork.CurrentRoom != null)
                openToMultiplayer = PhotonNetwork.CurrentRoom.PlayerCount > 1;
            else
                openToMultiplayer = false;
        }

        [PunRPC]
        public void LoadDifficultySettings_Networked(string saveString)
        {
            GameDifficultySave save = null;

            // JsonUtility throws ArgumentException on malformed JSON; it is caught here, save
            // stays null and the current settings are kept.
            try
            {
                save = JsonUtility.FromJson<GameDifficultySave>(saveString);
            }

            catch (System.ArgumentException)
            {
                Debug.LogWarning("Unable to load gamesettings.txt file.");
            }

            if (save != null)
                LoadDifficultySettings(save);
        }

        public void LoadDifficultySettings(GameDifficultySave save, string originalString = "")
        {
            if (save == null)
                return;

            orePatchAmount_Multiplier = save.resourceAmountMultiplier;
            treeWoodAmount_Multiplier = save.resourceAmountMultiplier;
            oreRegenPerDay_Percentage = save.oreRegenRate;

            // A zero tree regen rate is read as unset and becomes 1; for example, 0 gives 1 and
            // 0.4 stays 0.4, so zero cannot be chosen through a save.
            if (save.treeRegenRate_NEW == 0)
                treeRegenRate_Percentage = 1;
            else
                treeRegenRate_Percentage = save.treeRegenRate_NEW;

            defenseDamageAgainstPlayer_Multiplier = save.machineAgainstPlayerDamageMultiplier;
            defenseDamageAgainstRobots_Multiplier = save.machineAgainstEnemyDamageMultiplier;
            robotDamage_Multiplier = save.enemyDamageMultiplier;
            playerDamage_Multiplier = save.playerDamageMultiplier;
            robotDamageAgainstObjectsMultiplier = save.enemyDamageAgainstObjectsMultiplier;
            itemCraftCost_Multiplier = save.craftingCostMultiplier;
            playerVitalityDrainRate_Multiplier = save.vitalsDrainRate;
            playerStaminaDrainRate_Multiplier = save.staminaDrainRate;
            playerSpeedMultiplier = save.speedMultiplier;
            robotWaveFrequencyMultiplier = save.enemyWaveFrequencyIndex;
            robotWaveSizeMultiplier = save.enemyWaveSizeMultiplier;
            maxWanderingRobotAmount = save.maxWanderingEnemies;
            pvp = save.pvp;
            researchRequired = save.researchRequired;

            // With pvp off, thrown knives stop colliding with the three player layers; with pvp
            // on, these layer pairs are left as they are.
            if (!pvp)
            {
                Physics.IgnoreLayerCollision(LayerMask.NameToLayer("ThrownKnife"), LayerMask.NameToLayer("PlayerAvatarCollider"));
                Physics.IgnoreLayerCollision(LayerMask.NameToLayer("ThrownKnife"), LayerMask.NameToLayer("RemotePlayerCollider"));
                Physics.IgnoreLayerCollision(LayerMask.NameToLayer("ThrownKnife"), LayerMask.NameToLayer("Player"));
            }

            // The flag is set before the event fires, so handlers that read it see true.
            gameSettingsLoaded = true;
            onGameSettingsLoaded?.Invoke();

            // Only the master client that holds the raw JSON broadcasts it; OthersBuffered keeps
            // the call in the room, so players who join later receive it too.
            if (originalString != "" && PhotonNetwork.IsMasterClient)
                pView.RPC("LoadDifficultySettings_Networked", RpcTarget.OthersBuffered, originalString);
        }

        public bool IsItemBlacklisted(string assetPath)
        {
            return blacklistedItems.Contains(assetPath);
        }
    }
}
