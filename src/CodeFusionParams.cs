/*
 * Holds the settings for one run: input file layout, which release, language and source
 * classification to load, the release cache folder, and matching and output options.
 */
using OCT.Base;

namespace CodeFusion
{
    public class CodeFusionParams
    {
        public string InputFileName { get; set; }
        public bool FileContainsHeader { get; set; }
        public int ColNoLabel { get; set; }
        public string Version { get; set; }
        /// <summary>
        /// The value "foundation" selects the foundation ontology itself; any other value is passed
        /// on as a linearization name.
        /// </summary>
        public string SourceClassification { get; set; }
        public Language Lang { get; set; }
        public bool UseFreePostcoordinationMatching { get; set; }
        public bool MappingMode { get; set; }
        public int IdColumnNo { get; set; }
        public int TermTypeColumnNo { get; set; }
        public bool ExitWhenFinished { get; set; }
        public List<string> SubtreeFilter { get; set; }
        public string CacheDir { get; set; }
        public double MatchThreshold { get; set; }
        public bool IncludeScoreInOutput { get; set; }
    }
}
