/*
 * Drives the helper as a separate process from end to end: each request object is serialized to
 * one JSON line on standard input, input is closed, and standard output is read back as
 * newline-separated JSON events. The runner path and sample assembly come from assembly metadata,
 * so every test targets the same build outputs. The checks cover event types and order, per-test
 * states, totals and the process exit code: 0 on success, 1 on a bad request, 2 when canceled.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace VstestHelper.Tests;

/// <summary>
/// Each test starts the built helper as its callers do, with the SDK's own runner and the NUnit sample.
/// </summary>
public class HelperTests
{
    private const string DesignModeOff =
        "<RunSettings><RunConfiguration><DesignMode>False</DesignMode></RunConfiguration></RunSettings>";

    /// <summary>
    /// Both are read when the type initializes, so a missing metadata key fails every test at once.
    /// The full path matters because discovery results are compared to it exactly.
    /// </summary>
    private static readonly string Runner = Metadata("RunnerPath");
    private static readonly string Sample = Path.GetFullPath(Metadata("SampleAssembly"));

    [Fact]
    public void Discover_WritesEachTestThenComplete_AndTracesOnlyToStandardError()
    {
        var (events, error, exitCode) = Run(new { command = "discover", runnerPath = Runner, assemblies = new[] { Sample } }, trace: true);

        var tests = events.Where(e => Type(e) == "test").Select(e => e["test"]!).ToList();
        // Sorted, so the order in which the helper writes tests does not matter; "Rows" appears
        // twice because both data rows carry that name.
        Assert.Equal(["Fails", "Ignored", "Passes", "Rows", "Rows", "Waits"], tests.Select(t => (string)t["displayName"]!).Order());
        Assert.All(tests, t => Assert.Equal(Sample, (string)t["source"]!));
        Assert.Equal(6, (int)events[^1]["total"]!);
        Assert.Equal("complete", Type(events[^1]));
        // The trace text must reach standard error, while Run still parses every standard output
        // line as JSON.
        Assert.Contains("VstestHelper: discovery completed", error);
        Assert.Equal(0, exitCode);
    }

    [Fact]
    public void RunBySources_AppliesFilterAndRunSettings_AndReportsEachState()
    {
        // The filter keeps out the two-minute Waits test.
        var (events, _, exitCode) = Run(new
        {
            command = "run", runnerPath = Runner, assemblies = new[] { Sample },
            filter = "TestCategory!=Slow", runSettings = DesignModeOff
        });

        Assert.Equal("started", Type(events[0]));
        var results = Results(events);
        // Lookup keys are distinct, so "Rows" is listed once even though it holds two results.
        Assert.Equal(["Fails", "Ignored", "Passes", "Rows"], results.Select(r => r.Key).Order());
        Assert.Equal("passed", (string)results["Passes"].Single()["state"]!);
        Assert.Equal("failed", (string)results["Fails"].Single()["state"]!);
        Assert.Equal("expected failure", (string)results["Fails"].Single()["errorMessage"]!);
        Assert.Equal("skipped", (string)results["Ignored"].Single()["state"]!);
        // The two rows share one id: the failing row is written as well as the passing one.
        Assert.Equal(["failed", "passed"], results["Rows"].Select(r => (string)r["state"]!).Order());
        Assert.Equal(4, (int)events[^1]["total"]!);
        Assert.Equal(0, exitCode);
    }

    [Fact]
    public void RunSelectedCases_RunsOnlyThem_WithTheDiscoveredIds()
    {
        // The discovered test objects go back unchanged as testCases, so the run can only match
        // them by the ids discovery produced.
        var discovered = Run(new { command = "discover", runnerPath = Runner, assemblies = new[] { Sample } }).Events
            .Where(e => Type(e) == "test").Select(e => e["test"]!.AsObject())
            .Where(t => (string)t["displayName"]! is "Passes" or "Fails").ToList();

        var (events, _, exitCode) = Run(new { command = "run", runnerPath = Runner, assemblies = new[] { Sample }, testCases = discovered });

        // Comparing the sorted id lists also fails if any extra test ran.
        Assert.Equal(
            discovered.Select(t => (string)t["id"]!).Order(),
            Results(events).SelectMany(r => r).Select(r => (string)r["test"]!["id"]!).Order());
        Assert.Equal(0, exitCode);
    }

    [Fact]
    public void Cancel_OnSigint_CompletesCanceled_WithExitCode2()
    {
        // Start rather than Run, because the signal must arrive while the run is still in
        // progress.
        using var helper = Start(new
        {
            command = "run", runnerPath = Runner, assemblies = new[] { Sample },
            filter = "Name=Waits", runSettings = DesignModeOff
        });
        string? line;
        // Reads until the Waits progress message, which shows the test is inside its sleep; if
        // output ends first, line is null and the next assertion fails.
        while ((line = helper.StandardOutput.ReadLine()) != null && !line.Contains("\"message\":\"waiting\""))
        {
        }

        Assert.NotNull(line);
        // Uses the kill command to deliver SIGINT, so this test needs a Unix-like host.
        Process.Start("kill", $"-INT {helper.Id}").WaitForExit();
        var last = JsonNode.Parse(helper.StandardOutput.ReadToEnd().Trim().Split('\n')[^1])!;
        helper.WaitForExit();

        Assert.Equal("complete", Type(last));
        Assert.True((bool)last["canceled"]!);
        Assert.Equal(2, helper.ExitCode);
    }

    [Fact]
    public void BadRequest_WritesOneError_WithExitCode1()
    {
        // Covers empty input, an unknown command, a missing runner, a missing assembly and an
        // empty assembly list.
        var requests = new object?[]
        {
            null,
            new { command = "list", runnerPath = Runner, assemblies = new[] { Sample } },
            new { command = "run", runnerPath = Sample + ".missing", assemblies = new[] { Sample } },
            new { command = "run", runnerPath = Runner, assemblies = new[] { Sample + ".missing" } },
            new { command = "run", runnerPath = Runner, assemblies = Array.Empty<string>() }
        };

        foreach (var request in requests)
        {
            var (events, _, exitCode) = Run(request);
            // Assert.Single rejects both no events and several events.
            Assert.Equal("error", Type(Assert.Single(events)));
            Assert.Equal(1, exitCode);
        }
    }

    private static string Metadata(string key) =>
        typeof(HelperTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value!;

    /// <summary>
    /// Returns null when a line has no type field, so such events match none of the type filters.
    /// </summary>
    private static string? Type(JsonNode node) => (string?)node["type"];

    /// <summary>
    /// Indexing a key that is absent yields an empty group, so a Single call on it fails.
    /// </summary>
    private static ILookup<string, JsonNode> Results(List<JsonNode> events) =>
        events.Where(e => Type(e) == "result").ToLookup(e => (string)e["test"]!["displayName"]!);

    /// <summary>Starts the helper and writes the request as one line, or nothing for a null request.</summary>
    private static Process Start(object? request, bool trace = false)
    {
        // env restores SIGINT's default action, which a runner started in the background may have set to ignored.
        var startInfo = new ProcessStartInfo("env", ["--default-signal=INT", "dotnet", Path.Combine(AppContext.BaseDirectory, "VstestHelper.dll")])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        // Only trace: true sets the variable to "1".
        startInfo.Environment["VSC_DOTNET_TESTS_HELPER_TRACE"] = trace ? "1" : null;
        var helper = Process.Start(startInfo)!;
        if (request != null)
        {
            helper.StandardInput.WriteLine(JsonSerializer.Serialize(request));
        }

        // Closing input marks the end of the request; for a null request the helper reads empty
        // input.
        helper.StandardInput.Close();
        return helper;
    }

    /// <summary>Runs one request; every line on standard output must parse as JSON.</summary>
    private static (List<JsonNode> Events, string Error, int ExitCode) Run(object? request, bool trace = false)
    {
        using var helper = Start(request, trace);
        // Standard error drains asynchronously while standard output is read, so a full pipe
        // cannot block the helper.
        var error = helper.StandardError.ReadToEndAsync();
        // RemoveEmptyEntries drops the empty piece after the final newline; any line that is not
        // JSON makes Parse throw.
        var events = helper.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => JsonNode.Parse(line)!).ToList();
        // Waits only after both streams are drained, since ExitCode is valid only once the process
        // has exited.
        helper.WaitForExit();
        return (events, error.Result, helper.ExitCode);
    }
}
