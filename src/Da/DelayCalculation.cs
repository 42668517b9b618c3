/*
 * Helpers for a schedule-delay analysis: they pack activity constraints and actual dates into
 * integers counted in minutes after a base date, reject schedules that use certain advanced
 * scheduling features, and find predecessor cycles with an iterative depth-first search.
 * loadDataset reads each snapshot file once in parallel and derives a cache id per snapshot. It
 * then uses a cached parse where the calendar mode matches, parses the rest, writes successful
 * parses back to the cache, and either builds the dataset or reports every failing snapshot.
 * addUnificationActivity builds a merged activity and relation graph through counters and
 * collections shared across calls. Relations whose predecessor is not registered yet are set aside
 * in a deferred list.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Threading;
using Microsoft.FSharp.Core;
using Primavera;
using Primavera.Helpers;
using Serilog;
using UtilFs.Collections;

namespace Da
{
    public static partial class DelayCalculation
    {
        /// <summary>
        /// Maps each `ActivityConstraint` to a binary data format for serialization.
        ///     The first 29 bits store the constraint date as minutes after the base date.
        ///     The last 3 bits store an integral Constraint type.
        ///     The method of combining the data into a single int is XXXXXXXX XXXXXXXX XXXXXXXX XXXXXTTT
        ///
        ///     Types are as follows.
        /// None = 000
        /// MustStartOn = 001
        /// MustFinishOn = 010
        /// StartOn, StartOnOrAfter = 011
        /// FinishOn, FinishOnOrAfter = 100
        /// Other constraint types = 101
        /// </summary>
        public static int mapActivityConstraint(DateTime baseDate, ActivityConstraint activityConstraint)
        {
            // Each dated case shifts the whole-minute offset left by 3 and adds the type code in
            // the low bits, and the int cast drops fractional minutes. For example, StartOn two
            // days after the base date gives 2880 << 3 = 23040, plus 3 = 23043.
            switch (activityConstraint)
            {
                case ActivityConstraint.StartOn constraint:
                    return ((int)(constraint.Item - baseDate).TotalMinutes << 3) + 3;
                case ActivityConstraint.FinishOn constraint:
                    return ((int)(constraint.Item - baseDate).TotalMinutes << 3) + 4;
                case ActivityConstraint.MandatoryStart constraint:
                    return ((int)(constraint.Item - baseDate).TotalMinutes << 3) + 1;
                case ActivityConstraint.MandatoryFinish constraint:
                    return ((int)(constraint.Item - baseDate).TotalMinutes << 3) + 2;
                case ActivityConstraint.EarlyDate constraint:
                    // Item1 holds the early-date constraint, and FinishOnOrAfter shares code 4
                    // with FinishOn. Any other case is cast to StartOnOrAfter, so a value of some
                    // other type would throw InvalidCastException.
                    switch (constraint.Item.Item1)
                    {
                        case EarlyDateConstraint.FinishOnOrAfter dateConstraint:
                            return ((int)(dateConstraint.Item - baseDate).TotalMinutes << 3) + 4;
                        default:
                            var startOnOrAfter = (EarlyDateConstraint.StartOnOrAfter)constraint.Item.Item1;
                            return ((int)(startOnOrAfter.Item - baseDate).TotalMinutes << 3) + 3;
                    }
                case ActivityConstraint.LateDate constraint:
                    // Only the optional early-date part (Item2) of a LateDate constraint is
                    // encoded, using the same codes 4 and 3. The late date itself is never
                    // written.
                    switch (constraint.Item.Item2)
                    {
                        case FSharpValueOption<EarlyDateConstraint> eDC when eDC.IsSome:
                            switch (eDC.Value)
                            {
                                case EarlyDateConstraint.FinishOnOrAfter dateConstraint:
                                    return ((int)(dateConstraint.Item - baseDate).TotalMinutes << 3) + 4;
                                default:
                                    var startOnOrAfter = (EarlyDateConstraint.StartOnOrAfter)constraint.Item.Item2.Value;
                                    return ((int)(startOnOrAfter.Item - baseDate).TotalMinutes << 3) + 3;
                            }
                        default:
                            return 0; // no early date constraint, so no early date to write
                    }
                // AsLateAsPossible has no date, so it is stored as the bare code 5. Every other
                // remaining tag becomes 0, the same as no constraint.
                default:
                    // no constraint is stored as 000, the remaining constraint type as 101
                    return activityConstraint.Tag == ActivityConstraint.Tags.AsLateAsPossible ? 5 : 0;
            }
        }

        /// <summary>Takes a base date and an Activity as arguments, then returns a tuple with the
        ///     ActualStart and the ActualFinish as minutes after the base date, or int.MaxValue where a date is missing.</summary>
        public static (int ActualStart, int ActualFinish) actualDatesInMinutes(DateTime baseDate, Activity activity)
        {
            // Offsets are whole minutes after baseDate, and int.MaxValue stands in for a missing
            // date. A started but unfinished activity therefore yields (start, int.MaxValue).
            if (activity.ActualStart.IsSome) {
                if (activity.ActualFinish.IsNone) {
                    return ((int)(activity.ActualStart.Value - baseDate).TotalMinutes, int.MaxValue);
                }
                return ((int)(activity.ActualStart.Value - baseDate).TotalMinutes,
                    (int)(activity.ActualFinish.Value - baseDate).TotalMinutes);
            }
            // A finish without a start is treated as inconsistent input and throws instead of
            // returning a value.
            if (activity.ActualFinish.IsSome)
            {
                throw new Exception("impossible");
            }
            // Activity without Start defined cannot have a finish
            return (int.MaxValue, int.MaxValue);
        }

        /// <summary>
        /// Returns true only when no checked feature is in use, and each check returns false as
        /// soon as it finds one. External relationships count only when the flag is set and their
        /// count is nonzero.
        /// </summary>
        public static bool advancedFeaturesAreAcceptable(XerParser.AdvancedScheduleFeatureStats features)
        {
            if (features.NumResourceDependentActivities !=0)
            {
                return false;
            }
            if (features.UsesExternalRelationships && features.NumExternalRelationships != 0)
            {
                return false;
            }
            if (features.NumActivitiesWithExternalStartOrFinish != 0)
            {
                return false;
            }
            if (features.UsesNonstandardProgressedSchedulingMode)
            {
                return false;
            }
            if (features.UsesNonstandardStartToStartLagMode)
            {
                return false;
            }
            if (features.UsesNonstandardLagCalendarMode)
            {
                return false;
            }

            return true;
        }

        /// <summary>Takes a schedule and returns the activities of a cyclic loop if the schedule is cyclic,
        /// or ValueNone if the schedule is acyclic.</summary>
        public static FSharpValueOption<Activity[]> detectCycle(Schedule schedule)
        {
            // Iterative depth-first search over predecessor edges with three states. Visiting
            // means on the current path, and Visited means fully explored.
            var preds = schedule.Predecessors;
            var stack = new Stack<int>();

            var visited = new TypedIndexArray<VisitState>(new VisitState[schedule.Activities.rawArrayUnsafe.Length]);
            System.Array.Fill(visited.rawArrayUnsafe, VisitState.NotVisited);

            try
            {
                // A search starts from each activity still NotVisited, apart from start and finish
                // milestones. Milestones are also skipped when reached as predecessors, so a loop
                // passing through a milestone is not reported.
                for (int i = 0; i < schedule.Activities.rawArrayUnsafe.Length; i++)
                {
                    if (visited.rawArrayUnsafe[i] != VisitState.NotVisited
                        || schedule.Activities.rawArrayUnsafe[i].ActivityType == ActivityType.StartMilestone
                        || schedule.Activities.rawArrayUnsafe[i].ActivityType == ActivityType.FinishMilestone
                    )
                    {
                        continue;
                    }

                    stack.Push(i);

                    while (stack.Count > 0)
                    {
                        // The node is peeked, not popped, so it stays on the stack while its
                        // predecessors are explored. When it reappears in the Visiting state,
                        // everything pushed above it has been handled, and it becomes Visited.
                        var thisId = stack.Peek();
                        switch (visited.rawArrayUnsafe[thisId])
                        {
                            // The same activity can be pushed by several successors before it is
                            // explored. Copies that are already Visited are just popped.
                            case VisitState.Visited:
                                stack.Pop();
                                continue;
                            case VisitState.Visiting:
                                stack.Pop();
                                visited.rawArrayUnsafe[thisId] = VisitState.Visited;
                                continue;
                            case VisitState.NotVisited:
                                visited.rawArrayUnsafe[thisId] = VisitState.Visiting;
                                foreach (var dep in preds.rawArrayUnsafe[thisId])
                                {
                                    switch (visited.rawArrayUnsafe[dep.PredActId])
                                    {
                                        // not yet visited
                                        case VisitState.NotVisited:
                                            // discard all ephemeral activity types
                                            if (schedule.Activities.rawArrayUnsafe[dep.PredActId].ActivityType == ActivityType.StartMilestone
                                                || schedule.Activities.rawArrayUnsafe[dep.PredActId].ActivityType == ActivityType.FinishMilestone
                                            )
                                            {
                                                // This break leaves only the inner switch, so the
                                                // foreach moves on to the next predecessor without
                                                // pushing the milestone.
                                                break;
                                            }
                                            stack.Push(dep.PredActId);
                                            continue;
                                        // already finished
                                        case VisitState.Visited:
                                            // In these cases continue applies to the foreach,
                                            // moving on to the next predecessor.
                                            continue;
                                        // found node on DFS stack
                                        case VisitState.Visiting:
                                            // found a cycle
                                            var data = new List<Activity>();
                                            // The activity that closes the loop goes in first.
                                            // Stack entries are then popped down to it, and only
                                            // Visiting entries (the current path) are kept;
                                            // pending NotVisited entries are dropped. For example,
                                            // with the path A, B, C, where C's predecessor is A,
                                            // data becomes [A, C, B, A], and each entry is a
                                            // predecessor of the next.
                                            data.Add(schedule.Activities.rawArrayUnsafe[dep.PredActId]);
                                            var searchingForLoopStart = true;
                                            while (stack.Count > 0 && searchingForLoopStart)
                                            {
                                                var nextId = stack.Pop();
                                                switch (visited.rawArrayUnsafe[nextId])
                                                {
                                                    case VisitState.Visiting:
                                                        data.Add(schedule.Activities.rawArrayUnsafe[nextId]);
                                                        break;
                                                    default:
                                                        break;
                                                }
                                                searchingForLoopStart = nextId != dep.PredActId;
                                            }
                                            // The exception leaves the nested loops at once. The
                                            // catch below turns it into ValueSome with the
                                            // collected activities and rethrows anything else.
                                            throw new CycleDetectedExn(data.ToArray());
                                    }
                                }

                                continue;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                switch (e)
                {
                    case CycleDetectedExn exn:
                        return FSharpValueOption<Activity[]>.NewValueSome(exn.Data0);
                    default: throw;
                }
            }

            return FSharpValueOption<Activity[]>.ValueNone;
        }

        /// <summary>
        /// A single shared instance is handed out as a read-only empty collection, so the
        /// underlying set must never be modified.
        /// </summary>
        private static readonly HashSet<int> emptyIntHashSet = new HashSet<int>();
        internal static IReadOnlyCollection<int> emptyReadOnlyColl => emptyIntHashSet;

        public static FSharpResult<LoadedDataset, LoadFailureInfo> loadDataset(Types.ApplicationContext appCtx, CancellationToken token, SnapshotToLoad[] snapshots)
        {
            var sw = Stopwatch.StartNew();
            var stopWatch = new Stopwatch();

            // At least two snapshots with distinct data dates are required; otherwise this throws
            // instead of returning an error result.
            if (snapshots.Length < 2) { throw new Exception("not enough project infos to analyze"); }

            if (snapshots.Select(_ => _.dataDate).Distinct().Count() < snapshots.Length) { throw new Exception("duplicate data dates"); }

            var parseOptions = new XerParser.Options(hydrateSortedValues: false, calendarMode: XerParser.CalendarMode.FullCalendarData);

            stopWatch.Restart();
            // Several snapshots may share one file, so each distinct path is read only once. Its
            // bytes, last-write time and length are kept by path for the later steps.
            var distinctFilePaths = snapshots.Select(p => p.file).Distinct();
            var fileStatsByPath =
                distinctFilePaths.AsParallel().Select(filePath =>
                {
                    var bytes = File.ReadAllBytes(filePath);
                    var bytesLen = (long)bytes.Length;
                    var lastWriteTime = File.GetLastWriteTime(filePath);
                    return (filePath, (bytes, lastWriteTime, bytesLen));
                })
                .ToDictionary(item => item.filePath, item => item.Item2);
            stopWatch.Stop();
            Log.Verbose("file processing in {ms} ms", stopWatch.ElapsedMilliseconds);

            stopWatch.Restart();
            var snapshotsWithCacheIds = snapshots.Select(snapshot =>
            {
                var (_, lastWriteTime, bytesLen) = fileStatsByPath[snapshot.file];

                // The cache id is built from the file's last-write time, the snapshot's cutoff and
                // the byte length, not from the file contents.
                return (cacheId: cacheId(lastWriteTime, snapshot.cutoff, bytesLen), snapshot);
            }).ToArray();
            stopWatch.Stop();
            Log.Verbose("snapshot processing in {ms} ms", stopWatch.ElapsedMilliseconds);

            // Result indices from partitionResulti refer to this date order, so both successes and
            // failures are mapped back through snapshotsSortedByDate.
            var snapshotsSortedByDate = snapshotsWithCacheIds.OrderBy(_ => _.snapshot.dataDate).ToArray();

            FSharpRef<long> readElapsed = new FSharpRef<long>(0L), writeElapsed = new FSharpRef<long>(0L);

            stopWatch.Restart();
            var loadResults =
                snapshotsSortedByDate
                    .AsParallel()
                    .AsOrdered()
                    .Select(snapshot =>
                    {
                        var fp = snapshot.snapshot.file;
                        var bytes = fileStatsByPath[fp].bytes;
                        var cacheId = snapshot.cacheId;

                        var stopWatch1 = Stopwatch.StartNew();
                        var dataOption = Database.getCachedParsedSchedule(appCtx.databaseMetadata, cacheId);

                        // A cached parse is discarded when it was stored under a different
                        // calendar mode. When there is no cache entry, null compared with the int
                        // mode is unequal, so dataOption stays null.
                        if (dataOption?.parseOptions != (int) parseOptions.calendarMode)
                        {
                            dataOption = null;
                        }
                        stopWatch1.Stop();
                        Log.Verbose("{inst}_file_readcache_snap_{id} in {ms}?", bytes.GetHashCode(), snapshot.GetHashCode(), stopWatch1.ElapsedMilliseconds);
                        // Accumulates the cache-lookup time over all snapshots for the summary log
                        // line.
                        readElapsed.contents = readElapsed.contents + stopWatch1.ElapsedMilliseconds;

                        if (dataOption == null)
                        {
                            var stopWatch2 = Stopwatch.StartNew();

                            // On a cache miss, the file is read again through a read-only
                            // memory-mapped view, and bytes.Length bytes are decoded to text
                            // before parsing with the shared parse options.
                            using var memoryMappedFile =
                                MemoryMappedFile.CreateFromFile(fp, FileMode.Open, null, 0, MemoryMappedFileAccess.Read);
                            using var viewAccessor = memoryMappedFile.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
                            var fileText = viewAccessor.readString(bytes.Length);

                            var parseResult = XerParser.parse(
                                fileText,
                                4,
                                ImmutableHashSet<string>.Empty,
                                hydrateSortedValues: parseOptions.hydrateSortedValues,
                                calendarMode: parseOptions.calendarMode);
                            stopWatch2.Stop();
                            Log.Verbose("parse_file_{inst}_snap_{id} in {ms}?", bytes.GetHashCode(), snapshot.GetHashCode(), stopWatch2.ElapsedMilliseconds);

                            // A parse error becomes an Error for this snapshot instead of
                            // throwing, so the other snapshots still load.
                            if (parseResult.IsError)
                            {
                                var err = parseResult.ErrorValue;
                                return FSharpResult<XerParser.Output, LoadFailure>.NewError(err);
                            }
                            else
                            {
                                return FSharpResult<XerParser.Output, LoadFailure>.NewOk(parseResult.ResultValue);
                            }
                        }
                        else
                        {
                            return FSharpResult<XerParser.Output, LoadFailure>.NewOk(dataOption);
                        }
                    })
                    .ToArray();

            stopWatch.Stop();
            Log.Verbose("parse processing in {ms} ms: read = {rMs} ms, cycle = {cMs} ms", stopWatch.ElapsedMilliseconds, readElapsed.contents, writeElapsed.contents);

            // An identity selector splits the results into successes and errors. Each is paired
            // with its index in loadResults, which follows the sorted snapshot order.
            var (results, resultsWError) = UtilFs.Collections.Array.partitionResulti(
                FuncConvert.FromFunc<FSharpResult<XerParser.Output, LoadFailure>, FSharpResult<XerParser.Output, LoadFailure>>(r => r),
                loadResults);

            stopWatch.Restart();
            var databaseMetadata = appCtx.databaseMetadata;
            var outputs = results.Select(t => (t.Item2, snapshotsSortedByDate[t.Item1].cacheId)).ToArray();
            // Successful parses are passed to the cache with their cache ids even if other
            // snapshots failed.
            Database.cacheParsedSchedulesIfNeeded(databaseMetadata, outputs);
            stopWatch.Stop();
            Log.Verbose("writing in {ms} ms", stopWatch.ElapsedMilliseconds);

            FSharpResult<LoadedDataset, LoadFailureInfo> result;
            // The dataset is built only when every snapshot parsed. Otherwise the error lists each
            // failing snapshot with its LoadFailure.
            if (results.Length == loadResults.Length)
            {
                result = buildLoadedDataset(sw, snapshotsWithCacheIds, snapshotsSortedByDate, results, null);
            }
            else
            {
                var failures = resultsWError
                    .Select(t => Tuple.Create(snapshotsSortedByDate[t.Item1].snapshot, t.Item2))
                    .ToArray();
                result = FSharpResult<LoadedDataset, LoadFailureInfo>.NewError(new LoadFailureInfo(failures));
            }
            Log.Verbose("Loaded Dataset in {ms} ms", sw.ElapsedMilliseconds);

            return result;
        }

        /// <summary>
        /// Gives the activity the next global id and reserves a contiguous block of relation ids,
        /// one per predecessor. For example, with nextGlobalActId 5, nextGlobalRelId 12 and three
        /// predecessors, relations 12 to 14 are used, the handle is (12, 3), and the counters
        /// become 6 and 15. The arrays must be large enough for these ids, and a repeated actCode
        /// throws in Dictionary.Add.
        /// </summary>
        internal static void addUnificationActivity(
            AutoIncrementDictionary<(int, string)> activityNames,
            Dictionary<string, int> globalActIdByActCode,
            Dictionary<(int, int, RelationshipType), int> globalRelIdByGlobalActIds,
            Types.UnifiedRel[] globalPredRels,
            Types.RelsHandle[] globalPredHandles,
            List<(int, string, int, RelationshipType)> deferredPredRels,
            string[] actCodes,
            FSharpRef<int> nextGlobalActId,
            FSharpRef<int> nextGlobalRelId,
            UnificationActivity act)
        {
            globalActIdByActCode.Add(act.actCode, nextGlobalActId.contents);
            globalPredHandles[nextGlobalActId.contents] = new Types.RelsHandle(nextGlobalRelId.contents, act.predecessors.Count);
            actCodes[nextGlobalActId.contents] = act.actCode;

            foreach (var name in act.names)
            {
                // Each name is registered under the pair of the new global activity id and that
                // name.
                activityNames.GetOrIncrement((nextGlobalActId.contents, name));
            }

            for (var i = 0; i < act.predecessors.Count; i++)
            {
                var (predAct, relType) = act.predecessors[i];
                var globalRelId = nextGlobalRelId.contents + i;
                // If the predecessor is not registered yet, the relation keeps its reserved id in
                // the deferred list and its globalPredRels slot is left unfilled here. Otherwise
                // the relation is stored in both the lookup and the array, and a duplicate
                // (predecessor, successor, type) triple throws in Add.
                if (!globalActIdByActCode.TryGetValue(predAct.actCode, out var predGlobalActId))
                {
                    deferredPredRels.Add((globalRelId, predAct.actCode, nextGlobalActId.contents, relType));
                }
                else
                {
                    globalRelIdByGlobalActIds.Add((predGlobalActId, nextGlobalActId.contents, relType), globalRelId);
                    globalPredRels[globalRelId] = new Types.UnifiedRel(globalRelId, predGlobalActId, nextGlobalActId.contents, relType);
                }
            }

            // The counters advance only at the end, because the code above uses their current
            // values as this activity's ids.
            nextGlobalActId.contents = nextGlobalActId.contents + 1;
            nextGlobalRelId.contents = nextGlobalRelId.contents + act.predecessors.Count;
        }
    }
}
