/*
 * Pairs each node in the period timeline groups of a revision model's simulation with every
 * schedule revision group props enumerated from that node.
 */
using System.Collections.Generic;
using System.Linq;

using Environments = Da.World.Environments;
using TaskStates = Da.World.TaskStates;
using EventKind = Da.SimulationEventKind;

namespace Da
{
  public static partial class TimelineModule
  {
    /// <summary>
    /// The query runs lazily. A node with no props is dropped, and a node with several appears once
    /// per props.
    /// </summary>
    public static IEnumerable<(TimelineNode environmentNode, ScheduleRevisionGroupProps scheduleProps)> getRevisionPeriodTimelineEnvironmentNodes(
      Model revisionModel
    ) =>
      from g in TimeScaleModelTimeline.periodTimelineEventNodes(revisionModel.simulation)
      from node in g.arg
      from props in enumerateRevisionGroupProps(node)
      select (node, props);
  }
}
