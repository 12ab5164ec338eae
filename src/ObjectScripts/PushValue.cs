/*
 * Carries out a Function_ValueController's push: when executed, it copies the input's type and
 * then its value to the output, pushes the value downstream and reports done.
 */
using Game.Programming;
using UnityEngine;

namespace Game.ObjectScripts
{
    public class PushValue : MFunction
    {
        private Function_ValueController function;

        public override void SetupFunction(string _functionName, string _functionDesc, VirtualObject _ownerVirtualObject)
        {
            base.SetupFunction(_functionName, _functionDesc, _ownerVirtualObject);
            function = (Function_ValueController)_ownerVirtualObject;
        }

        public override void Execute_Internal()
        {
            base.Execute_Internal();
            // The type is set before the value, so the output takes on the input's type first.
            function.output.SetSpecifiedType(function.input.specifiedVariableType);
            function.output.SetValue(function.input.GetValue(), false);
            function.output.PushValueDownstream();
            FunctionDone();
        }
    }
}
