// Loads XER snapshots through the parse cache and prints what the library finds in them:
//   dotnet run --project example -- <cache.db> <file.xer> <yyyy-MM-dd> [<file.xer> <yyyy-MM-dd> ...]
using System.Globalization;
using Da;

// Arguments are the cache database path followed by file and date pairs, so the count must be odd
// and at least three; exit code 2 marks a usage error.
if (args.Length < 3 || args.Length % 2 == 0)
{
    Console.Error.WriteLine("usage: <cache.db> <file.xer> <yyyy-MM-dd> [<file.xer> <yyyy-MM-dd> ...]");
    return 2;
}

// Pair i takes its file from args[2i+1] and its date from args[2i+2], so five arguments give two
// snapshots.
var snapshots = Enumerable.Range(0, args.Length / 2).Select(i =>
{
    // ParseExact throws FormatException on anything but yyyy-MM-dd, which ends the program.
    var dataDate = DateTime.ParseExact(args[2 * i + 2], "yyyy-MM-dd", CultureInfo.InvariantCulture);
    return new SnapshotToLoad(args[2 * i + 1], dataDate, dataDate);
}).ToArray();
var appCtx = new Types.ApplicationContext(new Types.DatabaseMetadata($"Data Source={args[0]}"));

var result = DelayCalculation.loadDataset(appCtx, CancellationToken.None, snapshots);
if (result.IsError)
{
    foreach (var (snapshot, failure) in result.ErrorValue.failures)
    {
        Console.WriteLine($"{snapshot.file}: {failure}");
    }
    return 1;
}

var dataset = result.ResultValue;
for (var i = 0; i < dataset.snapshots.Length; i++)
{
    // Snapshots and outputs share positions in data date order, so outputs[i] is the parse of
    // snapshots[i].
    var schedule = dataset.outputs[i].schedule;
    var cycle = DelayCalculation.detectCycle(schedule);
    Console.WriteLine($"{dataset.snapshots[i].dataDate:yyyy-MM-dd} {dataset.snapshots[i].file}: " +
        $"{schedule.Activities.rawArrayUnsafe.Length} activities, " +
        (cycle.IsSome ? "cycle " + string.Join(" <- ", cycle.Value.Select(a => a.Code)) : "no cycle"));
}
Console.WriteLine($"unified: {dataset.actCodes.Length} activities, {dataset.predRels.Length} relationships");

// Offsets are counted from the earliest data date.
var baseDate = dataset.snapshots[0].dataDate;
// int.MaxValue marks a missing actual date and prints as a dash.
string minutes(int value) => value == int.MaxValue ? "-" : value.ToString();
// Only the latest snapshot's activities are listed.
foreach (var activity in dataset.outputs[^1].schedule.Activities.rawArrayUnsafe)
{
    var (start, finish) = DelayCalculation.actualDatesInMinutes(baseDate, activity);
    Console.WriteLine($"{activity.Code}: actual start {minutes(start)}, actual finish {minutes(finish)} minutes after {baseDate:yyyy-MM-dd}");
}
return 0;
