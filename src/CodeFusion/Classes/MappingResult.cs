/*
 * Holds one piece of a mapping: an optional auto-coding search result paired with an external
 * concept id, term type and order, and defines an enum that grades how an external concept
 * matched, from no match through conflicting multiple matches.
 */
namespace CodeFusion;

internal class SingleMappingPiece
{
  public OCT.NewIndex.AutoCodingSearchResult? TheAutoCodingSearchResult { get; set; }
  public string? ExternalEntityConceptId { get; set; }
  public string? ExternalEntityTermType { get; set; }
  public int Order { get; set; }
} // internal class SingleMappingPiece

public enum MappingMatchLevelEnum
{
  NoMatch,
  OtherMatch,
  GoodMatch,
  GoodMatch_MultiMatchUsingTheSimplest,
  GoodMatch_MultiMatchWithSingleSimpleMatch,
  ConflictingGoodMatch_MultipleFoundationMatchesForSameExternalConcept_SimpleFoundationConcepts,
  ConflictingGoodMatch_MultipleFoundationMatchesForSameExternalConcept_PostcoordinatedFoundationConcepts,
  ConflictingGoodMatch_MultipleFoundationMatchesForSameExternalConcept_MixedFoundationConcepts,
  ConflictingGoodMatch_SameFoundationMatchesMultipleExternalConcept,
  /// <summary>
  /// NotSet is last, so an unassigned field of this enum defaults to NoMatch (value 0), not NotSet.
  /// </summary>
  NotSet
} // public enum MappingMatchLevelEnum
