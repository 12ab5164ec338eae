/*
 * Virtual program block whose "Result" is the logical AND of two conditional inputs, recomputed
 * every frame. SetupFunctionality creates the variables and orders them as condition 1, condition
 * 2, then result.
 */
using UnityEngine;
using Photon.Pun;
using System.Xml.Schema;
using System.Xml.Serialization;
using Game.EntityFramework;
using Game.Programming;

namespace Game.ObjectScripts
{
    public class Function_And : VirtualObject
    {
        //--- Variable Definitions Start ---
        // Saved variables
        private MVariable_Conditional condition1;
        private MVariable_Conditional condition2;
        private MVariable_Conditional result;
        //--- Variable Definitions End ---

        protected override void Awake()
        {
            base.Awake();
        }
        //--- Setup Functions Start ---
        #region SetupFunctionality
        public override void SetupFunctionality(bool functional)
        {
            base.SetupFunctionality(functional);

            condition1 = new MVariable_Conditional();
            condition1.SetupVariable("Condition 1", "The first condition to check.", this, false, true, false, true);
            // The entityOrder indexes 0, 1 and 2 give the two inputs first and the result last.
            entityOrder.Add(condition1, 0);

            condition2 = new MVariable_Conditional();
            condition2.SetupVariable("Condition 2", "The second condition to check.", this, false, true, false, true);
            entityOrder.Add(condition2, 1);

            result = new MVariable_Conditional();
            result.SetupVariable("Result", "Are both conditions true?", this, false, false, true, true);
            entityOrder.Add(result, 2);
        }
        #endregion
        //--- Setup Functions End ---
        protected virtual void Update()
        {
            // Reads pValue directly; for example, true and false give false, and the output is
            // rewritten on the next frame whenever an input changes.
            result.SetValue(condition1.pValue && condition2.pValue);
        }
    }
}
