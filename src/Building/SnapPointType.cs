/*
 * Lists the snap point kinds in the Game.Building namespace as a plain enum with implicit values.
 */
using UnityEngine;

namespace Game.Building
{
    /// <summary>
    /// Values count up from 0 in declaration order, so General is 0 and StorageBox, the last, is
    /// 53; inserting or reordering members shifts every later value, which changes any data saved
    /// as integers.
    /// </summary>
    public enum SnapPointType
    {
        General,
        Cube,
        Computer_Side,
        Computer_Top,
        Crate,
        ConcreteBlock_Vert,
        ConcreteBlock_Sides,
        ConcreteBlock_Front,
        Table,
        ConveyorBelt,
        FoundationWall,
        Foundation,
        FoundationRoof,
        Window,
        FoundationRoofFiller,
        DefensiveWall,
        Door,
        FoundationStairs,
        LightBox,
        PlantBox,
        ConveyorBelt_Autominer,
        Conveyor_Autocrafter,
        Vacuum_StorageBox,
        Vehicle_StorageBox,
        SpeederEngine,
        Generator,
        SolarPanel,
        BatteryBank,
        Beams,
        BasePost,
        RoofSide,
        FoundationStairs_New, // For Symettrical stairs
        FoundationStairs_Ground,
        Shelf,
        Basket,
        BarbedWireFence,
        GarageDoor,
        BasePost_Roof,
        Autominer,
        Furnace,
        Autocrafter,
        MachineIO,
        Pumpjack,
        ItemBlocker,
        EmptyBarrel,
        WoodBoard,
        WoodBasket,
        SheetIron,
        MetalPole,
        ModularStep,
        WoodBeam,
        CommonFunction,
        Inputs,
        /// <summary>
        /// New kinds belong after StorageBox so existing values stay unchanged.
        /// </summary>
        StorageBox
    }

}
