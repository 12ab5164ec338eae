/*
 * Virtual program block that adds two number inputs and writes the sum to a "Result" output every
 * frame. SetupFunctionality creates the three variables and records their order (0, 1, 2) in
 * entityOrder.
 */
using UnityEngine;
using Photon.Pun;
using System.Xml.Schema;
using System.Xml.Serialization;
using Game.EntityFramework;
using Game.Programming;

namespace Game.ObjectScripts
{
    public class Function_Add : VirtualObject
    {
        //--- Variable Definitions Start ---
        // Saved variables
        private MVariable_Number num1;
        private MVariable_Number num2;
        private MVariable_Number sum;
        //--- Variable Definitions End ---

        protected override void Awake()
        {
            base.Awake();
        }
        //--- Setup Functions Start ---
        #region SetupFunctionality
        public override void SetupFunctionality(bool f)
        {
            base.SetupFunctionality(f);

            num1 = new MVariable_Number();
            num1.SetupVariable("First number", "The first number to be added.", this, 0, true, false, true);
            // The indexes fix the variables' order as first, second, then result.
            entityOrder.Add(num1, 0);

            num2 = new MVariable_Number();
            num2.SetupVariable("Second number", "The second number to be added.", this, 0, true, false, true);
            entityOrder.Add(num2, 1);

            sum = new MVariable_Number();
            sum.SetupVariable("Result", "The sum of the two given numbers.", this, 0, false, true, true);
            entityOrder.Add(sum, 2);
        }
        #endregion
        //--- Setup Functions End ---
        protected virtual void Update()
        {
            // Recomputed every frame, so the result follows its inputs within one frame; for
            // example, 2.5 and 4 give 6.5.
            sum.SetValue((double)(num1.GetValue() + num2.GetValue()));
        }
    }
}
