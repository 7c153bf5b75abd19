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
        string input = run.Write("terms.txt", "Term\nAsthma\n");
        using var server = ProgramRun.Start($"--ui --codeFusionFilesFolder {run.Dir}");
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri("http://localhost:8384") };
            string? page = null;
            for (int tries = 0; page == null && tries < 100; tries++)
            {
                try { page = await http.GetStringAsync("/"); }
                catch (HttpRequestException) { await Task.Delay(200); }
            }

            Assert.Contains("<script>window.SERVER_INSTANCE_ID = '", page);
            Assert.Equal(HttpStatusCode.BadRequest, (await http.GetAsync("/api/files?path=../")).StatusCode);

            var start = await http.PostAsJsonAsync("/api/process",
                new { InputFile = input, FileContainsHeader = true, ColNoLabel = 1, Version = "2024", Source = "MMS", Language = "en" });
            Assert.True(start.IsSuccessStatusCode, await start.Content.ReadAsStringAsync());

            JsonElement progress = default;
            string? status = null;
            for (int tries = 0; status != "completed" && tries < 150; tries++)
            {
                await Task.Delay(200);
                progress = await http.GetFromJsonAsync<JsonElement>("/api/progress");
                status = progress.GetProperty("status").GetString();
            }

            Assert.Equal(Path.Combine(run.Dir, "terms-checked.txt"), progress.GetProperty("outputFileName").GetString());
            Assert.Equal(["Asthma", "ExactMatch", "1", "Entity", "Asthma"], run.Table("terms-checked.txt")[1][..5]);
            Assert.True(server.WaitForExit(15_000), "the server did not stop after the run was completed");
        }
        finally
        {
            server.Kill(true);
        }
    }
}
