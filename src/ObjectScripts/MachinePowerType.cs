using UnityEngine;

namespace Game.ObjectScripts
{
    /// <summary>
    /// The power type that a machine needs to function
    /// </summary>
    public enum MachinePowerType
    {
        /// <summary>
        /// Coal is zero, so it is the default of an unset field.
        /// </summary>
        Coal,

        Petrol,

        Electric
    }
}
