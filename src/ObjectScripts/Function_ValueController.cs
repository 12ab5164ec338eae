/*
 * Holds an input value and copies it to the output only when its push function is executed, so the
 * output works as a latch. There is no per-frame update. PushValue does the copy by reading the
 * public input and output fields.
 */
using UnityEngine;
using Game.Programming;

namespace Game.ObjectScripts
{
    public class Function_ValueController : VirtualObject
    {
        /// <summary>
        /// These fields are public so that PushValue can read the input's type and value and write
        /// the output.
        /// </summary>
        public MVariable_Dynamic input;
        public MVariable_Dynamic output;

        private PushValue pushVal;

        public override void SetupFunctionality(bool functional)
        {
            base.SetupFunctionality(functional);

            input = new MVariable_Dynamic();
            input.SetupVariable("Input value", "The value of this will be pushed to the output when the 'push value' function is executed.", this, null, true, false, true);
            entityOrder.Add(input, 0);

            pushVal = new PushValue();
            pushVal.SetupFunction("Push input value", "Executing this will set the output value to the input value.", this);
            entityOrder.Add(pushVal, 1);

            output = new MVariable_Dynamic();
            output.SetupVariable("Output value", "Mirrors the input value, but only updates when 'push value' is executed.", this, null, false, true, true);
            entityOrder.Add(output, 2);
        }
    }
}
