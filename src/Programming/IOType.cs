using UnityEngine;

namespace Game.Programming
{
    /// <summary>
    /// A enum representing the type of type of data an Input or Output Point's link has
    /// </summary>
    public enum IOType
    {
        /// <summary>
        /// A link with an Execute IO type will fire off the instant data is passed through it
        /// instead of getting the data and storing it for a later use
        /// </summary>
        Execute,

        /// <summary>
        /// Datatype of int,float,Vector3,Transform,ItemStack, etc...
        /// </summary>
        Variable,
        
        /// <summary>
        /// Only supports sending data of type structs with a similar naming scheme
        /// ex: NamespaceName.ConsumptionLink and NamespaceName.ConsumptionLinkUser
        /// </summary>
        Dynamic
    }
}
