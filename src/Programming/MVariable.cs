/*
 * Holds one typed value for the programming system, owned by either a placed object or a virtual
 * object, and moves it along links. Setup gives the variable a fresh GUID, registers it with its
 * owner, stores the default without replicating it, and, only for an active owner, wires up the
 * data flow. While settable, a frame-end coroutine hosted on ProgrammingManager copies the
 * upstream value in through the input point, and each onValueChanged pushes the value to every
 * downstream variable on the output point. Subclasses decide how GetValue and SetValue store and
 * replicate the value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Game.EntityFramework;
using Game.GUIDSystem;
using Game.Player;
using Game.Saving;
using Game.Utilities;
using UnityEngine;

namespace Game.Programming {
    public abstract class MVariable<T> : MVariableBase {
        /// <summary>
        /// Setup for a variable on a placed object; the owner must be non-null here, because
        /// AddVariable is called on it before any null test.
        /// </summary>
        public virtual void SetupVariable(string _variableName, string _variableDesc, PlaceableObject _ownerObject, T defaultValue, bool _canSet = true, bool _canGet = true) {
            SetGuid(GUIDManager.Instance.GenerateUniqueGUID());
            variableName = _variableName;
            variableDesc = _variableDesc;
            ownerObject = _ownerObject;
            ownerObject.AddVariable(this);
            canSet = _canSet;
            canGet = _canGet;
            // The default is stored with replicate false, and before PushValueDownstream is
            // subscribed below, so this handler does not send the default downstream.
            SetValue(defaultValue, false);

            SetupVisuals();
            
            // Ghost or disabled owners keep their value and visuals but get no pull loop, push
            // handler or manager subscriptions.
            if (ownerObject != null && ownerObject.enabled && ownerObject.isGhost == false && ownerObject.isActiveAndEnabled) {
                if (canSet) {
                    // The loop runs on the ProgrammingManager singleton, not on the owner, and
                    // ends only when its own loop condition fails.
                    ProgrammingManager.Instance.StartCoroutine(this.PullInputUpstreamValueLoop());
                }
                this.onValueChanged += PushValueDownstream;
                // The two manager event subscriptions exist only in this placed-object overload;
                // the virtual-object overload has no visuals to toggle.
                ProgrammingManager.Instance.onComputerViewToggled += ComputerEditToggled;
                ProgrammingManager.Instance.onProgrammingToggled += SetEnlargedModelVisible;
            }
        }
        
        /// <summary>
        /// Same setup for a variable on a virtual object, with no visuals; functional false leaves
        /// the variable as a plain value holder with no link traffic.
        /// </summary>
        public virtual void SetupVariable(string _variableName, string _variableDesc, VirtualObject _ownerObject, T defaultValue, bool _canSet = true, bool _canGet = true, bool functional = true) {
            SetGuid(GUIDManager.Instance.GenerateUniqueGUID());
            variableName = _variableName;
            variableDesc = _variableDesc;
            ownerVirtualObject = _ownerObject;
            ownerVirtualObject.variables.Add(this);
            canSet = _canSet;
            canGet = _canGet;
            SetValue(defaultValue, false);
            
            if (functional && ownerVirtualObject != null && ownerVirtualObject.enabled && ownerVirtualObject.isActiveAndEnabled) {
                if (canSet) {
                    ProgrammingManager.Instance.StartCoroutine(this.PullInputUpstreamValueLoop());
                }
                this.onValueChanged += PushValueDownstream;
            }
        }

        public virtual void SetupVariable_Wrapped() {
            
        }

        protected IEnumerator PullInputUpstreamValueLoop() {
            // Stops once the game is no longer loaded or neither owner reference remains; the pull
            // itself happens only while linkHasPriority is set.
            while (SaveManager.Instance.gameLoaded && ((ownerObject != null && ownerObject != null) || (ownerVirtualObject != null && ownerVirtualObject != null))) {
                if (linkHasPriority) {
                    PullInputUpstreamValue();
                }
                yield return new WaitForEndOfFrame();
            }
        }
        
        /// <summary>
        /// Copies the upstream value without replicating it, and returns early when there is no
        /// input point, no upstream variable, or a dynamic upstream variable.
        /// </summary>
        protected virtual void PullInputUpstreamValue() {
            if (inputPoint == null)
                return;
            var upstreamVariable = inputPoint.GetUpstreamVariable();

            if (upstreamVariable == null)
                return;

            if (upstreamVariable is MVariable_Dynamic)
                return;
                    
            // The upstream variable must carry the same T; a variable of another value type is not
            // caught by the null test that follows.
            var upstreamCastedVariable = (MVariable<T>)upstreamVariable.GetVar();

            if (upstreamCastedVariable == null)
                return;
                    
            SetValue(upstreamCastedVariable.value, false);
        }

        /// <summary>
        /// Sends the current value to each downstream variable with replicate false, skipping null
        /// entries and entries whose GetVar returns null.
        /// </summary>
        public override void PushValueDownstream() {
            var downstream = outputPoint.GetDownstreamVariables();
            for (int i = 0; i < downstream.Count; i++) {
                var downstreamVariable = downstream[i];

                if (downstreamVariable == null)
                    continue;
                    
                var downstreamCastedVariable = (MVariable<T>)downstreamVariable.GetVar();

                if (downstreamCastedVariable == null)
                    continue;

                Debug.Log("Pushing variable value downstream.");
                downstreamCastedVariable.SetValue(value, false);
            }
        }
        
        public abstract T GetValue();
        public abstract void SetValue(T value, bool replicate);

        /// <summary>
        /// Backing field that subclasses fill in SetValue; pValue exposes it read-only.
        /// </summary>
        protected T value;

        public T pValue { get { return value; } }

        /// <summary>
        /// Reports the closed generic argument T of this variable.
        /// </summary>
        public Type value_exactType {
            get {
                return typeof(T);
            }
        }
    }
}
