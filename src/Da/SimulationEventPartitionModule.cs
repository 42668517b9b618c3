/*
 * Holds a shared empty partition built from five new, empty simulation-event lists, created once
 * when the class initializes.
 */
using System.Collections.Generic;

namespace Da
{
  public static class SimulationEventPartitionModule
  {
    public static SimulationEventPartition zero { get; } =
      (new List<SimulationEvent>(), new List<SimulationEvent>(), new List<SimulationEvent>(), new List<SimulationEvent>(), new List<SimulationEvent>());
  }
}
