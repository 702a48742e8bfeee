namespace BracketEngine;

using System;
using System.Collections.Generic;

/// <summary>
/// Names the bracket lane a race belongs to.
/// </summary>
public static class BracketSlot
{
    public const string Winners = "winners";
    public const string Losers = "losers";
    /// <summary>
    /// This matches the slot string used for a single-race field in QualSpec.
    /// </summary>
    public const string GrandFinal = "grand-final";
    public const string ChaseTheAce = "chase-the-ace";
    public const string Filler = "filler";
}

public static class EliminationType
{
    public const string Single = "single";
    public const string Double = "double";
}

/// <summary>
/// The grand final format's value is the string "double-elimination", not "grand-final"; it must
/// not be confused with BracketSlot.GrandFinal.
/// </summary>
public static class FinalsFormat
{
    public const string GrandFinal = "double-elimination";
    public const string ChaseTheAce = "chase-the-ace";
}

/// <summary>
/// Identifies a format's shape, for code that branches on it.
/// </summary>
public static class FormatKinds
{
    public const string Elimination = "elimination";
    public const string Ladder = "ladder";
    public const string Mains = "mains";
    public const string Qualifier = "qualifier";
    /// <summary>
    /// The value is written as one word with no separator, unlike the other kinds.
    /// </summary>
    public const string MainsProgression = "mainsprogression";
}

public interface IRaceFormat
{
    /// <summary>The format name (<see cref="FormatKinds"/>).</summary>
    string Kind { get; }
    string LayoutKind { get; }
    /// <summary>The format serialised to JSON.</summary>
    string StateJson();
    IReadOnlyList<RaceView> Races();
    /// <summary>
    /// The placement lists pilots in finishing order.
    /// </summary>
    void ApplyPlacement(string raceId, IList<string> placement);
    /// <summary>
    /// When editing is refused, reason carries the cause.
    /// </summary>
    bool CanEditRace(string raceId, out string reason);
    void EditRace(string raceId, IList<string> placement);
    void ResetRace(string raceId);
    string Champion();
    bool IsComplete();
    IReadOnlyList<Standing> Standings();
}
