/*
 * Drives a hinged door from an "Is open?" program variable. Every LateUpdate the hinge spring
 * target is set to 0 when closed, or to 90 or -90 when open depending on openBackwards, and both
 * interaction prompts are relabelled. The front and back interactions toggle the door. Open and
 * Close update the variable and then either broadcast an RPC to all clients or run the networked
 * method locally; that method stores the direction, sets the prompts and plays a sound. Sounds can
 * also come from the variable's change event. openBackwards is written to and read from a
 * Door_Save record layered over the base save data. Leaving a weld group reattaches the hinge to
 * its own anchor body.
 */
using UnityEngine;
using System.Xml.Schema;
using System.Xml.Serialization;
using Photon.Pun;
using Game.EntityFramework;
using Game.Programming;
using Game.Saving;
using Game.Settings;
using Game.Interaction;
using Game.Utilities;

namespace Game.ObjectScripts
{
    public class Door : PlaceableObject
    {
        // Saved variables
        [SerializeField] protected float maxMoveTime = 0.5f;
        [Header("Door")]
        [SerializeField] protected InteractableObject intObj1;
        [SerializeField] protected InteractableObject intObj2;
        [SerializeField] protected Transform model;
        [SerializeField] protected Animation doorHandlesAnim;
        [SerializeField] protected AudioSource openSound;
        [SerializeField] protected AudioSource closeSound;
        /// <summary>
        /// Hinge whose spring target positions the door; its spring and damper strengths are kept
        /// and only the target is changed.
        /// </summary>
        [SerializeField] protected HingeJoint joint;
        [SerializeField] protected Rigidbody anchorRB;
        
        // Objects and components
        protected bool openBackwards;

        // Other variables
        protected Coroutine swingCoroutine;
        
        private MVariable_Conditional isOpen;

        //--- Setup Functions Start ---
        protected override void SetupFunctionality()
        {
            base.SetupFunctionality();
            
            isOpen = new MVariable_Conditional();
            isOpen.SetupVariable("Is open?", "Is the door currently open?", this, false, true, true);
            // Plays the open or close sound whenever the variable's value changes, which covers
            // changes made by a program as well as by Open and Close.
            isOpen.onValueChanged += PlaySound;
        }
        //--- Setup Functions End ---

        //--- Physics Start ---
        protected virtual void LateUpdate()
        {
            // JointSpring is a struct, so a new one is filled in and assigned back on every frame.
            // Copying spring and damper from the current value keeps the configured stiffness and
            // changes only the target.
            if (isOpen.GetValue())
            {
                // Door open
                if (openBackwards)
                {
                    var hingeSprig1 = new JointSpring();
                    hingeSprig1.spring = joint.spring.spring;
                    hingeSprig1.damper = joint.spring.damper;
                    hingeSprig1.targetPosition = -90;
                    joint.spring = hingeSprig1;
                }
                else
                {
                    var hingeSprig1 = new JointSpring();
                    hingeSprig1.spring = joint.spring.spring;
                    hingeSprig1.damper = joint.spring.damper;
                    hingeSprig1.targetPosition = 90;
                    joint.spring = hingeSprig1;
                }
                // The prompts are rewritten every frame, so they always follow isOpen, however it
                // was changed.
                intObj1.SetActionTitle("close door");
                intObj2.SetActionTitle("close door");
            }
            else
            {
                // Door closed
                intObj1.SetActionTitle("open door");
                intObj2.SetActionTitle("open door");
                var hingeSprig1 = new JointSpring();
                hingeSprig1.spring = joint.spring.spring;
                hingeSprig1.damper = joint.spring.damper;
                hingeSprig1.targetPosition = 0;
                joint.spring = hingeSprig1;
            }
        }
        //--- Physics end ---

        //--- Save and Load Functions Start ---
        public override void Save(string parentPath)
        {
            // The returned name is not used; saveString, filled by GenerateSaveFiles, is re-read and
            // rewritten with the door's own field before base.Save writes it.
            Singleton<SaveManager>.Instance.GenerateFilesafeDirectoryName(entityName, parentPath);
            PlaceableObject_Save baseData = null;
            try
            {
                // JsonUtility throws ArgumentException on malformed JSON. In that case the door
                // saves with only the base data and no direction field.
                baseData = JsonUtility.FromJson<PlaceableObject_Save>(saveString);
            }
            catch (System.ArgumentException)
            {
                Debug.LogWarning("FunctionalObject Load: Save file invalid. Object won't be loaded");
                base.Save(parentPath);
                return;
            }
            // Rebuilds the record with every base field plus openBackwards so both are written
            // together.
            var saveData = new Door_Save(baseData.entityName, baseData.objectGUID, baseData.objectType, baseData.position, baseData.rotation, baseData.objectPrefabAssetPath, baseData.velocity, baseData.angularVelocity, baseData.currentHealth, openBackwards);
            saveString = JsonUtility.ToJson(saveData, true);
            base.Save(parentPath);
        }
        public override void Load(string loadedString, string pathToObjectFolder)
        {
            // Base data is loaded first; only the direction is read back here.
            base.Load(loadedString, pathToObjectFolder);
            Door_Save saveData = null;
            try
            {
                saveData = JsonUtility.FromJson<Door_Save>(loadedString);
            }
            catch (System.ArgumentException e)
            {
                Debug.LogWarning("FunctionalObject Load: Save file invalid. Object won't be loaded");
                return;
            }
            openBackwards = saveData.openedBackwards;
        }
        //--- Save and Load Functions End ---

        // Opens door from inside
        public void HandleInteracted_Front()
        {
            // Both sides close an open door. When opening, the front side swings forward and the
            // back side swings backward, so the door always opens away from whoever uses it.
            if (isOpen.GetValue())
            {
                Close(true);
            }
            else
            {
                if (swingCoroutine == null)
                {
                    doorHandlesAnim.Play("doorhandlesopen");
                }
                Open(false, true);
            }
        }

        // Opens door from outside
        public void HandleInteracted_Back()
        {
            if (isOpen.GetValue())
            {
                Close(true);
            }
            else
            {
                if (swingCoroutine == null)
                {
                    doorHandlesAnim.Play("doorhandlesopen");
                }
                Open(true, true);
            }
        }

        // Open door from any position
        public void Open(bool _openBackwards, bool replicate)
        {
            // Returns only when the door is already open in the same direction. If it is open the
            // other way, the call continues and the target flips, for example from 90 to -90.
            if (isOpen.GetValue() && _openBackwards == openBackwards) { return; }
            isOpen.SetValue(true, true);
            
            if (replicate)
            {
                // RpcTarget.All includes the caller, so the local client also runs Open_Networked
                // through the network. With replicate false, only this client runs it.
                pView.RPC("Open_Networked", RpcTarget.All, _openBackwards);
            }
            else
            {
                Open_Networked(_openBackwards);
            }
        }

        // Open format for network
        [PunRPC]
        protected void Open_Networked(bool _openBackwards)
        {
            openBackwards = _openBackwards;
            intObj1.SetActionTitle("close door");
            intObj2.SetActionTitle("close door");
            
            // When a swing coroutine is running, it is stopped and no sound is played; otherwise
            // the open sound starts.
            if(swingCoroutine != null)
            {
                StopCoroutine(swingCoroutine);
            }
            else
            {
                openSound.pitch = Random.Range(1.0f, 1.1f);
                // Volume scales with the effects setting on a 0–100 scale; at a setting of 50,
                // this gives 0.1 × 50 / 100 = 0.05.
                openSound.volume = 0.1f * Singleton<SettingsManager>.Instance.effectsVolume / 100;
                openSound.Play();
            }
        }

        // Plays open sound effect
        protected void PlaySound()
        {
            // Returns while the open sound is still playing, even when the door is closing, so the
            // close sound is skipped in that case.
            if (openSound.isPlaying) { return; }
            if (isOpen.pValue)
            {
                openSound.pitch = Random.Range(1.0f, 1.1f);
                openSound.volume = 0.1f * Singleton<SettingsManager>.Instance.effectsVolume / 100;
                openSound.Play();
            }
            else
            {
                closeSound.pitch = Random.Range(1.0f, 1.1f);
                // The close sound uses a 0.08 base volume, lower than the open sound's 0.1.
                closeSound.volume = 0.08f * Singleton<SettingsManager>.Instance.effectsVolume / 100;
                closeSound.Play();
            }
        }

        // Closes door
        public void Close(bool replicate)
        {
            // Unlike Open, there is no direction to compare, so closing an already closed door
            // does nothing.
            if (!isOpen.GetValue()) { return; }
            isOpen.SetValue(false, true);
            
            if (replicate)
            {
                // Follows the same replicate rule as Open: a broadcast to all clients, or a
                // local-only call.
                pView.RPC("Close_Networked", RpcTarget.All);
            }
            else
            {
                Close_Networked();
            }
        }

        // Close format for network
        [PunRPC]
        protected void Close_Networked()
        {
            intObj1.SetActionTitle("open door");
            intObj2.SetActionTitle("open door");

            if (swingCoroutine != null)
            {
                StopCoroutine(swingCoroutine);
            }
            else
            {
                closeSound.pitch = Random.Range(1.0f, 1.1f);
                closeSound.volume = 0.08f * Singleton<SettingsManager>.Instance.effectsVolume / 100;
                closeSound.Play();
            }
        }

        //--- Weld Group Functions Start ---
        [PunRPC]
        public override void AddToWeldGroup(int group_ID, bool updateGroup = true, bool replicate = false)
        {
            base.AddToWeldGroup(group_ID, updateGroup, replicate);
        }
        public override void LeaveWeldGroup(bool updateGroup = false)
        {
            base.LeaveWeldGroup(updateGroup);
            // After leaving the group, the hinge is reconnected to anchorRB so the door swings
            // around its own anchor again.
            joint.connectedBody = anchorRB;
        }
        //--- Weld Group Functions End ---
    }
}
