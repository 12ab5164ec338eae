/*
 * Subtracts the second number input from the first every frame and publishes the difference as a
 * result variable. SetupFunctionality creates and orders the three variables and must run before
 * Update reads them.
 */
using Game.Programming;
using UnityEngine;

namespace Game.ObjectScripts
{
    public class Function_Subtract : VirtualObject
    {
        private MVariable_Number num1;
        private MVariable_Number num2;
        private MVariable_Number result;

        protected override void Awake()
        {
            base.Awake();
        }

        public override void SetupFunctionality(bool f)
        {
            base.SetupFunctionality(f);

            num1 = new MVariable_Number();
            num1.SetupVariable("First number", "The number to be subtracted from.", this, 0, true, false, true);
            entityOrder.Add(num1, 0);

            num2 = new MVariable_Number();
            num2.SetupVariable("Second number", "The amount to subtract from the first number.", this, 0, true, false, true);
            entityOrder.Add(num2, 1);

            result = new MVariable_Number();
            result.SetupVariable("Result", "The first number minus the second number.", this, 0, false, true, true);
            entityOrder.Add(result, 2);
        }

        protected virtual void Update()
        {
            // This is recomputed every frame, so the result follows input changes without any
            // trigger; a first number of 7 and a second of 10 give -3.
            result.SetValue(num1.GetValue() - num2.GetValue(), false);
        }
    }
}
