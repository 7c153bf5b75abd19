// Stand-in for the maker's OCT.Base library: languages, ontology entities and the ontology interface, as CodeFusion calls them.
namespace OCT.Base
{
    public class Language
    {
        public string Code { get; }
        public string LanguageName { get; }

        private Language(string code, string languageName)
        {
            Code = code;
            LanguageName = languageName;
        }

        public static readonly Language EN = new("en", "English");

        private static readonly Language[] _all =
        [
            new("ar", "Arabic"), new("cs", "Czech"), EN, new("es", "Spanish"), new("fr", "French"), new("kk", "Kazakh"),
            new("pt", "Portuguese"), new("ru", "Russian"), new("tr", "Turkish"), new("uz", "Uzbek"), new("zh", "Chinese")
        ];

        /// <summary>The ICD-11 language with this code, or null.</summary>
        public static Language GetLanguage(string code) => _all.FirstOrDefault(l => l.Code == code);
    }

    public class OntologyEntity
    {
        /// <summary>The foundation URI; URIs joined by "&amp;" for a postcoordinated combination.</summary>
        public string Uri { get; init; }
        /// <summary>The code in a linearization; null in the foundation.</summary>
        public string Code { get; init; }
        public List<string> ParentUris { get; } = new();
        /// <summary>Language code to title.</summary>
        public Dictionary<string, string> Titles { get; } = new();
        /// <summary>Language code to the entity's other names (index terms).</summary>
        public Dictionary<string, List<string>> OtherNames { get; } = new();
    }

    public interface IOntology
    {
        /// <summary>Tells the ontology from the others: what it is and its release.</summary>
        string Id { get; }
        IEnumerable<OntologyEntity> Entities { get; }
        /// <summary>The entity with this URI, or null.</summary>
        OntologyEntity GetEntity(string uri);
    }
}
