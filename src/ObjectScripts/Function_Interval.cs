/*
 * Fires an event over and over with a configurable gap, timed by a coroutine that adds up frame
 * times. Setup starts the timer from zero if none is running and the object is active; Load starts
 * it from the saved elapsed time if none is running yet. waitedTime holds the elapsed time of the
 * current cycle and is what GenerateSaveFiles stores, so a reload resumes mid-cycle.
 */
using System.Collections;
using System.Collections.Generic;
using Game.Programming;
using Game.Saving;
using UnityEngine;

namespace Game.ObjectScripts{
public class Function_Interval : VirtualObject{


	MVariable_Number timeToWait;
	MEvent done;

	
	float waitedTime = 0;

	Coroutine intervalCoroutine;

	public override void SetupFunctionality(bool f){
		base.SetupFunctionality(f);
		
		timeToWait = new MVariable_Number();
		timeToWait.SetupVariable("Interval length (s)", "The amount of time (in seconds) between executions.", this, 1, true, false, true);
		entityOrder.Add(timeToWait, 0);

		done = new DoneEvent();
		done.SetupEvent("Interval elapsed", "Executes when the given interval has elapsed.", this);
		entityOrder.Add(done, 1);

		if(intervalCoroutine == null && this.gameObject.activeInHierarchy && this.enabled == true){
			intervalCoroutine = StartCoroutine(Interval(0));
		}
	}

	public override void GenerateSaveFiles(){
		Function_Interval_Save saveObject = new Function_Interval_Save(GetType().Name, GUID.ToString(), gridPosition, waitedTime);
		saveString = JsonUtility.ToJson(saveObject, true);

	}

	public override void Load(string loadedString, string pathToObjectFolder){
		base.Load(loadedString, pathToObjectFolder);

		Function_Interval_Save loadedSave = null;
		try{
			loadedSave = JsonUtility.FromJson<Function_Interval_Save>(loadedString);
		}catch(System.ArgumentException){
			Debug.LogWarning("PlaceableObject Load: Save file invalid. Object won't be loaded");
			return;
		}

		if(intervalCoroutine == null){
			intervalCoroutine = StartCoroutine(Interval(loadedSave.waitedTime));
		}
	}

	protected IEnumerator Interval(float startTime)
	{
		while(this.gameObject != null && timeToWait != null){

			// The interval is read anew each frame, so edits apply at once; below 0.02 an error is
			// posted, nothing fires, and the outer loop tries again next frame.
			if(timeToWait.GetValue() >= 0.02){
				waitedTime = startTime;
				// Resuming with startTime 0.4 on a 1 s interval fires after about 0.6 s; later
				// cycles start at 0 and wait the full second.
				for (float i = startTime; i < timeToWait.GetValue(); i += Time.deltaTime){
					yield return new WaitForEndOfFrame();

					waitedTime += Time.deltaTime;
				}
				
				waitedTime = 0;
				startTime = 0;
				done.InvokeEvent(false);
			}else{
				timeToWait.CreateErrorMessage("Interval can't be less than 0.02");
			}

			yield return new WaitForEndOfFrame();
		}
	}
	#region Sub classes
	public class DoneEvent : MEvent{
	}
	#endregion

}
}
