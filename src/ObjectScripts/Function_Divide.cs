/*
 * Divides a numerator input by a denominator input every frame and writes the quotient to an
 * output, e.g. 6 and 3 give 2. The denominator's default of 1 means a fresh object starts outside
 * the zero branch.
 */
using Game.Programming;
using Game.Saving;
using UnityEngine;

namespace Game.ObjectScripts{
public class Function_Divide : VirtualObject{
	
	MVariable_Number num;
	MVariable_Number dem;
	MVariable_Number result;

	protected override void Awake(){
		base.Awake();

	}
	
	public override void SetupFunctionality(bool f){
		base.SetupFunctionality(f);

		num = new MVariable_Number();
		num.SetupVariable("Numerator", "The number to be divided.", this, 0, true, false, true);
		entityOrder.Add(num, 0);
		
		dem = new MVariable_Number();
		dem.SetupVariable("Denominator", "The amount to divide the numerator by.", this, 1, true, false, true);
		entityOrder.Add(dem, 1);
		
		result = new MVariable_Number();
		result.SetupVariable("Result", "The first number multiplied by the second number.", this, 0, false, true, true);
		entityOrder.Add(result, 2);
	}

	protected virtual void Update(){
		// A zero denominator puts an error message on the denominator and sets the result to 0
		// instead of dividing; this repeats every frame while it stays zero.
		if(dem.GetValue() != 0){
			result.SetValue(num.GetValue() / dem.GetValue(), false);
		}else{
			dem.CreateErrorMessage("Can't divide by zero");
			result.SetValue(0, false);
			
		}
	}

}
}
