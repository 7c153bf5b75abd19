// Stand-in for the maker's OCT.InMemory library: the ICD-11 foundation held in memory.
using OCT.Base;
using OCT.ICD11.InputProxyServices;

namespace OCT.InMemory
{
    public class InMemoryOntology : IOntology
    {
        private readonly Dictionary<string, OntologyEntity> _entities;

        public string Id { get; }

        /// <summary>The foundation of a release: every entity that the release holds (postcoordinated combinations are not entities).</summary>
        public InMemoryOntology(ReleaseContent content)
        {
            Id = "foundation " + content.ReleaseId;
            _entities = content.Entities.Select(e => e.Entity).Where(e => !e.Uri.Contains('&')).ToDictionary(e => e.Uri);
        }

        public IEnumerable<OntologyEntity> Entities => _entities.Values;

        public OntologyEntity GetEntity(string uri) => _entities.GetValueOrDefault(uri);
    }
}
