/*
 * Defines the timeline's records: simulation events, each with a time, a start or finish kind and
 * its revision groups, set against time periods. periodTimelineEventNodes sorts the events into
 * each period as nodes, and the private enumerateRevisionGroupProps reads a node's revision
 * groups. SimulationEventPartition names a tuple of five event lists for use across the project.
 */
global using SimulationEventPartition = (
    System.Collections.Generic.List<Da.SimulationEvent>,
    System.Collections.Generic.List<Da.SimulationEvent>,
    System.Collections.Generic.List<Da.SimulationEvent>,
    System.Collections.Generic.List<Da.SimulationEvent>,
    System.Collections.Generic.List<Da.SimulationEvent>);

using System;
using System.Collections.Generic;
using System.Linq;
using Da.Shared;

namespace Da.Shared
{
  public record TimescaleRange(DateTime start, DateTime finish);
}

namespace Da.World
{
  public static class Environments
  {
  }

  public static class TaskStates
  {
  }
}

namespace Da
{
  public enum SimulationEventKind
  {
    Start,
    Finish
  }

  public record ScheduleRevisionGroupProps(string name);

  public record SimulationEvent(DateTime time, SimulationEventKind kind, ScheduleRevisionGroupProps[] revisionGroups);

  public record Simulation(TimescaleRange[] periods, SimulationEvent[] events);

  public record Model(Simulation simulation);

  public record TimelineNode(TimescaleRange period, SimulationEvent simulationEvent);

  /// <summary>
  /// Periods are half-open, so an event on a shared boundary lands only in the later period and an
  /// event at the last finish lands in none; the events are rescanned once per period.
  /// </summary>
  public static class TimeScaleModelTimeline
  {
    /// <summary>
    /// For each period in order, a node for each event whose time lies in [start, finish).
    /// </summary>
    public static IEnumerable<(TimescaleRange period, TimelineNode[] arg)> periodTimelineEventNodes(Simulation simulation) =>
      from period in simulation.periods
      select (period, simulation.events
        .Where(e => e.time >= period.start && e.time < period.finish)
        .Select(e => new TimelineNode(period, e))
        .ToArray());
  }

  public static partial class TimelineModule
  {
    /// <summary>
    /// The event's array is returned as the sequence itself, not a copy.
    /// </summary>
    private static IEnumerable<ScheduleRevisionGroupProps> enumerateRevisionGroupProps(TimelineNode node) =>
      node.simulationEvent.revisionGroups;
  }
}
