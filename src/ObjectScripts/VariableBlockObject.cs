/*
 * A placeable block that exposes one general-purpose dynamic variable, created when the object's
 * functionality is set up.
 */
using UnityEngine;
using Game.Programming;
using Game.EntityFramework;

namespace Game.ObjectScripts
{
    public class VariableBlockObject : PlaceableObject
    {
        MVariable_Dynamic var;

        protected override void SetupFunctionality()
        {
            base.SetupFunctionality();

            var = new MVariable_Dynamic();
            var.SetupVariable("Variable", "A general-purpose variable.", this, null, true, true);
        }
    }
}
