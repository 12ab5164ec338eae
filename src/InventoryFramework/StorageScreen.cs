using UnityEngine;
using Game.UI;
using Game.Utilities;
using Game.Buildables;

namespace Game.InventoryFramework
{
    public class StorageScreen : Singleton<StorageScreen>
    {

    }
}
