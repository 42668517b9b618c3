// Stand-in for the Primavera library (schedule types and an XER parser), which no registry serves:
// only the members this project calls.
namespace Primavera

open System
open System.Collections.Immutable
open System.Globalization
open System.Linq
open UtilFs.Collections

type ActivityType =
    | TaskDependent = 0
    | ResourceDependent = 1
    | LevelOfEffort = 2
    | StartMilestone = 3
    | FinishMilestone = 4
    | WbsSummary = 5

type RelationshipType =
    | FinishToStart = 0
    | StartToStart = 1
    | FinishToFinish = 2
    | StartToFinish = 3

type EarlyDateConstraint =
    | StartOnOrAfter of DateTime
    | FinishOnOrAfter of DateTime

type LateDateConstraint =
    | StartOnOrBefore of DateTime
    | FinishOnOrBefore of DateTime

type ActivityConstraint =
    | NoConstraint
    | StartOn of DateTime
    | FinishOn of DateTime
    | MandatoryStart of DateTime
    | MandatoryFinish of DateTime
    | EarlyDate of (EarlyDateConstraint * LateDateConstraint voption)
    | LateDate of (LateDateConstraint * EarlyDateConstraint voption)
    | AsLateAsPossible

type Activity =
    { Code: string
      Name: string
      ActivityType: ActivityType
      ActualStart: DateTime voption
      ActualFinish: DateTime voption }

/// PredActId is the predecessor's index in Schedule.Activities.
type Relationship = { PredActId: int; RelType: RelationshipType }

/// Predecessors is indexed like Activities: the relationships into each activity.
type Schedule =
    { Activities: TypedIndexArray<Activity>
      Predecessors: TypedIndexArray<Relationship[]> }

type LoadFailure = ParseError of string

module XerParser =
    type CalendarMode = FullCalendarData = 0

    type Options =
        { hydrateSortedValues: bool
          calendarMode: CalendarMode }

    type AdvancedScheduleFeatureStats =
        { NumResourceDependentActivities: int
          NumExternalRelationships: int
          NumActivitiesWithExternalStartOrFinish: int
          UsesExternalRelationships: bool
          UsesNonstandardProgressedSchedulingMode: bool
          UsesNonstandardStartToStartLagMode: bool
          UsesNonstandardLagCalendarMode: bool }

    type Output = { parseOptions: int; schedule: Schedule }

    exception private XerError of string

    let private activityTypes =
        dict [ "TT_Task", ActivityType.TaskDependent
               "TT_Rsrc", ActivityType.ResourceDependent
               "TT_LOE", ActivityType.LevelOfEffort
               "TT_Mile", ActivityType.StartMilestone
               "TT_FinMile", ActivityType.FinishMilestone
               "TT_WBS", ActivityType.WbsSummary ]

    let private relationshipTypes =
        dict [ "PR_FS", RelationshipType.FinishToStart
               "PR_SS", RelationshipType.StartToStart
               "PR_FF", RelationshipType.FinishToFinish
               "PR_SF", RelationshipType.StartToFinish ]

    let private lookup (table: Collections.Generic.IDictionary<string, 'v>) what (key: string) =
        match table.TryGetValue key with
        | true, value -> value
        | _ -> raise (XerError(sprintf "unknown %s '%s'" what key))

    let private date (text: string) =
        if text = "" then
            ValueNone
        else
            match DateTime.TryParseExact(text, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None) with
            | true, value -> ValueSome value
            | _ -> raise (XerError(sprintf "unreadable date '%s'" text))

    /// The rows of one table's lines (%F, then %R lines), each as a map from field name to value.
    let private readRows (lines: string[]) =
        let fields = if lines.Length > 0 && lines.[0].StartsWith "%F" then lines.[0].Split('\t').[1..] else [||]
        [| for line in lines do
               if line.StartsWith "%R" then
                   let values = line.Split('\t').[1..]
                   yield fields |> Array.mapi (fun i f -> f, (if i < values.Length then values.[i] else "")) |> Map.ofArray |]

    /// Parses XER text into a schedule of its TASK and TASKPRED tables. Sorted values are not kept.
    let parse
        (text: string)
        (maxDegreeOfParallelism: int)
        (skippedTables: ImmutableHashSet<string>)
        (hydrateSortedValues: bool)
        (calendarMode: CalendarMode)
        : Result<Output, LoadFailure> =
        try
            let lines = text.Split('\n') |> Array.map (fun l -> l.TrimEnd('\r'))
            if not (lines.[0].StartsWith "ERMHDR") then raise (XerError "no ERMHDR line")
            let starts = [| for i in 0 .. lines.Length - 1 do if lines.[i].StartsWith "%T" then yield i |]
            let tables =
                (Array.zip starts (Array.append starts.[1..] [| lines.Length |]))
                    .AsParallel()
                    .WithDegreeOfParallelism(max 1 maxDegreeOfParallelism)
                    .Select(fun (start, next) -> lines.[start].Split('\t').[1].Trim(), start, next)
                    .Where(fun (name, _, _) -> not (skippedTables.Contains name))
                    .Select(fun (name, start, next) -> name, readRows lines.[start + 1 .. next - 1])
                    .ToDictionary(fst, snd)
            let tasks =
                match tables.TryGetValue "TASK" with
                | true, rows -> rows
                | _ -> raise (XerError "no TASK table")
            let indexByTaskId = tasks |> Array.mapi (fun i row -> row.["task_id"], i) |> dict
            let activities =
                tasks
                |> Array.map (fun row ->
                    { Code = row.["task_code"]
                      Name = row.["task_name"]
                      ActivityType = lookup activityTypes "task_type" row.["task_type"]
                      ActualStart = date row.["act_start_date"]
                      ActualFinish = date row.["act_end_date"] })
            let predecessors = Array.init activities.Length (fun _ -> ResizeArray<Relationship>())
            let index taskId = lookup indexByTaskId "task_id" taskId
            match tables.TryGetValue "TASKPRED" with
            | true, rows ->
                for row in rows do
                    predecessors.[index row.["task_id"]].Add(
                        { PredActId = index row.["pred_task_id"]
                          RelType = lookup relationshipTypes "pred_type" row.["pred_type"] })
            | _ -> ()
            Ok
                { parseOptions = int calendarMode
                  schedule =
                    { Activities = TypedIndexArray activities
                      Predecessors = TypedIndexArray(predecessors |> Array.map (fun p -> p.ToArray())) } }
        with XerError message ->
            Error(ParseError message)

namespace Primavera.Helpers

open System.IO.MemoryMappedFiles
open System.Runtime.CompilerServices

[<Extension>]
type MemoryMappedViewAccessorExtensions =
    /// Reads length bytes from offset 0, one character per byte.
    [<Extension>]
    static member readString(accessor: MemoryMappedViewAccessor, length: int) =
        let bytes = Array.zeroCreate<byte> length
        accessor.ReadArray(0L, bytes, 0, length) |> ignore
        System.Text.Encoding.Latin1.GetString bytes
