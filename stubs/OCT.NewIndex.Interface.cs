// Stand-in for the maker's OCT.NewIndex.Interface: the interface of a term index and its terms.
using OCT.Base;

namespace OCT.NewIndex.Interface
{
    /// <summary>How a term reaches its code: the entity's own, an ancestor's (the linearization does not hold the entity), or a postcoordinated combination.</summary>
    public enum MatchTypeEnum
    {
        None,
        Entity,
        AncestorEntity,
        Postcoordination
    }

    public class IndexTerm
    {
        public string Text { get; init; }
        public string[] Words { get; init; }
        public bool IsTitle { get; init; }
        public string FoundationURI { get; init; }
        public string Code { get; init; }
        public string LinearizationURI { get; init; }
        public MatchTypeEnum MatchType { get; init; }
        public bool IsExtension { get; init; }
        /// <summary>The foundation URIs of the entity and of all its ancestors.</summary>
        public HashSet<string> AncestorUris { get; init; }

        /// <summary>The words of a text, with case and punctuation set aside.</summary>
        public static string[] ToWords(string text) =>
            new string(text.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray())
                .Split(' ', StringSplitOptions.RemoveEmptyEntries);
    }

    public interface IIndex
    {
        IOntology Classification { get; }
        IReadOnlyList<IndexTerm> Terms { get; }
    }
}
