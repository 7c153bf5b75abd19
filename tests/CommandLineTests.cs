/*
 * Runs the built command-line program end to end through ProgramRun on text and Excel files in a
 * run folder, then reads back the tables it writes. It checks three things: the coding results per
 * term, the mapping rows per external concept, and how source, version, language, filter,
 * postcoordination, threshold and parameters-file settings change them. The output is read back
 * with run.Table or ClosedXML, so a change to column names or order shows up here first. The error
 * cases check the exit code and console message, and the help case checks the banner and the
 * documentation opener.
 */
using System.Diagnostics;
using ClosedXML.Excel;

namespace CodeFusion.Tests;

public class CommandLineTests
{
    /// <summary>
    /// Prefixes of the expected URIs: MMS results carry linearization URIs under the first, and
    /// foundation URIs use the second.
    /// </summary>
    private const string Mms = "http://id.who.int/icd/release/11/mms/";
    private const string Entity = "http://id.who.int/icd/entity/";

    [Fact]
    public void CodesATextFile()
    {
        using var run = new ProgramRun();
        // Tab-separated with a header row; the fifth data row has an empty term, and the last one
        // misspells a word.
        run.Write("terms.txt", "Term\tNote\nType 2 diabetes mellitus\ta\nmellitus diabetes type 2\tb\nPneumonia due to bacteria\tc\nbroken toe nail\td\n\t\nhigh blood presure\tf\n");

        run.Code("terms.txt", "--version 2024 --includeScoreInOutput");

        var rows = run.Table("terms-checked.txt");
        // The Score column is there only because of --includeScoreInOutput (the Excel test leaves
        // the flag out and gets no such column); the code and URI columns follow the matched
        // phrase.
        Assert.Equal(["Term", "Note", "MatchLevel", "Score", "MatchType", "bestMatchPhrase", "LinearizationURI", "code", "FoundationURI"], rows[0]);
        // Data rows come back with a tenth, empty cell, one more than the header.
        Assert.Equal(["Type 2 diabetes mellitus", "a", "ExactMatch", "1", "Entity", "Type 2 diabetes mellitus", Mms + "119724091", "5A11", Entity + "119724091", ""], rows[1]);
        // The same words in another order: every word is shared, so the score is 2 × 4 / (4 + 4) =
        // 1, but the sequences differ, so the level is Impreciseness rather than ExactMatch.
        Assert.Equal(["Impreciseness", "1", "Entity", "Type 2 diabetes mellitus"], rows[2][2..6]);
        Assert.Equal(["PartialMatch", "0.667"], rows[3][2..4]);
        Assert.Equal(["NoMatch", "0", ""], rows[4][2..5]);
        // A row with an empty term stays empty in every column, including its own Note cell.
        Assert.All(rows[5], cell => Assert.Equal("", cell));
        // A word one letter off counts 0.9, so 2 × (2 + 0.9) / (3 + 3) = 0.9667, rounded to 0.967;
        // no word is left over on either side, so the level is Impreciseness.
        Assert.Equal(["Impreciseness", "0.967", "Entity", "high blood pressure", Mms + "761947693", "BA00"], rows[6][2..8]);
    }

    [Fact]
    public void CodesAnExcelFileBesideItsColumns()
    {
        using var run = new ProgramRun();
        using (var workbook = new XLWorkbook())
        {
            var sheet = workbook.AddWorksheet("Terms");
            sheet.Cell(1, 1).Value = "Id";
            sheet.Cell(1, 2).Value = "Term";
            sheet.Cell(2, 1).Value = "1";
            sheet.Cell(2, 2).Value = "Asthma";
            sheet.Cell(3, 1).Value = "2";
            sheet.Cell(3, 2).Value = "broken toe nail";
            workbook.SaveAs(Path.Combine(run.Dir, "terms.xlsx"));
        }

        // --columnNo counts from 1 and names the term column; the columns before it are carried
        // over unchanged.
        run.Code("terms.xlsx", "--version 2024 --columnNo 2");

        using var output = new XLWorkbook(Path.Combine(run.Dir, "terms-checked.xlsx"));
        string[] Row(int row) => Enumerable.Range(1, 8).Select(col => output.Worksheet(1).Cell(row, col).GetString()).ToArray();
        // Without --includeScoreInOutput there is no Score column.
        Assert.Equal(["Id", "Term", "MatchLevel", "MatchType", "bestMatchPhrase", "LinearizationURI", "code", "FoundationURI"], Row(1));
        Assert.Equal(["1", "Asthma", "ExactMatch", "Entity", "Asthma", Mms + "1656445230", "CA23", Entity + "1656445230"], Row(2));
        // An unmatched term leaves all five result columns after MatchLevel empty.
        Assert.Equal(["2", "broken toe nail", "NoMatch", "", "", "", "", ""], Row(3));
    }

    [Fact]
    public void MappingModeGivesEachExternalConceptItsMappingLevel()
    {
        using var run = new ProgramRun();
        // One row per term of a concept, with the id in column 1 and the term type in column 3; a
        // blank line sits between C3 and C4.
        run.Write("concepts.txt", string.Join("\n",
            "Id\tTerm\tType",
            "C1\tType 2 diabetes mellitus\tpreferred", "C1\tNIDDM\tsynonym", "C2\tt2dm\tpreferred",
            "C3\tAsthma\tpreferred", "",
            "C4\tOsteoarthritis of knee\tpreferred", "C4\tLeft knee osteoarthritis\tsynonym",
            "C5\tLeft knee osteoarthritis\tpreferred", "C5\tMigraine\tsynonym",
            "C6\tLeft knee osteoarthritis\tpreferred", "C6\tFracture of right femur\tsynonym",
            "C7\tLeft knee osteoarthritis\tpreferred", "C7\tPneumonia\tsynonym", "C7\tSchizophrenia\tsynonym",
            "C8\tObesity\tpreferred", "C8\tCholera\tsynonym",
            "C9\tPneumonia due to bacteria\tpreferred",
            "C10\tbroken toe nail\tpreferred"));

        run.Code("concepts.txt", "--version 2024 --columnNo 2 --mappingMode --idColumnNo 1 --termTypeColumnNo 3");

        var rows = run.Table("concepts-mapping.txt");
        Assert.Equal(["RowType", "MappedSystemId", "FoundationUri", "MappingMatchLevel", "bestScore", "LabelBeingMathched", "TermType",
            "BestMatchingPhrase", "MatchLevel", "score", "IsBestMatchATitle", "MatchType", "Code"], rows[0]);
        // Each concept gets one Mapping row; this keys it by id (column 1) and keeps the
        // foundation URI and the mapping level.
        var mappings = rows.Where(r => r[0] == "Mapping").ToDictionary(r => r[1], r => (Uri: r[2], Level: r[3]));
        // C1's level says its foundation entity is matched by more than one concept; C2 gets the
        // same level, and the rows under C2 name C1, as checked further down.
        Assert.Equal((Entity + "119724091", "ConflictingGoodMatch_SameFoundationMatchesMultipleExternalConcept"), mappings["C1"]);
        Assert.Equal("ConflictingGoodMatch_SameFoundationMatchesMultipleExternalConcept", mappings["C2"].Level);
        Assert.Equal((Entity + "1656445230", "GoodMatch"), mappings["C3"]);
        // C4's preferred term and its synonym match different URIs, one of them a postcoordination
        // (see the Details row below); the mapping keeps the simple one, which is the stem of that
        // combination.
        Assert.Equal((Entity + "1685726407", "GoodMatch_MultiMatchUsingTheSimplest"), mappings["C4"]);
        // C5 mixes a postcoordinated match with a single simple match, and the simple one gives
        // the URI.
        Assert.Equal((Entity + "669367341", "GoodMatch_MultiMatchWithSingleSimpleMatch"), mappings["C5"]);
        // C6, C7 and C8 all conflict; they are told apart by whether the matched entities are
        // postcoordinated, mixed or simple.
        Assert.Equal("ConflictingGoodMatch_MultipleFoundationMatchesForSameExternalConcept_PostcoordinatedFoundationConcepts", mappings["C6"].Level);
        Assert.Equal("ConflictingGoodMatch_MultipleFoundationMatchesForSameExternalConcept_MixedFoundationConcepts", mappings["C7"].Level);
        Assert.Equal("ConflictingGoodMatch_MultipleFoundationMatchesForSameExternalConcept_SimpleFoundationConcepts", mappings["C8"].Level);
        Assert.Equal((Entity + "1258650683", "OtherMatch"), mappings["C9"]);
        // A concept with no match gets ??? as its URI.
        Assert.Equal(("???", "NoMatch"), mappings["C10"]);

        // A Details row per term leaves the two mapping columns empty, and a postcoordinated match
        // joins both URIs and codes with &.
        Assert.Equal(["Details", "C4", Entity + "1685726407&" + Entity + "271422288", "", "", "Left knee osteoarthritis", "synonym",
            "Left knee osteoarthritis", "ExactMatch", "1", "True", "Postcoordination", "FA01&XK8G", ""], rows.Single(r => r[0] == "Details" && r[5] == "Left knee osteoarthritis" && r[1] == "C4"));
        // Below C2's Mapping row, the rows of kind OtherMatches-SameFoundationUri name C1, the
        // other concept that matched the same entity.
        Assert.Equal(["C1", "C1"], rows.SkipWhile(r => r[0] != "Mapping" || r[1] != "C2").Where(r => r[0] == "OtherMatches-SameFoundationUri").Take(2).Select(r => r[1]));

        using var workbook = new XLWorkbook(Path.Combine(run.Dir, "concepts-mapping.xlsx"));
        // The Excel copy holds as many rows as the text table.
        Assert.Equal(rows.Count, workbook.Worksheet(1).LastRowUsed()!.RowNumber());
        // FindIndex counts from 0 and Excel rows from 1, hence the + 1; column 4 is
        // MappingMatchLevel.
        Assert.Equal("GoodMatch", workbook.Worksheet(1).Cell(rows.FindIndex(r => r[0] == "Mapping" && r[1] == "C3") + 1, 4).GetString());

        // a row that ends before the id column gets an empty id
        run.Write("short.txt", "Term\tId\nAsthma\tA1\nCholera\n");
        run.Code("short.txt", "--version 2024 --columnNo 1 --mappingMode --idColumnNo 2");
        Assert.Equal(["A1", ""], run.Table("short-mapping.txt").Where(r => r[0] == "Mapping").Select(r => r[1]));
    }

    [Fact]
    public void SourceVersionAndLanguageChooseWhatIsMatched()
    {
        using var run = new ProgramRun();
        // Three terms: a French title, a name found in the foundation and ICF, and one coded by
        // ICHI.
        run.Write("terms.txt", "Term\nMigraine sans aura\nMobility\nIntravenous administration of immunological agent\n");

        // Against the foundation the program warns, and the output keeps only Term, MatchLevel,
        // bestMatchPhrase and FoundationURI.
        string output = run.Code("terms.txt", "--version 2024 --source foundation");
        Assert.Contains("WARNING: When using CodeFusion against 'foundation'", output);
        var rows = run.Table("terms-checked.txt");
        Assert.Equal(["Term", "MatchLevel", "bestMatchPhrase", "FoundationURI"], rows[0]);
        Assert.Equal(["Mobility", "ExactMatch", "Mobility", Entity + "2048203604", ""], rows[2]);

        run.Code("terms.txt", "--version 2024 --source ICF");
        // Column 5 is the code here; unmatched rows are mapped to NoMatch so the assertion does
        // not depend on their empty cells. The source is accepted both as ICF and as ichi.
        Assert.Equal(["NoMatch", "d4", "NoMatch"], run.Table("terms-checked.txt").Skip(1).Select(r => r[1] == "NoMatch" ? "NoMatch" : r[5]));

        run.Code("terms.txt", "--version 2024 --source ichi");
        Assert.Equal(["NoMatch", "NoMatch", "DTB.DB.AF"], run.Table("terms-checked.txt").Skip(1).Select(r => r[1] == "NoMatch" ? "NoMatch" : r[5]));

        // beta takes the newest release served, and the language code is given in upper case;
        // Mobility finds no French match.
        run.Code("terms.txt", "--version beta --language FR");
        rows = run.Table("terms-checked.txt");
        Assert.Equal(["ExactMatch", "Entity", "Migraine sans aura", Mms + "2048783472", "8A80.0"], rows[1][1..6]);
        Assert.Equal("NoMatch", rows[2][1]);

        // Called directly rather than through run.Code so the exit code of an unknown version can
        // be seen; the message lists the releases available.
        var (exitCode, unknownVersion) = ProgramRun.Run($"--inputFile {run.Dir}/terms.txt --version 2023 --cacheDir {run.Dir}/cache --exitWhenFinished");
        Assert.NotEqual(0, exitCode);
        Assert.Contains("Version 2023 is not available. Available releases: 2024-01", unknownVersion);
    }

    [Fact]
    public void FilterPostcoordinationAndThresholdChangeTheMatch()
    {
        using var run = new ProgramRun();
        run.Write("terms.txt", "Term\nsevere migraine\npneumonia\n");
        // Runs the program with the given extra arguments and returns each data row as its
        // MatchLevel and code.
        string[] Coded(string args)
        {
            run.Code("terms.txt", "--version 2024 " + args);
            return run.Table("terms-checked.txt").Skip(1).Select(r => r[1] + " " + r[5]).ToArray();
        }

        // The 0.7 threshold case below turns this PartialMatch into NoMatch, so its score is under
        // 0.7, while CA40's exact match stays.
        Assert.Equal(["PartialMatch 8A80", "ExactMatch CA40"], Coded(""));
        // Free postcoordination adds an extension code to the stem; the code and FoundationURI
        // (index 6) columns join the parts with &.
        Assert.Equal(["Impreciseness 8A80&XS25", "ExactMatch CA40"], Coded("--useFreePostcoordinationMatching"));
        Assert.Equal(Entity + "669367341&" + Entity + "1201187093", run.Table("terms-checked.txt")[1][6]);
        // --subtreeFilter takes comma-separated foundation URIs; the migraine row loses its match
        // under them while pneumonia keeps CA40, and its empty code leaves a trailing space.
        Assert.Equal(["NoMatch ", "ExactMatch CA40"], Coded("--subtreeFilter " + Entity + "197934298," + Entity + "1630407678"));
        Assert.Equal(["NoMatch ", "ExactMatch CA40"], Coded("--matchThreshold 0.7"));
    }

    [Fact]
    public void ParametersFileBesideTheProgramGivesSettingsThatTheCommandLineOverrides()
    {
        using var run = new ProgramRun();
        // A copy of the built program, so parameters.json can sit beside the executable without
        // changing the build folder.
        string programDir = Path.Combine(run.Dir, "program");
        foreach (var file in Directory.GetFiles(ProgramRun.BuiltDir, "*", SearchOption.AllDirectories))
        {
            string copy = Path.Combine(programDir, Path.GetRelativePath(ProgramRun.BuiltDir, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }

        // The file sets version, source, language and score output, while the command line gives
        // only --language.
        File.WriteAllText(Path.Combine(programDir, "parameters.json"), """{ "version": "2024", "source": "ICF", "language": "fr", "includeScoreInOutput": true }""");
        run.Write("terms.txt", "Term\nMobility\n");

        string output = run.Code("terms.txt", "--language en", programDir);

        // English overrides the file's fr, while ICF, version 2024 and the score column come from
        // the file.
        Assert.Contains("Using ICF\nUsing language English\nUsing version 2024", output);
        Assert.Equal(["Mobility", "ExactMatch", "1", "Entity", "Mobility"], run.Table("terms-checked.txt")[1][..5]);
    }

    /// <summary>
    /// Each bad argument set gives a nonzero exit, its own message and the key prompt; terms.csv is
    /// refused by its extension, and --columnNo counts from 1.
    /// </summary>
    [Theory]
    [InlineData("", "You need to provide an input file")]
    [InlineData("--inputFile terms.csv --version 2024", "Only Excel files (.xlsx) and tab separated text files (.txt) are accepted")]
    [InlineData("--inputFile missing.txt --version 2024", "Input file does not exist")]
    [InlineData("--inputFile terms.txt --language xx", "Provided language code is not supported:xx")]
    [InlineData("--inputFile terms.txt --mappingMode", "You need to provide an idColumnNo if you use mappingMode.")]
    [InlineData("--inputFile terms.txt --version 2024 --source ABC", "Only foundation, MMS, ICHI and ICF are accepted. current :ABC")]
    [InlineData("--inputFile terms.txt", "Version needs to be specified in the parameters file or as a command line parameter")]
    [InlineData("--inputFile terms.txt --version 2024 --columnNo 0", "Column number should be greater than or equal to 1")]
    public void EachParameterCheckSaysWhatIsWrong(string args, string message)
    {
        var (exitCode, output) = ProgramRun.Run(args);

        Assert.NotEqual(0, exitCode);
        Assert.Contains(message, output);
        Assert.Contains("Press a key to exit", output);
    }

    [Fact]
    public void HelpOpensTheDocumentationAndTheBannerShowsVersionAndCommit()
    {
        using var run = new ProgramRun();
        string opened = Path.Combine(run.Dir, "opened");
        // An xdg-open script in the run folder records its first argument, writing it to a .part
        // file and then renaming it, so the file is complete when the wait below finds it.
        string browser = run.Write("xdg-open", $"#!/bin/sh\necho \"$1\" > {opened}.part && mv {opened}.part {opened}\n");
        // The script needs the execute bit to run; File.SetUnixFileMode works only on Unix.
        File.SetUnixFileMode(browser, UnixFileMode.UserRead | UnixFileMode.UserExecute);

        var (exitCode, output) = ProgramRun.Run("--help", pathPrefix: run.Dir);

        Assert.Equal(0, exitCode);
        // The banner's commit is the 7-character short hash of HEAD in the built folder.
        using var git = Process.Start(new ProcessStartInfo("git", "rev-parse --short=7 HEAD") { RedirectStandardOutput = true, WorkingDirectory = ProgramRun.BuiltDir })!;
        // The banner begins with CR LF, then the version and two tabs before the hash.
        Assert.StartsWith("\r\nVersion: 1.0.0\t\t" + git.StandardOutput.ReadToEnd().Trim() + "\n", output);
        // Waits up to 10 seconds for the script's file, with the program output as the failure
        // message.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(opened), 10_000), output);
        Assert.Equal("https://docs.example/codefusion/en/", File.ReadAllText(opened).Trim());
    }
}
