/*
 * Reports each frame whether two inputs of any type hold equal values, writing the answer to a
 * true/false output. When either input's specified type changes, the other input is given the same
 * type, so both sides are compared as the same kind of value.
 */
using Game.Programming;
using Game.Saving;
using UnityEngine;

namespace Game.ObjectScripts{
public class Function_Compare : VirtualObject{
	

	MVariable_Dynamic val1;
	MVariable_Dynamic val2;
	MVariable_Conditional equal;

	public override void SetupFunctionality(bool f){
		base.SetupFunctionality(f);

		val1 = new MVariable_Dynamic();
		val1.SetupVariable("First value", "The first value to be compared.", this, null, true, false, true);
		val1.specifiedTypeChanged += PushVal1Type;
		entityOrder.Add(val1, 0);
		
		val2 = new MVariable_Dynamic();
		val2.SetupVariable("Second value", "The second value to be compared.", this, null, true, false, true);
		val2.specifiedTypeChanged += PushVal2Type;
		entityOrder.Add(val2, 1);

		equal = new MVariable_Conditional();
		equal.SetupVariable("Are equal?", "True if the two given values are equal, otherwise false.", this, false, false, true, true);
		entityOrder.Add(equal, 2);
	}

	protected void PushVal1Type(){
		val2.SetSpecifiedType(val1.specifiedVariableType);
	}

	protected void PushVal2Type(){
		val1.SetSpecifiedType(val2.specifiedVariableType);
	}

	protected virtual void Update(){
		// object.Equals counts two nulls as equal and otherwise uses the first value's Equals, so
		// both inputs left at their null default give true.
		equal.SetValue(object.Equals(val1.GetValue(), val2.GetValue()), false);
	}

}
}
