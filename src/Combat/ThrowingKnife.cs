using Game.Audio;
using Game.BotFramework;
using Game.Effects;
using Game.EntityFramework;
using Game.Networking;
using Game.ObjectScripts;
using Game.Player;
using Game.Settings;
using Game.StorageUnitFramework;
using Game.Utilities;

using Photon.Pun;


using UnityEngine;
using UnityEngine.Serialization;

namespace Game.Combat
{
    /// <summary>
    /// Knife projectile that sticks into whatever it first hits. Hits on players and bots are
    /// applied only by the client whose player threw it; hits from non-player throws are applied
    /// only by the master client, so each hit is counted once across the room.
    /// </summary>
    public class ThrowingKnife : MonoBehaviour
    {
        /// <summary>
        /// startForce is applied through AddForce in the default force mode, so the speed it gives
        /// depends on the rigidbody mass.
        /// </summary>
        [Header("Settings")]
        public float startForce = 100f;

        [SerializeField]
        protected float startTorque = 100f;

        [SerializeField]
        protected float damage = 50f;

        [HideInInspector]
        public Vector3 initialDir = Vector3.forward;

        [Header("References")]
        [SerializeField]
        protected Rigidbody rb;

        [SerializeField]
        protected AudioSource whooshAudio;

        [SerializeField]
        protected AudioSource impactAudio;

        [SerializeField]
        protected Collider col;

        [SerializeField]
        protected TrailRenderer trails;

        [HideInInspector]
        public bool thrownByPlayer;

        /// <summary>
        /// Never assigned in this class; the owner is tracked through ownerPlr instead.
        /// </summary>
        protected int ownerPhotonID;
        /// <summary>
        /// Stays null until SetOwnerID finds the view. A player throw that lands on a player or bot
        /// before then throws on the owner check.
        /// </summary>
        protected PhotonView ownerPlr;

        protected virtual void Start()
        {
            // Apply start force to get projectile moving
            rb.AddForce(initialDir * startForce);
            // Torque is applied about the local X axis only, so the knife tumbles end over end in
            // the plane of the throw.
            rb.AddRelativeTorque(new Vector3(startTorque, 0f, 0f));

            // Set self to destroy in 60 seconds
            Destroy(this.gameObject, 60f);

            // Play whoosh sound
            whooshAudio.volume = .25f * SettingsManager.Instance.effectsVolume / 100;
            whooshAudio.Play();
        }

        /// <summary>
        /// Runs once per knife, because the rigidbody, the collider and this script are all
        /// destroyed at the end. The parameter hides the collider field of the same name.
        /// </summary>
        protected virtual void OnCollisionEnter(Collision col)
        {
            // Stop whooshing sound
            whooshAudio.Stop();

            // Play impact sound
            impactAudio.volume = .2f * SettingsManager.Instance.effectsVolume / 100;
            // The pitch varies between 0.8 and 1.1 so that repeated impacts do not sound the same.
            impactAudio.pitch = Random.Range(.8f, 1.1f);
            impactAudio.Play();

            // Set knife to face projectile dir
            transform.forward = initialDir;

            // If thrown by player
            if (thrownByPlayer)
            {
                // If we hit a networked player
                if (col.transform.GetComponentInParent<NetworkedPlayer>() != null)
                {
                    // With PvP off, a player-thrown knife that hits a player stays unparented and
                    // just stops where it hit.
                    if (GameManager.Instance.pvp)
                    {
                        // Set as child of hit object
                        transform.SetParent(col.transform);

                        // If we're the owner of this, damage the player
                        if (ownerPlr.gameObject == PlayerControl.Instance.gameObject)
                        {
                            // Hurt player
                            col.transform.GetComponentInParent<NetworkedPlayer>().ChangeHealth(-damage * GameManager.Instance.pvpDamageMultiplier);
                            // GetComponentInParent runs again on each call here; it finds the same
                            // player each time.
                            col.transform.GetComponentInParent<NetworkedPlayer>().FlashDamageOverlay();
                            col.transform.GetComponentInParent<NetworkedPlayer>().FlinchCamera();

                            // Spawn sparks
                            EffectsManager.Instance.CreateSparks(transform.position, -initialDir);

                            // Play hit effect audio
                            AudioManager.Instance.PlayEffectSound(col.contacts[0].point, "Metal_Pipe_05", .05f, Random.Range(.8f, 1.2f), 3f);
                        }
                    }
                }

                // If we hit a bot
                else if (col.transform.GetComponentInParent<BotEntity>() != null)
                {
                    // Set as child of hit object
                    transform.SetParent(col.transform);

                    // If we're the owner
                    if (ownerPlr.gameObject == PlayerControl.Instance.gameObject)
                    {
                        // Hurt bot
                        BotEntity b = col.transform.GetComponentInParent<BotEntity>();
                        // The owner's NetworkedPlayer is passed as the damage source. The
                        // master-client branch below passes none.
                        b.Damage(damage * GameManager.Instance.defenseDamageAgainstRobots_Multiplier, ownerPlr.GetComponent<NetworkedPlayer>());

                        // Set robot to have high aggression
                        b.ChangeAggression(85f, true);

                        // Knockback robot
                        b.botRB.AddForce(initialDir * 40f * GameManager.Instance.playerDamage_Multiplier, ForceMode.Impulse);

                        // Spawn sparks
                        EffectsManager.Instance.CreateSparks(transform.position, -initialDir);

                        // Play hit effect audio
                        AudioManager.Instance.PlayEffectSound(col.contacts[0].point, "Metal_Pipe_05", .06f, Random.Range(.8f, 1.2f), 3f);
                    }
                }

                // If we hit a placed object with an EMP receiver script, trigger the EMP
                else if (col.collider.GetComponentInParent<PlaceableObject>())
                {
                    // Set as child of hit object
                    transform.SetParent(col.collider.gameObject.GetComponentInParent<PlaceableObject>().transform);

                    // Check if bomb
                    if (col.collider.gameObject.GetComponentInParent<EMPBomb>() != null)
                        col.collider.gameObject.GetComponentInParent<EMPBomb>().Detonate(true);
                }
            }
            else if (!thrownByPlayer && PhotonNetwork.IsMasterClient)
            {
                // If we hit a networked player
                if (col.transform.GetComponentInParent<NetworkedPlayer>() != null)
                {
                    // thrownByPlayer is always false inside this branch, so this check always
                    // passes and the pvp setting plays no part here.
                    if (!thrownByPlayer || GameManager.Instance.pvp)
                    {
                        // Set as child of hit object
                        transform.SetParent(col.transform);

                        // Hurt player
                        col.transform.GetComponentInParent<NetworkedPlayer>().ChangeHealth(-damage * GameManager.Instance.defenseDamageAgainstPlayer_Multiplier);
                        col.transform.GetComponentInParent<NetworkedPlayer>().FlashDamageOverlay();
                        col.transform.GetComponentInParent<NetworkedPlayer>().FlinchCamera();

                        // Spawn sparks
                        EffectsManager.Instance.CreateSparks(transform.position, -initialDir);

                        // Play hit effect audio
                        AudioManager.Instance.PlayEffectSound(col.contacts[0].point, "Metal_Pipe_05", .05f, Random.Range(.8f, 1.2f), 3f);
                    }
                }

                // If we hit a bot
                if (col.transform.GetComponentInParent<BotEntity>() != null)
                {
                    // Set as child of hit object
                    transform.SetParent(col.transform);

                    // Hurt bot
                    BotEntity b = col.transform.GetComponentInParent<BotEntity>();
                    // Robot damage scales by the defense multiplier, while the knockback in the
                    // player branch above scales by playerDamage_Multiplier.
                    b.Damage(damage * GameManager.Instance.defenseDamageAgainstRobots_Multiplier);

                    // Set robot to have high aggression
                    b.ChangeAggression(85f, true);

                    // Knockback robot
                    b.botRB.AddForce(initialDir * 40f * GameManager.Instance.defenseDamageAgainstRobots_Multiplier, ForceMode.Impulse);

                    // Spawn sparks
                    EffectsManager.Instance.CreateSparks(transform.position, -initialDir);

                    // Play hit effect audio
                    AudioManager.Instance.PlayEffectSound(col.contacts[0].point, "Metal_Pipe_05", .06f, Random.Range(.8f, 1.2f), 3f);
                }

                // If we hit a placed object with an EMP receiver script, trigger the EMP
                if (col.collider.GetComponentInParent<PlaceableObject>())
                {
                    // Set as child of hit object
                    transform.SetParent(col.collider.gameObject.GetComponentInParent<PlaceableObject>().transform);
                }
            }

            // Remove physics
            Destroy(rb);

            // Remove collider
            Destroy(GetComponent<Collider>());

            // Disable trails
            trails.emitting = false;

            // Remove self from control
            Destroy(this);
        }

        /// <summary>
        /// Call this right after spawning. It records the thrower's view and stops the knife
        /// colliding with the thrower's own colliders. An unknown id leaves ownerPlr null.
        /// </summary>
        public void SetOwnerID(int id)
        {
            // Check for view
            PhotonView view = PhotonView.Find(id);

            // Find owner and ignore collisions
            if (view != null)
            {
                // Save owner view
                ownerPlr = view;

                // Loop through plr colliders
                foreach (Collider c in view.GetComponentsInChildren<Collider>())
                {
                    // Ignore knife collision
                    Physics.IgnoreCollision(c, col);
                }
            }
        }

        /// <summary>
        /// The anchored argument is never read. The two 90 degree turns rotate the spawned pickup
        /// away from the knife's flight orientation.
        /// </summary>
        protected void CreatePickup(bool anchored)
        {
            Game.Utilities.Singleton<Game.StorageUnitFramework.StorageUnitManager>.Instance.CreateStorageUnit
                ("Objects/Tools/ThrowingKnife/ThrowingKnife", 0, transform.position, transform.rotation * Quaternion.AngleAxis(90, Vector3.right) * Quaternion.AngleAxis(90, Vector3.up));
        }
    }
}
