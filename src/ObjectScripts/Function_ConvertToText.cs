/*
 * Turns a value of any type into text: each frame the text returned by the input's
 * GetFriendlyValue is written to a text output that starts out empty.
 */
using Game.Programming;
using Game.Saving;
using UnityEngine;

namespace Game.ObjectScripts{
public class Function_ConvertToText : VirtualObject{
	

	MVariable_Dynamic val;
	MVariable_Text text;
	
	protected override void Awake(){
		base.Awake();
		
	}
	
	public override void SetupFunctionality(bool f){
		base.SetupFunctionality(f);

		val = new MVariable_Dynamic();
		val.SetupVariable("Value", "The value to be converted to text.", this, null, true, false, true);
		entityOrder.Add(val, 0);

		text = new MVariable_Text();
		text.SetupVariable("Text", "The given value converted to text.", this, string.Empty, false, true, true);
		entityOrder.Add(text, 1);

	}
	
	protected virtual void Update(){
		text.SetValue(val.GetFriendlyValue(), false);
	}


}
}
