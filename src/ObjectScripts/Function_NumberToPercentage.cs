/*
 * Copies a number input into a percentage output every frame, converting it to float on the way.
 * The number is expected to lie between 0 and 100; values outside that range raise an error
 * message on the number input.
 */
using Game.Programming;
using Game.Saving;
using UnityEngine;

namespace Game.ObjectScripts{
public class Function_NumberToPercentage : VirtualObject{
	
	MVariable_Number num;
	MVariable_Percentage perc;

	protected override void Awake(){
		base.Awake();

	}

	public override void SetupFunctionality(bool f){
		base.SetupFunctionality(f);

		num = new MVariable_Number();
		num.SetupVariable("Number", "The number to convert. Must be between 0 and 100.", this, 0, true, false, true);
		entityOrder.Add(num, 0);
		
		perc = new MVariable_Percentage();
		perc.SetupVariable("Percentage", "The given number converted to a percentage between 0 and 100.", this, 0, false, true, true);
		entityOrder.Add(perc, 1);

	}

	protected virtual void Update(){
		// These checks run every frame, so the error is raised again for as long as the value
		// stays out of range.
		if(num.GetValue() > 100){
			num.CreateErrorMessage("Can't be greater than 100");
			perc.SetValue(100, false);
		}

		if(num.GetValue() < 0){
			num.CreateErrorMessage("Can't be less than 0");
			perc.SetValue(0, false);
		}
		
		perc.SetValue((float)num.GetValue(), false);
	}


}
}
