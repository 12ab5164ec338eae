/*
 * Routes execution by a condition: running the 'Check condition' function reads the condition
 * input and fires exactly one of two events, 'If true' or 'If false'. The Check function reaches
 * its owner's public condition and events through a typed reference, so it must be set up on a
 * Function_ExecutionBranch.
 */
using Game.Programming;
using Game.Saving;
using UnityEngine;

namespace Game.ObjectScripts{
public class Function_ExecutionBranch : VirtualObject{
	
	MFunction check;
	public MVariable_Conditional cond;
	public MEvent ifTrue;
	public MEvent ifFalse;

	
	protected override void Awake(){
		base.Awake();

	}

	public override void SetupFunctionality(bool functional){
		base.SetupFunctionality(functional);

		check = new Check();
		check.SetupFunction("Check condition", "When this is executed, either 'if true' or 'if false' will be executed depending on the value of 'condition'.", this);
		entityOrder.Add(check, 0);
		
		cond = new MVariable_Conditional();
		cond.SetupVariable("Condition", "This will determine which event to execute when 'check condition' is executed.", this, false, true, false, true);
		entityOrder.Add(cond, 1);

		

		ifTrue = new Branch();
		ifTrue.SetupEvent("If true", "When will execute after 'check condition' is executed if 'condition' is true.", this);
		entityOrder.Add(ifTrue, 2);

		ifFalse = new Branch();
		ifFalse.SetupEvent("If false", "When will execute after 'check condition' is executed if 'condition' is false.", this);
		entityOrder.Add(ifFalse, 3);
	}
}


public class Check : MFunction{
	protected Function_ExecutionBranch owner_Func;
	public override void SetupFunction(string _functionName, string _functionDesc, VirtualObject _ownerObject){
		base.SetupFunction(_functionName, _functionDesc, _ownerObject);
		// The cast throws InvalidCastException if the owner is any other VirtualObject type.
		owner_Func = (Function_ExecutionBranch)ownerVirtualObject;
	}
	
	public override void Execute_Internal(){
		base.Execute_Internal();

		if(owner_Func.cond.GetValue() == true){
			owner_Func.ifTrue.InvokeEvent(false);
		}else{
			owner_Func.ifFalse.InvokeEvent(false);
		}

		// Called only after the chosen event's InvokeEvent call has returned.
		FunctionDone();
	}
}

/// <summary>
/// Empty MEvent subclass used as the type of both outgoing events.
/// </summary>
public class Branch : MEvent{

}




}
