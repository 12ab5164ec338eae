/*
 * Inverts a true/false input every frame into a second true/false output. The output's default of
 * true is the inverse of the input's default of false, so the two agree before the first Update.
 */
using Game.Programming;
using Game.Saving;
using UnityEngine;

namespace Game.ObjectScripts{
public class Function_Not : VirtualObject{
	
	MVariable_Conditional condition1;
	MVariable_Conditional condition2;

	MVariable_Conditional result;

	protected override void Awake(){
		base.Awake();

	}
	public override void SetupFunctionality(bool functional){
		base.SetupFunctionality(functional);

		condition1 = new MVariable_Conditional();
		condition1.SetupVariable("Condition", "The condition to check.", this, false, true, false, true);
		entityOrder.Add(condition1, 0);
		
		condition2 = new MVariable_Conditional();
		condition2.SetupVariable("Inverted Condition", "The opposite of the given condition.", this, true, false, true, true);
		entityOrder.Add(condition2, 1);

	}

	protected virtual void Update(){
		condition2.SetValue(!condition1.pValue, false);
	}

}
}
