/*
 * Runs one choppable tree's life in a networked game. Hits add to hitProgress, the tree falls once
 * progress reaches 0.99, drops wood when its trunk lands or after five seconds, then counts hours
 * dead until it may regrow. State changes go out as RPCs through the NaturalResourceManager's
 * PhotonView, keyed by the GameObject's name. The master client runs physics, drops and timing,
 * while other clients apply the networked versions. Hours dead and hit progress are saved only for
 * damaged or dead trees, and a file is written only when its JSON has changed.
 */
using System.Collections;
using System.IO;
using UnityEngine;
using Game;
using Game.Utilities;
using Game.Audio;
using Game.EntityFramework;
using Game.NaturalResources;
using Game.Saving;
using Game.StorageUnitFramework;
using Game.TimeManagement;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace Game.NaturalResources
{
    public class Tree : MonoBehaviour
    {
        //References
        [Header("References")]
        [SerializeField] protected Transform model;
        [SerializeField] protected Transform dropMap_Small;
        [SerializeField] protected Transform dropMap_Medium;
        [SerializeField] protected Transform dropMap_Large;
        [SerializeField] protected Transform dropMap_Huge;
        [SerializeField] protected Rigidbody rb;
        [SerializeField] protected MeshCollider dropCollider;
        /// <summary>
        /// Centre of the sphere checked for obstructions before regrowing.
        /// </summary>
        [SerializeField] protected Transform collisionCheckPoint;

        //Settings
        [Header("Settings")]
        protected static int normalHitsRequired = 10;
        /// <summary>
        /// Base hours dead before regrowing is tried, scaled by tree height and divided by the
        /// game's regen rate.
        /// </summary>
        protected static int regrowTime = 36;
        /// <summary>
        /// A regrow attempt runs only when a random draw exceeds this value.
        /// </summary>
        protected static float regrowChance = .5f;
        /// <summary>
        /// Selects the scale cut-offs DropWood uses; type 1 uses lower cut-offs than other types.
        /// </summary>
        [SerializeField] protected int treeType = 1;
        /// <summary>
        /// Chance per hit of spawning a stick.
        /// </summary>
        protected static float stickDropChance = .25f;

        //Attirbutes
        protected int timeDead_Hours;
        private int scaledHitAmount;
        public int pTimeDead_Hours {get{return timeDead_Hours;}}
        public float hitProgress {get; protected set;}
        public int pScaledHitAmount {get{return scaledHitAmount;}}

        //Serialization
        protected string originalSaveString = string.Empty;
        protected string saveString = string.Empty;

        //Debugging
        protected Vector3 defaultPos;
        protected Quaternion defaultRot;



        protected virtual void Awake()
        {
            defaultPos = model.transform.localPosition;
            defaultRot = model.transform.localRotation;
            if (Photon.Pun.PhotonNetwork.IsMasterClient)
            {
                hitProgress = 0;
            }
            dropCollider.enabled = false;
            // Example: y scale 1.3 gives 13, clamped to 12; y scale 0.3 gives 3, raised to 4.
            scaledHitAmount = Mathf.Clamp((int)(normalHitsRequired * transform.localScale.y), 4, 12);
        }

        public void PushTreeDataToPlayer(int playerId)
        {
            // An untouched, living tree is already in its default state, so nothing is sent.
            if (hitProgress == 0 && timeDead_Hours == 0)
            {
                return;
            }

            Photon.Realtime.Player player = Photon.Pun.PhotonNetwork.CurrentRoom.GetPlayer(playerId);
            if (player != null)
            {
                Singleton<NaturalResourceManager>.Instance.pPhotonView.RPC("SetTreeData", player, gameObject.name, timeDead_Hours, hitProgress);
            }
        }

        /// <summary>
        /// Applies the values sent by PushTreeDataToPlayer; a dead tree's model is hidden at once.
        /// </summary>
        public void SetTreeData(int _timeDead_Hours, float _hitProgress)
        {
            timeDead_Hours = _timeDead_Hours;
            hitProgress = _hitProgress;
            if (timeDead_Hours > 0)
            {
                model.gameObject.SetActive(false);
            }
        }

        public virtual void Hit(float hitDamage, Vector3 hitPoint, Vector3 hitNormal)
        {
            // Progress is sent to all clients by RPC rather than set only locally, so every client
            // holds the same value.
            SetHitProgress(hitProgress + hitDamage, hitNormal);
            if (UnityEngine.Random.Range(0f, 1f) < stickDropChance)
            {
                // The stick spawns slightly off the surface along the hit normal and is pushed
                // outward.
                Singleton<StorageUnitManager>.Instance.CreateStorageUnit("Components/Stick/Stick", 0, hitPoint + hitNormal.normalized * .15f, UnityEngine.Random.rotation, Vector3.zero, Vector3.zero, hitNormal * 200, Vector3.zero, false, string.Empty);
            }
        }

        public void SetHitProgress(float newAmount, Vector3 hitNormal)
        {
            Singleton<NaturalResourceManager>.Instance.pPhotonView.RPC("SetTreeHitProgress", Photon.Pun.RpcTarget.All, gameObject.name, newAmount, hitNormal);
        }

        public void SetHitProgress_Networked(float newAmount, Vector3 hitNormal)
        {
            hitProgress = newAmount;
            // Only the master starts the fall: it frees the body, pushes it away from the hit side
            // and broadcasts the velocities. The sent velocity adds the impulse's change,
            // hitNormal * 2 / mass, because AddForce only takes effect on the next physics step.
            if (hitProgress >= 0.99f && Photon.Pun.PhotonNetwork.IsMasterClient)
            {
                Singleton<AudioManager>.Instance.PlayEffectSound(transform.position, "tree_fall", 0.05f * transform.localScale.x, UnityEngine.Random.Range(0.8f, 1.2f), 2, 70);
                rb.isKinematic = false;
                rb.AddForce(-hitNormal * 2, ForceMode.Impulse);
                Singleton<NaturalResourceManager>.Instance.pPhotonView.RPC("SetTreeFall", Photon.Pun.RpcTarget.All, gameObject.name, rb.velocity - hitNormal * 2 / rb.mass, rb.angularVelocity);
            }
        }

        /// <summary>
        /// Non-masters only copy the master's motion. The master, whose body is already moving,
        /// resets progress, starts the dead count at 1, enables the drop collider, schedules
        /// DropWood after five seconds and subscribes to hourly ticks.
        /// </summary>
        public virtual void Fall(Vector3 vel, Vector3 angVel)
        {
            if (!Photon.Pun.PhotonNetwork.IsMasterClient)
            {
                Fall_Networked(vel, angVel);
                return;
            }
            hitProgress = 0;
            timeDead_Hours = 1;

            rb.isKinematic = false;
            dropCollider.enabled = true;
            Invoke("DropWood", 5);
            Singleton<TimeManager>.Instance.onNewHour += IncrementTimeDead;
        }

        public virtual void Fall_Networked(Vector3 vel, Vector3 angVel)
        {
            rb.isKinematic = false;
            rb.velocity = vel;
            rb.angularVelocity = angVel;
            dropCollider.enabled = true;
            hitProgress = 0;
        }

        protected void IncrementTimeDead()
        {
            timeDead_Hours += 1;
            // Example: at y scale 1.5 and a regen rate of 1, the threshold is 54 hours; after
            // that, every new hour draws a random value that must exceed regrowChance before
            // regrowing is tried.
            if (timeDead_Hours >= (int)((regrowTime * transform.localScale.y) / Singleton<GameManager>.Instance.treeRegenRate_Percentage) && UnityEngine.Random.Range(0f, 1f) > regrowChance)
            {
                AttemptRegrow();
            }
        }

        protected void AttemptRegrow()
        {
            if (!Photon.Pun.PhotonNetwork.IsMasterClient)
            {
                return;
            }

            // If the spot is obstructed the hourly subscription stays, so a later hour tries
            // again.
            if (!IsObstructed())
            {
                Singleton<TimeManager>.Instance.onNewHour -= IncrementTimeDead;
                Singleton<NaturalResourceManager>.Instance.pPhotonView.RPC("SetTreeRegrow", Photon.Pun.RpcTarget.All, gameObject.name);
            }
        }

        /// <summary>
        /// Puts the model back upright and kinematic on each client and clears all damage state.
        /// </summary>
        public void Regrow_Networked()
        {
            model.transform.localPosition = defaultPos;
            model.transform.localRotation = defaultRot;
            model.gameObject.SetActive(true);
            timeDead_Hours = 0;
            hitProgress = 0;
            rb.isKinematic = true;
            dropCollider.enabled = false;
        }

        public virtual void Collision(Collision col)
        {
            // Standing trees are kinematic and are ignored here.
            if (rb.isKinematic)
            {
                return;
            }

            //Ignore if collision is with anything but the default layer (meaning smth else is holding it up)
            if (col.collider.gameObject.layer != LayerMask.NameToLayer("Default"))
            {
                return;
            }

            for (int i = 0; i < col.contactCount; i++)
            {
                //Collision Point is too high up
                if (Mathf.Abs(transform.InverseTransformPoint(col.GetContact(i).point).y) > 0.5f)
                {
                    if (Photon.Pun.PhotonNetwork.IsMasterClient)
                    {
                        DropWood();
                    }
                    return;
                }
            }
        }

        protected void DropWood()
        {
            // The model is hidden after dropping, so this check stops a second drop from the timed
            // Invoke or from later collisions.
            if (!model.gameObject.activeSelf)
            {
                return;
            }

            Transform dropMap = null;
            // Example: at x scale 1.1, type 1 uses the medium map while other types use the small
            // one.
            if (treeType == 1)
            {
                if (transform.localScale.x < 1)
                {
                    dropMap = dropMap_Small;
                }
                else if (transform.localScale.x < 1.25f)
                {
                    dropMap = dropMap_Medium;
                }
                else if (transform.localScale.x < 1.5f)
                {
                    dropMap = dropMap_Large;
                }
                else
                {
                    dropMap = dropMap_Huge;
                }
            }
            else
            {
                if (transform.localScale.x < 1.25f)
                {
                    dropMap = dropMap_Small;
                }
                else if (transform.localScale.x < 1.5f)
                {
                    dropMap = dropMap_Medium;
                }
                else if (transform.localScale.x < 1.75f)
                {
                    dropMap = dropMap_Large;
                }
                else
                {
                    dropMap = dropMap_Huge;
                }
            }

            if (dropMap == null)
            {
                Debug.LogWarning("Drop map null!");
                return;
            }

            // One wood unit is spawned at each child of the chosen map, turned 90 degrees about
            // the x axis.
            for (int i = 0; i < dropMap.childCount; i++)
            {
                Transform t = dropMap.GetChild(i);
                Singleton<StorageUnitManager>.Instance.CreateStorageUnit("Components/Wood/Wood", 0, t.position, t.rotation * Quaternion.Euler(Vector3.right * 90));
            }
            Singleton<AudioManager>.Instance.PlayEffectSound(transform.position, "tree_impact", 0.04f * transform.localScale.x, UnityEngine.Random.Range(0.8f, 1.2f), 2, 70);
            // Hiding the model on all clients marks the wood as dropped.
            Singleton<NaturalResourceManager>.Instance.pPhotonView.RPC("SetTreeModelActive", Photon.Pun.RpcTarget.All, gameObject.name, false);
        }

        public void SetModelActive(bool active)
        {
            model.gameObject.SetActive(active);
        }

        protected bool IsObstructed()
        {
            // Any collider inside the sphere blocks regrowth; the radius is half the tree's x
            // scale.
            if (Physics.CheckSphere(collisionCheckPoint.transform.position, 0.5f*transform.localScale.x))
            {
                return true;
            }
            return false;
        }

        public virtual bool IsSaveNecessary()
        {
            //Dead trees need to be saved
            if (timeDead_Hours != 0)
            {
                return true;
            }

            //Trees that are in progress of being cut need to be saved
            if (hitProgress != 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Must run before Save, which writes whatever saveString holds.
        /// </summary>
        public virtual void GenerateSaveFiles()
        {
            Tree_Save save = new Tree_Save(gameObject.name, timeDead_Hours, hitProgress);
            saveString = JsonUtility.ToJson(save, true);
        }

        public virtual void Save()
        {
            // The path is recorded as valid even when the write is skipped.
            string profilePath = Path.Combine(Singleton<SaveManager>.Instance.treesSavePath, gameObject.name + Singleton<SaveManager>.Instance.pSaveFileExtension);
            Singleton<SaveManager>.Instance.validPaths.Add(profilePath);

            if (saveString == originalSaveString)
            {
                return;
            }
            originalSaveString = saveString;
            Singleton<SaveManager>.Instance.WriteFile(profilePath, saveString);
        }

        /// <summary>
        /// A dead tree resumes its hourly count and stays hidden. The loaded text becomes the
        /// baseline, so an unchanged tree is not rewritten.
        /// </summary>
        public virtual void Load(Tree_Save treeSave, string _saveString)
        {
            timeDead_Hours = treeSave.timeDead_Hours;
            hitProgress = treeSave.hitProgress;

            if (timeDead_Hours > 0)
            {
                Singleton<TimeManager>.Instance.onNewHour += IncrementTimeDead;
                model.gameObject.SetActive(false);
            }

            originalSaveString = _saveString;
        }
	}
}
