/*
 * Raises a base input to a power input every frame with Math.Pow and writes the result to an
 * output. With the defaults, base 0 and power 2, the result is 0; base 3 with power 2 gives 9, and
 * a power of 0.5 takes the square root.
 */
using Game.Programming;
using Game.Saving;
using UnityEngine;
using System;


namespace Game.ObjectScripts{
public class Function_Power : VirtualObject{
	
	MVariable_Number _base;
	MVariable_Number power;
	MVariable_Number result;


	protected override void Awake(){
		base.Awake();

	}

	public override void SetupFunctionality(bool f){
		base.SetupFunctionality(f);

		_base = new MVariable_Number();
		_base.SetupVariable("Base", "The base number.", this, 0, true, false, true);
		entityOrder.Add(_base, 0);
		
		power = new MVariable_Number();
		power.SetupVariable("Denominator", "The power to raise the base to.", this, 2, true, false, true);
		entityOrder.Add(power, 1);
		
		result = new MVariable_Number();
		result.SetupVariable("Result", "The base to the given power.", this, 0, false, true, true);
		entityOrder.Add(result, 2);
	}

	protected virtual void Update(){
		result.SetValue(Math.Pow(_base.GetValue(), power.GetValue()), false);
	}


	
}
}
