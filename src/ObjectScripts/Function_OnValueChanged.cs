/*
 * Turns changes on a value of any type into an event: both a new value and a new specified type on
 * the input fire 'Value changed'.
 */
using Game.Programming;
using Game.Saving;
using UnityEngine;

namespace Game.ObjectScripts{
public class Function_OnValueChanged : VirtualObject{
	
	MVariable_Dynamic val1;

	ValueChanged valChange;

	protected void Val1Changed(){
		// While a save is loading, restored values would register as changes, so the event is held
		// back.
		if(SaveManager.Instance.isLoading == true)
			return;
		valChange.InvokeEvent(false);
	}

	protected override void Awake(){
		base.Awake();

	}

	public override void SetupFunctionality(bool f){
		base.SetupFunctionality(f);

		val1 = new MVariable_Dynamic();
		val1.SetupVariable("Value", "Any changes to this value will cause 'Value Changed' to execute.", this, null, true, false, true);
		val1.onValueChanged += Val1Changed;
		val1.specifiedTypeChanged += Val1Changed;
		entityOrder.Add(val1, 0);
		
		valChange = new ValueChanged();
		valChange.SetupEvent("Value changed", "This will execute when the given value changes", this);
		entityOrder.Add(valChange, 1);
	}

}

public class ValueChanged : MEvent{
}

}
