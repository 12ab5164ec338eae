/*
 * Lists crafting categories as an enum, numbered from Components at 0 to Programming at 12.
 */
using UnityEngine;

namespace Game.Crafting
{
    public enum CraftingCategory
    {
        Components,

        Tools,

        Storage,

        Electronics,

        Power,

        Machines,

        Building,

        Barricades,

        Decoration,

        Defense,

        Research,

        Structure,

        Programming
    }
}
