/*
 * Merges the parsed snapshots into one dataset keyed by activity code. A first pass walks each
 * parse output in results order, creating one UnificationActivity per new code and collecting
 * distinct names and distinct predecessor links between those shared objects. A second pass hands
 * each unification activity, in first-seen order, to addUnificationActivity, which fills the
 * global id tables through shared dictionaries, arrays and two counter cells. Entries it leaves in
 * deferredPredRels, which are named by predecessor code, are resolved once every activity has been
 * passed. The result keeps each snapshot paired with its output by position.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.FSharp.Core;
using Primavera;
using Serilog;
using UtilFs.Collections;

namespace Da
{
    public static partial class DelayCalculation
    {
        /// <summary>The parse cache id of a file: its last write time, the cutoff and its length.</summary>
        internal static string cacheId(DateTime lastWriteTime, DateTime cutoff, long bytesLen) =>
            $"{lastWriteTime.Ticks}_{cutoff.Ticks}_{bytesLen}";

        /// <summary>
        /// Unifies the activities of the parsed snapshots, taken in data date order: one
        /// UnificationActivity per activity code, with every distinct name and every distinct
        /// predecessor relationship, then global ids for the activities and their relationships.
        /// </summary>
        internal static FSharpResult<LoadedDataset, LoadFailureInfo> buildLoadedDataset(
            Stopwatch sw,
            (string cacheId, SnapshotToLoad snapshot)[] snapshotsWithCacheIds,
            (string cacheId, SnapshotToLoad snapshot)[] snapshotsSortedByDate,
            Tuple<int, XerParser.Output>[] results,
            IProgress<string> progress)
        {
            var stopWatch = Stopwatch.StartNew();
            var unificationActivities = new List<UnificationActivity>();
            var unificationActivityByCode = new Dictionary<string, UnificationActivity>();

            foreach (var (index, output) in results)
            {
                var activities = output.schedule.Activities.rawArrayUnsafe;
                // ToArray runs the side-effecting lambda eagerly, so unified[j] is the shared
                // object for this snapshot's activity j, which the relationship loop needs because
                // PredActId is a snapshot-local index.
                var unified = activities.Select(activity =>
                {
                    // A code's first sighting appends it, so the list keeps first-seen order
                    // across snapshots: week-one A and B, then week-two C, gives A, B, C.
                    if (!unificationActivityByCode.TryGetValue(activity.Code, out var act))
                    {
                        act = new UnificationActivity(activity.Code);
                        unificationActivityByCode.Add(activity.Code, act);
                        unificationActivities.Add(act);
                    }
                    // Names are kept distinct by a linear search, so an activity called Begin and
                    // later Start keeps both, in that order.
                    if (!act.names.Contains(activity.Name))
                    {
                        act.names.Add(activity.Name);
                    }
                    return act;
                }).ToArray();

                for (var i = 0; i < activities.Length; i++)
                {
                    // Predecessors is parallel to Activities: entry i holds the relationships of
                    // activity i.
                    foreach (var rel in output.schedule.Predecessors.rawArrayUnsafe[i])
                    {
                        // UnificationActivity has no equality of its own, so the tuple compares it
                        // by reference, and each code has one object. A link is therefore a
                        // duplicate only with the same predecessor code and type: B's
                        // finish-to-start link from A, seen in two snapshots, is stored once.
                        var pred = (unified[rel.PredActId], rel.RelType);
                        if (!unified[i].predecessors.Contains(pred))
                        {
                            unified[i].predecessors.Add(pred);
                        }
                    }
                }
                progress?.Report(snapshotsSortedByDate[index].snapshot.file);
            }

            // This is the count of distinct links over all activities, and it sizes
            // globalPredRels, which relationship ids index.
            var relCount = unificationActivities.Sum(act => act.predecessors.Count);
            var activityNames = new AutoIncrementDictionary<(int, string)>();
            var globalActIdByActCode = new Dictionary<string, int>();
            var globalRelIdByGlobalActIds = new Dictionary<(int, int, RelationshipType), int>();
            var globalPredRels = new Types.UnifiedRel[relCount];
            var globalPredHandles = new Types.RelsHandle[unificationActivities.Count];
            var deferredPredRels = new List<(int, string, int, RelationshipType)>();
            var actCodes = new string[unificationActivities.Count];
            // Reference cells let each addUnificationActivity call advance the counters for the
            // next one.
            FSharpRef<int> nextGlobalActId = new FSharpRef<int>(0), nextGlobalRelId = new FSharpRef<int>(0);

            foreach (var act in unificationActivities)
            {
                addUnificationActivity(activityNames, globalActIdByActCode, globalRelIdByGlobalActIds, globalPredRels,
                    globalPredHandles, deferredPredRels, actCodes, nextGlobalActId, nextGlobalRelId, act);
            }

            // Each deferred entry already carries its relationship id and successor id but names
            // the predecessor by code. The dictionary lookup throws KeyNotFoundException if that
            // code never got an id, and Add throws on a duplicate key.
            foreach (var (globalRelId, predActCode, succGlobalActId, relType) in deferredPredRels)
            {
                var predGlobalActId = globalActIdByActCode[predActCode];
                globalRelIdByGlobalActIds.Add((predGlobalActId, succGlobalActId, relType), globalRelId);
                globalPredRels[globalRelId] = new Types.UnifiedRel(globalRelId, predGlobalActId, succGlobalActId, relType);
            }
            stopWatch.Stop();
            Log.Verbose("unification in {ms} ms, {total} ms since load start", stopWatch.ElapsedMilliseconds, sw.ElapsedMilliseconds);

            // Snapshots are mapped through each result's index into snapshotsSortedByDate, so
            // snapshots and outputs stay aligned by position.
            return FSharpResult<LoadedDataset, LoadFailureInfo>.NewOk(new LoadedDataset(
                results.Select(r => snapshotsSortedByDate[r.Item1].snapshot).ToArray(),
                results.Select(r => r.Item2).ToArray(),
                actCodes,
                activityNames,
                globalPredRels,
                globalPredHandles));
        }
    }
}
