/*
 * Copies a percentage input into a number output every frame, widening it to double; no range
 * check or scaling is applied, so 45 stays 45.
 */
using Game.Programming;
using Game.Saving;
using UnityEngine;

namespace Game.ObjectScripts{
public class Function_PercentageToNumber : VirtualObject{
	
	MVariable_Percentage perc;
	MVariable_Number num;

	protected override void Awake(){
		base.Awake();

	}

	public override void SetupFunctionality(bool f){
		base.SetupFunctionality(f);

		perc = new MVariable_Percentage();
		perc.SetupVariable("Percentage", "The percentage to convert.", this, 0, true, false, true);
		entityOrder.Add(perc, 0);
		
		num = new MVariable_Number();
		num.SetupVariable("Number", "The given percentage converted to a number.", this, 0, false, true, true);
		entityOrder.Add(num, 1);
	}

	protected virtual void Update(){
		num.SetValue((double)perc.GetValue(), false);
	}



}
}
