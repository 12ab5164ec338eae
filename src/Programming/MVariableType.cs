using UnityEngine;

namespace Game.Programming
{
    /// <summary>
    /// Independent is zero, so an unset variable is independent. The two parameter kinds mark
    /// variables whose values are updated by reference.
    /// </summary>
    public enum MVariableType
    {
        /// <summary>
        /// Does Absolutely nothing
        /// </summary>
        Independent,

        /// <summary>
        /// if this is a variable being used for a function's parameter, it's used for reference when updating its values
        /// </summary>
        FunctionParameter,

        /// <summary>
        /// if this is a variable being used for a event's parameter, it's used for reference when updating its values
        /// </summary>
        EventParameter
    }
}
