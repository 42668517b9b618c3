/*
 * Unit tests for DelayCalculation's pure helpers: constraint encoding, actual-date offsets, the
 * advanced-feature check and cycle detection. Each call gets fixed times built from baseDate and a
 * small in-memory schedule, so every expected value can be worked out by hand.
 */
using System;
using System.Linq;
using Da;
using Microsoft.FSharp.Core;
using Primavera;
using UtilFs.Collections;
using Xunit;

public class DelayCalculationTests
{
    static readonly DateTime baseDate = new DateTime(2026, 1, 5, 8, 0, 0);
    /// <summary>
    /// This is sixty minutes after baseDate, the offset most expectations are built from.
    /// </summary>
    static readonly DateTime hourLater = baseDate.AddMinutes(60);

    /// <summary>
    /// The code doubles as the name, and absent dates become ValueNone, the value option that
    /// Activity takes.
    /// </summary>
    static Activity activity(string code, ActivityType type = ActivityType.TaskDependent, DateTime? start = null, DateTime? finish = null) =>
        new Activity(code, code, type,
            start.HasValue ? FSharpValueOption<DateTime>.NewValueSome(start.Value) : FSharpValueOption<DateTime>.ValueNone,
            finish.HasValue ? FSharpValueOption<DateTime>.NewValueSome(finish.Value) : FSharpValueOption<DateTime>.ValueNone);

    [Fact]
    public void MapActivityConstraintPacksMinutesAndType()
    {
        var noLate = FSharpValueOption<LateDateConstraint>.ValueNone;
        // The values fit minutes × 8 plus a type code: 60 × 8 = 480, then 1 for mandatory start, 2
        // for mandatory finish, 3 for start on and 4 for finish on.
        Assert.Equal(483, DelayCalculation.mapActivityConstraint(baseDate, ActivityConstraint.NewStartOn(hourLater)));
        Assert.Equal(484, DelayCalculation.mapActivityConstraint(baseDate, ActivityConstraint.NewFinishOn(hourLater)));
        Assert.Equal(481, DelayCalculation.mapActivityConstraint(baseDate, ActivityConstraint.NewMandatoryStart(hourLater)));
        Assert.Equal(482, DelayCalculation.mapActivityConstraint(baseDate, ActivityConstraint.NewMandatoryFinish(hourLater)));
        // Early-date constraints encode like their on-date counterparts: start on or after gives
        // 483 and finish on or after gives 484.
        Assert.Equal(483, DelayCalculation.mapActivityConstraint(baseDate,
            ActivityConstraint.NewEarlyDate(Tuple.Create(EarlyDateConstraint.NewStartOnOrAfter(hourLater), noLate))));
        Assert.Equal(484, DelayCalculation.mapActivityConstraint(baseDate,
            ActivityConstraint.NewEarlyDate(Tuple.Create(EarlyDateConstraint.NewFinishOnOrAfter(hourLater), noLate))));
        // When an early part is present, a late-date constraint is encoded from it, here 483, and
        // its own date does not show.
        Assert.Equal(483, DelayCalculation.mapActivityConstraint(baseDate, ActivityConstraint.NewLateDate(Tuple.Create(
            LateDateConstraint.NewStartOnOrBefore(baseDate), FSharpValueOption<EarlyDateConstraint>.NewValueSome(EarlyDateConstraint.NewStartOnOrAfter(hourLater))))));
        // A late date alone packs to 0, the same as no constraint, while as-late-as-possible packs
        // to 5 with no minutes.
        Assert.Equal(0, DelayCalculation.mapActivityConstraint(baseDate, ActivityConstraint.NewLateDate(Tuple.Create(
            LateDateConstraint.NewFinishOnOrBefore(hourLater), FSharpValueOption<EarlyDateConstraint>.ValueNone))));
        Assert.Equal(5, DelayCalculation.mapActivityConstraint(baseDate, ActivityConstraint.AsLateAsPossible));
        Assert.Equal(0, DelayCalculation.mapActivityConstraint(baseDate, ActivityConstraint.NoConstraint));
    }

    [Fact]
    public void ActualDatesInMinutesMarksMissingDates()
    {
        // Offsets count minutes after the 08:00 baseDate, so 09:00 and 10:00 give 60 and 120.
        Assert.Equal((60, 120), DelayCalculation.actualDatesInMinutes(baseDate, activity("A", start: hourLater, finish: hourLater.AddHours(1))));
        Assert.Equal((60, int.MaxValue), DelayCalculation.actualDatesInMinutes(baseDate, activity("A", start: hourLater)));
        Assert.Equal((int.MaxValue, int.MaxValue), DelayCalculation.actualDatesInMinutes(baseDate, activity("A")));
        // A finish with no start throws, and Assert.Throws requires the type to be exactly
        // System.Exception.
        Assert.Throws<Exception>(() => DelayCalculation.actualDatesInMinutes(baseDate, activity("A", finish: hourLater)));
    }

    /// <summary>
    /// Every feature defaults to off, and the arguments go to the record positionally in this
    /// order.
    /// </summary>
    static XerParser.AdvancedScheduleFeatureStats stats(int resourceDependent = 0, int externalRels = 0, int externalDates = 0,
        bool usesExternal = false, bool progressed = false, bool startToStartLag = false, bool lagCalendar = false) =>
        new XerParser.AdvancedScheduleFeatureStats(resourceDependent, externalRels, externalDates, usesExternal, progressed, startToStartLag, lagCalendar);

    [Fact]
    public void AdvancedFeaturesAreAcceptableOnlyWhenNoneIsUsed()
    {
        Assert.True(DelayCalculation.advancedFeaturesAreAcceptable(stats()));
        // usesExternal and externalRels are each acceptable alone but not together, and every
        // other feature makes the schedule unacceptable on its own.
        Assert.True(DelayCalculation.advancedFeaturesAreAcceptable(stats(usesExternal: true)));
        Assert.True(DelayCalculation.advancedFeaturesAreAcceptable(stats(externalRels: 2)));
        Assert.False(DelayCalculation.advancedFeaturesAreAcceptable(stats(usesExternal: true, externalRels: 2)));
        Assert.False(DelayCalculation.advancedFeaturesAreAcceptable(stats(resourceDependent: 1)));
        Assert.False(DelayCalculation.advancedFeaturesAreAcceptable(stats(externalDates: 1)));
        Assert.False(DelayCalculation.advancedFeaturesAreAcceptable(stats(progressed: true)));
        Assert.False(DelayCalculation.advancedFeaturesAreAcceptable(stats(startToStartLag: true)));
        Assert.False(DelayCalculation.advancedFeaturesAreAcceptable(stats(lagCalendar: true)));
    }

    /// <summary>A schedule whose activities have the given predecessor indexes, all finish to start.</summary>
    static Schedule schedule(Activity[] activities, params int[][] preds) =>
        new Schedule(new TypedIndexArray<Activity>(activities), new TypedIndexArray<Relationship[]>(
            preds.Select(p => p.Select(id => new Relationship(id, RelationshipType.FinishToStart)).ToArray()).ToArray()));

    [Fact]
    public void DetectCycleFindsLoopsOutsideMilestones()
    {
        var tasks = new[] { activity("A"), activity("B"), activity("C"), activity("D") };
        // A has no predecessors, B follows A, C follows A and B, and D follows C, so the graph is
        // acyclic and the result is None.
        Assert.True(DelayCalculation.detectCycle(schedule(tasks, new int[0], new[] { 0 }, new[] { 0, 1 }, new[] { 2 })).IsNone);

        // Giving B the predecessor D closes the loop B, C, D, and the reported path starts at B
        // and repeats it at the end.
        var loop = DelayCalculation.detectCycle(schedule(tasks, new int[0], new[] { 0, 3 }, new[] { 1 }, new[] { 2 }));
        Assert.True(loop.IsSome);
        Assert.Equal(new[] { "B", "C", "D", "B" }, loop.Value.Select(a => a.Code));

        var throughMilestone = new[] { activity("A"), activity("M", ActivityType.StartMilestone), activity("C") };
        // A follows C, M follows A and C follows M, which is a loop through the start milestone M
        // that detectCycle does not report.
        Assert.True(DelayCalculation.detectCycle(schedule(throughMilestone, new[] { 2 }, new[] { 0 }, new[] { 1 })).IsNone);
    }
}
