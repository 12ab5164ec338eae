/*
 * Fires an event a set number of times with a fixed gap after its Start function is executed. Each
 * start runs its own coroutine with its own RepeatTracker in repeatTrackers, so several runs can
 * overlap, and Update shows the most advanced run's progress on the Start function's light.
 * GenerateSaveFiles writes every tracker's counters into parallel lists, and Load restarts one
 * coroutine per saved entry from where it stopped.
 */
using System.Collections;
using System.Collections.Generic;
using Game.Programming;
using Game.Saving;
using UnityEngine;

namespace Game.ObjectScripts{
public class Function_Repeat : VirtualObject{


	MFunction start;
	MVariable_Number repetitions;
	MVariable_Number timeToWait;
	MEvent done;

	/// <summary>
	/// One entry per running coroutine; added when a run begins and removed after its last firing.
	/// </summary>
	protected List<RepeatTracker> repeatTrackers = new List<RepeatTracker>();

	public override void SetupFunctionality(bool f){
		base.SetupFunctionality(f);
		
		start = new StartFunction();
		start.SetupFunction("Start", "Begin the wait period. Executing this will NOT cancel existing wait periods.", this);
		entityOrder.Add(start, 0);

		repetitions = new MVariable_Number();
		repetitions.SetupVariable("Repetitions", "How many times to repeat?", this, 2, true, false, true);
		entityOrder.Add(repetitions, 1);
		
		timeToWait = new MVariable_Number();
		timeToWait.SetupVariable("Time between repetitions (s)", "The amount of time (in seconds) between each repetition.", this, 1, true, false, true);
		entityOrder.Add(timeToWait, 2);
		
		done = new DoneEvent();
		done.SetupEvent("Repetition", "Executes when a repetition occurs.", this);
		entityOrder.Add(done, 3);
	}

	protected virtual void Update(){
		if(repeatTrackers.Count > 0){
			float greatestPercentage = 0;
			for(int i = 0; i < repeatTrackers.Count; i++){
				// Progress is elapsed time over a run's total time: with 2 repetitions of 1 s, one
				// done and 0.5 s into the next, (1 × 1 + 0.5) / (2 × 1) = 0.75. A run with 0
				// repetitions or 0 s gives 0/0, which is NaN, and comparisons with NaN are false,
				// so that run never raises the maximum.
				if(greatestPercentage < (float)((float)repeatTrackers[i].currentRepeats * (float)repeatTrackers[i].totalTime + repeatTrackers[i].currentTime) / ((float)repeatTrackers[i].totalRepeats * (float)repeatTrackers[i].totalTime)){
					greatestPercentage = ((float)repeatTrackers[i].currentRepeats * (float)repeatTrackers[i].totalTime + repeatTrackers[i].currentTime) / ((float)repeatTrackers[i].totalRepeats * (float)repeatTrackers[i].totalTime);
				}
			}
			start.lightSize = greatestPercentage;
			start.SetLightOn(true);
		}else{
			start.SetLightOn(false);
		}
	}

	public void StartRepeat(){
		// Checks run in order and the first failure stops the start; the whole-number test uses %
		// 1, so 2.5 leaves 0.5 and is rejected while 3 leaves 0.
		if(timeToWait.GetValue() < 0){
			start.CreateErrorMessage("Can't wait negative time");
			return;
		}
		if(repetitions.GetValue() < 0){
			repetitions.CreateErrorMessage("Repetitions can't be negative.");
			return;
		}
		
		if(repetitions.GetValue() % 1 != 0){
			repetitions.CreateErrorMessage("Repetitions must be an integer (whole)");
			return;
		}

		// A new run always starts at repetition 0 with no elapsed time; runs already going are
		// left untouched.
		StartCoroutine(Repeat(0, (int)repetitions.GetValue(), 0, (float)timeToWait.GetValue()));
	}

	protected IEnumerator Repeat(int currentRepeats, int totalRepeats, float currentTime, float totalTime)
	{
		RepeatTracker tracker = new RepeatTracker();
		repeatTrackers.Add(tracker);

		tracker.currentRepeats = currentRepeats;
		tracker.totalRepeats = totalRepeats;
		tracker.currentTime = currentTime;
		tracker.totalTime = totalTime;

		for(int i = currentRepeats; i < totalRepeats; i++){
			// Only the first iteration after a Load can start with nonzero elapsed time, since
			// currentTime is reset to 0 after each firing.
			float savedTime = tracker.currentTime;
				for (float j = savedTime; j < tracker.totalTime; j += Time.deltaTime){
					yield return new WaitForEndOfFrame();

					tracker.currentTime += Time.deltaTime;
				}
				tracker.currentRepeats += 1;
				tracker.currentTime = 0;
			done.InvokeEvent(false);
			yield return new WaitForEndOfFrame();
		}
		
		
		// When totalRepeats is at or below currentRepeats the loop body never runs and the tracker
		// is removed in the same call that added it.
		repeatTrackers.Remove(tracker);
		
	}

	public override void GenerateSaveFiles(){
		List<int> allCurrentRepeats = new List<int>();
		List<int> allTotalRepeats = new List<int>();
		List<float> allCurrentTimes = new List<float>();
		List<float> allTotalTimes = new List<float>();
		// The four lists stay index-aligned: entry i of each belongs to the same tracker, which
		// Load relies on.
		for(int i = 0; i < repeatTrackers.Count; i++){
			allCurrentRepeats.Add(repeatTrackers[i].currentRepeats);
			allTotalRepeats.Add(repeatTrackers[i].totalRepeats);
			allCurrentTimes.Add(repeatTrackers[i].currentTime);
			allTotalTimes.Add(repeatTrackers[i].totalTime);
		}
		Function_Repeat_Save saveObject = new Function_Repeat_Save(GetType().Name, GUID.ToString(), gridPosition, allCurrentRepeats, allTotalRepeats, allCurrentTimes, allTotalTimes);
		saveString = JsonUtility.ToJson(saveObject, true);

	}

	public override void Load(string loadedString, string pathToObjectFolder){
		base.Load(loadedString, pathToObjectFolder);


		Function_Repeat_Save loadedSave = null;
		try{
			loadedSave = JsonUtility.FromJson<Function_Repeat_Save>(loadedString);
		}catch(System.ArgumentException){
			Debug.LogWarning("PlaceableObject Load: Save file invalid. Object won't be loaded");
			return;
		}

		// Each saved index resumes as a separate run with its saved repetition count and elapsed
		// time.
		for(int i = 0; i < loadedSave.currentReps.Count; i++){
			Debug.Log("Resuming repeat");
			StartCoroutine(Repeat(loadedSave.currentReps[i], loadedSave.totalReps[i], loadedSave.currentTimes[i], loadedSave.totalTimes[i]));
		}
	}



	#region Sub classes

	public class StartFunction : MFunction{
		protected Function_Repeat owner_Func;
		public override void SetupFunction(string _functionName, string _functionDesc, VirtualObject _ownerObject){
			base.SetupFunction(_functionName, _functionDesc, _ownerObject);
			owner_Func = (Function_Repeat)ownerVirtualObject;
		}
		
		/// <summary>
		/// FunctionDone is called right after the run is scheduled, without waiting for any
		/// repetition.
		/// </summary>
		public override void Execute_Internal(){
			base.Execute_Internal();
			owner_Func.StartRepeat();
			FunctionDone();
		}
		
	}


	public class RepeatTracker{
		public int currentRepeats;
		public int totalRepeats;
		public float currentTime;
		public float totalTime;
	}

	public class DoneEvent : MEvent{
	}
	#endregion

}
}
