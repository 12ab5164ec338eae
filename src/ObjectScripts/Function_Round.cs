/*
 * Rounds one number input to the nearest integer every frame and writes it to a result variable
 * created in SetupFunctionality.
 */
using System;
using Game.Programming;
using UnityEngine;

namespace Game.ObjectScripts
{
    public class Function_Round : VirtualObject
    {
        private MVariable_Number num;
        private MVariable_Number result;

        protected override void Awake()
        {
            base.Awake();
        }

        public override void SetupFunctionality(bool f)
        {
            base.SetupFunctionality(f);

            num = new MVariable_Number();
            num.SetupVariable("Number", "The number to be rounded to the nearest integer.", this, 0, true, false, true);
            entityOrder.Add(num, 0);

            result = new MVariable_Number();
            result.SetupVariable("Rounded", "The given number rounded to the nearest integer.", this, 0, false, true, true);
            entityOrder.Add(result, 1);
        }

        protected virtual void Update()
        {
            // AwayFromZero rounds halves outward: 2.5 gives 3 and -2.5 gives -3, where banker's
            // rounding would give 2 and -2.
            result.SetValue(Math.Round(num.GetValue(), MidpointRounding.AwayFromZero), false);
        }
    }
}
