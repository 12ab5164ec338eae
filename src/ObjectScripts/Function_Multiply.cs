/*
 * Multiplies two number inputs every frame and writes the product to an output, e.g. 2.5 and 4
 * give 10. Both inputs start at 0, so the result stays 0 until both have been set to nonzero
 * values.
 */
using Game.Programming;
using Game.Saving;
using UnityEngine;

namespace Game.ObjectScripts{
public class Function_Multiply : VirtualObject{
	
	MVariable_Number num1;
	MVariable_Number num2;
	MVariable_Number result;

	protected override void Awake(){
		base.Awake();

	}
	
	public override void SetupFunctionality(bool f){
		base.SetupFunctionality(f);

		num1 = new MVariable_Number();
		num1.SetupVariable("First number", "The first number to be multiplied.", this, 0, true, false, true);
		entityOrder.Add(num1, 0);
		
		num2 = new MVariable_Number();
		num2.SetupVariable("Second number", "The second number to be multiplied", this, 0, true, false, true);
		entityOrder.Add(num2, 1);
		
		result = new MVariable_Number();
		result.SetupVariable("Result", "The first number multiplied by the second number.", this, 0, false, true, true);
		entityOrder.Add(result, 2);
	}

	protected virtual void Update(){
		result.SetValue(num1.GetValue() * num2.GetValue(), false);
	}


}
}
