// Stand-in for the maker's OCT.ICD11 library: the released ICD-11 versions and URI helpers, from the content the proxy serves.
using System.Text.RegularExpressions;
using OCT.Base;
using OCT.ICD11.InputProxyServices;

namespace OCT.ICD11
{
    public static class ReleasedVersions
    {
        /// <summary>The release of that year, or null when there is none (an exception when throwIfNotFound).</summary>
        public static async Task<VersionInfo> GetVersionInfoByYear(int year, bool throwIfNotFound)
        {
            string releaseId = ICD11InputProxy.ResolveReleaseId(year.ToString());
            if (releaseId == null)
            {
                if (throwIfNotFound)
                {
                    throw new ArgumentException("There is no ICD-11 release of " + year);
                }

                return null;
            }

            return new VersionInfo(await new ICD11InputProxy(Path.GetTempPath()).GetReleaseAsync(releaseId));
        }
    }

    public class VersionInfo
    {
        private readonly ReleaseContent _content;

        public List<string> LinearizationIds { get; }
        public List<Language> Languages { get; }

        public VersionInfo(ReleaseContent content)
        {
            _content = content;
            LinearizationIds = content.Entities.Select(e => e.Classification).Distinct().ToList();
            Languages = content.LanguageCodes.Select(Language.GetLanguage).Where(l => l != null).ToList();
        }

        /// <summary>Languages in which every entity of the linearization has a title.</summary>
        public IEnumerable<Language> GetLanguagesForLinearization(string linearizationId) =>
            Languages.Where(l => TitledShare(linearizationId, l) == 1);

        /// <summary>Languages in which only some entities of the linearization have a title.</summary>
        public IEnumerable<Language> GetPrereleaseLanguagesForLinearization(string linearizationId) =>
            Languages.Where(l => TitledShare(linearizationId, l) is > 0 and < 1);

        private double TitledShare(string linearizationId, Language language)
        {
            var entities = _content.Entities.Where(e => e.Classification == linearizationId).ToList();
            return entities.Count == 0 ? 0 : (double)entities.Count(e => e.Entity.Titles.ContainsKey(language.Code)) / entities.Count;
        }
    }

    public static class ICD11Helper
    {
        /// <summary>Drops the release id from (each "&amp;"-joined part of) a linearization URI.</summary>
        public static string LinURIWithReleaseIdToLinURIWithoutReleaseId(string uri) =>
            uri == null ? null : Regex.Replace(uri, @"/release/11/\d{4}-\d{2}/", "/release/11/");
    }
}
