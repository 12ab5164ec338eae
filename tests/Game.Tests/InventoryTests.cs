using System;
using System.Linq;
using Game.InventoryFramework;
using Game.Player;
using Game.StorageUnitFramework;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace Game.Tests
{
    public class InventoryTests : GameRun
    {
        private const string Wood = "Components/Wood/Wood";
        private readonly ITestOutputHelper output;
        public InventoryTests(ITestOutputHelper o) { output = o; }

        private static Inventory Inv => Inventory.Instance;

        private static StorageUnit[] Units() => UnityEngine.Object.FindObjectsOfType<StorageUnit>();

        private static Vector3 Ahead(float distance)
        {
            Transform cam = PlayerCamera.Instance.transform;
            return cam.position + cam.forward * distance;
        }

        // Points the mouse at an inventory element (slot or item) on the inventory canvas.
        private static void Point(RectTransform rect)
        {
            UnityEngine.Input.SetMousePosition(rect.position);
        }

        private static InventoryItem InSlot(int index)
        {
            return Inv.itemRectToClass.Values.FirstOrDefault(i => Inv.GetInventoryItemIndex(i) == index);
        }

        [Fact]
        public void ItemIsPickedUpEquippedDroppedAndPickedUpAgain()
        {
            StartNewGame("Pickup");
            Frames(20);
            EngineLoop.Exceptions.Clear();
            StorageUnitManager.Instance.CreateStorageUnit(Wood, 100f, Ahead(1.5f), Quaternion.identity);
            output.WriteLine("at0 " + Units()[0].transform.position + " parent " + Units()[0].transform.parent?.name + " " + Units()[0].transform.parent?.position + " rb " + Units()[0].GetComponent<Rigidbody>().velocity + " kin " + Units()[0].GetComponent<Rigidbody>().isKinematic);
            Frames(1);
            output.WriteLine("at1 " + Units()[0].transform.position+ " rb " + Units()[0].GetComponent<Rigidbody>().velocity);
            Frames(1);
            output.WriteLine("units " + Units().Length + " cam " + PlayerCamera.Instance.transform.position + " fwd " + PlayerCamera.Instance.transform.forward);
            StorageUnit u0 = Units()[0];
            output.WriteLine("unit at " + u0.transform.position + " layer " + u0.gameObject.layer + " en " + u0.GetComponent<Collider>().enabled + " active " + u0.gameObject.activeInHierarchy + " name " + u0.name);
            output.WriteLine("hover " + Game.Interaction.InteractionManager.Instance.pHoveredInteractableObject + " hit " + Physics.Raycast(PlayerCamera.Instance.transform.position, PlayerCamera.Instance.transform.forward, out RaycastHit h, 4f) + " " + h.collider);
            foreach (Exception e in EngineLoop.Exceptions.Take(10)) output.WriteLine(e.ToString().Split('\n').Take(4).Aggregate((a, b) => a + "\n" + b));
            output.WriteLine($"paused {Game.UI.PauseMenu.Instance.pIsPaused} inv {Inv.isOpen} st {Inv.storageScreenOpen} dead {PlayerHealth.Instance.isDead} cm {Game.CreationFramework.CreationMenu.Instance.isOpen} {Game.CreationFramework.CreationMenu.Instance.selectingObjects} vd {Game.UI.VariableDisplay.Instance.isOpen} rm {Game.UI.RadialMenu.Instance.isOpen} veh {PlayerControl.Instance.isInVehicle} chat {Game.UI.ChatSystem.Instance.pIsTyping} build {Game.Building.BuildingSystem.Instance.isBuilding} im {Game.Interaction.InteractionManager.Instance.isActiveAndEnabled}");
            Input("key E");
            foreach (string e in EngineLoop.Exceptions.Select(e => e.ToString().Split('\n').Take(4).Aggregate((a, b) => a + "\n" + b)).Distinct().Take(5)) output.WriteLine(e);
            output.WriteLine("wood " + Inv.GetAmountOfObject(Wood) + " units " + Units().Length);
            Input("key Tab");
            output.WriteLine("open " + Inv.isOpen + " item " + InSlot(0)?.objectName + " rect " + InSlot(0)?.pItemRect?.position);
            Point(InSlot(0).pItemRect);
            UnityEngine.Input.SetKey(KeyCode.LeftControl, true);
            Input("mouse 0");
            UnityEngine.Input.SetKey(KeyCode.LeftControl, false);
            output.WriteLine("equipped " + Inv.equippedItem?.objectName + " slot0 " + InSlot(0)?.objectName);
            Input("key Tab", "key G");
            output.WriteLine("after drop wood " + Inv.GetAmountOfObject(Wood) + " units " + Units().Length + " at " + Units().FirstOrDefault()?.transform.position);
            Input("hold S 20");
            output.WriteLine("player " + PlayerMovement.Instance.transform.position + " cam " + PlayerCamera.Instance.transform.position);
            Input("look 0 -90", "look 0 0");
            output.WriteLine("cam fwd " + PlayerCamera.Instance.transform.forward + " hover " + Game.Interaction.InteractionManager.Instance.pHoveredInteractableObject);
            Input("key E");
            output.WriteLine("wood " + Inv.GetAmountOfObject(Wood) + " units " + Units().Length);
            foreach (string e in EngineLoop.Exceptions.Select(e => e.ToString().Split('\n').Take(4).Aggregate((a, b) => a + "\n" + b)).Distinct().Take(5)) output.WriteLine(e);
        }
    }
}
