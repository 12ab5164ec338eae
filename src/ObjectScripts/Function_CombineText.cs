/*
 * Exposes two text inputs and a text output, and every frame writes the first text followed by the
 * second into the output. Both inputs start as empty strings, so with nothing connected the result
 * is empty.
 */
using Game.Programming;
using Game.Saving;
using UnityEngine;

namespace Game.ObjectScripts{
public class Function_CombineText : VirtualObject{


	MVariable_Text text1;
	MVariable_Text text2;
	MVariable_Text result;

	protected override void Awake(){
		base.Awake();

	}
	
	public override void SetupFunctionality(bool f){
		base.SetupFunctionality(f);

		text1 = new MVariable_Text();
		text1.SetupVariable("First text", "This will be attached in front of the second text", this, string.Empty, true, false, true);
		entityOrder.Add(text1, 0);
		
		text2 = new MVariable_Text();
		text2.SetupVariable("Second text", "This will be attached behind the first text", this, string.Empty, true, false, true);
		entityOrder.Add(text2, 1);
		
		result = new MVariable_Text();
		result.SetupVariable("Result", "The result of the two given texts being combined into one.", this, string.Empty, false, true, true);
		entityOrder.Add(result, 2);
	}

	protected virtual void Update(){
		// Plain concatenation with no separator: "ab" and "cd" give "abcd".
		result.SetValue(text1.GetValue() + text2.GetValue(), false);
	}

}
}
