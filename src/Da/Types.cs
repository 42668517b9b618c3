using System;
using System.Collections.Generic;
using Primavera;
using UtilFs.Collections;

namespace Da
{
    public enum VisitState
    {
        NotVisited,
        Visiting,
        Visited
    }

    /// <summary>Thrown by detectCycle with the activities of the loop it found.</summary>
    public class CycleDetectedExn : Exception
    {
        public CycleDetectedExn(Activity[] data0) => Data0 = data0;

        public Activity[] Data0 { get; }
    }

    public static class Types
    {
        /// <summary>The parse cache: a SQLite connection string.</summary>
        public record DatabaseMetadata(string connectionString);

        public record ApplicationContext(DatabaseMetadata databaseMetadata);

        public record UnifiedRel(int id, int predActId, int succActId, RelationshipType relType);

        /// <summary>The run of relationship ids that holds one activity's predecessors.</summary>
        public record RelsHandle(int start, int count);
    }

    public record SnapshotToLoad(string file, DateTime dataDate, DateTime cutoff);

    public record LoadFailureInfo(Tuple<SnapshotToLoad, LoadFailure>[] failures);

    /// <summary>
    /// One activity code across all snapshots: its distinct names and distinct predecessor
    /// relationships, in the order first seen.
    /// </summary>
    public class UnificationActivity
    {
        public UnificationActivity(string actCode) => this.actCode = actCode;

        public string actCode { get; }
        public List<string> names { get; } = new List<string>();
        public List<(UnificationActivity, RelationshipType)> predecessors { get; } = new List<(UnificationActivity, RelationshipType)>();
    }

    /// <summary>
    /// The snapshots and their parse outputs in data date order, and the unified activities and
    /// relationships, by global activity id and global relationship id.
    /// </summary>
    public record LoadedDataset(
        SnapshotToLoad[] snapshots,
        XerParser.Output[] outputs,
        string[] actCodes,
        AutoIncrementDictionary<(int, string)> activityNames,
        Types.UnifiedRel[] predRels,
        Types.RelsHandle[] predHandles);
}
