using System;
using System.Collections.Generic;
using Game.BotFramework;
using Game.Networking;
using Game.Utilities;
using Photon.Pun;
using UnityEngine;

namespace Game.TimeManagement
{
    /// <summary>
    /// The in-game clock. time is HHMM (955 is 9:55). A day lasts GameManager.ingameDayLength real
    /// minutes, so an in-game minute lasts ingameDayLength / 24 seconds. Every client runs the clock;
    /// the master's time is pushed to the others on joins and when it is set.
    /// </summary>
    public class TimeManager : Singleton<TimeManager>
    {
        [SerializeField] protected PhotonView pView;
        [SerializeField] protected ScoutingLocation introScoutLocation;
        [SerializeField] public HeightFogGlobal heightFog;

        public event Action onNewMin;
        public event Action onNewHour;
        public event Action onNewDay;

        // A new game starts at 955 (NewGameMenu); loading a save sets the saved time.
        public int time { get; protected set; } = 955;
        public int elapsedDays;
        public int daysSurvived;
        public float timeSinceSaveCreated;

        protected float minuteProgress;
        protected List<Action> staggeredMinCallbacks = new List<Action>();
        protected int staggerIndex;

        public ScoutingLocation pIntroScoutLocation { get { return introScoutLocation; } }

        #region Clock

        protected virtual void Update()
        {
            timeSinceSaveCreated += Time.deltaTime;

            float minuteLength = GameManager.Instance.ingameDayLength / 24f;
            minuteProgress += Time.deltaTime;

            while (minuteProgress >= minuteLength)
            {
                minuteProgress -= minuteLength;

                //Callbacks not yet run in the ending minute run now, then the next minute starts over
                RunStaggeredCallbacks(staggeredMinCallbacks.Count);
                staggerIndex = 0;
                PassMinute();
            }

            //Spread the per-minute callbacks over the minute
            RunStaggeredCallbacks(Mathf.CeilToInt(staggeredMinCallbacks.Count * (minuteProgress / minuteLength)));

            //At night the master ends the night once every player in the room is ready to sleep
            List<NetworkedPlayer> players = NetworkedGameManager.Instance.players;
            if (PhotonNetwork.IsMasterClient && (time >= 1800 || time < 600) && players.Count > 0 && players.TrueForAll(p => p != null && p.pReadyToSleep))
            {
                foreach (NetworkedPlayer player in players)
                {
                    player.photonView.RPC("SLEEP", RpcTarget.All);
                    player.SetReadyToSleep(false);
                }
                //Sleeping from before midnight passes it, which counts the day as the clock's midnight does
                if (time >= 1800)
                {
                    elapsedDays++;
                    daysSurvived++;
                    onNewDay?.Invoke();
                }
                SetTime(600);
            }
        }

        protected void PassMinute()
        {
            int hours = time / 100;
            int minutes = time % 100 + 1;
            bool newHour = false;
            bool newDay = false;

            if (minutes >= 60)
            {
                minutes = 0;
                hours++;
                newHour = true;
            }

            if (hours >= 24)
            {
                hours = 0;
                newDay = true;
                elapsedDays++;
                daysSurvived++;
            }

            time = hours * 100 + minutes;

            onNewMin?.Invoke();
            if (newHour) onNewHour?.Invoke();
            if (newDay) onNewDay?.Invoke();
        }

        /// <summary>
        /// Sets the clock without raising the minute, hour or day events. Minutes of 60 or more carry
        /// into the hour and 2400 wraps to 0.
        /// </summary>
        public void SetTime(int _time)
        {
            int hours = _time / 100 + (_time % 100) / 60;
            time = (hours % 24) * 100 + (_time % 100) % 60;
            minuteProgress = 0f;

            PushTimeUpdate();
        }

        public void PushTimeUpdate()
        {
            if (PhotonNetwork.IsMasterClient)
                pView.RPC("PushTimeUpdate_Networked", RpcTarget.Others, time, elapsedDays);
        }

        [PunRPC]
        public void PushTimeUpdate_Networked(int _time, int _elapsedDays)
        {
            time = _time;
            elapsedDays = _elapsedDays;
            minuteProgress = 0f;
        }

        #endregion

        #region Staggered Callbacks

        public void AddStaggeredMinCallback(Action _callback)
        {
            staggeredMinCallbacks.Add(_callback);
        }

        public void RemoveStaggeredMinCallback(Action _callback)
        {
            int index = staggeredMinCallbacks.IndexOf(_callback);
            if (index < 0)
                return;

            staggeredMinCallbacks.RemoveAt(index);
            if (index < staggerIndex)
                staggerIndex--;
        }

        protected void RunStaggeredCallbacks(int _upTo)
        {
            while (staggerIndex < _upTo && staggerIndex < staggeredMinCallbacks.Count)
            {
                Action callback = staggeredMinCallbacks[staggerIndex];
                staggerIndex++;
                callback();
            }
        }

        #endregion
    }
}
