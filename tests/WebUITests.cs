/*
 * Drives the program's web UI end to end, started over HTTP on port 8384 against a temporary files
 * folder. It waits for the page, checks that a path out of the folder is refused, then sends a
 * file that fails and a real one that must then be accepted. Once a run is underway a second
 * request is turned away, progress is polled until completed, and the tab-separated output and the
 * server's own exit are checked.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace CodeFusion.Tests;

public class WebUITests
{
    [Fact]
    public async Task RunsAFileOfTheCodeFusionFilesFolderAndStopsWhenCompleted()
    {
        using var run = new ProgramRun();
        // The 100,000 unmatched rows keep the run going long enough for the second request to meet
        // a busy server.
        string input = run.Write("terms.txt", "Term\tId\nAsthma\tA1\n" + string.Concat(Enumerable.Range(0, 100_000).Select(i => $"unknown term {i}\tC{i}\n")));
        string notAWorkbook = run.Write("terms.xlsx", "Term\nAsthma\n");
        using var server = ProgramRun.Start($"--ui --codeFusionFilesFolder {run.Dir}");
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri("http://localhost:8384") };
            string? page = null;
            // Each connection refusal means the server is not yet listening; 100 tries of 200 ms
            // give it about 20 seconds.
            for (int tries = 0; page == null && tries < 100; tries++)
            {
                try { page = await http.GetStringAsync("/"); }
                catch (HttpRequestException) { await Task.Delay(200); }
            }

            Assert.Contains("<script>window.SERVER_INSTANCE_ID = '", page);
            // "../" would climb out of the files folder.
            Assert.Equal(HttpStatusCode.BadRequest, (await http.GetAsync("/api/files?path=../")).StatusCode);

            // ColNoLabel 1 and IdColumn 2 select the Term and Id columns of the input.
            object Request(string file) => new { InputFile = file, FileContainsHeader = true, ColNoLabel = 1, Version = "2024", Source = "MMS", Language = "en", MappingMode = true, IdColumn = 2 };
            // The workbook holds plain text; only the request's acceptance is checked here.
            Assert.True((await http.PostAsJsonAsync("/api/process", Request(notAWorkbook))).IsSuccessStatusCode);

            // once the failed run has ended, the next one starts from scratch, and no other starts beside it
            HttpResponseMessage start;
            for (int tries = 0; !(start = await http.PostAsJsonAsync("/api/process", Request(input))).IsSuccessStatusCode && tries < 50; tries++)
            {
                await Task.Delay(200);
            }

            Assert.True(start.IsSuccessStatusCode, await start.Content.ReadAsStringAsync());
            var busy = await http.PostAsJsonAsync("/api/process", Request(input));
            Assert.Contains("A file is already being processed", await busy.Content.ReadAsStringAsync());

            JsonElement progress = default;
            string? status = null;
            // At most 150 polls of 200 ms, about 30 seconds; the last reply stays in progress for
            // the checks below.
            for (int tries = 0; status != "completed" && tries < 150; tries++)
            {
                await Task.Delay(200);
                progress = await http.GetFromJsonAsync<JsonElement>("/api/progress");
                status = progress.GetProperty("status").GetString();
            }

            Assert.Equal(Path.Combine(run.Dir, "terms-checked.txt"), progress.GetProperty("outputFileName").GetString());
            var rows = run.Table("terms-checked.txt");
            Assert.Equal(["Term", "Id", "MatchLevel", "Score", "MatchType", "bestMatchPhrase", "LinearizationURI", "code", "FoundationURI"], rows[0]);
            // Only the first six cells are compared.
            Assert.Equal(["Asthma", "A1", "ExactMatch", "1", "Entity", "Asthma"], rows[1][..6]);
            Assert.True(server.WaitForExit(60_000), "the server did not stop after the run was completed");
            Assert.True(File.Exists(Path.Combine(run.Dir, "terms-mapping.xlsx")), "the server stopped before the mapping files were written");
        }
        finally
        {
            // Also runs when an assertion throws, ending the process tree left running.
            server.Kill(true);
        }
    }
}
