/*
 * Passes every item and every acceptance check straight to one MachineOutput, so that output's
 * link or drop timer decides what is accepted.
 */
using UnityEngine;

namespace Game.Manufacturing
{
    public class MachineInput_ItemMerger : MachineInput
    {
        [SerializeField] protected MachineOutput output = null;

        public override void AddItem(string assetPath, float durability = 100f)
        {
            output.AddItem(assetPath, durability);
        }

        public override bool CanAcceptItems(string assetPath)
        {
            return output.CanAcceptItems(assetPath);
        }
    }
}
