using System.Collections.Generic;
using Game.TimeManagement;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class TimeTests : GameRun
    {
        private int mins;
        private int hours;
        private int days;

        // The world's running clock, once play has resumed after loading, with counters on its minute, hour and day
        // events; one frame lasts one in-game minute.
        private TimeManager World()
        {
            StartNewGame();
            WaitFor(() => Time.timeScale > 0f);
            TimeManager clock = TimeManager.Instance;
            clock.onNewMin += () => mins++;
            clock.onNewHour += () => hours++;
            clock.onNewDay += () => days++;
            EngineLoop.FrameDelta = GameManager.Instance.ingameDayLength / 24f;
            return clock;
        }

        [Fact]
        public void AnHourOfPlayRaisesNewHourOnce()
        {
            TimeManager clock = World();
            clock.SetTime(1030);
            Frames(60);
            Assert.Equal(1130, clock.time);
            Assert.Equal((60, 1, 0), (mins, hours, days));
        }

        [Fact]
        public void MidnightStartsANewDay()
        {
            TimeManager clock = World();
            clock.SetTime(2358);
            int elapsed = clock.elapsedDays;
            int survived = clock.daysSurvived;
            Frames(2);
            Assert.Equal(0, clock.time);
            Assert.Equal((2, 1, 1), (mins, hours, days));
            Assert.Equal(elapsed + 1, clock.elapsedDays);
            Assert.Equal(survived + 1, clock.daysSurvived);
        }

        [Fact]
        public void SetTimeCarriesMinutesWrapsDaysAndRestartsTheMinute()
        {
            TimeManager clock = World();
            clock.SetTime(1075);
            Assert.Equal(1115, clock.time);
            clock.SetTime(2400);
            Assert.Equal(0, clock.time);
            clock.SetTime(2390);
            Assert.Equal(30, clock.time);
            Assert.Equal((0, 0, 0), (mins, hours, days));

            // Half a minute, a reset, then half a minute: the reset minute has not ended yet.
            EngineLoop.FrameDelta /= 2f;
            Frames(1);
            clock.SetTime(800);
            Frames(1);
            Assert.Equal((800, 0), (clock.time, mins));
            Frames(1);
            Assert.Equal((801, 1), (clock.time, mins));
        }

        [Fact]
        public void StaggeredCallbacksRunOncePerMinuteSpreadOverIt()
        {
            TimeManager clock = World();
            List<string> calls = new List<string>();
            System.Action a = () => calls.Add("a");
            System.Action b = () => calls.Add("b");
            System.Action c = () => calls.Add("c");
            clock.AddStaggeredMinCallback(a);
            clock.AddStaggeredMinCallback(b);
            clock.AddStaggeredMinCallback(c);
            clock.SetTime(1200);

            // A quarter of a minute runs the first of three; the rest follow within the minute.
            EngineLoop.FrameDelta /= 4f;
            Frames(1);
            Assert.Equal(new[] { "a" }, calls);
            Frames(3);
            Assert.Equal(new[] { "a", "b", "c" }, calls);

            // One removed while the next minute runs is skipped; the others still run once each.
            Frames(1);
            clock.RemoveStaggeredMinCallback(a);
            Frames(3);
            Assert.Equal(new[] { "a", "b", "c", "a", "b", "c" }, calls);
            Frames(4);
            Assert.Equal(new[] { "a", "b", "c", "a", "b", "c", "b", "c" }, calls);
        }
    }
}
