/*
 * Virtual program block that converts a conditional input into a number output every frame, 1 for
 * true and 0 for false. SetupFunctionality creates both variables and orders them as input, then
 * output.
 */
using UnityEngine;
using Photon.Pun;
using System.Xml.Schema;
using System.Xml.Serialization;
using Game.EntityFramework;
using Game.Programming;

namespace Game.ObjectScripts
{
    public class Function_BoolToNumber : VirtualObject
    {
        //--- Variable Definitions Start ---
        // Saved variables
        private MVariable_Conditional conditional;
        private MVariable_Number num;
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

            conditional = new MVariable_Conditional();
            conditional.SetupVariable("Conditional", "The percentage to convert. False = 0, True = 1.", this, false, true, false, true);
            // Index 0 puts the input before the number output at index 1.
            entityOrder.Add(conditional, 0);
            
            num = new MVariable_Number();
            num.SetupVariable("Number", "The given conditional converted to a number. False = 0, True = 1.", this, 0, false, true, true);
            entityOrder.Add(num, 1);
        }
        #endregion
        //--- Setup Functions End ---
        protected virtual void Update()
        {
            // Evaluated every frame, so the output follows the input within one frame.
            if (conditional.pValue)
            {
                num.SetValue(1);
            }
            else
            {
                num.SetValue(0);
            }
        }
    }
}
