/*
 * Reads one JSON request line from standard input, starts a VSTest console session through the
 * translation-layer wrapper, and then either discovers or runs tests in the requested assemblies.
 * The platform delivers discovery and run callbacks to handler objects. These handlers turn each
 * test case, result and log message into one JSON object per line on standard output, all through
 * one shared locked writer. Main awaits the handler's completion task, which is set only when the
 * platform reports that discovery or the run has ended, and then ends the session. The exit code
 * is 0 on normal completion, 2 on abort (or cancel, for runs) and 1 after any caught exception.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.TestPlatform.VsTestConsole.TranslationLayer;
using Microsoft.VisualStudio.TestPlatform.ObjectModel;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Client;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Logging;

namespace VstestHelper;

internal static class Program
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, so both the request
    /// keys and every output event's keys are camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Used when the request's run settings are null, empty or whitespace: a minimal document with
    /// an empty RunConfiguration element.
    /// </summary>
    private const string DefaultRunSettings =
        "<RunSettings><RunConfiguration></RunConfiguration></RunSettings>";

    public static async Task<int> Main()
    {
        var writer = new NdjsonWriter();

        try
        {
            // Only the first line of input is read. End of input becomes an empty string, which
            // Deserialize rejects with a JsonException. A literal JSON null yields null and the
            // InvalidOperationException below. Both reach the outer catch as an error line.
            var requestLine = await Console.In.ReadLineAsync();
            var request = JsonSerializer.Deserialize<HelperRequest>(requestLine ?? string.Empty, JsonOptions)
                ?? throw new InvalidOperationException("The helper request is empty or invalid.");
            ValidateRequest(request);
            Trace("request validated");

            var wrapper = new VsTestConsoleWrapper(request.RunnerPath);
            Trace("wrapper created");
            // Setting Cancel keeps Ctrl+C from ending the process, so cancellation goes through
            // the platform and the handler's completion callback can still write its complete
            // line. Any command other than discover is treated as a run, matching validation,
            // which admits only those two.
            ConsoleCancelEventHandler cancelHandler = (_, eventArgs) =>
            {
                eventArgs.Cancel = true;
                if (request.Command.Equals("discover", StringComparison.OrdinalIgnoreCase))
                {
                    wrapper.CancelDiscovery();
                }
                else
                {
                    wrapper.CancelTestRun();
                }
            };
            Console.CancelKeyPress += cancelHandler;

            // The finally runs on every path, including the returns inside the try and exceptions
            // on their way to the outer catch, so the cancel hook is removed and the session
            // ended.
            try
            {
                Trace("starting session");
                // The session is started before extensions are initialized and before any
                // discovery or run call; null extensions become an empty array.
                wrapper.StartSession();
                Trace("session started");
                wrapper.InitializeExtensions(request.Extensions ?? Array.Empty<string>());
                Trace("extensions initialized");

                var runSettings = string.IsNullOrWhiteSpace(request.RunSettings)
                    ? DefaultRunSettings
                    : request.RunSettings;

                if (request.Command.Equals("discover", StringComparison.OrdinalIgnoreCase))
                {
                    var handler = new DiscoveryHandler(writer);
                    wrapper.DiscoverTests(
                        request.Assemblies,
                        runSettings,
                        null,
                        handler);
                    Trace("discovery request returned");
                    // Main is held here until HandleDiscoveryComplete has written the complete
                    // line and set the task.
                    await handler.Completion;
                    Trace("discovery completed");
                    return handler.IsAborted ? 2 : 0;
                }

                var runHandler = new RunHandler(writer);
                // When test cases are supplied, they are rebuilt as TestCase objects and run
                // directly, and Filter is not used. The assemblies were still validated, though
                // they are not passed to this call.
                if (request.TestCases is { Length: > 0 })
                {
                    var testCases = request.TestCases.Select(FromTestCaseData).ToArray();
                    Trace($"starting selected run with {testCases.Length} test case(s)");
                    // Written before RunTests, so this line precedes every result line.
                    writer.Write(new StartedEvent("started"));
                    wrapper.RunTests(
                        testCases,
                        runSettings,
                        null,
                        runHandler);
                }
                else
                {
                    // The filter applies only to runs by source. A blank filter leaves options
                    // null, so every test in the assemblies runs.
                    var options = string.IsNullOrWhiteSpace(request.Filter)
                        ? null
                        : new TestPlatformOptions { TestCaseFilter = request.Filter };

                    Trace($"starting source run with filter: {request.Filter ?? "(all tests)"}");
                    writer.Write(new StartedEvent("started"));
                    wrapper.RunTests(
                        request.Assemblies,
                        runSettings,
                        options,
                        runHandler);
                }
                Trace("run request returned");
                await runHandler.Completion;
                Trace("run completed");
                // Unlike discovery, a canceled run also exits with 2.
                return runHandler.IsAborted || runHandler.IsCanceled ? 2 : 0;
            }
            finally
            {
                Console.CancelKeyPress -= cancelHandler;
                wrapper.EndSession();
            }
        }
        catch (Exception ex)
        {
            writer.Write(new ErrorEvent("error", ex.Message, ex.ToString()));
            return 1;
        }
    }

    private static void Trace(string message)
    {
        // Trace text goes to standard error, and only when the variable is exactly "1", so
        // standard output carries only event lines.
        if (Environment.GetEnvironmentVariable("VSC_DOTNET_TESTS_HELPER_TRACE") == "1")
        {
            Console.Error.WriteLine($"VstestHelper: {message}");
        }
    }

    private static void ValidateRequest(HelperRequest request)
    {
        if (!request.Command.Equals("discover", StringComparison.OrdinalIgnoreCase) &&
            !request.Command.Equals("run", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Unsupported helper command '{request.Command}'.");
        }

        // The runner must be an existing file, and the assembly list must be non-empty with every
        // path existing. A single missing assembly fails the whole request.
        if (string.IsNullOrWhiteSpace(request.RunnerPath) || !File.Exists(request.RunnerPath))
        {
            throw new FileNotFoundException("The VSTest console runner was not found.", request.RunnerPath);
        }

        if (request.Assemblies.Length == 0 || request.Assemblies.Any(assembly => !File.Exists(assembly)))
        {
            throw new FileNotFoundException("One or more requested test assemblies do not exist.");
        }
    }

    /// <summary>
    /// ToTestCaseData and FromTestCaseData map the same seven fields both ways, so a case emitted
    /// by discovery can be sent back in TestCases and rebuilt with its original Id. The executor
    /// URI travels as a string.
    /// </summary>
    private static TestCaseData ToTestCaseData(TestCase testCase) =>
        new(
            testCase.Id,
            testCase.FullyQualifiedName,
            testCase.DisplayName,
            testCase.CodeFilePath,
            testCase.LineNumber,
            testCase.ExecutorUri.ToString(),
            testCase.Source);

    private static TestCase FromTestCaseData(TestCaseData testCase) =>
        new(testCase.FullyQualifiedName, new Uri(testCase.ExecutorUri), testCase.Source)
        {
            Id = testCase.Id,
            DisplayName = testCase.DisplayName,
            CodeFilePath = testCase.CodeFilePath,
            LineNumber = testCase.LineNumber
        };

    /// <summary>
    /// None maps to inconclusive. Every other unlisted value, such as NotFound, falls to errored.
    /// </summary>
    private static string NormalizeOutcome(TestOutcome outcome) =>
        outcome switch
        {
            TestOutcome.Passed => "passed",
            TestOutcome.Failed => "failed",
            TestOutcome.Skipped => "skipped",
            TestOutcome.None => "inconclusive",
            _ => "errored"
        };

    private sealed class DiscoveryHandler : ITestDiscoveryEventsHandler2, ITestMessageEventHandler
    {
        private readonly NdjsonWriter _writer;
        private readonly TaskCompletionSource _completion;

        public DiscoveryHandler(NdjsonWriter writer)
        {
            _writer = writer;
            // RunContinuationsAsynchronously keeps the code after Main's await from running inline
            // on the platform's callback thread inside TrySetResult.
            _completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public Task Completion => _completion.Task;

        public bool IsAborted { get; private set; }

        public void HandleDiscoveredTests(IEnumerable<TestCase>? discoveredTestCases)
        {
            if (discoveredTestCases is null)
            {
                return;
            }

            foreach (var testCase in discoveredTestCases)
            {
                _writer.Write(new TestCaseEvent("test", ToTestCaseData(testCase)));
            }
        }

        public void HandleDiscoveryComplete(DiscoveryCompleteEventArgs discoveryCompleteEventArgs, IEnumerable<TestCase>? lastChunk)
        {
            // The final chunk may still hold test cases, so they are written before the complete
            // line, keeping complete last.
            HandleDiscoveredTests(lastChunk);
            IsAborted = discoveryCompleteEventArgs.IsAborted;
            // The total is the count reported by the platform, and canceled is always false for
            // discovery.
            _writer.Write(new CompleteEvent(
                "complete",
                discoveryCompleteEventArgs.TotalCount,
                discoveryCompleteEventArgs.IsAborted,
                false));
            // TrySetResult returns false instead of throwing if completion is reported a second
            // time.
            _completion.TrySetResult();
        }

        public void HandleLogMessage(TestMessageLevel level, string? message)
        {
            _writer.Write(new LogEvent("log", level.ToString().ToLowerInvariant(), message ?? string.Empty));
        }

        /// <summary>
        /// Raw protocol messages are ignored; only log messages become output lines.
        /// </summary>
        public void HandleRawMessage(string rawMessage)
        {
        }
    }

    private sealed class RunHandler : ITestRunEventsHandler, ITestMessageEventHandler
    {
        private readonly NdjsonWriter _writer;
        private readonly TaskCompletionSource _completion;
        /// <summary>
        /// Distinct ids of test cases that produced at least one result; its size becomes the run's
        /// total.
        /// </summary>
        private readonly HashSet<Guid> _reportedTestCaseIds;

        public RunHandler(NdjsonWriter writer)
        {
            _writer = writer;
            _completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _reportedTestCaseIds = new HashSet<Guid>();
        }

        public Task Completion => _completion.Task;

        public bool IsAborted { get; private set; }

        public bool IsCanceled { get; private set; }

        public void HandleTestRunStatsChange(TestRunChangedEventArgs testRunChangedArgs)
        {
            WriteResults(testRunChangedArgs?.NewTestResults);
        }

        public void HandleTestRunComplete(
            TestRunCompleteEventArgs testRunCompleteArgs,
            TestRunChangedEventArgs lastChunkArgs,
            ICollection<AttachmentSet>? runContextAttachments,
            ICollection<string>? executorUris)
        {
            // Results in the final chunk are written before the complete line, so that line stays
            // last and its total includes them.
            WriteResults(lastChunkArgs?.NewTestResults);
            IsAborted = testRunCompleteArgs.IsAborted;
            IsCanceled = testRunCompleteArgs.IsCanceled;
            // For example, three results for one data-driven case plus one result for another case
            // give four result lines but a total of 2.
            _writer.Write(new CompleteEvent(
                "complete",
                _reportedTestCaseIds.Count,
                testRunCompleteArgs.IsAborted,
                testRunCompleteArgs.IsCanceled));
            _completion.TrySetResult();
        }

        public void HandleLogMessage(TestMessageLevel level, string? message)
        {
            _writer.Write(new LogEvent("log", level.ToString().ToLowerInvariant(), message ?? string.Empty));
        }

        public void HandleRawMessage(string rawMessage)
        {
        }

        public int LaunchProcessWithDebuggerAttached(TestProcessStartInfo testProcessStartInfo)
        {
            // Debug launches are refused, so a request needing a debugger fails inside the
            // platform rather than starting a process.
            throw new NotSupportedException("Debug launches are not supported by this helper.");
        }

        private void WriteResults(IEnumerable<TestResult>? results)
        {
            if (results is null)
            {
                return;
            }

            foreach (var result in results)
            {
                // Every result is written, so a case that reports several results (for example
                // data-driven rows sharing one id) appears once per result; the set only counts
                // the distinct ids for the total.
                _reportedTestCaseIds.Add(result.TestCase.Id);

                // Duration is sent as fractional milliseconds, for example 1.5 seconds becomes
                // 1500.
                _writer.Write(new TestResultEvent(
                    "result",
                    ToTestCaseData(result.TestCase),
                    NormalizeOutcome(result.Outcome),
                    result.Duration.TotalMilliseconds,
                    result.ErrorMessage,
                    result.ErrorStackTrace));
            }
        }
    }

    private sealed class NdjsonWriter
    {
        private readonly object _lock = new();

        public void Write<T>(T value)
        {
            // Serialization happens outside the lock. Only the write and flush are serialized, so
            // lines from concurrent callbacks never interleave, and each line reaches the reader
            // as soon as it is written.
            var line = JsonSerializer.Serialize(value, JsonOptions);
            lock (_lock)
            {
                Console.Out.WriteLine(line);
                Console.Out.Flush();
            }
        }
    }

    /// <summary>
    /// Command must be discover or run in any letter case. TestCases, when non-empty, take
    /// precedence over Filter for runs.
    /// </summary>
    private sealed record HelperRequest(
        string Command,
        string RunnerPath,
        string[] Assemblies,
        string[] Extensions,
        string? Filter,
        string? RunSettings,
        TestCaseData[]? TestCases);

    private sealed record TestCaseData(
        Guid Id,
        string FullyQualifiedName,
        string DisplayName,
        string CodeFilePath,
        int LineNumber,
        string ExecutorUri,
        string Source);

    /// <summary>
    /// Every event record carries a Type string set by its caller (test, started, result, log,
    /// complete, error), which lets a reader tell the lines apart.
    /// </summary>
    private sealed record TestCaseEvent(string Type, TestCaseData Test);

    private sealed record StartedEvent(string Type);

    private sealed record TestResultEvent(
        string Type,
        TestCaseData Test,
        string State,
        double DurationMs,
        string? ErrorMessage,
        string? ErrorStackTrace);

    private sealed record LogEvent(string Type, string Level, string Message);

    /// <summary>
    /// Total is the platform's discovered count for discovery, and the number of distinct test ids
    /// with results for a run.
    /// </summary>
    private sealed record CompleteEvent(string Type, long Total, bool Aborted, bool Canceled);

    private sealed record ErrorEvent(string Type, string Message, string Detail);
}
