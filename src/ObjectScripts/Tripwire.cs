/*
 * Fires a programmable "On tripped" event and a beep when a bot, a storage unit or a networked
 * player enters the beam trigger. It acts only on the master client while enabled. Bots and
 * storage units are ignored for 0.2 seconds after tripping, so one pass fires once. Players are
 * not filtered this way.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Photon.Pun;
using Game.Networking;
using Game.Programming;
using Game.BotFramework;
using Game.StorageUnitFramework;
using Game.EntityFramework;
using Game.Utilities;
using Game.Combat;
using Game.Saving;
using Game.UI;
using Game.Misc;
using Game.Player;
using Game.Settings;
using Game.Interaction;
using Game.TimeManagement;

namespace Game.ObjectScripts
{
    public class Tripwire : PlaceableObject
    {
        [Header("Tripwire references")]
        [SerializeField] protected GameObject laser;
        [SerializeField] protected Light lightSource;
        [SerializeField] protected AudioSource beepAudio;

        protected List<BotEntity> ignoreList = new List<BotEntity>();
        protected List<StorageUnit> sbIgnoreList = new List<StorageUnit>();

        private Tripped onTripped;

        public class Tripped : MEvent
        {
            public Tripped()
            {
                
            }
        }

        protected override void SetupFunctionality()
        {
            base.SetupFunctionality();

            onTripped = new Tripped();
            // Registers the event that Trigger invokes.
            onTripped.SetupEvent("On tripped", "This will execute when a player, enemy or dropped item passes through the laser beam.", this);
        }
        public virtual void Trigger(Collider other)
        {
            if (!this.enabled)
                return;

            if (!PhotonNetwork.IsMasterClient)
                return;

            bool playSound = false;

            // A bot still in its ignore window returns at once, which also skips the storage-unit
            // and player checks.
            if (other.GetComponentInParent<BotEntity>() != null)
            {
                if (ignoreList.Contains(other.GetComponentInParent<BotEntity>()))
                    return;

                BotEntity otherBot = other.GetComponentInParent<BotEntity>();
                ignoreList.Add(otherBot);

                // The coroutine removes the bot from the ignore list 0.2 s later.
                StartCoroutine(RemoveFromIgnoreList(otherBot));

                playSound = true;
            }

            // A collider can count as both a bot and a storage unit; either one sets playSound,
            // and the event still fires only once.
            if (other.GetComponentInParent<StorageUnit>() != null)
            {
                if (sbIgnoreList.Contains(other.GetComponentInParent<StorageUnit>()))
                    return;

                sbIgnoreList.Add(other.GetComponentInParent<StorageUnit>());

                StartCoroutine(RemoveFromIgnoreList(other.GetComponentInParent<StorageUnit>()));

                playSound = true;
            }

            // Players trip the wire on every call, with no ignore window.
            if (other.GetComponentInParent<NetworkedPlayer>() != null)
            {
                playSound = true;
            }

            if (playSound)
            {
                onTripped.InvokeEvent();

                // Random pitch of 1.1 to 1.2. Volume is 0.05 scaled by the effects percentage.
                beepAudio.pitch = Random.Range(1.1f, 1.2f);
                beepAudio.volume = 0.05f * SettingsManager.Instance.effectsVolume / 100;
                beepAudio.Play();
            }
        }

        protected IEnumerator RemoveFromIgnoreList(BotEntity bot)
        {
            yield return new WaitForSeconds(0.2f);
            // Loops until no copy of the bot remains in the list.
            while (ignoreList.Contains(bot))
            {
                ignoreList.Remove(bot);
            }
        }

        protected IEnumerator RemoveFromIgnoreList(StorageUnit col)
        {
            yield return new WaitForSeconds(0.2f);
            // Ends the storage unit's 0.2 s ignore window.
            sbIgnoreList.Remove(col);
        }
    }
}
