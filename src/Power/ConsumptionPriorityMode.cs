using UnityEngine;

namespace Game.Power
{
    /// <summary>
    /// Modes for determining which object to send power to
    /// </summary>
    public enum ConsumptionPriorityMode
    {
        /// <summary>
        /// Low Data = Bottom Priority for Power Distribution
        /// </summary>
        Low,
        
        /// <summary>
        /// Normal Data = Standard Amount of Power will be sent
        /// Priority
        /// </summary>
        Normal,

        /// <summary>
        /// High Data = Top Priority for Power Distribution
        /// </summary>
        High,
    }
}
