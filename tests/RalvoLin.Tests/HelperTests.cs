/*
 * Starts the helper assembly through dotnet as a child process, checks its exit codes and reads
 * the JSON files it writes. Exit code 0 means success and 2 means an unrecognised command line.
 * Code 3 means a refused file path: a temp file whose name lacks the ralvolin-admin-<guid>.json
 * form, or a path that leaves the temp directory. The clean command also reports as failed any
 * requested path outside the administrator targets and leaves it in place.
 */
using System.Diagnostics;
using System.Text.Json;
using RalvoLin.Engine;
using Xunit;

namespace RalvoLin.Tests;

/// <summary>The helper's typed commands, run as the app starts them: a process with arguments.</summary>
public sealed class HelperTests
{
    private static readonly string Temp = Path.GetTempPath();

    /// <summary>
    /// Only the exit code is returned, and the redirected output and error streams are never read.
    /// </summary>
    private static int Helper(params string[] arguments)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "RalvoLin.Helper.dll"));
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        process.WaitForExit();
        return process.ExitCode;
    }

    private static string OwnFile() => Path.Combine(Temp, "ralvolin-admin-" + Guid.NewGuid().ToString("N") + ".json");

    [Fact]
    public void AdminScanWritesItsListOnlyToItsOwnTempFile()
    {
        string own = OwnFile();
        try
        {
            Assert.Equal(0, Helper("admin-scan", own));
            Assert.Empty(JsonSerializer.Deserialize<List<AdminItem>>(File.ReadAllText(own))!);
            Assert.Equal(3, Helper("admin-scan", Path.Combine(Temp, "other.json")));
            // The ".." leaves the temp directory, so a correctly shaped name in the parent folder
            // is still refused.
            Assert.Equal(3, Helper("admin-scan", Path.Combine(Temp, "..", Path.GetFileName(own))));
        }
        finally { File.Delete(own); }
    }

    [Fact]
    public void AdminCleanRefusesPathsOutsideTheAdministratorTargets()
    {
        string request = OwnFile(), output = OwnFile();
        try
        {
            File.WriteAllText(request, JsonSerializer.Serialize(new[] { new AdminItem { Path = request, Bytes = 2 } }));
            // An output file with the wrong name shape is refused with 3 before anything is
            // cleaned.
            Assert.Equal(3, Helper("admin-clean", request, Path.Combine(Temp, "out.json")));
            Assert.Equal(0, Helper("admin-clean", request, output));
            var outcome = JsonSerializer.Deserialize<AdminOutcome>(File.ReadAllText(output))!;
            // The request file itself lies outside the administrator targets, so it is listed as
            // failed and left on disk.
            Assert.Equal([request], outcome.Failed);
            Assert.Empty(outcome.Done);
            Assert.True(File.Exists(request));
        }
        finally
        {
            File.Delete(request);
            File.Delete(output);
        }
    }

    [Theory]
    [InlineData("clean")]
    [InlineData("admin-scan")]
    [InlineData("mft", "C")]
    public void AnythingElseIsUsage(params string[] arguments) => Assert.Equal(2, Helper(arguments));
}
