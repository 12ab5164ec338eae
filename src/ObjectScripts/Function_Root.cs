/*
 * Computes the Nth root of a radicand every frame and exposes radicand, N and result as number
 * variables. SetupFunctionality must run before Update, because Update reads the variables it
 * creates. A negative radicand or an N of zero or less puts an error message on that input and
 * sets the result to 0.
 */
using System;
using Game.Programming;
using UnityEngine;

namespace Game.ObjectScripts
{
    public class Function_Root : VirtualObject
    {
        private MVariable_Number _base;
        private MVariable_Number power;
        private MVariable_Number result;

        protected override void Awake()
        {
            base.Awake();
        }

        public override void SetupFunctionality(bool f)
        {
            base.SetupFunctionality(f);

            _base = new MVariable_Number();
            _base.SetupVariable("Radicand", "The number under the radical symbol.", this, 0, true, false, true);
            entityOrder.Add(_base, 0);

            power = new MVariable_Number();
            // The default N of 2 makes a newly placed object take a square root.
            power.SetupVariable("N", "The root to find.", this, 2, true, false, true);
            entityOrder.Add(power, 1);

            result = new MVariable_Number();
            result.SetupVariable("Result", "The Nth root of the radicand.", this, 0, false, true, true);
            entityOrder.Add(result, 2);
        }

        protected virtual void Update()
        {
            if (_base.GetValue() < 0)
            {
                _base.CreateErrorMessage("Radicand can't be negative");
                result.SetValue(0, false);
                return;
            }

            if (power.GetValue() <= 0)
            {
                power.CreateErrorMessage("Index can't be zero or less than one");
                result.SetValue(0, false);
                return;
            }

            // Raises the radicand to the reciprocal power: radicand 27 with N 3 gives Pow(27, 1/3)
            // = 3, and a fractional N such as 0.5 squares the radicand instead.
            result.SetValue(Math.Pow(_base.GetValue(), 1 / power.GetValue()), false);
        }
    }
}
