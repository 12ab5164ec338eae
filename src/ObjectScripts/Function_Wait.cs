/*
 * Fires a Done event after a set number of seconds, and several waits can run at once. Each
 * execution of Start calls StartWait, which launches a Wait coroutine that registers a
 * WaitTracker. Update reads the trackers to size and light the Start function's indicator. Saving
 * stores each tracker's progress, and Load resumes the waits from that point.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Game.Networking;
using Game.Programming;
using Game.Saving;

namespace Game.ObjectScripts
{
    public class Function_Wait : VirtualObject
    {
        private MFunction start;
        private MVariable_Number timeToWait;
        private MEvent done;

        /// <summary>
        /// Holds one entry per running wait. Wait adds and removes entries, and Update and
        /// GenerateSaveFiles read them.
        /// </summary>
        protected List<WaitTracker> waitTrackers = new List<WaitTracker>();

        protected override void Awake()
        {
            base.Awake();
        }

        public override void SetupFunctionality(bool f)
        {
            base.SetupFunctionality(f);
            
            start = new StartFunction();
            start.SetupFunction("Start", "Begin the wait period. Executing this will NOT cancel existing wait periods.", this);
            entityOrder.Add(start, 0);

            timeToWait = new MVariable_Number();
            timeToWait.SetupVariable("Time to wait (s)", "The amount of time (in seconds) to wait.", this, 1, true, false, true);
            entityOrder.Add(timeToWait, 1);

            done = new DoneEvent();
            done.SetupEvent("Done", "Executes when the given wait time has elapsed", this);
            entityOrder.Add(done, 2);
        }

        protected virtual void Update()
        {
            if (waitTrackers.Count > 0)
            {
                // lightSize shows the most advanced wait as a fraction: a 2 s wait at 1.5 s and a
                // 10 s wait at 3 s give 0.75.
                float highestPercentDone = 0;
                for (int i = 0; i < waitTrackers.Count; i++)
                {
                    if (waitTrackers[i].waitedTime / waitTrackers[i].timeToWait > highestPercentDone)
                    {
                        highestPercentDone = waitTrackers[i].waitedTime / waitTrackers[i].timeToWait;
                    }
                }

                start.lightSize = highestPercentDone;
                start.SetLightOn(true);
            }
            else
            {
                start.SetLightOn(false);
            }
        }

        public void StartWait()
        {
            // A wait of zero is allowed: the coroutine's loop is skipped and Done fires inside
            // StartCoroutine, before any yield.
            if (timeToWait.GetValue() < 0)
            {
                start.CreateErrorMessage("Can't wait negative time");
                return;
            }

            // Every call starts a new, separate wait at 0 elapsed seconds; running waits are not
            // cancelled.
            StartCoroutine(Wait((float)timeToWait.GetValue(), 0));
        }

        protected IEnumerator Wait(float timeToWait, float startTime)
        {
            WaitTracker tracker = new WaitTracker();
            waitTrackers.Add(tracker);
            tracker.waitedTime = startTime;
            tracker.timeToWait = timeToWait;
            
            // Elapsed time is summed from Time.deltaTime once per frame, starting at startTime so
            // a loaded wait resumes partway: a 1 s wait saved at 0.6 s runs for the remaining 0.4
            // s.
            for (float time = startTime; time < timeToWait; time += Time.deltaTime)
            {
                tracker.waitedTime = time;
                yield return new WaitForEndOfFrame();
            }

            // The tracker is removed before Done is invoked, so Update and saves stop counting
            // this wait.
            waitTrackers.Remove(tracker);
            done.InvokeEvent(false);
        }

        public override void GenerateSaveFiles()
        {
            List<float> waitedTimes = new List<float>();
            List<float> timesToWait = new List<float>();

            // The two lists are parallel: index i in each describes the same wait.
            for (int i = 0; i < waitTrackers.Count; i++)
            {
                waitedTimes.Add(waitTrackers[i].waitedTime);
                timesToWait.Add(waitTrackers[i].timeToWait);
            }

            Function_Wait_Save save = new Function_Wait_Save(GetType().Name, GUID.ToString(), gridPosition, waitedTimes, timesToWait);
            saveString = JsonUtility.ToJson(save, true);
        }

        public override void Load(string loadedString, string pathToObjectFolder)
        {
            base.Load(loadedString, pathToObjectFolder);

            Function_Wait_Save save = null;

            try
            {
                save = JsonUtility.FromJson<Function_Wait_Save>(loadedString);
            }
            catch (ArgumentException)
            {
                Debug.LogWarning("PlaceableObject Load: Save file invalid. Object won't be loaded");
                return;
            }

            // Each saved wait restarts with its recorded elapsed time. Both lists are indexed
            // together, so they must have equal length.
            for (int i = 0; i < save.currentWaitTimes.Count; i++)
            {
                Debug.Log("Resuming wait...");
                StartCoroutine(Wait(save.currentTimesToWait[i], save.currentWaitTimes[i]));
            }
        }

        public class WaitTracker
        {
            /// <summary>
            /// waitedTime is the seconds elapsed, updated once per frame by Wait; timeToWait is the
            /// target length in seconds.
            /// </summary>
            public float waitedTime;
            public float timeToWait;
        }

        public class StartFunction : MFunction
        {
            protected Function_Wait owner_Func;

            public override void SetupFunction(string _functionName, string _functionDesc, VirtualObject _ownerObject)
            {
                base.SetupFunction(_functionName, _functionDesc, _ownerObject);
                // Casts the owner so that Execute_Internal can call StartWait directly; the owner
                // must be a Function_Wait.
                owner_Func = (Function_Wait)ownerVirtualObject;
            }

            public override void Execute_Internal()
            {
                base.Execute_Internal();
                owner_Func.StartWait();
                FunctionDone();
            }
        }

        public class DoneEvent : MEvent
        {
            // Does nothing, just an empty event to execute
        }
    }
}
