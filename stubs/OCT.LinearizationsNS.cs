// Stand-in for the maker's OCT.LinearizationsNS library: an ICD-11 linearization (MMS, ICF, ICHI) over the foundation.
using OCT.Base;
using OCT.ICD11.InputProxyServices;

namespace OCT.LinearizationsNS
{
    public interface ILinearization : IOntology
    {
        IOntology Foundation { get; }
        /// <summary>The linearization URI, with its release id, of a foundation URI.</summary>
        string GetLinearizationUri(string foundationUri);
        /// <summary>Whether the entity is an extension code (chapter X), which only qualifies a stem code.</summary>
        bool IsExtension(OntologyEntity entity);
    }

    public class Linearization : ILinearization
    {
        private readonly Dictionary<string, OntologyEntity> _entities;

        public string LinearizationId { get; }
        public string ReleaseId { get; }
        public IOntology Foundation { get; }
        public string Id => LinearizationId + " " + ReleaseId;

        /// <summary>The entities (with their codes) and the combination index terms that the release lists under the linearization.</summary>
        public Linearization(IOntology foundation, ReleaseContent content, string linearizationId)
        {
            Foundation = foundation;
            LinearizationId = linearizationId;
            ReleaseId = content.ReleaseId;
            _entities = content.Entities.Where(e => e.Classification == linearizationId).ToDictionary(e => e.Entity.Uri, e => e.Entity);
        }

        public IEnumerable<OntologyEntity> Entities => _entities.Values;

        public OntologyEntity GetEntity(string uri) => _entities.GetValueOrDefault(uri);

        public string GetLinearizationUri(string foundationUri) =>
            foundationUri.Replace("/entity/", "/release/11/" + ReleaseId + "/" + LinearizationId.ToLower() + "/");

        public bool IsExtension(OntologyEntity entity) => entity.Code.StartsWith('X');
    }
}
