/*
 * Declares three match outcomes: Matched, New and Ambiguous.
 */
namespace MiriTo.Sync.Core.Matching;

public enum MatchKind { Matched, New, Ambiguous }
