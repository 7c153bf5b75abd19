// Stand-in for the maker's OCT.ICD11.InputProxyServices: the client that downloads ICD-11 content from the ICD-11 API server.
// The "server" here is the data file icd11-release-<release id>.tsv shipped beside the executable (public ICD-11 facts);
// what it serves is kept in the run's cache folder, as the real client caches downloads, and read from there.
using OCT.Base;

namespace OCT.ICD11.InputProxyServices
{
    public class ICD11InputProxy
    {
        private const string FilePrefix = "icd11-release-";
        private readonly string _cacheDir;

        public ICD11InputProxy(string cacheDir)
        {
            _cacheDir = cacheDir;
        }

        /// <summary>The release ids that the server holds, oldest first.</summary>
        public static List<string> ServedReleaseIds() =>
            Directory.GetFiles(AppContext.BaseDirectory, FilePrefix + "*.tsv")
                .Select(f => Path.GetFileNameWithoutExtension(f).Substring(FilePrefix.Length)).Order().ToList();

        /// <summary>The release that the server serves for a version (a year or a release id; beta, orange and daily get the newest), or null.</summary>
        public static string ResolveReleaseId(string version)
        {
            var releaseIds = ServedReleaseIds();
            if (version is "beta" or "orange" or "daily")
            {
                return releaseIds.LastOrDefault();
            }

            return releaseIds.LastOrDefault(id => id == version || id.StartsWith(version + "-"));
        }

        /// <summary>The release's content: downloaded into the cache folder the first time, then read from there.</summary>
        public async Task<ReleaseContent> GetReleaseAsync(string releaseId)
        {
            string cached = Path.Combine(_cacheDir, FilePrefix + releaseId + ".tsv");
            if (!File.Exists(cached))
            {
                Directory.CreateDirectory(_cacheDir);
                string download = cached + "." + Guid.NewGuid() + ".part";
                File.Copy(Path.Combine(AppContext.BaseDirectory, FilePrefix + releaseId + ".tsv"), download);
                File.Move(download, cached, true);
                Console.WriteLine("Downloaded ICD-11 release " + releaseId + " into " + cached);
            }

            return new ReleaseContent(releaseId, await File.ReadAllLinesAsync(cached));
        }
    }

    /// <summary>One release as the server lists it: each entity with the classification that holds it (MMS, ICF or ICHI).</summary>
    public class ReleaseContent
    {
        public string ReleaseId { get; }
        public List<string> LanguageCodes { get; } = new();
        public List<(string Classification, OntologyEntity Entity)> Entities { get; } = new();

        public ReleaseContent(string releaseId, string[] lines)
        {
            ReleaseId = releaseId;
            var rows = lines.Where(l => l.Length > 0 && !l.StartsWith('#')).Select(l => l.Split('\t')).ToList();
            string[] header = rows[0];
            LanguageCodes.AddRange(header.Where(h => h.StartsWith("title_")).Select(h => h.Substring("title_".Length)));
            var uriByCode = rows.Skip(1).ToDictionary(r => r[1], r => r[2]);

            foreach (var row in rows.Skip(1))
            {
                var entity = new OntologyEntity { Code = row[1], Uri = row[2] };
                if (row[3] != "")
                {
                    entity.ParentUris.Add(uriByCode[row[3]]);
                }

                for (int c = 4; c < Math.Min(header.Length, row.Length); c++)
                {
                    if (row[c] == "")
                    {
                        continue;
                    }

                    if (header[c].StartsWith("title_"))
                    {
                        entity.Titles[header[c].Substring("title_".Length)] = row[c];
                    }
                    else
                    {
                        entity.OtherNames[header[c].Substring("other_names_".Length)] = row[c].Split('|').ToList();
                    }
                }

                Entities.Add((row[0], entity));
            }
        }
    }
}
