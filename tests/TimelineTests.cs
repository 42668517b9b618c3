/*
 * Tests for the revision period timeline and the zero event partition. The first test builds two
 * week-long periods and three events, one for each edge case, and checks which nodes come out.
 */
using System;
using System.Linq;
using Da;
using Da.Shared;
using Xunit;

public class TimelineTests
{
    [Fact]
    public void RevisionPeriodNodesRepeatPerRevisionGroup()
    {
        var day = new DateTime(2026, 1, 5);
        var periods = new[] { new TimescaleRange(day, day.AddDays(7)), new TimescaleRange(day.AddDays(7), day.AddDays(14)) };
        var baseline = new ScheduleRevisionGroupProps("baseline");
        var update = new ScheduleRevisionGroupProps("update");
        // This event lies in period 0 with no revision groups, the next sits on the day-7 boundary
        // and so falls in period 1, and the last lies past the final period.
        var none = new SimulationEvent(day.AddDays(1), SimulationEventKind.Start, new ScheduleRevisionGroupProps[0]);
        var both = new SimulationEvent(day.AddDays(7), SimulationEventKind.Finish, new[] { baseline, update });
        var outside = new SimulationEvent(day.AddDays(14), SimulationEventKind.Start, new[] { baseline });

        var nodes = TimelineModule.getRevisionPeriodTimelineEnvironmentNodes(new Model(new Simulation(periods, new[] { none, both, outside }))).ToArray();

        // Only the boundary event yields nodes, one for each of its revision groups.
        Assert.Equal(new[] { baseline, update }, nodes.Select(n => n.scheduleProps));
        Assert.All(nodes, n => Assert.Same(both, n.environmentNode.simulationEvent));
        Assert.All(nodes, n => Assert.Same(periods[1], n.environmentNode.period));
    }

    [Fact]
    public void SimulationEventPartitionZeroHasFiveSeparateLists()
    {
        var zero = SimulationEventPartitionModule.zero;
        var lists = new[] { zero.Item1, zero.Item2, zero.Item3, zero.Item4, zero.Item5 };
        // Distinct compares lists by reference, so a count of five means no list is shared.
        Assert.Equal(5, lists.Distinct().Count());
        Assert.All(lists, Assert.Empty);
    }
}
