/*
 * Empty singleton holding the storage screen's single shared instance.
 */
using UnityEngine;
using Game.UI;
using Game.Utilities;

namespace Game.InventoryFramework
{
    public class StorageScreen : Singleton<StorageScreen>
    {

    }
}
