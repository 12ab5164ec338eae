/*
 * Routes each incoming item to one of two outputs. It prefers the side the splitter reports and
 * falls back to the other side when the preferred output refuses. The input accepts an item when
 * either output can take it.
 */
using UnityEngine;

namespace Game.Manufacturing
{
    public class MachineInput_ItemSplitter : MachineInput
    {
        [SerializeField] protected Game.ObjectScripts.ItemSplitter splitter = null;
        [SerializeField] protected MachineOutput leftOutput = null;
        [SerializeField] protected MachineOutput rightOutput = null;

        public override void AddItem(string assetPath, float durability = 100f)
        {
            MachineOutput outputToUse = null;

            // Output 0 prefers the right side, and any other value prefers the left. The fallback
            // side is used without checking it.
            if (splitter.GetCurrentOutput() == 0)
            {
                outputToUse = rightOutput;

                if (rightOutput.CanAcceptItems(assetPath) == false)
                {
                    outputToUse = leftOutput;
                }
            }
            else
            {
                outputToUse = leftOutput;

                if (leftOutput.CanAcceptItems(assetPath) == false)
                {
                    outputToUse = rightOutput;
                }
            }

            outputToUse.AddItem(assetPath, durability);
        }

        public override bool CanAcceptItems(string assetPath)
        {
            // Both sides are asked, so one full side does not block the input while the other has
            // room.
            if (leftOutput.CanAcceptItems(assetPath) || rightOutput.CanAcceptItems(assetPath))
            {
                return true;
            }

            return false;
        }
    }
}
