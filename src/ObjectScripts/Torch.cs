/*
 * Controls a placeable torch whose lit state turns the fire particles, light and interaction
 * prompt on or off. Photon RPCs keep that state in sync across clients. ToggleLit and loading send
 * SetLit_Networked to every client. A non-master client asks the master on Awake to push the
 * current state, which arrives through SetObjectData. Saving reuses Campfire_Save, storing the lit
 * flag with position, motion and health.
 */
using System;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;
using Game.Utilities;
using Game.Combat;
using Game.Networking;
using Game.Settings;
using Game.Player;
using Game.Saving;
using Game.ObjectScripts;
using Game.Interaction;
using Game.Programming;
using Game.EntityFramework;

namespace Game.ObjectScripts
{
    public class Torch : PlaceableObject
    {
        [Header("Torch references")]
        [SerializeField] protected ParticleSystem fireParticles;
        [SerializeField] protected Light light;
        [SerializeField] protected InteractableObject intObj;

        protected bool isLit;

        protected override void Awake()
        {
            base.Awake();

            // A non-master client requests the state from the master and passes its actor number,
            // so the reply goes only to that client.
            if (!PhotonNetwork.IsMasterClient)
                pView.RPC("PushObjectData", RpcTarget.MasterClient, PhotonNetwork.LocalPlayer.ActorNumber);

            // Starts unlit locally without replication; a pushed state arriving later overrides
            // this.
            SetLit(false, false);
        }

        public override void ResetObjectForCreation()
        {
            base.ResetObjectForCreation();

            // A disabled torch also has its light and fire turned off.
            if (!this.enabled)
            {
                light.enabled = false;
                fireParticles.Stop();
            }
        }

        // Called by interace
        public void ToggleLit()
        {
            SetLit(!isLit, true);
        }

        public void SetLit(bool lit, bool replicate)
        {
            // With replicate, the RPC goes to all clients, this one included, and each applies it;
            // without, the state changes only locally.
            if (replicate)
            {
                pView.RPC("SetLit_Networked", RpcTarget.All, lit);
            }

            else
            {
                SetLit_Networked(lit);
            }
        }

        [PunRPC]
        protected void SetLit_Networked(bool isLight)
        {
            isLit = isLight;

            if (isLight)
            {
                fireParticles.Play();
                light.enabled = true;

                // The prompt shows the opposite action.
                intObj.SetActionTitle("extinguish torch");
            }

            else
            {
                fireParticles.Stop();
                light.enabled = false;

                intObj.SetActionTitle("light torch");
            }
        }

        // Save / Load
        public override void GenerateSaveFiles()
        {
            Vector3 rbVelocity = Vector3.zero;
            Vector3 rbAngularVelocity = Vector3.zero;

            if (rb != null)
            {
                rbVelocity = rb.velocity;
                rbAngularVelocity = rb.angularVelocity;
            }

            // Health is stored as currentHealth over maxHealth times 100, next to the lit flag and
            // a final 0.
            Campfire_Save objData = new Campfire_Save(entityName, GUID.ToString(), objectType, prefabAssetPath,
                transform.position, transform.rotation, rbVelocity, rbAngularVelocity,
                currentHealth / maxHealth * 100, isLit, 0f);

            saveString = JsonUtility.ToJson(objData, true);
        }

        public override void Load(string loadedString, string pathToObjectFolder)
        {
            base.Load(loadedString, pathToObjectFolder);

            Campfire_Save loadedObjData = null;

            // Invalid JSON is logged and leaves loadedObjData null, so the check below ends the
            // load.
            try { loadedObjData = JsonUtility.FromJson<Campfire_Save>(loadedString); }

            catch (ArgumentException) { Debug.LogWarning("FunctionalObject Load: Save file invalid. Object won't be loaded"); }

            if (loadedObjData == null)
            {
                Debug.LogWarning("Campfire load failed");
                return;
            }

            // Replicates the loaded state to every client.
            SetLit(loadedObjData.isLit, true);
        }

        [PunRPC]
        protected void PushObjectData(int playerID)
        {
            // Send the new player current object data
            Photon.Realtime.Player targetPlayer = PhotonNetwork.CurrentRoom.GetPlayer(playerID);

            // Replies only to the requesting player with the current lit state.
            pView.RPC("SetObjectData", targetPlayer, isLit);
        }

        [PunRPC]
        protected void SetObjectData(bool isLit)
        {
            // Applies the state locally only, since the reply was sent to this client alone.
            SetLit(isLit, false);
        }
    }
}
