/*
 * Connects a placeable object's PowerObject to power lines and tracks every PowerLine attached to
 * it. On hover, it checks PowerManager and InteractionManager state and offers either to finish
 * the line being drawn or to start a new one. SetPowered only swaps the indicator material and
 * light. When the parent PlaceableObject raises objectDestroyed, the node destroys each attached
 * line. Changing conductsPower can be sent to other clients over Photon, then rebuilds the node's
 * own network and, when conduction stops, the networks of the nodes at the other ends.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.Events;
using Photon.Pun;
using Game;
using Game.Audio;
using Game.EntityFramework;
using Game.Interaction;

namespace Game.Power
{
    public class PowerNode : MonoBehaviour
    {
        [Header("Powernode references")]
        [SerializeField]
        protected MeshRenderer statusIndicatorMesh;
        [SerializeField]
        protected Light statusIndicatorLight;
        [SerializeField]
        protected InteractableObject intObj;
        [SerializeField]
        protected PowerObject powerObj;

        [Header("Powernode settings")]
        [SerializeField]
        protected Material statusMat_off;
        [SerializeField]
        protected Material statusMat_on;
        [SerializeField]
        protected Transform connectionPoint;
        [SerializeField]
        protected bool conductsPower = true;

        [HideInInspector]
        public List<PowerLine> powerLines = new List<PowerLine>();

        public PowerObject pPowerObj => powerObj;
        public bool pConductsPower => conductsPower;

        protected virtual void Start()
        {
            // The subscription is made only when this component is enabled and a PlaceableObject
            // exists above it. A node without one never destroys its lines through
            // OnParentObjectDestroy.
            if (enabled && GetComponentInParent<PlaceableObject>() != null)
            {
                GetComponentInParent<PlaceableObject>().objectDestroyed += OnParentObjectDestroy;
            }
        }
        public virtual Vector3 GetConnectionPoint()
        {
            // Returns the world position of the configured connectionPoint; subclasses may
            // override where lines attach.
            return connectionPoint.transform.position;
        }
        public void StartPowerLine()
        {
            PowerManager.Instance.StartPowerLine(this);
        }
        public void Hovered()
        {
            // The finish-line branch is checked first, so a hover during line creation never falls
            // through to "create power line". It applies only when PowerManager allows linking its
            // start node to this one.
            if(PowerManager.Instance.creatingPowerLine && PowerManager.Instance.CanNodesBeLinked(PowerManager.Instance.pStartPowerNode, this))
            {
                intObj.SetActionTitle("finish power line");
                intObj.interactable = true;

                return;
            }
            
            // A new line is offered only when none is being drawn and none was just created. Every
            // other case leaves the node non-interactable.
            if(InteractionManager.Instance.CanInteractWhileUsingEquippedItem() && !PowerManager.Instance.creatingPowerLine && !PowerManager.Instance.justCreatedPowerLine)
            {
                intObj.SetActionTitle("create power line");
                intObj.interactable = true;
                return;
            }

            intObj.interactable = false;
            return;
        }
        public void AddPowerLine(PowerLine pl)
        {
            // The Contains check keeps each line listed once, so repeated adds are harmless.
            if (powerLines.Contains(pl) == false)
            {
                powerLines.Add(pl);
            }
        }
        public void RemovePowerLine(PowerLine pl)
        {
            if (powerLines.Contains(pl))
            {
                powerLines.Remove(pl);
            }
        }
        protected void OnParentObjectDestroy()
        {
            // Iterates over a copy so the loop is not disturbed if destroying a line changes
            // powerLines.
            List<PowerLine> tempList = new List<PowerLine>();
            tempList.AddRange(powerLines);

            for (int i = 0; i < tempList.Count; i++)
            {
                tempList[i].DestroyPowerLine(true);
            }
        }
        public void SetPowered(bool powered)
        {
            if (powered)
            {
                statusIndicatorMesh.material = statusMat_on;
                statusIndicatorLight.gameObject.SetActive(true);
            }
            else
            {
                statusIndicatorMesh.material = statusMat_off;
                statusIndicatorLight.gameObject.SetActive(false);
            }
            return;
        }
        public void SetConductsPower(bool _conducts, bool replicate = true)
        {            
            // An unchanged value returns at once, so no RPC or network refresh is sent for it.
            if (conductsPower == _conducts) { return; }

            conductsPower = _conducts;

            // With replicate true, the code requires a PlaceableObject parent whose pView sends
            // the RPC to the other clients.
            if (replicate) { GetComponentInParent<PlaceableObject>().pView.RPC("PowerNode_SetConductsPower", RpcTarget.Others, _conducts); }

            powerObj.RefreshPowerNetwork();

            // Other nodes are refreshed only when conduction stops, and only lines whose
            // GetOtherNode result is non-null are refreshed.
            if(conductsPower == false)
            {
                for (int i = 0; i < powerLines.Count; i++)    // If the node no longer conducts power, refresh the connected networks
                { if (powerLines[i].GetOtherNode(this) != null) { powerLines[i].GetOtherNode(this).powerObj.RefreshPowerNetwork(); } }
            }
        }
        /// <summary>
        /// The power switches' lever: flips whether this node passes power on.
        /// </summary>
        public void ToggleConductsPower()
        {
            SetConductsPower(!conductsPower);
        }
        public void SetConductsPower_Networked(bool _conducts)
        {
            // Sets only the field: there is no equality check, RPC or network refresh, unlike
            // SetConductsPower.
            conductsPower = _conducts;
        }
    }
}
