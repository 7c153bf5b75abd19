/*
 * Loads an ICD-11 release and builds the term index and auto-coder for the requested version,
 * language and source classification, storing them in static fields of Program. A repeated request
 * with the same version, language code and source returns early and reuses what is already loaded.
 * The source is either the foundation ontology itself or a linearization built over it from the
 * same release content. The active keys are set only after every step succeeds, so a failed load
 * is not mistaken for a loaded one on the next call.
 */
using OCT.ICD11.InputProxyServices;
using OCT.InMemory;
using OCT.LinearizationsNS;
using OCT.NewIndex;

namespace CodeFusion
{
    partial class Program
    {
        private static async Task LoadClassificationAndIndex(CodeFusionParams parameters)
        {
            // The key joins version and language code; the source classification is compared
            // separately.
            string indexName = parameters.Version + " " + parameters.Lang.Code;
            if (activeIndex == indexName && activeSourceName == parameters.SourceClassification)
            {
                Console.WriteLine("Using the loaded " + activeSourceName + " index (" + activeIndex + ")");
                return;
            }

            string releaseId = ICD11InputProxy.ResolveReleaseId(parameters.Version);
            // An unknown version is thrown as an exception when the web host is running, otherwise
            // it goes to ExitWithMessage.
            if (releaseId == null)
            {
                string message = "Version " + parameters.Version + " is not available. Available releases: " + string.Join(", ", ICD11InputProxy.ServedReleaseIds());
                if (_appLifetime != null)
                {
                    throw new InvalidOperationException(message); // the web UI reports it and keeps running
                }

                ExitWithMessage(message, parameters.ExitWhenFinished);
            }

            Console.WriteLine("Loading ICD-11 release " + releaseId + " (cache folder: " + parameters.CacheDir + ")");
            var content = await new ICD11InputProxy(parameters.CacheDir).GetReleaseAsync(releaseId);
            _foundation = new InMemoryOntology(content);
            classification = parameters.SourceClassification == "foundation"
                ? _foundation
                : new Linearization(_foundation, content, parameters.SourceClassification);

            // One repository is created on first use and kept across later loads.
            _theIndexRep ??= new SharedIndexRepository();
            _theIndex = _theIndexRep.GetIndex(classification, parameters.Lang);
            autoCoder = new AutoCoding(_theIndex);
            Console.WriteLine("Loaded the " + parameters.SourceClassification + " index in " + parameters.Lang.LanguageName + ": " + _theIndex.Terms.Count + " terms");

            activeIndex = indexName;
            activeSourceName = parameters.SourceClassification;
        }
    }
}
