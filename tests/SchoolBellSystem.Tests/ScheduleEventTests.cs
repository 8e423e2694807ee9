/*
 * Checks three ScheduleEvent helpers against fixed inputs: the day filter over a comma-separated
 * Days list, time parsing with its fallback, and the display name chosen for built-in and custom
 * action ids.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace SchoolBellSystem.Tests
{
    public class ScheduleEventTests
    {
        [Fact]
        public void IsDayActive_FollowsTheDaysList()
        {
            // Days lists three-letter day names, and any day not named must come out inactive,
            // including Sunday.
            var ev = new ScheduleEvent { Days = "Mon,Wed" };
            Assert.True(ev.IsDayActive(DayOfWeek.Monday));
            Assert.True(ev.IsDayActive(DayOfWeek.Wednesday));
            Assert.False(ev.IsDayActive(DayOfWeek.Tuesday));
            Assert.False(ev.IsDayActive(DayOfWeek.Sunday));

            // The word All switches the filter to every day, shown here with a day the earlier
            // list left out.
            ev.Days = "All";
            Assert.True(ev.IsDayActive(DayOfWeek.Sunday));
        }

        [Fact]
        public void GetTimeSpan_ParsesTheTimeAndFallsBackToMidnight()
        {
            Assert.Equal(new TimeSpan(13, 5, 0), new ScheduleEvent { Time = "13:05" }.GetTimeSpan());
            // An unparseable time gives TimeSpan.Zero instead of throwing, so such an event reads
            // as midnight.
            Assert.Equal(TimeSpan.Zero, new ScheduleEvent { Time = "late" }.GetTimeSpan());
        }

        [Fact]
        public void GetActionDisplayName_NamesBuiltInAndCustomActions()
        {
            var custom = new CustomAction { Name = "Assembly Song", BellSequence = "BellBefore" };
            var actions = new List<CustomAction> { custom };

            Assert.Equal("Ring Bell Twice (Double)", new ScheduleEvent { ActionType = "DoubleBell" }.GetActionDisplayName(actions));
            // A custom action is matched by its Id and named with its Name plus a label taken from
            // its BellSequence; BellBefore gives the 1 Bell Before Audio suffix.
            Assert.Equal("Assembly Song (1 Bell Before Audio)", new ScheduleEvent { ActionType = custom.Id }.GetActionDisplayName(actions));
            // An id that matches no custom action is shown as the raw id string.
            Assert.Equal("Custom_gone", new ScheduleEvent { ActionType = "Custom_gone" }.GetActionDisplayName(actions));
        }
    }
}
