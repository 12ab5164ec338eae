using UnityEngine;
using UnityEngine.Events;
using Photon.Pun;
using Game;
using Game.Audio;
using Game.Utilities;
using Game.Saving;
using Game.InventoryFramework;
using Game.Interaction;
using Game.EntityFramework;

namespace Game.Power
{
    /// <summary>
    /// Produces or consumes power on a shared PowerNetwork. Production and consumption changes are
    /// sent to other players over the PhotonView.
    /// </summary>
    public class PowerObject : MonoBehaviour
    {
        [Header("Settings")]
        [SerializeField]
        protected PowerConsumptionMode consumptionMode;
        [SerializeField]
        protected float consumption;
        [SerializeField]
        protected PowerProductionMode productionMode;
        [SerializeField]
        protected float production;
        [SerializeField]
        protected bool displayPowerInfo = true;
        [SerializeField]
        protected ConsumptionPriorityMode priorityMode = ConsumptionPriorityMode.Normal;
        /// <summary>
        /// Written by the network calculation through SetUtilizedProduction and SetProvidedPower.
        /// Only the fields are kept here.
        /// </summary>
        protected float utilizedProduction;     // How much of the production is actually being used
        protected float providedConsumption;    // How much of the consumption is actually being met

        [Header("References")]
        [SerializeField]
        protected PowerNode powerNode;
        [SerializeField]
        protected PowerNode secondaryPowerNode;
        [SerializeField]
        protected BatteryPort batteryPort;
        PhotonView pView;

        [Header("Events")]
        public UnityEvent onPowerRestored;
        public UnityEvent onPowerDepleted;

        public PowerNetwork network;

        public PowerConsumptionMode pConsumptionMode => consumptionMode;
        public float pMaxConsumption => consumption;
        public float pConsumption { get; protected set; }
        public PowerProductionMode pProductionMode => productionMode;
        public float pMaxProduction => production;
        public float pProduction { get; protected set; }
        public bool pDisplayPowerInfo => displayPowerInfo;
        public float pUtilizedProduction => utilizedProduction;
        public float pProvidedConsumption => providedConsumption;
        public ConsumptionPriorityMode pPriorityMode => priorityMode;
        public bool isActive { get; protected set; }        // Active meaning: actually producing (solarpanel in sun) or consuming (lightsource in darkness)
        public PowerNode pPowerNode => powerNode;
        public PowerNode pSecondaryPowerNode => secondaryPowerNode;
        /// <summary>
        /// Unlike consumptionMetByNetwork, a battery port holding any charge counts as met even
        /// when the network supplies nothing.
        /// </summary>
        public bool consumptionMet // Returns true if the power part directly connected to this powerobject has enough produced power to met this objects consumption or if the connected powerports battery has power, else false
        {
            get
            {
                if (providedConsumption >= consumption) { return true; }
                // A Dynamic consumer counts as met with any positive supply. For example, 3
                // provided against a consumption of 10 passes here but fails the first check.
                if (consumptionMode == PowerConsumptionMode.Dynamic && providedConsumption > 0) { return true; }
                if (batteryPort != null && batteryPort.GetTotalPower() > 0) { return true; }
                return false;
            }
        }
        public bool consumptionMetByNetwork
        {
            get
            {
                if (providedConsumption >= consumption) { return true; }
                if (consumptionMode == PowerConsumptionMode.Dynamic && providedConsumption > 0) { return true; }
                return false;
            }
        }

        protected virtual void Awake()
        {
            pProduction = 0;
            // Consumption starts switched on at its full setting, while production starts at zero
            // until SetIsProducing(true) is called.
            pConsumption = consumption;
            isActive = false;
           
            pView = GetComponent<PhotonView>();
        }
        public void SetIsActive(bool active, bool replicate = true)
        {
            bool old = isActive;
            isActive = active;
            // Refreshes only on a real change, so repeated calls with the same value do not
            // recalculate the network. The replicate parameter is not used here.
            if (isActive != old) { RefreshPowerNetwork(); }
        }
        public void SetUtilizedProduction(float p)
        {
            utilizedProduction = p;
        }
        public void SetProvidedPower(float p)
        {
            // Check power consumed state (start of method)
            bool wasFullyPowered = providedConsumption >= consumption;

            providedConsumption = p;

            // Check power consumed state (end of method)
            if (providedConsumption >= consumption && !wasFullyPowered)     // If this powerobject's power consumption is just now getting met
            {
                if (batteryPort == null || batteryPort.GetTotalPower() == 0)
                {
                    if (onPowerRestored != null) { onPowerRestored.Invoke(); }  // Invoke on power restored if fully (or surplus) met power consumption
                }
                return;
            }
            if (providedConsumption < consumption && wasFullyPowered)// If this powerobject's power consumption no longer being met
            {
                if (batteryPort == null || batteryPort.GetTotalPower() == 0)
                {
                    if (onPowerDepleted != null) { onPowerDepleted.Invoke(); }  // Invoke onpowerdepleted if not fully met power consumption
                }
                return;
            }
        }
        public void RefreshPowerNetwork()
        {
            // The network is created lazily on first refresh, so an object not yet linked still
            // gets its own network to calculate.
            if (network == null) { network = new PowerNetwork(); }

            network.CalculateNetwork(this);
        }
        [PunRPC]
        public void SetIsProducing(bool producing, bool replicate = true)
        {
            if (producing)
            {
                // The network recalculates only when production switches between zero and
                // non-zero, not when it is set again to the same state.
                bool old = pProduction > 0;
                pProduction = production;
                if (old == false) { RefreshPowerNetwork(); }
            }
            else
            {
                bool old = pProduction > 0;
                pProduction = 0;
                if (old == true) { RefreshPowerNetwork(); }
            }

            // Remote copies get replicate false, so they apply the change without sending it back
            // out.
            if (replicate) { pView.RPC("SetIsProducing", RpcTarget.Others, producing, false); }
        }
        [PunRPC]
        public void SetIsConsuming(bool consuming, bool replicate = true)
        {
            if (consuming)
            {
                bool old = pConsumption > 0;
                pConsumption = consumption;
                if (old == false) { RefreshPowerNetwork(); }
            }
            else
            {
                bool old = pConsumption > 0;
                pConsumption = 0;
                if (old == true) { RefreshPowerNetwork(); }
            }

            if (replicate) { pView.RPC("SetIsConsuming", RpcTarget.Others, consuming, false); }
        }
        [PunRPC]
        public void InvokeOnPowerRestored(bool replicate)   // This overlapping clunkiness is needed because RPCs don't take delegates !!
        {
            if (onPowerRestored != null) { onPowerRestored.Invoke(); }

            if (replicate) { pView.RPC("InvokeOnPowerRestored", RpcTarget.Others, false); }
        }
        [PunRPC]
        public void InvokeOnPowerDepleted(bool replicate)   // This overlapping clunkiness is needed because RPCs don't take delegates !!
        {
            if (onPowerDepleted != null) { onPowerDepleted.Invoke(); }

            if (replicate) { pView.RPC("InvokeOnPowerDepleted", RpcTarget.Others, false); }
        }
    }
}
