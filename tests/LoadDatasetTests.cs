/*
 * Integration tests for DelayCalculation.loadDataset over real files, where each test writes small
 * XER files and a SQLite parse cache into its own temporary folder. twoWeeks gives two snapshots
 * listed newest first, with a renamed activity, a new activity and an extra relationship.
 * Ordering, unification, parse failure, argument checks and cache reuse are each checked against
 * that pair.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Da;
using Dapper;
using Microsoft.Data.Sqlite;
using Xunit;

public class LoadDatasetTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh folder and cache,
    /// which Dispose removes recursively.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("da-tests").FullName;
    readonly Types.ApplicationContext appCtx;
    static readonly DateTime week1 = new DateTime(2026, 1, 5), week2 = week1.AddDays(7);

    /// <summary>
    /// Pooling=False makes disposing a connection close the database file, so Dispose can delete
    /// the folder.
    /// </summary>
    public LoadDatasetTests() =>
        appCtx = new Types.ApplicationContext(new Types.DatabaseMetadata($"Data Source={Path.Combine(folder, "cache.db")};Pooling=False"));

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>Writes an XER file of TASK rows "id code name type" and TASKPRED rows "task pred type".</summary>
    string xer(string name, string[] tasks, string[] preds, string header = "ERMHDR\t19.12")
    {
        // Spaces become tabs and each row gets two empty trailing fields, which for TASK are the
        // blank actual start and finish; for example, 2 B Build TT_Task becomes %R, 2, B, Build,
        // TT_Task and two empty fields.
        string rows(string[] lines) => string.Concat(lines.Select(l => "%R\t" + l.Replace(' ', '\t') + "\t\t\n"));
        var path = Path.Combine(folder, name);
        File.WriteAllText(path, header + "\n%T\tTASK\n%F\ttask_id\ttask_code\ttask_name\ttask_type\tact_start_date\tact_end_date\n" + rows(tasks)
            + "%T\tTASKPRED\n%F\ttask_id\tpred_task_id\tpred_type\n" + rows(preds) + "%E\n");
        return path;
    }

    /// <summary>
    /// In week two, A is renamed Start, C appears, and B gains C as a start-to-start predecessor,
    /// since TASKPRED rows read successor, predecessor, type.
    /// </summary>
    SnapshotToLoad[] twoWeeks() => new[]
    {
        new SnapshotToLoad(xer("week2.xer", new[] { "1 A Start TT_Mile", "2 B Build TT_Task", "3 C Procure TT_Task" }, new[] { "2 1 PR_FS", "2 3 PR_SS" }), week2, week2),
        new SnapshotToLoad(xer("week1.xer", new[] { "1 A Begin TT_Mile", "2 B Build TT_Task" }, new[] { "2 1 PR_FS" }), week1, week1),
    };

    [Fact]
    public void LoadsSnapshotsInDataDateOrderAndUnifiesTheirActivities()
    {
        var snapshots = twoWeeks();
        var result = DelayCalculation.loadDataset(appCtx, CancellationToken.None, snapshots);

        Assert.True(result.IsOk);
        var dataset = result.ResultValue;
        // Loading reorders the input, which listed week two first.
        Assert.Equal(new[] { snapshots[1], snapshots[0] }, dataset.snapshots);
        Assert.Equal(new[] { 2, 3 }, dataset.outputs.Select(o => o.schedule.Activities.rawArrayUnsafe.Length));
        Assert.Equal(new[] { "A", "B", "C" }, dataset.actCodes);
        Assert.Equal(new[] { (0, "Begin"), (0, "Start"), (1, "Build"), (2, "Procure") }, dataset.activityNames.OrderBy(kv => kv.Value).Select(kv => kv.Key));
        // B, with global id 1, owns relationships 0 and 1: its finish-to-start link from A, seen
        // in both weeks but stored once, and its start-to-start link from C.
        Assert.Equal(new Types.RelsHandle(0, 2), dataset.predHandles[1]);
        // C is first seen after its successor B, so that relationship is resolved once C has its id.
        Assert.Equal(new[] { new Types.UnifiedRel(0, 0, 1, Primavera.RelationshipType.FinishToStart), new Types.UnifiedRel(1, 2, 1, Primavera.RelationshipType.StartToStart) },
            dataset.predRels);
    }

    [Fact]
    public void FailsNamingTheSnapshotThatDoesNotParse()
    {
        var snapshots = twoWeeks();
        // Rewriting week2.xer with a bad header makes snapshots[0] the only failure, and its
        // message mentions the expected header.
        xer("week2.xer", new[] { "1 A Start TT_Mile" }, new string[0], header: "not an xer file");

        var result = DelayCalculation.loadDataset(appCtx, CancellationToken.None, snapshots);

        Assert.True(result.IsError);
        var failure = Assert.Single(result.ErrorValue.failures);
        Assert.Same(snapshots[0], failure.Item1);
        Assert.Contains("ERMHDR", failure.Item2.Item);
    }

    [Fact]
    public void NeedsTwoSnapshotsWithDistinctDataDates()
    {
        var snapshots = twoWeeks();
        Assert.ThrowsAny<Exception>(() => DelayCalculation.loadDataset(appCtx, CancellationToken.None, snapshots.Take(1).ToArray()));
        // One snapshot, or two that share a data date, throws instead of returning an error
        // result.
        Assert.ThrowsAny<Exception>(() => DelayCalculation.loadDataset(appCtx, CancellationToken.None,
            new[] { snapshots[0], snapshots[1] with { dataDate = week2 } }));
    }

    [Fact]
    public void ServesTheCacheUnlessItsCalendarModeDiffers()
    {
        var snapshots = twoWeeks();
        DelayCalculation.loadDataset(appCtx, CancellationToken.None, snapshots);
        // Same length and write time, so the same cache id, with another name in it.
        var writeTime = File.GetLastWriteTime(snapshots[1].file);
        // Begin and Opens have the same length, and restoring the write time keeps the ticks, so
        // the cache id does not change.
        File.WriteAllText(snapshots[1].file, File.ReadAllText(snapshots[1].file).Replace("Begin", "Opens"));
        File.SetLastWriteTime(snapshots[1].file, writeTime);
        string firstName() => DelayCalculation.loadDataset(appCtx, CancellationToken.None, snapshots).ResultValue.outputs[0].schedule.Activities.rawArrayUnsafe[0].Name;

        // The cached parse still answers with the old name.
        Assert.Equal("Begin", firstName());

        using (var connection = new SqliteConnection(appCtx.databaseMetadata.connectionString))
        {
            // Dapper opens the closed connection for the call. Both the column and the stored JSON
            // now say 7 instead of 0, so the next load reparses and the rows are written back with
            // 0.
            connection.Execute("UPDATE ParsedSchedule SET parseOptions = 7, output = replace(output, '\"parseOptions\":0', '\"parseOptions\":7')");
        }
        Assert.Equal("Opens", firstName());
        using (var connection = new SqliteConnection(appCtx.databaseMetadata.connectionString))
        {
            Assert.Equal(new long[] { 0, 0 }, connection.Query<long>("SELECT parseOptions FROM ParsedSchedule"));
        }
    }
}
