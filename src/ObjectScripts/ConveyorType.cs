/*
 * Enumerates two conveyor shapes: Linear is 0, Curved is 1.
 */
using UnityEngine;

namespace Game.ObjectScripts
{
    public enum ConveyorType
    {
        Linear,

        Curved
    }
}
