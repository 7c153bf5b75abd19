using System.Diagnostics;

namespace CodeFusion.Tests;

/// <summary>Runs the built program as a child process, as its users do, on files written into a temporary folder of its own.</summary>
public sealed class ProgramRun : IDisposable
{
    /// <summary>
    /// Four levels up from the test output folder is the repository folder. The program is taken
    /// from the same configuration folder (the parent's name, e.g. Debug) that the tests were built
    /// in.
    /// </summary>
    public static readonly string BuiltDir = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
        "..", "..", "..", "..", "src", "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0"));

    /// <summary>
    /// Each instance gets a folder of its own, so runs never see each other's files. Dispose
    /// deletes it with all it holds.
    /// </summary>
    public string Dir { get; } = Directory.CreateTempSubdirectory("codefusion-test-").FullName;

    public string Write(string name, string content)
    {
        string path = Path.Combine(Dir, name);
        File.WriteAllText(path, content);
        return path;
    }

    public static Process Start(string args, string? programDir = null, string? pathPrefix = null)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        info.ArgumentList.Add(Path.Combine(programDir ?? BuiltDir, "CodeFusion.dll"));
        // Arguments are split at spaces, so no single argument may contain one.
        foreach (var arg in args.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            info.ArgumentList.Add(arg);
        }

        if (pathPrefix != null)
        {
            // The prefix is searched before the inherited PATH. The colon is the Unix separator.
            info.Environment["PATH"] = pathPrefix + ":" + Environment.GetEnvironmentVariable("PATH");
        }

        var process = Process.Start(info)!;
        // Closing input lets the program see its end at once instead of waiting for typing.
        process.StandardInput.Close();
        return process;
    }

    /// <summary>The exit code and all that the program printed.</summary>
    public static (int ExitCode, string Output) Run(string args, string? programDir = null, string? pathPrefix = null)
    {
        using var process = Start(args, programDir, pathPrefix);
        // Reading standard error at the same time keeps either pipe from filling and stalling the
        // child.
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(60_000), "CodeFusion did not finish");
        return (process.ExitCode, output + error.Result);
    }

    /// <summary>Codes a file of this folder as the command line does; what the program printed.</summary>
    public string Code(string inputFile, string args, string? programDir = null)
    {
        var (exitCode, output) = Run($"--inputFile {Path.Combine(Dir, inputFile)} --cacheDir {Dir}/cache --exitWhenFinished {args}", programDir);
        Assert.True(exitCode == 0, output);
        return output;
    }

    /// <summary>The cells of a tab-separated file of this folder.</summary>
    public List<string[]> Table(string name) => File.ReadAllLines(Path.Combine(Dir, name)).Select(l => l.Split('\t')).ToList();

    public void Dispose() => Directory.Delete(Dir, true);
}
