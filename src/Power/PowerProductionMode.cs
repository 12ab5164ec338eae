using UnityEngine;

namespace Game.Power
{
    /// <summary>
    /// Modes in which a producer can produce power
    /// </summary>
    public enum PowerProductionMode
    {
        /// <summary>
        /// No Static Power = No Power Production
        /// </summary>
        None,
        
        /// <summary>
        /// Uses the 'StaticPowerOutput' field to determine how much power is distributed
        /// </summary>
        Static,

        /// <summary>
        /// Uses the 'EnergyDistributor' field to determine how much power is distributed
        /// </summary>
        Dynamic
    }
}
