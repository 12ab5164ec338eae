/*
 * Chooses between two inputs by a true/false condition and copies the chosen one to a single
 * output each frame. The two inputs and the output are linked by type: a type change on any one of
 * the three is pushed to the other two, so the output is given the same type as its sources.
 */
using Game.Programming;
using Game.Saving;
using UnityEngine;

namespace Game.ObjectScripts{
public class Function_ConditionalValueBranch : VirtualObject{
	
	MVariable_Dynamic val1;
	MVariable_Dynamic val2;
	MVariable_Conditional condition;
	MVariable_Dynamic resultVal;

	protected override void Awake(){
		base.Awake();

	}

	public override void SetupFunctionality(bool functional){
		base.SetupFunctionality(functional);
		
		val1 = new MVariable_Dynamic();
		val1.SetupVariable("Output value if true", "The resultant output if the given condition is true.", this, null, true, false, true);
		val1.specifiedTypeChanged += PushVal1Type;
		entityOrder.Add(val1, 0);
		
		val2 = new MVariable_Dynamic();
		val2.SetupVariable("Output value if false", "The resultant output if the given condition is false.", this, null, true, false, true);
		val2.specifiedTypeChanged += PushVal2Type;
		entityOrder.Add(val2, 1);
		
		condition = new MVariable_Conditional();
		condition.SetupVariable("Condition", "This condition is used to determine which of the two values above are outputted.", this, true, true, false, true);
		entityOrder.Add(condition, 2);

		resultVal = new MVariable_Dynamic();
		resultVal.SetupVariable("Output value", "This will be equal to input value 1 or 2 depending on which 'select value' function was executed last.", this, null, false, true, true);
		resultVal.specifiedTypeChanged += PushResultType;
		entityOrder.Add(resultVal, 3);
	}


	/// <summary>
	/// Runs when the true-branch input's type changes, copying that type to the other input and to
	/// the output.
	/// </summary>
	protected void PushVal1Type(){
		val2.SetSpecifiedType(val1.specifiedVariableType);
		resultVal.SetSpecifiedType(val1.specifiedVariableType);
	}

	protected void PushVal2Type(){
		val1.SetSpecifiedType(val2.specifiedVariableType);
		resultVal.SetSpecifiedType(val2.specifiedVariableType);
	}

	protected void PushResultType(){
		val1.SetSpecifiedType(resultVal.specifiedVariableType);
		val2.SetSpecifiedType(resultVal.specifiedVariableType);
	}


	/// <summary>
	/// LateUpdate runs after every Update in the frame, so inputs written by other objects' Update
	/// this frame are already in place. A true condition copies the first input and a false one the
	/// second.
	/// </summary>
	protected virtual void LateUpdate(){
		if(condition.pValue){
			resultVal.SetValue(val1.GetValue(), false);
		}else{
			resultVal.SetValue(val2.GetValue(), false);
		}
	}


}
}
