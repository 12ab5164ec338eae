/*
 * Enumerates power consumption modes; None is 0, so unset fields read None.
 */
using UnityEngine;

namespace Game.Power
{
    public enum PowerConsumptionMode
    {
        None,

        Static,

        Dynamic
    }
}
