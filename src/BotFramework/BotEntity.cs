namespace Game.BotFramework
{
    using Player;
    using GUIDSystem;
    using Networking;
    using Photon.Pun;
    using System.Collections.Generic;
    using UI;
    using UnityEngine;
    using Utilities;

    public abstract class BotEntity : MonoBehaviour, GUIDRegisterable
    {
        /// <summary>
        /// Max amount of health that entity has
        /// </summary>
        public float maxHealth { get; protected set; }

        /// <summary>
        /// Current amount of health remaining for the entity
        /// </summary>
        public float pCurrentHealth { get { return currentHealth; } }

        /// <summary>
        /// Whether entity is dead or not
        /// </summary>
        public bool isDead { get; protected set; }

        /// <summary>
        /// How often the robot increases awareness level
        /// </summary>
        public float awarenessDelta { get; protected set; }

        /// <summary>
        /// How often the robot increases aggression level
        /// </summary>
        public float aggressionDelta { get; protected set; }

        /// <summary>
        /// EMP time left
        /// </summary>
        [field: SerializeField] public float pEmpTimeLeft { get; protected set; }

        /// <summary>
        /// Stored next to the serialized pEmpTimeLeft; the two are separate fields and nothing here
        /// keeps them equal.
        /// </summary>
        protected float empTimeLeft;

        // Amount of health that entity starts with
        protected float currentHealth = 100f;

        // Whether Entity gets affected by NavMeshPath
        [HideInInspector]
        public bool stopAgentPursueForce { get; protected set; }

        // Whether Entity is kept from facing its target
        [HideInInspector]
        public bool stopFaceTargetForce { get; protected set; }

        // Entties RigidBody, not all entities will have a RB though
        public Rigidbody botRB { get; protected set; }

        /// <summary>
        /// Getter Function for the entities View on the Network
        /// </summary>
        public PhotonView pView => photonView;

        [Header("Per Object Settings")]
        [SerializeField] protected bool affectedByBearTrap = true; // To check if Robot gets affected by BearTrap
        /// <summary>
        /// Meant as a factor on EMP time, where 1 keeps the normal length; for example, 2 would
        /// turn a 3 second pulse into 6 seconds.
        /// </summary>
        [SerializeField] protected float empDurationMultiplier = 1f; // To increase the duration can be used by boss roombas 
        [SerializeField] protected bool affectedByNooseTrap = true; // To check if Robot gets affected by NooseTrap

        // PhotonView On BotEntity To Make Sure Things Are Synced Correctly
        [SerializeField] protected PhotonView photonView;

        /// <summary>
        ///     Deals damage to BotEntity Depending On Its Current Health
        /// </summary>
        /// <param name="amount">Damage dealt</param>
        public abstract void Damage(float amount, NetworkedPlayer dmgSource = null);

        /// <summary>
        ///     Responsible For Dying Mechanic
        /// </summary>
        protected abstract void Die();

        /// <summary>
        ///     Changes The IAggressor's Aggression Values To Company For Changed Circumstances
        /// </summary>
        /// <param name="amount">Change in Aggression</param>
        /// <param name="affectFactory">Does this love affect the factory floor</param>
        /// <param name="factoryModifier">Optional Modifier To Let It Have A Bigger Effect On Factory Levels</param>
        public abstract void ChangeAggression(float amount, bool affectFactory, float factoryModifier = 1f);

        /// <summary>
        ///     Responsible for convincing nearby bots passed through the param to increase their aggression levels
        /// </summary>
        /// <param name="radius">Radius to determine what is considered nearby robots</param>
        /// <param name="aggressionChange">Aggression Change</param>
        public void IncreaseNearbyRobotsAggression(float radius, float aggressionChange)
        {
            List<BotEntity> nearbyBots = new List<BotEntity>();
            // Reads the manager's bot list on every pass, so the list should not change while this
            // loop runs.
            for (int i = 0; i < Singleton<RobotsManager>.Instance.pBots.Count; i++)
            {
                // Excludes the caller so it never raises its own aggression. The comparison is
                // strictly less than, so a bot exactly at the radius is left out.
                if (Singleton<RobotsManager>.Instance.pBots[i] != this
                    && Vector3.Distance(Singleton<RobotsManager>.Instance.pBots[i].transform.position, transform.position) < radius)
                {
                    nearbyBots.Add(Singleton<RobotsManager>.Instance.pBots[i]);
                }
            }

            // The coroutine runs on this bot, so it stops if this bot is disabled or destroyed
            // before the manager finishes raising the others. An empty list is still passed when
            // no bot is in range.
            StartCoroutine(Singleton<RobotsManager>.Instance.IncreaseBotsAggression(nearbyBots, aggressionChange));
        }

        public void SetStopAgentPursueForce(bool stop)
        {
            // Sent only to the master client, so the flag changes there and nowhere else; other
            // clients keep their own value of stopAgentPursueForce.
            photonView.RPC(nameof(SetStopAgentPursueForce_Networked), RpcTarget.MasterClient, stop);
        }

        [PunRPC]
        protected void SetStopAgentPursueForce_Networked(bool stop)
        {
            stopAgentPursueForce = stop;
        }

        public void SetStopFaceTargetForce(bool stop)
        {
            // Like the pursue lock, this goes to the master client only, so stopFaceTargetForce is
            // set just on that client.
            photonView.RPC(nameof(SetStopFaceTargetForce_Networked), RpcTarget.MasterClient, stop);
        }

        [PunRPC]
        protected void SetStopFaceTargetForce_Networked(bool stop)
        {
            stopFaceTargetForce = stop;
        }

        public void ApplyForce(Vector3 force, ForceMode forceMode)
        {
            // Sent to every client including the sender, so the same force is applied on each copy
            // of the body; adding it locally as well would apply it twice.
            photonView.RPC(nameof(ApplyForce_Networked), RpcTarget.All, force, forceMode);
        }

        [PunRPC]
        protected void ApplyForce_Networked(Vector3 force, ForceMode forceMode)
        {
            // botRB is not set here, and not every entity has a Rigidbody, so this needs botRB
            // assigned before any ApplyForce call reaches it.
            botRB.AddForce(force, forceMode);
        }

        public void ApplyTorque(Vector3 torque)
        {
            // Like ApplyForce, this runs on all clients, the sender included, and needs botRB
            // assigned on each of them.
            photonView.RPC(nameof(ApplyTorque_Networked), RpcTarget.All, torque);
        }

        [PunRPC]
        protected void ApplyTorque_Networked(Vector3 torque)
        {
            botRB.AddTorque(torque);
        }

        /// <summary>
        ///     Responsible For Affecting Entity With EMP Debuff
        /// </summary>
        /// <param name="time">For How Long Debuff Should Be Applied</param>
        public abstract void AfflictEMP(float time);

        /// <summary>
        /// Getter Function for Auto GUID Save Systems To If Objects Need To Save GUID
        /// </summary>
        /// <returns>Whether this object needs its GUID save or not</returns>
        public abstract bool IsSaveNecessary();

        /// <summary>
        /// Getter Function For Auto GUID Save Systems To Find Object's GUID Save File Contribution
        /// </summary>
        public abstract void GenerateSaveFiles();

        /// <summary>
        /// Save Function for Auto GUID Save Systems To Find Object's GUID Save File Contribution
        /// </summary>
        public abstract void Save();

        /// <summary>
        /// Getter Function for BotEntity's GUIDRegisterable Component's GUID
        /// </summary>
        public System.Guid GUID { get; protected set; }

        /// <summary>
        /// Read-only views of the per-object trap settings, so the inspector values cannot be
        /// changed from outside.
        /// </summary>
        public bool pAffectedByBearTrap => affectedByBearTrap;
        public bool pAffectedByNooseTrap => affectedByNooseTrap;

        /// <summary>
        /// Both start empty. Subclasses fill them in during save generation and saving.
        /// </summary>
        protected string originalSaveString = string.Empty;
        protected string saveString = string.Empty;

        /// <summary>
        /// Subclasses that override this must call base.Awake() so both movement locks start
        /// released.
        /// </summary>
        protected virtual void Awake()
        {
	        stopAgentPursueForce = false;
	        stopFaceTargetForce = false;
        }
    }
}
