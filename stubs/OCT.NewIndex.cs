// Stand-in for the maker's OCT.NewIndex library: term indexes per classification and language, and the matching of free text against them.
using System.Collections.Concurrent;
using OCT.Base;
using OCT.LinearizationsNS;
using OCT.NewIndex.Interface;

namespace OCT.NewIndex
{
    /// <summary>Ordered from the weakest to the strongest.</summary>
    public enum MatchLevelEnum
    {
        NoMatch,
        PartialMatch,
        Impreciseness,
        ExactMatch
    }

    public class AutoCodingSearchResult
    {
        public string SearchText { get; set; }
        public MatchLevelEnum MatchLevel { get; set; }
        public double MatchScore { get; set; }
        public string MatchingText { get; set; }
        public bool IsTitle { get; set; }
        public MatchTypeEnum MatchType { get; set; }
        public string FoundationURI { get; set; }
        public string TheCode { get; set; }
        public string LinearizationURI { get; set; }
    }

    /// <summary>The indexes built so far, one per classification and language, shared by later runs.</summary>
    public class SharedIndexRepository
    {
        private readonly ConcurrentDictionary<string, SingleIndex> _indexes = new();

        public SingleIndex GetIndex(IOntology classification, Language language) =>
            _indexes.GetOrAdd(classification.Id + " " + language.Code, _ => new SingleIndex(classification, language));
    }

    /// <summary>The titles and other names of a classification's entities in one language; read-only once built.</summary>
    public class SingleIndex : IIndex
    {
        private readonly List<IndexTerm> _terms = new();

        public IOntology Classification { get; }
        public Language Language { get; }
        public IReadOnlyList<IndexTerm> Terms => _terms;

        public SingleIndex(IOntology classification, Language language)
        {
            Classification = classification;
            Language = language;
            var linearization = classification as ILinearization;
            var foundation = linearization?.Foundation ?? classification;

            foreach (var entity in foundation.Entities)
            {
                var ancestors = SelfAndAncestors(foundation, entity);
                // In a linearization, an entity that it does not hold is coded with its nearest ancestor that it holds
                var coded = linearization == null ? entity : ancestors.Select(linearization.GetEntity).FirstOrDefault(e => e != null);
                if (coded != null)
                {
                    AddTerms(entity, coded, coded == entity ? MatchTypeEnum.Entity : MatchTypeEnum.AncestorEntity, linearization, ancestors);
                }
            }

            foreach (var combination in linearization?.Entities.Where(e => e.Uri.Contains('&')) ?? [])
            {
                AddTerms(combination, combination, MatchTypeEnum.Postcoordination, linearization, SelfAndAncestors(foundation, combination));
            }
        }

        private void AddTerms(OntologyEntity named, OntologyEntity coded, MatchTypeEnum matchType, ILinearization linearization, List<string> ancestors)
        {
            var names = named.OtherNames.GetValueOrDefault(Language.Code, new()).Select(n => (Text: n, IsTitle: false)).ToList();
            if (named.Titles.TryGetValue(Language.Code, out var title))
            {
                names.Insert(0, (title, true));
            }

            foreach (var name in names)
            {
                _terms.Add(new IndexTerm
                {
                    Text = name.Text,
                    Words = IndexTerm.ToWords(name.Text),
                    IsTitle = name.IsTitle,
                    FoundationURI = named.Uri,
                    Code = coded.Code,
                    LinearizationURI = linearization?.GetLinearizationUri(coded.Uri),
                    MatchType = matchType,
                    IsExtension = linearization != null && linearization.IsExtension(coded),
                    AncestorUris = ancestors.ToHashSet()
                });
            }
        }

        /// <summary>The entity's URI, then those of its ancestors, nearest first.</summary>
        private static List<string> SelfAndAncestors(IOntology foundation, OntologyEntity entity)
        {
            var uris = new List<string> { entity.Uri };
            for (int i = 0; i < uris.Count; i++)
            {
                var current = i == 0 ? entity : foundation.GetEntity(uris[i]);
                uris.AddRange(current?.ParentUris.Where(p => !uris.Contains(p)).Distinct() ?? []);
            }

            return uris;
        }
    }

    public class AutoCoding
    {
        private readonly IIndex _index;

        public AutoCoding(IIndex index)
        {
            _index = index;
        }

        /// <summary>
        /// The index term(s) that best match the text: the stem term with the best level and score under the subtree filter (null: all), then,
        /// with free postcoordination in a linearization, up to maxExtensions extension codes for the words that the stem leaves unmatched.
        /// </summary>
        public AutoCodingSearchResult GetBestMatch(string text, List<string> subtreeFilter, bool useFreePostcoordinationMatching, int maxExtensions, double matchThreshold)
        {
            string[] words = IndexTerm.ToWords(text);
            Candidate best = null;
            foreach (var term in _index.Terms.Where(t => !t.IsExtension && (subtreeFilter == null || subtreeFilter.Any(t.AncestorUris.Contains))))
            {
                var candidate = new Candidate(words, [term], matchThreshold);
                if (best == null || candidate.CompareTo(best) > 0)
                {
                    best = candidate;
                }
            }

            for (int added = 0; best != null && useFreePostcoordinationMatching && _index.Classification is ILinearization && added < maxExtensions; added++)
            {
                var combination = _index.Terms.Where(t => t.IsExtension && !best.Terms.Contains(t))
                    .Select(t => new Candidate(words, [.. best.Terms, t], matchThreshold))
                    .MaxBy(c => c.Score);
                if (combination == null || combination.Score <= best.Score)
                {
                    break;
                }

                best = combination;
            }

            var result = new AutoCodingSearchResult { SearchText = text, MatchScore = best?.Score ?? 0, MatchLevel = best?.Level ?? MatchLevelEnum.NoMatch };
            if (result.MatchLevel != MatchLevelEnum.NoMatch)
            {
                result.MatchingText = string.Join(" & ", best.Terms.Select(t => t.Text));
                result.IsTitle = best.Terms[0].IsTitle;
                result.MatchType = best.Terms.Count > 1 ? MatchTypeEnum.Postcoordination : best.Terms[0].MatchType;
                result.FoundationURI = string.Join("&", best.Terms.Select(t => t.FoundationURI));
                if (_index.Classification is ILinearization)
                {
                    result.TheCode = string.Join("&", best.Terms.Select(t => t.Code));
                    result.LinearizationURI = string.Join("&", best.Terms.Select(t => t.LinearizationURI));
                }
            }

            return result;
        }

        /// <summary>Terms scored against the text's words: a Dice score over the shared words, a word with a small difference counting 0.9.</summary>
        private class Candidate
        {
            public List<IndexTerm> Terms { get; }
            public double Score { get; }
            public MatchLevelEnum Level { get; }

            public Candidate(string[] words, List<IndexTerm> terms, double matchThreshold)
            {
                Terms = terms;
                var termWords = terms.SelectMany(t => t.Words).ToList();
                var unusedTermWords = new List<string>(termWords);
                var unmatched = new List<string>();
                double shared = 0;
                foreach (var word in words)
                {
                    if (unusedTermWords.Remove(word))
                    {
                        shared++;
                    }
                    else
                    {
                        unmatched.Add(word);
                    }
                }

                foreach (var word in unmatched.ToList())
                {
                    var near = unusedTermWords.FirstOrDefault(t => DifferByOneLetter(word, t));
                    if (near != null)
                    {
                        unusedTermWords.Remove(near);
                        unmatched.Remove(word);
                        shared += 0.9;
                    }
                }

                Score = words.Length + termWords.Count == 0 ? 0 : Math.Round(2 * shared / (words.Length + termWords.Count), 3);
                if (words.SequenceEqual(termWords))
                {
                    Level = MatchLevelEnum.ExactMatch;
                }
                else if (Score < matchThreshold)
                {
                    Level = MatchLevelEnum.NoMatch;
                }
                else
                {
                    Level = unmatched.Count == 0 && unusedTermWords.Count == 0 ? MatchLevelEnum.Impreciseness : MatchLevelEnum.PartialMatch;
                }
            }

            /// <summary>Level first, then score, then a title before another name.</summary>
            public int CompareTo(Candidate other) =>
                Level != other.Level ? Level.CompareTo(other.Level)
                : Score != other.Score ? Score.CompareTo(other.Score)
                : Terms[0].IsTitle.CompareTo(other.Terms[0].IsTitle);

            /// <summary>Words of four letters or more that one insertion, deletion or substitution makes the same.</summary>
            private static bool DifferByOneLetter(string a, string b)
            {
                if (a.Length < 4 || b.Length < 4 || Math.Abs(a.Length - b.Length) > 1)
                {
                    return false;
                }

                int i = 0;
                while (i < a.Length && i < b.Length && a[i] == b[i])
                {
                    i++;
                }

                return a.Substring(Math.Min(a.Length, i + (a.Length >= b.Length ? 1 : 0))) == b.Substring(Math.Min(b.Length, i + (b.Length >= a.Length ? 1 : 0)));
            }
        }
    }
}
