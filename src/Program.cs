/*
 * Runs CodeFusion either as a console batch job or as a local web server, matching the label in
 * one column of each row of an .xlsx or tab-separated .txt file against a classification and
 * writing the results after the source columns. The console path reads settings in Main and
 * ReadParameters, then calls LoadClassificationAndIndex, PrepareOutputFiles, Match and, in mapping
 * mode, GenerateMap in that order, all sharing the static fields of this class. In web mode,
 * ServerEndpoints serves a page and JSON endpoints, and POST /api/process runs the same four steps
 * on a background task. Only one run is allowed at a time because runs share those statics.
 * Console output is mirrored to browsers through ConsoleCapture as server-sent events, and
 * progress is read from ProgressTracker. The server stops itself after its last page disconnects,
 * after a completed run, or after ten minutes without progress polling.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using ClosedXML.Excel;
using ExcelBuilderNS;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.Configuration;
using OCT.Base;
using OCT.ICD11;
using OCT.ICD11.InputProxyServices;
using OCT.InMemory;
using OCT.LinearizationsNS;
using OCT.NewIndex;
using OCT.NewIndex.Interface;

namespace CodeFusion
{
    partial class Program
    {
        private static SharedIndexRepository _theIndexRep;
        private static InMemoryOntology _foundation;
        private static SingleIndex _theIndex;
        /// <summary>
        /// Label matcher used by Match through GetBestMatch for every non-empty label. Match reads
        /// it without a null check, so it must be set before Match runs.
        /// </summary>
        private static AutoCoding autoCoder;
        private static IConfigurationRoot configuration;
        /// <summary>
        /// Result grid with one row per data row of the input, header excluded. For .txt input it
        /// holds the source columns followed by the output columns. For .xlsx input it holds only
        /// the output columns, since the source values stay in the worksheet.
        /// </summary>
        private static string[,] allData;
        /// <summary>
        /// Derived from the input path: for "in.xlsx", outFn is "in-checked.xlsx" and mappingFN is
        /// "in-mapping.txt". The progress endpoint hands both back once a run completes.
        /// </summary>
        private static string outFn;
        private static string mappingFN;
        /// <summary>
        /// Chooses between the worksheet path and the text-file path in PrepareOutputFiles and
        /// Match. PrepareOutputFiles resets it at the start of each run.
        /// </summary>
        private static bool isExcelFile = false;
        private static StreamWriter outputStream = null;
        private static IXLWorksheet theWorkSheet = null;
        /// <summary>
        /// sourceColumnCount is the input's column count: the worksheet's column count for Excel,
        /// or the tab-separated fields of the first line for text. Output columns are written after
        /// it. columnCount, used for text input, is that count plus the output columns.
        /// </summary>
        private static int sourceColumnCount = 0, columnCount = 0;
        /// <summary>
        /// 1 when the input has a header row, otherwise 0. Data row i of allData is file line i +
        /// startRow and, for Excel, worksheet row i + startRow + 1, because worksheet rows are
        /// 1-based.
        /// </summary>
        private static int startRow = 0;
        private static XLWorkbook theWorkbook = null;
        /// <summary>
        /// Mapping-mode results indexed by data row number, so the parallel loop can store each row
        /// in its own slot without locking. Rows with an empty label leave a null slot, which the
        /// grouping step skips.
        /// </summary>
        private static SingleMappingPiece[] _allMatches;
        /// <summary>
        /// outputColumnsCount counts the result columns that Match writes per row, and
        /// columnHeaders names them in the same order. Both are built together in
        /// PrepareOutputFiles and must stay in step with the write order in Match.
        /// </summary>
        private static int outputColumnsCount = 0;
        private static List<string> columnHeaders = new List<string>();
        /// <summary>
        /// _conceptMatchDictionary groups mapping results by external concept id.
        /// _reverseMapDictionary groups every result that matched at any level by its FoundationURI
        /// string, so GenerateMap can find other concepts that landed on the same URI.
        /// </summary>
        private static Dictionary<string, List<SingleMappingPiece>> _conceptMatchDictionary = new Dictionary<string, List<SingleMappingPiece>>();
        private static Dictionary<string,List<SingleMappingPiece>> _reverseMapDictionary = new Dictionary<string, List<SingleMappingPiece>>();
        private static OCT.Base.IOntology classification;
        private static ConsoleCapture consoleCapture = null;
        private static string webUIInstanceId = null; // Generated on each startup to detect server restarts
        private static ProgressTracker progressTracker = new ProgressTracker();
        private static string customCodeFusionFilesFolder = null; // Custom folder path for files

        private static string activeIndex = null;
        private static string activeSourceName = null;

        // Idle timeout management
        private static DateTime _lastActivityTime = DateTime.Now;
        private static readonly TimeSpan IdleTimeout = TimeSpan.FromMinutes(10); // 10 minute idle timeout
        /// <summary>
        /// Calls CheckIdleTimeout once a minute in web UI mode; the first check runs one minute
        /// after start.
        /// </summary>
        private static System.Threading.Timer _idleTimer;
        /// <summary>
        /// Guards _lastActivityTime, which the timer thread reads while request threads write it.
        /// </summary>
        private static readonly object _activityLock = new object();
        /// <summary>
        /// Set in RunWebUI and used to stop the web host from the timer, page-close and progress
        /// paths. It stays null in console mode, hence the ?. calls.
        /// </summary>
        private static Microsoft.Extensions.Hosting.IHostApplicationLifetime _appLifetime;

        // Tracks connected browser log pages (connect = open, disconnect = closed)
        private static int _connectedPages = 0;
        /// <summary>
        /// True from the moment POST /api/process accepts a run until its background task ends,
        /// including GenerateMap. While true it blocks a second run and holds off shutdown. It is
        /// volatile so the timer and request threads see the latest value.
        /// </summary>
        private static volatile bool _isProcessing = false;
        /// <summary>
        /// Time a page has to reconnect after the last one disconnects, for example on a reload,
        /// before ShutdownIfWebUIClosed stops the server.
        /// </summary>
        private static readonly TimeSpan PageCloseGracePeriod = TimeSpan.FromSeconds(10);

        // P/Invoke declarations for console window management
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();

        /// <summary>
        /// Fills the array with the ids of processes attached to the current console and returns
        /// how many there are. MinimizeOwnConsoleWindow only needs to know whether that count is 1.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern uint GetConsoleProcessList(uint[] processList, uint processCount);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Entry point. It turns bare flags into key/value pairs, builds the configuration, and
        /// either starts the web UI or runs the console pipeline once. ExitWithMessage ends the
        /// process on any bad setting, so steps after a failed check are never reached.
        /// </summary>
        async static Task Main(string[] args)
        {
            Console.WriteLine("\r\nVersion: " + CodeFusionVersion.TheVersion + "\t\t" + CodeFusionVersion.ShortGitCommit);
            // --help is checked on the raw arguments and only opens the documentation URL through
            // the shell; no configuration is read.
            if (args.Contains("--help"))
            {
                Process.Start(new ProcessStartInfo()
                {
                    FileName = CodeFusionVersion.DocumentationUrl,
                    UseShellExecute = true
                });
                Console.WriteLine("CodeFusion documentation page is opened in your web browser (" + CodeFusionVersion.DocumentationUrl + ")");
                return;
            }

            // Treat arguments without the = sufficiently, so that the user doesn't have to add "true".
            // "--ui" turns into "--ui=true"
            List<string> finalArgs = new();

            // Example: "--ui --inputFile in.txt" becomes "--ui true --inputFile in.txt", and a
            // trailing "--ui" becomes "--ui true". The first branch handles the last argument, so
            // the second branch's look at args[a + 1] always has a next element.
            for (int a = 0; a < args.Length; a++)
            {
                if (a == args.Length - 1 && args[a].StartsWith("--"))
                {
                    finalArgs.Add(args[a]);
                    finalArgs.Add("true");
                }
                else if (args[a].StartsWith("--") && args[a + 1].StartsWith("--"))
                {
                    finalArgs.Add(args[a]);
                    finalArgs.Add("true");
                }
                else
                {
                    finalArgs.Add(args[a]);
                }
            }

            // parameters.json is looked for next to the executable, not in the current directory.
            string exeDirectory = System.IO.Path.GetDirectoryName(AppContext.BaseDirectory);
            string parametersFilePath = System.IO.Path.Combine(exeDirectory, "parameters.json");

            Console.WriteLine("CodeFusion started");
            Console.WriteLine("Using parameters file at " + parametersFilePath);

            // Check for parameters file in /app/CodeFusionFiles (Docker volume mount)
            string dockerParametersFile = "/app/CodeFusionFiles/parameters.json";
            // This check only logs. The Docker file is added to the configuration below either
            // way, because it is optional.
            if (IsRunningInDocker() && System.IO.File.Exists(dockerParametersFile))
            {
                Console.WriteLine("Running in Docker and found parameters provided in mounted volume: " + dockerParametersFile);
            }

            // Later providers override earlier ones. Command-line values win over user secrets,
            // which win over the Docker volume file, which wins over the file next to the
            // executable. Both JSON files are optional, so a run can be configured by the command
            // line alone.
            try
            {
                // Build configuration: command line first, then Docker volume, then parameters.json
                configuration = new ConfigurationBuilder()
                    .SetBasePath(Environment.CurrentDirectory)
                    .AddJsonFile(parametersFilePath, optional: true, reloadOnChange: false) // This is overridden by the config options below.
                    .AddJsonFile(dockerParametersFile, optional: true, reloadOnChange: false) // This is overridden by the config options below.
                    .AddUserSecrets<Program>()
                    .AddCommandLine(finalArgs.ToArray())
                    .Build();
            }
            catch (InvalidDataException)
            {
                // ExitWithMessage always ends the process, so configuration is never left null for
                // the lines below.
                ExitWithMessage("There is a problem with the contents of the parameters.json file. Please check.");
            }
            catch
            {
                ExitWithMessage("An unexpected error occurred while reading the commandline parameters and  parameters.json file.");
            }
            
            // Check for custom CodeFusionFiles folder
            customCodeFusionFilesFolder = configuration.GetValue<string>("codeFusionFilesFolder");
            // Resolved to a full path once. GetCodeFusionFilesFolder then uses it in place of
            // Documents/CodeFusionFiles.
            if (!string.IsNullOrEmpty(customCodeFusionFilesFolder))
            {
                customCodeFusionFilesFolder = System.IO.Path.GetFullPath(customCodeFusionFilesFolder);
                Console.WriteLine("Using custom CodeFusionFiles folder: " + customCodeFusionFilesFolder);
            }

            // Check if UI mode is enabled
            if (configuration.GetValue<bool>("ui"))
            {
                // The web UI takes its run settings from each POST /api/process request, so
                // ReadParameters and the console pipeline are skipped.
                await RunWebUI(configuration);
                return;
            }

            // Each step relies on statics set by the one before. ReadParameters sets the output
            // paths and startRow, PrepareOutputFiles sets allData and the writers, and Match fills
            // the match dictionaries that GenerateMap reads.
            var parameters = ReadParameters();

            await LoadClassificationAndIndex(parameters);

            PrepareOutputFiles(parameters);

            Match(parameters);

            if (parameters.MappingMode)
            {
                GenerateMap(parameters);
            }

            // With exitWhenFinished false, the console waits for a key before the process ends.
            if (!parameters.ExitWhenFinished)
            {
                Console.WriteLine("Press a key to exit");
                Console.ReadKey();
            }
        }

        /// <summary>
        /// Returns true on the first of four signs of a container: a /.dockerenv file; a docker or
        /// lxc entry in the cgroup file of process 1; DOTNET_RUNNING_IN_CONTAINER set to true in
        /// any letter case; or a Kubernetes service host variable.
        /// </summary>
        private static bool IsRunningInDocker()
        {
            // Method 1: Check for /.dockerenv file (Docker-specific)
            if (System.IO.File.Exists("/.dockerenv"))
            {
                return true;
            }

            // Method 2: Check cgroup for docker (Linux only, backup method)
            try
            {
                // Any failure while reading this file is swallowed below, so the
                // environment-variable checks still run.
                if (System.IO.File.Exists("/proc/1/cgroup"))
                {
                    string cgroupContent = System.IO.File.ReadAllText("/proc/1/cgroup");
                    if (cgroupContent.Contains("/docker") || cgroupContent.Contains("/lxc"))
                    {
                        return true;
                    }
                }
            }
            catch
            {
                // If we can't read cgroup, continue to next method
            }

            // Method 3: Check environment variable DOTNET_RUNNING_IN_CONTAINER
            string dotnetInContainer = Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER");
            if (!string.IsNullOrEmpty(dotnetInContainer) && 
                dotnetInContainer.Equals("true", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Method 4: Check for Kubernetes environment
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("KUBERNETES_SERVICE_HOST")))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Splits a possibly combined URI string into its parts. " / " is first turned into
        /// "&amp;", then the string is split on "&amp;" and each part is trimmed. Example: "A &amp;
        /// B / C" gives {"A", "B", "C"}, and a plain "A" gives {"A"}. Order and repeats are lost,
        /// so "A &amp; B" and "B &amp; A" give equal sets.
        /// </summary>
        static HashSet<string> UriParts(string uri)
        {
            var parts = uri
                .Replace(" / ", "&")
                .Split('&', StringSplitOptions.TrimEntries);

            return new HashSet<string>(parts);
        }

        /// <summary>
        /// Intersects all sets and returns the first input whose set equals that intersection. It
        /// returns (null, null) when the list is null or empty, or when no input equals the
        /// intersection. Example: {A}, {A, B}, {A, C} intersect to {A}, so the entry with {A} is
        /// returned. {A, B}, {A, C} also intersect to {A}, but no entry equals it, so the result is
        /// (null, null).
        /// </summary>
        public static (string? Original, HashSet<string>? Set) FindCommonHashSet(
            List<(string Original, HashSet<string> Set)> sets)
        {
            if (sets == null || sets.Count == 0)
                return default;

            // Start with the first set (clone to avoid modifying original)
            var common = new HashSet<string>(sets[0].Set);

            // Intersect with all other sets
            foreach (var item in sets.Skip(1))
            {
                common.IntersectWith(item.Set);
            }

            // Find original input that matches the common set exactly
            for (int i = 0; i < sets.Count; i++)
            {
                var (originalInput, originalSet) = sets[i];
                if (originalSet.SetEquals(common))
                {
                    return (originalInput, originalSet);
                }
            }

            return default;
        }

        /// <summary>
        /// Builds the mapping report from the dictionaries filled by Match, so it must run after
        /// Match. Each external concept gets one "Mapping" row with the chosen Foundation URI, a
        /// MappingMatchLevelEnum verdict and the best score of its rows. Then come one "Details"
        /// row per input row of that concept, and any rows of other concepts that exactly matched
        /// the same URI.
        /// </summary>
        private static void GenerateMap(CodeFusionParams parameters)
        {
            StreamWriter mapWriter = new StreamWriter(mappingFN);
            // Header columns must line up with the rows below. "Mapping" rows fill the first five
            // columns, and OutputMatchDetails leaves MappingMatchLevel and bestScore empty on
            // detail rows. TermType appears when a term-type column is set, and Code when the
            // classification is a linearization.
            mapWriter.Write("RowType\tMappedSystemId\tFoundationUri\tMappingMatchLevel\tbestScore\t");
            mapWriter.Write("LabelBeingMathched\t");

            if (parameters.TermTypeColumnNo != 0)
            {
                mapWriter.Write("TermType\t");
            }

            mapWriter.Write("BestMatchingPhrase\tMatchLevel\tscore\tIsBestMatchATitle\tMatchType");
            if (classification is ILinearization)
            {
                mapWriter.WriteLine("\tCode");
            }
            else
            {
                mapWriter.WriteLine();
            }

            // Concepts are written in order of their first input row, since each list was filled
            // in row order from _allMatches.
            foreach (var conceptId in _conceptMatchDictionary.Keys.OrderBy(k => _conceptMatchDictionary[k].First().Order))
            {
                MappingMatchLevelEnum mappingMatchLevel = MappingMatchLevelEnum.NotSet;

                string mapSource;
                double maxScore = 0;

                var matchEntries = _conceptMatchDictionary[conceptId];

                // Only exact and imprecise matches count toward a good mapping. The list keeps one
                // entry per qualifying row, so a URI matched by two rows appears twice.
                List<string> distinctFoundationURIs = matchEntries.Where(m => m.TheAutoCodingSearchResult.MatchLevel == MatchLevelEnum.ExactMatch ||
                   m.TheAutoCodingSearchResult.MatchLevel == MatchLevelEnum.Impreciseness)
                    .Select(e => e.TheAutoCodingSearchResult.FoundationURI).ToList();
               
                // Convert each URI string to HashSet<string> by splitting parts
                IEnumerable<HashSet<string>> distinctUriHashSets = distinctFoundationURIs
                    .Select(uri => UriParts(uri))
                    .Distinct(HashSet<string>.CreateSetComparer());

                List<SingleMappingPiece> conflictingMatchEntries = new();

                // The best score covers every row of the concept, including rows below the exact
                // and imprecise levels. The list is never empty, because a key is only created
                // when a row is added to it.
                maxScore = matchEntries.Max(m => m.TheAutoCodingSearchResult.MatchScore);

                // Candidates are compared as sets, so "A & B" and "B & A" count as one. Exactly
                // one candidate gives GoodMatch. The reverse index then checks whether other
                // concepts exactly matched that same URI string; if so, the verdict is downgraded
                // and their rows are listed at the end.
                if (distinctUriHashSets.Count() == 1)
                {
                    mappingMatchLevel = MappingMatchLevelEnum.GoodMatch;

                    mapSource = distinctFoundationURIs.First();

                    if (_reverseMapDictionary.ContainsKey(mapSource))
                    {
                        conflictingMatchEntries = _reverseMapDictionary[mapSource].Where(e => e.TheAutoCodingSearchResult.MatchLevel == MatchLevelEnum.ExactMatch && e.ExternalEntityConceptId != conceptId).ToList();

                        if (conflictingMatchEntries.Count >=1)
                        {
                            mappingMatchLevel = MappingMatchLevelEnum.ConflictingGoodMatch_SameFoundationMatchesMultipleExternalConcept;
                        }
                    }
                }
                else if (distinctUriHashSets.Count() > 1)
                {
                    // Several distinct candidates: each is counted as postcoordinated (more than
                    // one part) or simple. The URI stays "???" unless one candidate can be chosen.
                    mapSource = "???";

                    int numberOfPostcoordinatedFoundationMatches = 0;
                    int numberOfSimpleFoundationMatches = 0;

                    foreach (var uri in distinctUriHashSets)
                    {
                        if (uri.Count() > 1) //Postcoordinated match
                        {
                            numberOfPostcoordinatedFoundationMatches++;
                        }
                        else
                        {
                            numberOfSimpleFoundationMatches++;
                        }
                    }

                    List<(string Original, HashSet<string> Set)> allSets = null;
                    bool foundGoodMatch = false;
                    // A choice is only attempted when a postcoordinated candidate exists. Example:
                    // {A} and {A, B} intersect to {A}, which is itself a candidate, giving
                    // GoodMatch_MultiMatchUsingTheSimplest with "A". {A} and {B, C} have an empty
                    // intersection; with exactly one simple candidate, that one ("A") is used with
                    // GoodMatch_MultiMatchWithSingleSimpleMatch.
                    if (numberOfPostcoordinatedFoundationMatches > 0)
                    {
                        // allSets is built from the row list rather than the distinct sets, so the
                        // chosen entry carries the original URI string of the first row with that
                        // set.
                        allSets = distinctFoundationURIs.Select(uri => (uri, UriParts(uri))).ToList();
                        var common = FindCommonHashSet(allSets);
                        (string Original, HashSet<string> Set) = (common.Original, common.Set);

                        // If there is precisely one set encode with just one concept and also maximum one encoded with multiple concepts
                        // and common is empty, then use that one encoded with just one concept
                        if (Original == null && Set == null && numberOfSimpleFoundationMatches == 1)
                        {
                            var simpleMatch = allSets
                                .Where(c => c.Set.Count == 1)
                                .FirstOrDefault();

                            (Original, Set) = (simpleMatch.Original, simpleMatch.Set);

                            if (Original != null || Set != null)
                            {
                                mappingMatchLevel = MappingMatchLevelEnum.GoodMatch_MultiMatchWithSingleSimpleMatch;
                                mapSource = simpleMatch.Original;
                                foundGoodMatch = true;
                            }

                        }
                        else
                        {
                            (Original, Set) = (common.Original, common.Set);
                            if (Original != null || Set != null)
                            {
                                mappingMatchLevel = MappingMatchLevelEnum.GoodMatch_MultiMatchUsingTheSimplest;
                                mapSource = common.Original;
                                foundGoodMatch = true;
                            }
                        }
                    }

                    // No candidate chosen: the verdict records which kinds of candidates
                    // disagreed. With only simple candidates, for example {A} and {B}, this branch
                    // is always reached, because no choice is attempted.
                    if (!foundGoodMatch)
                    {
                        // Conflicting matches, there are multioption and single option matches
                        if ((numberOfPostcoordinatedFoundationMatches > 0) && (numberOfSimpleFoundationMatches > 0))
                        {
                            mappingMatchLevel = MappingMatchLevelEnum.ConflictingGoodMatch_MultipleFoundationMatchesForSameExternalConcept_MixedFoundationConcepts;
                        }
                        else if (numberOfPostcoordinatedFoundationMatches > 0) // There are only multioption matches
                        {
                            mappingMatchLevel = MappingMatchLevelEnum.ConflictingGoodMatch_MultipleFoundationMatchesForSameExternalConcept_PostcoordinatedFoundationConcepts;
                        }
                        else
                        {   // There are only Non multioption matches
                            mappingMatchLevel = MappingMatchLevelEnum.ConflictingGoodMatch_MultipleFoundationMatchesForSameExternalConcept_SimpleFoundationConcepts;
                        }
                    }
                }
                else
                {
                    // No exact or imprecise rows, so other non-NoMatch levels are considered. One
                    // distinct URI string is reported as OtherMatch with that URI. Several give
                    // OtherMatch with "???", and none gives NoMatch.
                    var otherMatches = matchEntries.Where(m => m.TheAutoCodingSearchResult.MatchLevel != MatchLevelEnum.NoMatch)
                        .Select(e => e.TheAutoCodingSearchResult.FoundationURI).Distinct();
                    if (otherMatches.Count() == 0)
                    {
                        mapSource = "???";
                        mappingMatchLevel = MappingMatchLevelEnum.NoMatch;
                    }
                    else
                    {
                        if (otherMatches.Count() == 1)
                        {
                            mapSource = otherMatches.First();
                            mappingMatchLevel = MappingMatchLevelEnum.OtherMatch;
                        }
                        else
                        {
                            mapSource = "???";
                            mappingMatchLevel = MappingMatchLevelEnum.OtherMatch;
                        }
                    }
                }

                mapWriter.Write("Mapping\t");

                // Scores here and in OutputMatchDetails go through double.ToString, so the decimal
                // separator follows the current culture.
                mapWriter.Write(conceptId + "\t");
                mapWriter.Write(mapSource + "\t");
                mapWriter.Write(mappingMatchLevel.ToString() + "\t");
                mapWriter.WriteLine(maxScore.ToString() + "\t");

                foreach (var completePiece in matchEntries.OrderBy(m => m.Order))
                {
                    mapWriter.Write("Details\t");
                    mapWriter.Write(conceptId + "\t");

                    OutputMatchDetails(mapWriter, completePiece, parameters);
                }

                // Rows of other concepts that exactly matched this concept's URI. The list stays
                // empty unless the single-candidate branch found some.
                foreach (var conflicting in conflictingMatchEntries)
                {
                    mapWriter.Write("OtherMatches-SameFoundationUri\t");
                    mapWriter.Write(conflicting.ExternalEntityConceptId + "\t");

                    OutputMatchDetails(mapWriter, conflicting, parameters);
                }
            }

            mapWriter.Close();

            // The closed, complete text file is passed to ExcelBuilder together with the same path
            // ending in .xlsx, so in-mapping.txt goes with in-mapping.xlsx.
            ExcelBuilder.ConvertFromTextFile(mappingFN, '\t', "", Path.ChangeExtension(mappingFN, ".xlsx"));
        }

        /// <summary>
        /// Writes the shared tail of a Details or OtherMatches row after its first two fields. The
        /// two empty fields after the URI skip the MappingMatchLevel and bestScore columns. The
        /// term type is written only when a term-type column is set, and the code only for
        /// linearizations, as in the header.
        /// </summary>
        private static void OutputMatchDetails(StreamWriter mapWriter, SingleMappingPiece mappingPiece, CodeFusionParams parameters)
        {
            AutoCodingSearchResult res = mappingPiece.TheAutoCodingSearchResult;

            mapWriter.Write(res.FoundationURI + "\t\t\t");
            mapWriter.Write(res.SearchText + "\t");

            if (parameters.TermTypeColumnNo > 0)
            {
                mapWriter.Write(mappingPiece.ExternalEntityTermType + "\t");
            }

            mapWriter.Write(res.MatchingText + "\t");
            mapWriter.Write(res.MatchLevel.ToString() + "\t");
            mapWriter.Write(res.MatchScore.ToString() + "\t");
            mapWriter.Write(res.IsTitle.ToString() +  "\t");
            mapWriter.Write(res.MatchType.ToString() + "\t");
            if (classification is ILinearization)
            {
                mapWriter.WriteLine(res.TheCode + "\t");
            }
            else
            {
                mapWriter.WriteLine();
            }
        }

        /// <summary>
        /// Reads and checks the console settings from configuration, exiting through
        /// ExitWithMessage on the first bad value. As a side effect it sets the statics outFn,
        /// mappingFN and startRow. Defaults: language en, label column 1, header row present,
        /// source MMS, cache in the temp folder, threshold 0.43.
        /// </summary>
        private static CodeFusionParams ReadParameters()
        {
            CodeFusionParams toReturn = new CodeFusionParams();

            toReturn.MappingMode = configuration.GetValue<bool>("mappingMode");
            toReturn.IdColumnNo = configuration.GetValue<int>("idColumnNo");

            // Mapping mode needs a concept id column, because Match groups results by that id. A
            // missing idColumnNo reads as 0 and fails here.
            if (toReturn.MappingMode && toReturn.IdColumnNo <= 0)
            {
                ExitWithMessage("You need to provide an idColumnNo if you use mappingMode. This is the column number for the concept identifier for the external terminology to be mapped to ");
            }

            toReturn.TermTypeColumnNo = configuration.GetValue<int>("termTypeColumnNo");

            string lang = configuration.GetValue<string>("language");

            if (string.IsNullOrEmpty(lang))
            {
                Console.WriteLine("Language is not provided. Assuming English");
                lang = "en";
            }
            else
            {
                lang = lang.ToLower();
            }

            // The code was lowercased above, so "EN" and "en" pick the same language. An unknown
            // code gives null and ends the run.
            toReturn.Lang = Language.GetLanguage(lang);

            if (toReturn.Lang == null)
            {
                ExitWithMessage("Provided language code is not supported:" + lang);
            }

            toReturn.InputFileName = configuration.GetValue<string>("inputFile");

            if (string.IsNullOrEmpty(toReturn.InputFileName))
            {
                ExitWithMessage("You need to provide an input file");
            }

            Console.WriteLine("Using file " + toReturn.InputFileName);

            // Read as nullable so that an absent columnNo can default to 1. A null colNo makes the
            // comparison below false, so only an explicit value under 1 is rejected.
            int? colNo = configuration.GetValue<int?>("columnNo");

            if (colNo == null)
            {
                toReturn.ColNoLabel = 1;
            }
            else
            {
                toReturn.ColNoLabel = colNo.Value;
            }
            if(colNo < 1)
            {
                ExitWithMessage("Column number should be greater than or equal to 1");
            }

            string subtreeFilter = configuration.GetValue<string>("subtreeFilter");

            if (string.IsNullOrEmpty(subtreeFilter))
            {
                toReturn.SubtreeFilter = null;
            }
            else
            {
                // Split on commas as written, with no trimming and empty entries kept, so "a, b"
                // yields "a" and " b".
                toReturn.SubtreeFilter = subtreeFilter.Split(",",StringSplitOptions.None).ToList();
            }

            toReturn.CacheDir = configuration.GetValue<string>("cacheDir");

            if (string.IsNullOrEmpty(toReturn.CacheDir))
            {
                toReturn.CacheDir = Path.GetTempPath();
            }

            toReturn.ExitWhenFinished = configuration.GetValue<bool>("exitWhenFinished");

            toReturn.UseFreePostcoordinationMatching = configuration.GetValue<bool>("useFreePostcoordinationMatching");

            toReturn.Version = configuration.GetValue<string>("version");
            if (toReturn.Version != null)
            {
                toReturn.Version = toReturn.Version.ToLower();
            }
            else
            {
                ExitWithMessage("Version needs to be specified in the parameters file or as a command line parameter");
            }

            toReturn.SourceClassification = configuration.GetValue<string>("source");

            if (string.IsNullOrEmpty(toReturn.SourceClassification))
            {
                toReturn.SourceClassification = "MMS";
            }

            // Source names are normalised before the check: any letter case of "foundation"
            // becomes "foundation", and anything else is uppercased. So "mms" is accepted as "MMS"
            // and "Foundation" as "foundation".
            if (toReturn.SourceClassification.ToLower() == "foundation")
            {
                toReturn.SourceClassification = "foundation";
            }
            else
            {
                toReturn.SourceClassification = toReturn.SourceClassification.ToUpper();
            }

            if (toReturn.SourceClassification != "foundation" && toReturn.SourceClassification != "MMS" && toReturn.SourceClassification != "ICHI" && toReturn.SourceClassification != "ICF")
            {
                ExitWithMessage("Only foundation, MMS, ICHI and ICF are accepted. current :" + toReturn.SourceClassification);
            }

            Console.WriteLine("Using " + toReturn.SourceClassification);
            Console.WriteLine("Using language " + toReturn.Lang.LanguageName);
            Console.WriteLine($"Using version {toReturn.Version}");

            if (toReturn.SourceClassification == "foundation")
            {
                Console.WriteLine();
                if (toReturn.MappingMode)
                {
                    Console.WriteLine("WARNING: Using mapping mode with 'foundation' will not match postcoordination combinations. Therefore it is suggested to use a linearization such as MMS. ");
                    Console.WriteLine("The mapping generated by the tool will always use foundation URIs and foundation level granularity.");
                    Console.WriteLine();
                }
                else
                {
                    Console.WriteLine("WARNING: When using CodeFusion against 'foundation', the software will not match postcoordination combinations.");
                    Console.WriteLine("Please note that even when using a linearization such as MMS, the matching information will include foundation level granularity (i.e. will include foundation URIs) ");
                    Console.WriteLine();
                }
            }



            // Output names come from the input path minus its extension: "data/in.txt" gives
            // "data/in-checked.txt" and "data/in-mapping.txt". The extension check below is
            // case-sensitive, so "in.XLSX" is rejected.
            FileInfo finfo = new FileInfo(toReturn.InputFileName);

            var basicFn = toReturn.InputFileName.Substring(0, toReturn.InputFileName.Length - finfo.Extension.Length);

            outFn = basicFn + "-checked" + finfo.Extension;
            mappingFN = basicFn + "-mapping.txt";

            if (finfo.Extension != ".xlsx" && finfo.Extension != ".txt")
            {
                ExitWithMessage("Only Excel files (.xlsx) and tab separated text files (.txt) are accepted");
            }

            if (!File.Exists(toReturn.InputFileName))
            {
                ExitWithMessage("Input file does not exist");
            }

            toReturn.IncludeScoreInOutput = configuration.GetValue<bool>("includeScoreInOutput");

            // Nullable so that an absent fileContainsHeader means true. startRow is only raised to
            // 1 here; otherwise it keeps its initial 0.
            bool? valueWithHeaders = configuration.GetValue<bool?>("fileContainsHeader");

            if (valueWithHeaders == null)
            {
                toReturn.FileContainsHeader = true;
            }
            else
            {
                toReturn.FileContainsHeader = valueWithHeaders.Value;
            }

            if (toReturn.FileContainsHeader)
            {
                startRow = 1;
            }

            // An absent or zero matchThreshold becomes 0.43, so a threshold of exactly 0 cannot be
            // chosen.
            toReturn.MatchThreshold = configuration.GetValue<double>("matchThreshold");
            if (toReturn.MatchThreshold == 0)
            {
                toReturn.MatchThreshold = 0.43;
            }

            Console.WriteLine($"Using match threshold {toReturn.MatchThreshold}");

            return toReturn;
        }

        /// <summary>
        /// Sets up the result grid and the output target for Match. It builds the output column
        /// headers, then takes one of two paths. An .xlsx input is copied to outFn and opened for
        /// writing in place. A .txt input is loaded whole into allData, and outFn is opened as a
        /// UTF-8 writer. The header order built here must match the order in which Match fills a
        /// row.
        /// </summary>
        private static void PrepareOutputFiles(CodeFusionParams parameters)
        {
            // A web UI run after a failed one starts from scratch
            columnHeaders.Clear();
            outputColumnsCount = 0;
            isExcelFile = false;
            _conceptMatchDictionary.Clear();
            _reverseMapDictionary.Clear();

            columnHeaders.Add("MatchLevel");
            outputColumnsCount++;

            if (parameters.IncludeScoreInOutput)
            {
                columnHeaders.Add("Score");
                outputColumnsCount++;
            }

            if (parameters.SourceClassification != "foundation")
            {
                columnHeaders.Add("MatchType");
                outputColumnsCount++;
            }

            columnHeaders.Add("bestMatchPhrase");
            outputColumnsCount++;

            if (parameters.SourceClassification != "foundation")
            {
                columnHeaders.Add("LinearizationURI");
                outputColumnsCount++;

                columnHeaders.Add("code");
                outputColumnsCount++;
            }

            columnHeaders.Add("FoundationURI");
            outputColumnsCount++;

            // Results are written into a copy of the input, so the source columns are kept as they
            // are. Only worksheet 1 is used.
            if (parameters.InputFileName.EndsWith(".xlsx"))
            {
                System.IO.File.Copy(parameters.InputFileName, outFn, true);
                isExcelFile = true;
                theWorkbook = new XLWorkbook(outFn);
                theWorkSheet = theWorkbook.Worksheet(1);
                int rowCount = theWorkSheet.RowCount();

                var emptyRowsCount = 0;
                var emptyRowsStart = int.MaxValue;

                // Finds where the data ends by scanning the label column. emptyRowsStart is the
                // last row before the current run of empty cells, and the scan stops once that run
                // exceeds 20. Example with a header: data in rows 2..50 and rows 51..100 empty. At
                // row 71 the run is 21 and emptyRowsStart is 50, so rowCount becomes 50 and
                // allData gets 49 rows. A shorter empty tail is trimmed the same way.
                for (var ind = startRow + 1; ind <= rowCount; ind++)
                {
                    if (theWorkSheet.Cell(ind, parameters.ColNoLabel).Value.ToString().Trim() == "")
                    {
                        emptyRowsCount++;
                        emptyRowsStart = ind - emptyRowsCount;
                        if (emptyRowsCount > 20) // hardcoded the threshold of 20 empty rows in excel files to be a trigger for early termination
                        {
                            break;
                        }
                    }
                    else
                    {
                        emptyRowsCount = 0;
                        emptyRowsStart = int.MaxValue;
                    }

                }

                if (emptyRowsStart < rowCount)
                {
                    rowCount = emptyRowsStart;
                }

                // For Excel, allData holds only the output columns; Match reads source values from
                // the worksheet.
                sourceColumnCount = theWorkSheet.Columns().Count();
                allData = new string[rowCount - startRow, outputColumnsCount];
            }
            else
            {
                outputStream = new StreamWriter(outFn, false, System.Text.Encoding.UTF8);
                var loadedFileData = System.IO.File.ReadAllLines(parameters.InputFileName);

                // The first line sets the column count even when it is not a header. The names are
                // reversed because each is inserted at position 0 below. Headers A, B become B, A;
                // inserting B and then A gives A, B ahead of the output headers.
                var sourceFileHeadersHack = loadedFileData.First().Split('\t', StringSplitOptions.None).Reverse().ToArray(); // reversing to make the insertion easier \o/ 

                sourceColumnCount = sourceFileHeadersHack.Length;

                columnCount = sourceColumnCount + outputColumnsCount;

                if (parameters.FileContainsHeader)
                {
                    foreach (var header in sourceFileHeadersHack)
                    {
                        columnHeaders.Insert(0, header);
                    }
                }

                // Each line is copied field by field into the left part of its row. The output
                // columns to the right start as null and are filled by Match.
                allData = new string[loadedFileData.Length - startRow, columnCount];

                for (int row = startRow; row < loadedFileData.Length; row++)
                {
                    string[] localCopy = loadedFileData[row].Split("\t", StringSplitOptions.None);

                    for (int col = 0; col < localCopy.Length; col++)
                    {
                        allData[row - startRow, col] = localCopy[col];
                    }
                }
            }

            // For Excel, only the output headers are written, into row 1 after the source columns.
            // For text, the full header line, source names included, starts the output file.
            // Without a header, neither is written.
            if (parameters.FileContainsHeader)
            {

                if (isExcelFile)
                {
                    for (int h = 0; h < outputColumnsCount; h++)
                    {
                        theWorkSheet.Row(1).Cell(sourceColumnCount + h + 1).Value = columnHeaders[h];
                    }

                }
                else
                {
                    outputStream.WriteLine(string.Join("\t", columnHeaders));
                }
            }
        }

        /// <summary>
        /// Matches each data row's label and fills its output columns, working in chunks of 2000
        /// rows. Each chunk is matched in parallel, then written to the worksheet or text file in
        /// row order before the next chunk starts. In mapping mode it then groups the stored
        /// results into the two dictionaries that GenerateMap reads. The run is marked completed at
        /// the end, before any GenerateMap call.
        /// </summary>
        private static void Match(CodeFusionParams parameters)
        {
            int numlines = allData.GetUpperBound(0) + 1;

            Console.WriteLine($"Number of lines :{numlines}");
            
            progressTracker.Start(numlines);

            int chunksize = 2000;

            // The last chunk always ends at numlines, so any remainder is covered. With 4500 rows
            // the final chunk ends at 4500, whether there are 2 chunks (0..2000, 2000..4500) or 3
            // (0..2000, 2000..4000, 4000..4500). Fewer than 2000 rows give a single chunk.
            int forlooplimit = numlines / chunksize;
            if (allData.Length % chunksize != 0 || forlooplimit == 0)
            {
                forlooplimit++;
            }

            int processed = 0;

            _allMatches = new SingleMappingPiece[numlines];

            for (var i = 0; i < forlooplimit; i++)
            {
                int endNum = (i + 1) * chunksize;
                if (i == forlooplimit - 1) { endNum = numlines; }
                int startNum = i * chunksize;

                // Each iteration writes only its own row of allData and its own slot of
                // _allMatches. The shared progress counter uses Interlocked.
                Parallel.For(startNum, endNum, (i) =>
                {
                    string theEntry = null;
                    string id = null;
                    try
                    {
                        if (isExcelFile)
                        {
                            // Worksheet rows are 1-based and follow the header, so data row 0 is
                            // worksheet row 2 when a header exists.
                            theEntry = theWorkSheet.Row(i + startRow + 1).Cell(parameters.ColNoLabel).Value.ToString();
                        }
                        else
                        {
                            // Text labels lose surrounding single quotes first, then double
                            // quotes: 'flu' and "flu" both become flu. A null cell stays null, and
                            // the row is skipped below.
                            theEntry = allData[i, parameters.ColNoLabel - 1]?.Trim('\'').Trim('"');// all values in txt are enclosed in double quote. Remove double quote before autocoding.
                        }

                        if (parameters.MappingMode)
                        {
                            if (isExcelFile)
                            {
                                id = theWorkSheet.Row(i + startRow + 1).Cell(parameters.IdColumnNo).Value.ToString();
                            }
                            else
                            {
                                id = (allData[i, parameters.IdColumnNo - 1] ?? "").Trim('\'').Trim('"');// all values in txt are enclosed in double quote. Remove double quote before autocoding.
                            }
                        }
                    }
                    catch (System.IndexOutOfRangeException)
                    {
                        // A label or id column beyond the width of a text row throws here, and the
                        // whole process exits with -1.
                        Console.WriteLine("The columnNo:" + parameters.ColNoLabel + " does not exist at line:" + i);
                        Environment.Exit(-1);
                    }

                    // Rows with an empty label get no output columns and, in mapping mode, no
                    // entry in _allMatches.
                    if (string.IsNullOrEmpty(theEntry))
                    {
                        return;
                    }

                    var startCol = isExcelFile ? 0 : sourceColumnCount;

                    // The subtree filter, the free postcoordination switch and the match threshold
                    // come from the parameters. A null result is reported in the row as an error
                    // below.
                    var searchResult = autoCoder.GetBestMatch(theEntry, parameters.SubtreeFilter, parameters.UseFreePostcoordinationMatching, 3, parameters.MatchThreshold);

                    if (parameters.MappingMode)
                    {
                        var termType = parameters.TermTypeColumnNo > 0
                            ? (isExcelFile ? theWorkSheet.Row(i + startRow + 1).Cell(parameters.TermTypeColumnNo).Value.ToString() : allData[i, parameters.TermTypeColumnNo - 1])
                            : null;
                        // Order is the row index, which lets the grouping step and GenerateMap
                        // restore input order.
                        var currentMatch = new SingleMappingPiece() { Order = i, TheAutoCodingSearchResult = searchResult, ExternalEntityConceptId = id, ExternalEntityTermType = termType };
                        _allMatches[currentMatch.Order] = currentMatch;
                    }

                    var index = 0;

                    // Column order mirrors the headers built in PrepareOutputFiles: MatchLevel,
                    // the optional Score, then for a match MatchType, phrase, linearization URI,
                    // code and FoundationURI. MatchType, linearization URI and code are skipped
                    // for foundation. A NoMatch row gets only its level and score.
                    if (searchResult != null)
                    {
                        allData[i, startCol + index++] = searchResult.MatchLevel.ToString();

                        if (parameters.IncludeScoreInOutput)
                        {
                            allData[i, startCol + index++] = searchResult.MatchScore.ToString();
                        }

                        if (searchResult.MatchLevel != MatchLevelEnum.NoMatch)
                        {
                            if (parameters.SourceClassification != "foundation")
                            {
                                allData[i, startCol + index++] = searchResult.MatchType.ToString();
                            }

                            allData[i, startCol + index++] = searchResult.MatchingText;

                            if (parameters.SourceClassification != "foundation")
                            {
                                allData[i, startCol + index++] = ICD11Helper.LinURIWithReleaseIdToLinURIWithoutReleaseId(searchResult.LinearizationURI);
                                allData[i, startCol + index++] = searchResult.TheCode;
                            }

                            allData[i, startCol + index++] = searchResult.FoundationURI;
                        }
                    }
                    else
                    {
                        allData[i, startCol] = "Error in matching!!!";
                    }

                    // Progress is reported every 200 rows. The \r write stays on one console line,
                    // and ConsoleCapture does not stream Write calls, so it is not sent to the
                    // browser log.
                    var processedNow = Interlocked.Increment(ref processed);
                    if (processedNow % 200 == 0)
                    {
                        Console.Write($"\rProcessing line : {processedNow}                 ");
                        progressTracker.Update(processedNow);
                    }
                });

                // Writing happens after Parallel.For returns, one chunk at a time, so text output
                // lines keep the input order.
                if (isExcelFile)
                {
                    for (int j = startNum; j < endNum; j++)
                    {
                        for (var h = 0; h < outputColumnsCount; h++)
                        {
                            // For Excel, allData starts its output at column 0, and worksheet
                            // columns are 1-based. Output column h therefore lands at
                            // sourceColumnCount + h + 1.
                            theWorkSheet.Row(j + 1 + startRow).Cell(sourceColumnCount + h + 1).Value = allData[j, h];
                        }
                    }
                }
                else
                {
                    for (int j = startNum; j < endNum; j++)
                    {
                        for (int h = 0; h < columnCount; h++)
                        {
                            // Every field, including the last, is followed by a tab, and null
                            // cells come out as empty fields.
                            outputStream.Write(allData[j, h] + "\t");
                        }

                        outputStream.WriteLine();
                    }
                }
            }

            // Grouping runs after all chunks and walks _allMatches in row order, so each list is
            // in input order and its first entry holds the concept's lowest row.
            if (parameters.MappingMode)
            {
                foreach (var mappingPiece in _allMatches)
                {
                    if (mappingPiece == null)
                    {
                        continue;
                    }

                    if (_conceptMatchDictionary.ContainsKey(mappingPiece.ExternalEntityConceptId) == false)
                    {
                        _conceptMatchDictionary[mappingPiece.ExternalEntityConceptId] = new List<SingleMappingPiece>();
                    }

                    _conceptMatchDictionary[mappingPiece.ExternalEntityConceptId].Add(mappingPiece);

                    // Only rows that matched at some level go into the reverse index, keyed by the
                    // exact FoundationURI string.
                    if (mappingPiece.TheAutoCodingSearchResult.MatchLevel != MatchLevelEnum.NoMatch)
                    {
                        if (_reverseMapDictionary.ContainsKey(mappingPiece.TheAutoCodingSearchResult.FoundationURI) == false)
                        {
                            _reverseMapDictionary[mappingPiece.TheAutoCodingSearchResult.FoundationURI] = new List<SingleMappingPiece>();
                        }

                        _reverseMapDictionary[mappingPiece.TheAutoCodingSearchResult.FoundationURI].Add(mappingPiece);
                    }
                }
            }

            // outFn is finished here, before progress reports completed.
            if (isExcelFile)
            {
                theWorkbook.Save();
            }
            else
            {
                outputStream.Close();
            }

            progressTracker.Complete();
        }

        /// <summary>
        /// Prints the message and ends the process with exit code -1. Unless exitWhenFinished is
        /// true, it first waits for a key; the prompt line is printed in both cases.
        /// </summary>
        public static void ExitWithMessage(string message, bool exitWhenFinished = false)
        {
            Console.WriteLine(message);
            Console.WriteLine();

            Console.WriteLine("Press a key to exit");
            Console.WriteLine();

            if (!exitWhenFinished)
            {
                Console.ReadKey();
            }

            Environment.Exit(-1);
        }
        
        /// <summary>
        /// Returns the folder that the web UI lists and accepts input files from. This is the
        /// custom folder if one was configured, otherwise CodeFusionFiles under the user's
        /// Documents folder, created on first use.
        /// </summary>
        private static string GetCodeFusionFilesFolder()
        {
            // Use custom folder if specified, otherwise default to Documents/CodeFusionFiles
            string codeFusionFilesFolder;
            
            if (!string.IsNullOrEmpty(customCodeFusionFilesFolder))
            {
                codeFusionFilesFolder = customCodeFusionFilesFolder;
            }
            else
            {
                string documentsFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                codeFusionFilesFolder = Path.Combine(documentsFolder, "CodeFusionFiles");
            }
            
            if (!System.IO.Directory.Exists(codeFusionFilesFolder))
            {
                System.IO.Directory.CreateDirectory(codeFusionFilesFolder);
                Console.WriteLine("Created CodeFusionFiles folder at: " + codeFusionFilesFolder);
            }
            
            return codeFusionFilesFolder;
        }

        /// <summary>
        /// Lists the selectable sources for a release. The three named versions get the fixed list.
        /// Any other version must be a number, or Convert.ToInt32 throws and the endpoint answers
        /// 400. A year with no release data also gets the fixed list; otherwise foundation comes
        /// first, followed by that release's linearization ids.
        /// </summary>
        public static async Task<string[]> AvailableSources(string version)
        {
            if (version == "beta" || version == "orange" || version == "daily")
            {
                return ["foundation", "ICF", "ICHI", "MMS"];
            }

            var data = await ReleasedVersions.GetVersionInfoByYear(Convert.ToInt32(version), false);

            if (data == null)
            {
                return ["foundation", "ICF", "ICHI", "MMS"];
            }
            List<string> sources = new List<string> { "foundation" };
            sources.AddRange(data.LinearizationIds);
            return sources.ToArray();

        }

        /// <summary>
        /// English only for the named versions or a year with no data. For foundation, all release
        /// languages. Otherwise the union of the released and prerelease languages of that
        /// linearization, with duplicates removed by Union.
        /// </summary>
        public static async Task<Language[]> GetAvailableLanguages(string version, string source)
        {
            if (version == "beta" || version == "orange" || version == "daily")
            {
                return [Language.EN];
            }

            var data = await OCT.ICD11.ReleasedVersions.GetVersionInfoByYear(Convert.ToInt32(version), false);

            if (data == null)
            {
                return [Language.EN];
            }

            if (source == "foundation")
            {
                return data.Languages.ToArray();
            }

            return data.GetLanguagesForLinearization(source).Union(data.GetPrereleaseLanguagesForLinearization(source)).ToArray();   
        }

        /// <summary>
        /// Schedules a check, after the delay, that stops the server if no log stream is connected
        /// and no run is active. Checking only after the delay lets a reloaded page reconnect
        /// first. In a container the check is skipped and the idle timer decides instead.
        /// </summary>
        private static void ShutdownIfWebUIClosed(TimeSpan delay)
        {
            // In Docker, the container runs headless and the browser URL is mapped to the host.
            // Browser page-close events are unreliable — there is no host process to signal.
            // The idle timeout (10 minutes) handles shutdown instead.
            if (IsRunningInDocker())
            {
                return;
            }

            Task.Delay(delay).ContinueWith(_ =>
            {
                if (Volatile.Read(ref _connectedPages) == 0 && !_isProcessing)
                {
                    Console.WriteLine("Web UI was closed. Shutting down...");
                    _appLifetime?.StopApplication();
                }
            });
        }

        private static void UpdateActivity()
        {
            lock (_activityLock)
            {
                _lastActivityTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Timer callback that stops the host once ten minutes pass without UpdateActivity. The
        /// timer ticks every minute, so shutdown comes between 10 and 11 minutes after the last
        /// activity. In this file, activity is recorded only by /api/progress requests.
        /// </summary>
        private static void CheckIdleTimeout(object? state)
        {
            lock (_activityLock)
            {
                var timeSinceLastActivity = DateTime.Now - _lastActivityTime;
                if (timeSinceLastActivity >= IdleTimeout)
                {
                    Console.WriteLine($"Application has been idle for {timeSinceLastActivity.TotalMinutes:F1} minutes. Shutting down...");
                    _idleTimer?.Dispose();
                    _appLifetime?.StopApplication();
                }
            }
        }

        /// <summary>
        /// Minimizes the console window only when this process is its sole user. A two-slot array
        /// is enough: only a count of exactly 1 matters, and a larger count is still returned when
        /// it does not fit.
        /// </summary>
        private static void MinimizeOwnConsoleWindow()
        {
            if (!OperatingSystem.IsWindows())
                return;

            try
            {
                // Only minimize if we own this console (not sharing with cmd.exe etc.)
                // When double-clicked, Windows creates a dedicated console with only our process.
                // When run from a terminal, we share with the parent shell (count > 1).
                uint[] processIds = new uint[2];
                var count = GetConsoleProcessList(processIds, 2);
                if (count != 1)
                    return;

                IntPtr consoleWindow = GetConsoleWindow();
                if (consoleWindow != IntPtr.Zero)
                {
                    // SW_SHOWMINNOACTIVE (6) - minimize and restore position
                    ShowWindow(consoleWindow, 6);
                }
            }
            catch
            {
                // Silently fail if we can't minimize the window
            }
        }

        /// <summary>
        /// Hosts the web UI until the host is stopped by an endpoint, the page-close check or the
        /// idle timer. Order matters: the lifetime is captured before any stop can be requested.
        /// ConsoleCapture is created before Console.SetOut, so it keeps the real console rather
        /// than itself. It listens on port 8384 and, outside containers, tries to open a browser
        /// window.
        /// </summary>
        private static async Task RunWebUI(IConfigurationRoot configuration)
        {
            bool inDocker = IsRunningInDocker();
            
            if (inDocker)
            {
                Console.WriteLine("Running in Docker container");
            }

            // Generate unique instance ID for this server instance
            webUIInstanceId = Guid.NewGuid().ToString();
            // A new id on each start lets a page served by an earlier server run notice, through
            // /api/health, that the server was restarted.
            Console.WriteLine("Web UI Instance ID: " + webUIInstanceId);

            var builder = WebApplication.CreateBuilder();

            builder.Logging.ClearProviders(); // Do not output any HTTP logs in the UI or the linked file

            var app = builder.Build();

            // Get application lifetime to trigger shutdown from endpoints
            _appLifetime = app.Services.GetRequiredService<Microsoft.Extensions.Hosting.IHostApplicationLifetime>();

            // Capture console output for log streaming
            consoleCapture = new ConsoleCapture();
            // From here on every Console.WriteLine, including those in Match and GenerateMap, is
            // also buffered and streamed to connected pages.
            Console.SetOut(consoleCapture);

            // Create temp directory for file uploads
            var uploadDir = Path.Combine(Path.GetTempPath(), "CodeFusion_Uploads");
            Directory.CreateDirectory(uploadDir);

            ServerEndpoints(app, uploadDir);

            // Start idle timeout monitor
            _idleTimer = new System.Threading.Timer(CheckIdleTimeout, null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
            Console.WriteLine($"Idle timeout enabled: Application will shut down after {IdleTimeout.TotalMinutes} minutes of inactivity");

            string url = "http://localhost:8384";

            // In a container the server listens on all interfaces so a mapped port reaches it, and
            // no browser is opened.
            if (inDocker)
            {
                // In Docker, bind to 0.0.0.0 to allow external access
                url = "http://0.0.0.0:8384";
                Console.WriteLine("Starting web UI (Docker mode - accessible from outside container)");
                Console.WriteLine("Access the UI at: http://localhost:8384 (from host machine)");
            }
            else
            {
                Console.WriteLine("Starting web UI at " + url);
                    
                // Try to open browser
                try
                {
                    // Open a dedicated new browser window.
                    // We read the registry to find the user's actual default browser and launch it
                    // with --new-window (Chromium) or -new-window (Firefox).
                    bool opened = TryOpenInNewBrowserWindow(url);
                    if (!opened)
                    {
                        // Fallback: UseShellExecute (browser decides new tab vs new window)
                        var psi = new ProcessStartInfo
                        {
                            FileName = url,
                            UseShellExecute = true
                        };
                        Process.Start(psi);
                    }

                    // Minimize our console, but only if we own it. When double-clicked Windows creates a
                    // dedicated console window with only our process; from a terminal the console
                    // is shared with the parent shell and must not be touched.
                    MinimizeOwnConsoleWindow();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Could not open browser automatically: " + ex.Message);
                    Console.WriteLine("Please open " + url + " manually in your browser");
                }
            }

            // RunAsync returns only after the host stops; the idle timer is disposed after that.
            await app.RunAsync(url);
            
            // Clean up timer when app ends
            _idleTimer?.Dispose();
        }

        /// <summary>
        /// Registers the HTML page, the JSON endpoints, the log stream and the run endpoint.
        /// Handlers that wrap their work in try return an exception as a 400 response carrying its
        /// message.
        /// </summary>
        private static void ServerEndpoints(WebApplication app, string uploadDir)
        {
           
            // Serve the main UI page
            app.MapGet("/", async (context) =>
            {
                context.Response.ContentType = "text/html";
                await context.Response.WriteAsync(GetHtmlUI());
            });

            // Health check endpoint - checks if this server instance is still running
            app.MapGet("/api/health", (HttpContext context) =>
            {
                // An empty instanceId returns the current id, so a client can learn it. A
                // different id returns 400 with instance_mismatch, which is how a client tells
                // that the server restarted.
                var clientInstanceId = context.Request.Query["instanceId"].ToString();

                // If no instanceId provided, assume it's an old client or initial load - return current instance ID
                if (string.IsNullOrEmpty(clientInstanceId))
                {
                    return Results.Ok(new { status = "ok", instanceId = webUIInstanceId });
                }

                if (clientInstanceId != webUIInstanceId)
                {
                    return Results.BadRequest(new { status = "instance_mismatch", message = "Server instance has changed" });
                }

                return Results.Ok(new { status = "ok", instanceId = webUIInstanceId });
            });

            // Server-Sent Events endpoint for log streaming.
            // Each connecting browser page increments _connectedPages; disconnecting decrements it.
            // When the last connected page disconnects, the grace-period shutdown check fires.
            app.MapGet("/api/logs", async (context) =>
            {
                context.Response.Headers.Append("Content-Type", "text/event-stream");
                context.Response.Headers.Append("Cache-Control", "no-cache");
                context.Response.Headers.Append("Connection", "keep-alive");

                // The count goes up before streaming and down in finally, so a dropped connection
                // always lowers it. When the last page leaves, the grace-period shutdown check
                // starts.
                Interlocked.Increment(ref _connectedPages);
                try
                {
                    // Send buffered logs first
                    var bufferedLogs = consoleCapture.GetBufferedLogs();
                    // The buffered lines, at most the last 100, are sent first so a newly opened
                    // page sees recent history. Each event is a "data:" line holding a JSON
                    // object, followed by a blank line and flushed at once.
                    if (bufferedLogs.Count > 0)
                    {
                        foreach (var log in bufferedLogs)
                        {
                            await context.Response.WriteAsync($"data: {JsonSerializer.Serialize(new { message = log, timestamp = DateTime.Now })}\n\n");
                            await context.Response.Body.FlushAsync();
                        }
                    }

                    // Then stream new logs
                    try
                    {
                        // Runs until the client disconnects; that cancels RequestAborted and ends
                        // the stream.
                        await foreach (var log in consoleCapture.GetLogStream(context.RequestAborted))
                        {
                            await context.Response.WriteAsync($"data: {JsonSerializer.Serialize(new { message = log, timestamp = DateTime.Now })}\n\n");
                            await context.Response.Body.FlushAsync();
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Client disconnected normally
                    }
                }
                finally
                {
                    if (Interlocked.Decrement(ref _connectedPages) == 0)
                        ShutdownIfWebUIClosed(PageCloseGracePeriod);
                }
            });

            // Get progress status endpoint
            app.MapGet("/api/progress", (Microsoft.Extensions.Hosting.IHostApplicationLifetime lifetime) =>
            {
                UpdateActivity(); // User visited the page
                var status = progressTracker.GetStatus();

                // GetStatus returns an anonymous object, so its fields are read by name through
                // reflection. The output and mapping file names are exposed only once the status
                // is completed.
                var result = new 
                {
                    current = status.GetType().GetProperty("current")?.GetValue(status),
                    total = status.GetType().GetProperty("total")?.GetValue(status),
                    percentage = status.GetType().GetProperty("percentage")?.GetValue(status),
                    status = status.GetType().GetProperty("status")?.GetValue(status)?.ToString(),
                    outputFileName = status.GetType().GetProperty("status")?.GetValue(status)?.ToString() == "completed" ? outFn : null,
                    mappingFileName = status.GetType().GetProperty("status")?.GetValue(status)?.ToString() == "completed" ? mappingFN : null
                };

                // Shutdown app after completion
                if (result.status == "completed")
                {
                    // Delay shutdown to allow final response to be sent, and until the run has written all its files
                    Task.Delay(2000).ContinueWith(_ => { SpinWait.SpinUntil(() => !_isProcessing); lifetime.StopApplication(); });
                    // The stop scheduled above waits two seconds so this response can be sent,
                    // then spins until _isProcessing is false. Match marks the run completed
                    // before GenerateMap runs, so without that wait the host could stop while the
                    // map is still being written.
                    return Results.Ok(result);
                }

                return Results.Ok(result);
            });

            // Get version endpoint
            app.MapGet("/api/version", () =>
            {
                return Results.Ok(new
                {
                    version = CodeFusionVersion.TheVersion,
                    gitCommit = CodeFusionVersion.ShortGitCommit
                });
            });

            // Get default parameters file path
            app.MapGet("/api/parameters-file", () =>
            {
                // Only reports the path where parameters.json would be read; it does not check
                // that the file exists.
                string exeDirectory = System.IO.Path.GetDirectoryName(AppContext.BaseDirectory);
                string parametersPath = IsRunningInDocker()
                    ? "/app/CodeFusionFiles/parameters.json"
                    : System.IO.Path.Combine(exeDirectory, "parameters.json");
                
                return Results.Ok(new { parametersFile = parametersPath });
            });

            // Get available languages for a version and source endpoint
            app.MapGet("/api/languages/{version}/{source}", async (string version, string source) =>
            {
                try
                {
                    var languages = await GetAvailableLanguages(version, source);
                    return Results.Ok(new { success = true, languages = languages });
                }
                catch (Exception ex)
                {
                    return Results.BadRequest(new { success = false, message = ex.Message });
                }
            });

            // Get available sources for a version endpoint
            app.MapGet("/api/sources/{version}", async (string version) =>
            {
                try
                {
                    var sources = await AvailableSources(version);
                    return Results.Ok(new { success = true, sources = sources });
                }
                catch (Exception ex)
                {
                    return Results.BadRequest(new { success = false, message = ex.Message });
                }
            });

            // List files and folders in CodeFusionFiles folder
            app.MapGet("/api/files", (HttpContext context) =>
            {
                try
                {
                    // relativePath is read inside the CodeFusionFiles folder. Anything containing
                    // ".." or a rooted path is refused outright, and IsInsideFolder then checks
                    // the combined path as well.
                    var baseFolder = GetCodeFusionFilesFolder();
                    
                    // Get relative path from query parameter
                    var relativePath = context.Request.Query["path"].ToString() ?? "";
                    
                    // Security: prevent directory traversal attacks
                    if (relativePath.Contains("..") || Path.IsPathRooted(relativePath))
                    {
                        return Results.BadRequest(new { success = false, message = "Invalid path" });
                    }
                    
                    var scanFolder = string.IsNullOrEmpty(relativePath) ? baseFolder : Path.Combine(baseFolder, relativePath);
                    
                    // Security: ensure the resulting path is still within base folder
                    if (!IsInsideFolder(scanFolder, baseFolder))
                    {
                        return Results.BadRequest(new { success = false, message = "Invalid path" });
                    }
                    
                    // A missing folder returns 400. Otherwise folders come first, then .xlsx and
                    // .txt files in any letter case, each group sorted by name. File entries also
                    // carry their absolute path and size.
                    if (!Directory.Exists(scanFolder))
                    {
                        return Results.BadRequest(new { success = false, message = "Folder does not exist" });
                    }
                    
                    // Get folders
                    var folders = Directory.GetDirectories(scanFolder)
                        .Select(d => new
                        {
                            name = Path.GetFileName(d),
                            path = string.IsNullOrEmpty(relativePath) ? Path.GetFileName(d) : Path.Combine(relativePath, Path.GetFileName(d)),
                            isFolder = true,
                            modified = new DirectoryInfo(d).LastWriteTime
                        })
                        .OrderBy(f => f.name)
                        .ToArray();
                    
                    // Get Excel (.xlsx) and tab-delimited text (.txt) files
                    var files = Directory.GetFiles(scanFolder, "*.*")
                        .Where(f => f.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                        .Select(f => new
                        {
                            name = Path.GetFileName(f),
                            fullPath = f,
                            path = string.IsNullOrEmpty(relativePath) ? Path.GetFileName(f) : Path.Combine(relativePath, Path.GetFileName(f)),
                            size = new FileInfo(f).Length,
                            isFolder = false,
                            modified = new FileInfo(f).LastWriteTime
                        })
                        .OrderBy(f => f.name)
                        .ToArray();
                    
                    // Combine: folders first, then files
                    var allItems = folders.Cast<object>().Concat(files.Cast<object>()).ToArray();
                    
                    // Calculate parent folder
                    string parentPath = null;
                    // parentPath is the folder above the current one, relative to the base: "a/b"
                    // gives "a", and "a" gives "", which means the base folder. At the base itself
                    // it stays null.
                    if (!string.IsNullOrEmpty(relativePath))
                    {
                        var parentFolder = Path.GetDirectoryName(relativePath);
                        parentPath = string.IsNullOrEmpty(parentFolder) ? "" : parentFolder;
                    }
                    
                    return Results.Ok(new 
                    { 
                        success = true, 
                        files = allItems,
                        currentPath = relativePath ?? "",
                        parentPath = parentPath,
                        basePath = baseFolder,
                        canGoBack = !string.IsNullOrEmpty(relativePath)
                    });
                }
                catch (Exception ex)
                {
                    return Results.BadRequest(new { success = false, message = ex.Message });
                }
            });

            // Process endpoint
            app.MapPost("/api/process", async (ProcessRequest request) =>
            {
                // Validates the request, sets the output paths and startRow, then starts the same
                // four steps as the console run on a background task and returns at once. Web runs
                // use fixed settings: threshold 0.43, score column included, no subtree filter,
                // temp cache folder. A null version, language or source throws while the
                // parameters are built and comes back as 400 from the outer catch.
                try
                {
                    // One run at a time: the runs share the static data, writers and dictionaries
                    if (_isProcessing)
                    {
                        // The flag is checked here and set just before the task starts. While it
                        // is true, any further request gets this 400.
                        return Results.BadRequest(new { success = false, message = "A file is already being processed" });
                    }

                    // Build CodeFusionParams from request
                    var parameters = new CodeFusionParams
                    {
                        InputFileName = request.InputFile,
                        FileContainsHeader = request.FileContainsHeader,
                        Version = request.Version.ToLower(),
                        SourceClassification = request.Source,
                        Lang = Language.GetLanguage(request.Language.ToLower()),
                        UseFreePostcoordinationMatching = request.UseFreePostcoordinationMatching,
                        MappingMode = request.MappingMode,
                        IdColumnNo = request.IdColumn,
                        TermTypeColumnNo = request.TermTypeColumnNo.GetValueOrDefault(),
                        ExitWhenFinished = true,
                        ColNoLabel = request.ColNoLabel,
                        SubtreeFilter = null,
                        CacheDir = Path.GetTempPath(),
                        MatchThreshold = 0.43,
                        IncludeScoreInOutput = true
                    };

                    // Validate parameters
                    if (parameters.Lang == null)
                    {
                        return Results.BadRequest(new { success = false, message = "Provided language code is not supported: " + request.Language });
                    }

                    if (parameters.MappingMode && parameters.IdColumnNo <= 0)
                    {
                        return Results.BadRequest(new { success = false, message = "You need to provide an idColumnNo if you use mappingMode" });
                    }

                    if (string.IsNullOrEmpty(parameters.InputFileName))
                    {
                        return Results.BadRequest(new { success = false, message = "You need to provide an input file" });
                    }

                    // The input file and its output files must stay within the CodeFusionFiles folder
                    if (!IsInsideFolder(parameters.InputFileName, GetCodeFusionFilesFolder()))
                    {
                        // The input must resolve inside the CodeFusionFiles folder. A relative
                        // path is resolved against the current directory, not against that folder.
                        return Results.BadRequest(new { success = false, message = "Invalid path" });
                    }

                    if (!File.Exists(parameters.InputFileName))
                    {
                        return Results.BadRequest(new { success = false, message = "Input file does not exist" });
                    }

                    // Same normalisation and allowed list as ReadParameters.
                    if (parameters.SourceClassification.ToLower() == "foundation")
                    {
                        parameters.SourceClassification = "foundation";
                    }
                    else
                    {
                        parameters.SourceClassification = parameters.SourceClassification.ToUpper();
                    }

                    if (parameters.SourceClassification != "foundation" && parameters.SourceClassification != "MMS" &&
                        parameters.SourceClassification != "ICHI" && parameters.SourceClassification != "ICF")
                    {
                        return Results.BadRequest(new { success = false, message = "Only foundation, MMS, ICHI and ICF are accepted. current: " + parameters.SourceClassification });
                    }

                    // Setup file paths
                    FileInfo finfo = new FileInfo(parameters.InputFileName);
                    // Output names follow the same rule as the console run: "in.txt" gives
                    // "in-checked.txt" and "in-mapping.txt".
                    var basicFn = parameters.InputFileName.Substring(0, parameters.InputFileName.Length - finfo.Extension.Length);
                    outFn = basicFn + "-checked" + finfo.Extension;
                    mappingFN = basicFn + "-mapping.txt";

                    if (finfo.Extension != ".xlsx" && finfo.Extension != ".txt")
                    {
                        return Results.BadRequest(new { success = false, message = "Only Excel files (.xlsx) and tab separated text files (.txt) are accepted" });
                    }

                    // Set both ways here because an earlier run may have left startRow at 1.
                    if (parameters.FileContainsHeader)
                    {
                        startRow = 1;
                    }
                    else
                    {
                        startRow = 0;
                    }

                    // Reset progress before starting processing
                    progressTracker.Reset();

                    // Start background processing
                    _isProcessing = true;
                    // The response returns before matching starts. An error is logged and resets
                    // the tracker to idle, so the page never sees completed. finally clears the
                    // flag and, if no page is connected any more, checks for shutdown at once.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await LoadClassificationAndIndex(parameters);

                            PrepareOutputFiles(parameters);

                            Match(parameters);

                            if (parameters.MappingMode)
                            {
                                GenerateMap(parameters);
                            }

                            Console.WriteLine("Processing completed. Output file: " + outFn);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Error during processing: " + ex.Message);
                            progressTracker.Reset(); // Reset progress on error
                        }
                        finally
                        {
                            _isProcessing = false;
                            // If all pages disconnected while processing was running (or is now finishing),
                            // check for shutdown now.
                            if (Volatile.Read(ref _connectedPages) == 0)
                                ShutdownIfWebUIClosed(TimeSpan.Zero);
                        }
                    });

                    return Results.Ok(new { success = true, message = "Processing started..." });
                }
                catch (Exception ex)
                {
                    return Results.BadRequest(new { success = false, message = ex.Message });
                }
            });
        }



        /// <summary>
        /// Resolves both paths and takes the path relative to the base. It counts as outside when
        /// that is "..", begins with ".." and a separator, or is still rooted, as on another drive.
        /// Example with base /data: /data/x/in.txt gives x/in.txt (inside), /other/in.txt gives
        /// ../other/in.txt (outside), /data itself gives "." (inside), and a name like ..notes
        /// under /data stays inside.
        /// </summary>
        private static bool IsInsideFolder(string path, string baseFolder)
        {
            var relative = Path.GetRelativePath(Path.GetFullPath(baseFolder), Path.GetFullPath(path));
            return relative != ".."
                && !relative.StartsWith(".." + Path.DirectorySeparatorChar)
                && !relative.StartsWith(".." + Path.AltDirectorySeparatorChar)
                && !Path.IsPathRooted(relative);
        }

        /// <summary>
        /// Reads WebUI.html from the executable's folder on every request and adds a script that
        /// sets window.SERVER_INSTANCE_ID to this run's id. Every "&lt;/head&gt;" in the file
        /// receives the script. A missing file throws, and the / handler does not catch it.
        /// </summary>
        private static string GetHtmlUI()
        {
            // Read HTML from WebUI.html file
            string exeDirectory = System.IO.Path.GetDirectoryName(AppContext.BaseDirectory);
            string htmlPath = System.IO.Path.Combine(exeDirectory, "WebUI.html");
            
            if (!System.IO.File.Exists(htmlPath))
            {
                throw new System.Exception("Web UI HTML file not found. Make sure WebUI.html is in the same folder as the executable.");
            }
            
            string htmlContent = System.IO.File.ReadAllText(htmlPath);
            string scriptTag = "<script>window.SERVER_INSTANCE_ID = '" + webUIInstanceId + "';</script>";
            
            // Inject the server instance ID before the closing </head> tag
            return htmlContent.Replace("</head>", scriptTag + "</head>");
        }

        // Console output capture for log streaming
        public class ConsoleCapture : TextWriter
        {
            /// <summary>
            /// ConsoleCapture is a TextWriter installed as Console.Out. It passes output on to the
            /// console it replaced, keeps the last 100 WriteLine(string) lines, and pushes each new
            /// line to every open log stream through that stream's own unbounded channel.
            /// Write(string) is only passed through, so partial-line output is neither buffered nor
            /// streamed.
            /// </summary>
            private readonly TextWriter _originalOut;
            private readonly ConcurrentQueue<string> _logBuffer = new();
            private readonly ConcurrentBag<System.Threading.Channels.Channel<string>> _activeChannels = new();
            private readonly int _maxBufferSize = 100;

            public ConsoleCapture()
            {
                // Captured at construction, so the instance must be created before Console.SetOut
                // replaces Console.Out.
                _originalOut = Console.Out;
            }

            public override Encoding Encoding => System.Text.Encoding.UTF8;

            /// <summary>
            /// Trimming after each enqueue holds the buffer at 100 lines. TryWrite on an unbounded
            /// channel succeeds unless the channel is completed, so a slow page never blocks the
            /// writing thread.
            /// </summary>
            public override void WriteLine(string value)
            {
                // Write to original console
                _originalOut.WriteLine(value);

                // Buffer the output
                _logBuffer.Enqueue(value);

                // Keep buffer size manageable
                while (_logBuffer.Count > _maxBufferSize)
                    _logBuffer.TryDequeue(out _);

                // Broadcast to all active channels
                foreach (var channel in _activeChannels)
                {
                    channel.Writer.TryWrite(value);
                }
            }

            public override void Write(string value)
            {
                _originalOut.Write(value);
            }

            /// <summary>
            /// A copy taken at call time, so lines written later do not change the returned list.
            /// </summary>
            public List<string> GetBufferedLogs() => _logBuffer.ToList();

            /// <summary>
            /// Creates a channel for one caller and adds it to the set that WriteLine broadcasts
            /// to. It yields that channel's lines until cancellation, then takes a channel out of
            /// the bag when the loop ends.
            /// </summary>
            public async IAsyncEnumerable<string> GetLogStream([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
            {
                var channel = System.Threading.Channels.Channel.CreateUnbounded<string>();
                _activeChannels.Add(channel);

                try
                {
                    while (!cancellationToken.IsCancellationRequested)
                    {
                        string log = null;
                        try
                        {
                            // Cancellation while waiting ends the loop quietly instead of throwing
                            // into the log endpoint.
                            log = await channel.Reader.ReadAsync(cancellationToken);
                        }
                        catch (OperationCanceledException)
                        {
                            break;
                        }

                        yield return log;
                    }
                }
                finally
                {
                    _activeChannels.TryTake(out _);
                }
            }
        }

        // Progress tracker for processing status
        public class ProgressTracker
        {
            /// <summary>
            /// Start, Complete and Reset change count, total and status together under the lock.
            /// Update sets only the count, through Interlocked, so the parallel matching loop never
            /// waits for the lock. Status goes from idle to processing to completed, or back to
            /// idle on Reset.
            /// </summary>
            private int _current = 0;
            private int _total = 0;
            private string _status = "idle";
            private readonly object _lock = new object();

            public void Start(int total)
            {
                lock (_lock)
                {
                    _current = 0;
                    _total = total;
                    _status = "processing";
                }
            }

            public void Update(int current)
            {
                System.Threading.Interlocked.Exchange(ref _current, current);
            }

            public void Complete()
            {
                lock (_lock)
                {
                    // Completion forces the count to the total, since Update only reports every
                    // 200 rows.
                    _current = _total;
                    _status = "completed";
                }
            }

            public void Reset()
            {
                lock (_lock)
                {
                    _current = 0;
                    _total = 0;
                    _status = "idle";
                }
            }

            /// <summary>
            /// Returns a snapshot as an anonymous object. percentage is current / total * 100, so
            /// 400 of 1600 gives 25, and it is 0 while total is 0.
            /// </summary>
            public object GetStatus()
            {
                lock (_lock)
                {
                    return new
                    {
                        current = _current,
                        total = _total,
                        percentage = _total > 0 ? (double)_current / _total * 100 : 0,
                        status = _status
                    };
                }
            }
        }

        // Request body of the process endpoint
        public record ProcessRequest(
            string InputFile,
            bool FileContainsHeader,
            int ColNoLabel,
            string Version,
            string Source,
            string Language,
            bool UseFreePostcoordinationMatching,
            bool MappingMode,
            int IdColumn,
            bool ProvideLinearizationInformationInMappingOutput,
            int? TermTypeColumnNo);

        // Try to open a URL in a new browser window.
        // Reads the user's default browser from the registry and passes --new-window (Chromium) or
        // -new-window (Firefox).
        // Returns true if a browser was launched with explicit isolation flags.
        private static bool TryOpenInNewBrowserWindow(string url)
        {
            // Windows only. Reads the ProgId of the default http handler, then that ProgId's open
            // command, and launches the executable directly with a new-window flag for the browser
            // names in the two sets below. An unknown browser, a missing registry value or any
            // exception returns false, and RunWebUI then falls back to shell execution.
            if (!OperatingSystem.IsWindows())
                return false;

            // Chromium family: these browsers accept --new-window to open a dedicated new window
            // consistently, even when a browser process is already running.
            var chromiumBrowsers = new HashSet<string>
            {
                "msedge", "chrome", "brave", "opera", "vivaldi"
            };

            var firefoxBrowsers = new HashSet<string>
            {
                "firefox"
            };

            try
            {
                // Read the user's actual default HTTP browser from the registry
                var progId = Microsoft.Win32.Registry.GetValue(
                    @"HKEY_CURRENT_USER\Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice",
                    "ProgId", null) as string;

                if (string.IsNullOrEmpty(progId))
                    return false;

                // The command registered for that ProgID tells us the exe path
                var cmdReg = $@"HKEY_CLASSES_ROOT\{progId}\shell\open\command";
                var cmdValue = Microsoft.Win32.Registry.GetValue(cmdReg, "", null) as string;

                if (string.IsNullOrEmpty(cmdValue))
                    return false;

                // Command line is like: "C:\path\to\browser.exe" "%1" or C:\path\to\browser.exe %1
                string exePath;
                // A quoted command yields the text between the first two quotes: "C:\b\x.exe" "%1"
                // gives C:\b\x.exe. An unquoted command yields everything up to and including the
                // first .exe.
                if (cmdValue.StartsWith('"'))
                {
                    exePath = cmdValue.Substring(1, cmdValue.IndexOf('"', 1) - 1);
                }
                else
                {
                    var exeIndex = cmdValue.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                    if (exeIndex < 0) return false;
                    exePath = cmdValue.Substring(0, exeIndex + 4);
                }

                if (!System.IO.File.Exists(exePath))
                    return false;

                // The lowercase file name without extension is matched against the two sets. An
                // executable named launcher whose path contains opera also gets the first set's
                // flag.
                var exeName = Path.GetFileNameWithoutExtension(exePath).ToLowerInvariant();

                string? extraArg = null;
                if (chromiumBrowsers.Contains(exeName))
                    extraArg = "--new-window";
                else if (firefoxBrowsers.Contains(exeName))
                    extraArg = "-new-window";
                else if (exeName == "launcher" && exePath.Contains("opera", StringComparison.OrdinalIgnoreCase))
                    extraArg = "--new-window"; // Opera GX

                if (extraArg == null)
                    return false;

                // UseShellExecute is false because the executable is started directly with the
                // flag and URL as arguments.
                Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = $"{extraArg} {url}",
                    UseShellExecute = false
                });
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
