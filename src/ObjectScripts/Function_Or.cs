/*
 * Writes each frame whether at least one of two true/false inputs is true into a true/false
 * output. Only both false gives false; both inputs start false, so the output starts false as
 * well.
 */
using Game.Programming;
using Game.Saving;
using UnityEngine;

namespace Game.ObjectScripts{
public class Function_Or : VirtualObject{
	
	MVariable_Conditional condition1;
	MVariable_Conditional condition2;
	MVariable_Conditional result;

	public override void SetupFunctionality(bool functional){
		base.SetupFunctionality(functional);
		
		condition1 = new MVariable_Conditional();
		condition1.SetupVariable("Condition 1", "The first condition to check.", this, false, true, false, true);
		entityOrder.Add(condition1, 0);
		
		condition2 = new MVariable_Conditional();
		condition2.SetupVariable("Condition 2", "The second condition to check.", this, false, true, false, true);
		entityOrder.Add(condition2, 1);
		
		result = new MVariable_Conditional();
		result.SetupVariable("Result", "Is condition 1 OR condition 2 true?", this, false, false, true, true);
		entityOrder.Add(result, 2);
	}

	protected virtual void Update(){
		// || skips condition2 once condition1 is true; the result is the same either way.
		result.SetValue((condition1.pValue == true || condition2.pValue == true), false);
	}


	
}
}
