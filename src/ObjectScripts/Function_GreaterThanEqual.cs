/*
 * Writes each frame whether number input A is greater than or equal to B into a true/false output.
 * Equal values count, so A = 3, B = 3 gives true, and with both at their default of 0 the result
 * is true even though the output's own default is false.
 */
using Game.Programming;
using Game.Saving;
using UnityEngine;

namespace Game.ObjectScripts{
public class Function_GreaterThanEqual : VirtualObject{
	

	MVariable_Number num1;
	MVariable_Number num2;
	MVariable_Conditional result;
	
	protected override void Awake(){
		base.Awake();

	}
	
	public override void SetupFunctionality(bool f){
		base.SetupFunctionality(f);

		num1 = new MVariable_Number();
		num1.SetupVariable("A", "The number on the left hand side of the comparison sign.", this, 0, true, false, true);
		entityOrder.Add(num1, 0);
		
		num2 = new MVariable_Number();
		num2.SetupVariable("B", "The number on the right hand side of the comparison sign.", this, 0, true, false, true);
		entityOrder.Add(num2, 1);
		
		result = new MVariable_Conditional();
		result.SetupVariable("Result", "Is A greater than or equal to B?", this, false, false, true, true);
		entityOrder.Add(result, 2);
	}

	protected virtual void Update(){
		result.SetValue((num1.GetValue() >= num2.GetValue()), false);
	}

}
}
