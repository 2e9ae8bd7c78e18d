/*
 * The Core tools: JsonTools' portal date converter and pretty printing, LogFilenameRoller,
 * ShellExecutor, the HTTP download through a proxy, DateTimeRange, DateTimeEx,
 * TimeSeriesObservableCollection and the Rx retry operators.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using BelneVan.Adem.Agents.Collections.ObjectModel;
using BelneVan.Adem.Agents.Core;
using BelneVan.Adem.Agents.SelfServe.Models;
using Microsoft.Extensions.Logging.Abstractions;

namespace BelneVan.Adem.Agents.Tests;

public sealed class CoreToolsTests
{
    private static readonly DateTime T0 = new(2025, 3, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Only the timestamp text changes between calls, so each call tests only the date parsing.
    /// </summary>
    private static AnalyticSample ReadSample(string timestamp)
    {
        using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(
            $$"""{"timestamp":"{{timestamp}}","cpuLoad":5,"ssid":"home","wifiConnectionState":"connected"}"""));
        return JsonTools.Deserialise<AnalyticSample>(stream, JsonTools.SimpleOptions).AsTask().Result!;
    }

    [Fact]
    public void PortalDateTimeConverter_writes_milliseconds_with_an_offset_and_reads_the_clock_time_as_utc()
    {
        // 12,345,678 ticks is 1.2345678 seconds after T0.
        var sample = new AnalyticSample(T0.AddTicks(12_345_678), 5, 0, 0, "home", 0, ConnectionStateType.Connected, ConnectionStateType.Unavailable);

        var json = JsonTools.Serialise(sample, JsonTools.SimpleOptions);

        // The fraction is written as .234, so the sub-millisecond digits are truncated and not
        // rounded.
        Assert.Contains("\"timestamp\":\"20250301-12:00:01.234", json);
        Assert.Contains("\"wifiConnectionState\":\"connected\"", json);
        using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(json));
        var read = JsonTools.Deserialise<AnalyticSample>(stream, JsonTools.SimpleOptions).AsTask().Result!;
        // Reading back gives T0 plus 1234 ms, so the ticks below a millisecond are lost.
        Assert.Equal(new AnalyticSample(T0.AddMilliseconds(1234), 5, 0, 0, "home", 0, ConnectionStateType.Connected, ConnectionStateType.Unavailable), read);
        Assert.Equal(DateTimeKind.Utc, read.Timestamp.Kind);

        // Offsets of +60 and -300 both read back as 12:00:01.5 UTC: the clock time is kept and the
        // offset does not shift it.
        foreach (var text in new[] { "20250301-12:00:01.5+60", "20250301-12:00:01.5-300" })
            Assert.Equal((T0.AddMilliseconds(1500), DateTimeKind.Utc), (ReadSample(text).Timestamp, ReadSample(text).Timestamp.Kind));
        Assert.Equal(T0, ReadSample("20250301-12:00:00+0").Timestamp);
        // Text without any offset fails to parse.
        Assert.ThrowsAny<Exception>(() => ReadSample("20250301-12:00:01.5"));
    }

    [Fact]
    public void PrettyPrint_indents_json_outside_strings()
    {
        var lines = new List<string>();
        // String "b" holds commas, braces, a colon and escaped quote and backslash; they stay on
        // one line, so the printer tracks string and escape state.
        JsonTools.PrettyPrint("""{"a":[1,2],"b":"x,{y}:\"z\\","c":{}}""", lines.Add);

        // Indents by four spaces, puts ": " after each key, and prints an empty object with a
        // blank indented line.
        Assert.Equal(
        [
            "{",
            "    \"a\": [",
            "        1,",
            "        2",
            "    ],",
            "    \"b\": \"x,{y}:\\\"z\\\\\",",
            "    \"c\": {",
            "        ",
            "    }",
            "}",
        ], lines);
    }

    [Fact]
    public void DateTimeEx_RoundToMilliseconds_truncates_and_stays_utc()
    {
        // 1,239,999 ticks is 123.9999 ms, which becomes 123: truncated, with the +000 offset of
        // UTC.
        var rounded = DateTimeEx.RoundToMilliseconds(T0.AddTicks(1_239_999));

        Assert.Equal("20250301-12:00:00.123+000", rounded.ToStringPortalFormat());
        Assert.Throws<DateTimeArgumentException>(() => DateTimeEx.RoundToMilliseconds(DateTime.SpecifyKind(T0, DateTimeKind.Local)));
    }

    [Fact]
    public void LogFilenameRoller_shifts_the_numbered_files_and_drops_those_past_the_count()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // Count 3: agent.log moves to .1, .1 moves to .2, and the old .2 would become .3,
            // which is past the count and dropped; .4, .old and the agentx files do not match and
            // stay.
            foreach (var name in new[] { "agent.log", "agent.1.log", "agent.2.log", "agent.4.log", "agent.old.log", "agentx.log", "agentx.1.log" })
                File.WriteAllText(Path.Combine(directory, name), name);
            var errors = new List<Exception>();

            // Returns the unnumbered path, which is now free for the next log.
            Assert.Equal(Path.Combine(directory, "agent.log"), LogFilenameRoller.Roll(directory, "agent", 3, errors.Add));

            Assert.Empty(errors);
            Assert.Equal(
                ["agent.1.log=agent.log", "agent.2.log=agent.1.log", "agent.4.log=agent.4.log", "agent.old.log=agent.old.log", "agentx.1.log=agentx.1.log", "agentx.log=agentx.log"],
                Directory.GetFiles(directory).Order().Select(f => $"{Path.GetFileName(f)}={File.ReadAllText(f)}"));

            // Without an unnumbered file nothing moves; each blocked rename goes to the handler and the loop goes on.
            LogFilenameRoller.Roll(directory, "agent", 3, errors.Add);
            Assert.Equal(6, Directory.GetFiles(directory).Length);
            // A folder named agent.3.log makes the rename into that name fail.
            File.WriteAllText(Path.Combine(directory, "agent.log"), "new");
            Directory.CreateDirectory(Path.Combine(directory, "agent.3.log"));
            LogFilenameRoller.Roll(directory, "agent", 5, errors.Add);
            Assert.Equal(3, errors.Count);
            // The unnumbered file keeps its new content after this roll.
            Assert.Equal("new", File.ReadAllText(Path.Combine(directory, "agent.log")));
        }
        finally
        {
            // Deletes the temporary folder even when an assertion fails.
            Directory.Delete(directory, true);
        }
    }

    [Fact]
    public async Task ShellExecutor_returns_exit_code_and_output_and_wraps_start_failures()
    {
        // Standard output and standard error are captured separately; exit code 3 counts as not
        // succeeded.
        var result = await ShellExecutor.Execute("sh", CancellationToken.None, false, "-c", "echo out; echo err >&2; exit 3");

        Assert.Equal((3, "out\n", "err\n", false), (result.ReturnCode, result.Output, result.ErrorOutput, result.Succeeded));
        Assert.True((await ShellExecutor.Execute("true", CancellationToken.None, false)).Succeeded);

        // A program that never started gives a ShellException with no RunningInfo.
        var error = await Assert.ThrowsAsync<ShellException>(() => ShellExecutor.Execute("no-such-program-here", CancellationToken.None, true));
        Assert.Null(error.RunningInfo);
        Assert.StartsWith("Failed to start command", error.Message);

        var done = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        // With sh -c, the fifth argument becomes $0 and the path becomes $1; the call returns once
        // the program has started, and the loop then polls for up to five seconds.
        Assert.True(ShellExecutor.StartAndForget("sh", "-c", "sleep 0.2; echo started && echo done > \"$1\"", "sh", done).Succeeded);
        for (var wait = 0; wait < 50 && !File.Exists(done); wait++)
            await Task.Delay(100);
        Assert.True(File.Exists(done), "a program started and forgotten could not write its output");
        File.Delete(done);
    }

    [Fact]
    public async Task Http_Download_goes_through_the_proxy_that_EProxy_names_with_its_credentials()
    {
        // Port 0 lets the system pick a free port, which is read back for the environment
        // variable.
        using var proxy = new TcpListener(IPAddress.Loopback, 0);
        proxy.Start();
        var requests = new ConcurrentQueue<string>();
        // Serves requests on each connection one after another: reads the request line and headers
        // up to the blank line, then replies 200 with a body only when the expected
        // Proxy-Authorization header is present, and otherwise sends a 407 Basic challenge.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var connection = await proxy.AcceptTcpClientAsync();
                var stream = connection.GetStream();
                var reader = new StreamReader(stream);
                while (await reader.ReadLineAsync() is { Length: > 0 } request)
                {
                    var headers = new List<string>();
                    for (var header = await reader.ReadLineAsync(); !string.IsNullOrEmpty(header); header = await reader.ReadLineAsync())
                        headers.Add(header);
                    requests.Enqueue(request);
                    await stream.WriteAsync(System.Text.Encoding.ASCII.GetBytes(headers.Contains("Proxy-Authorization: Basic dXNlcjpzZWNyZXQ=") // user:secret
                        ? "HTTP/1.1 200 OK\r\nContent-Length: 7\r\n\r\ncontent"
                        : "HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"proxy\"\r\nContent-Length: 0\r\n\r\n"));
                }
            }
        });
        // The variable holds credentials, then @, then host and port, pointing at the listener.
        Environment.SetEnvironmentVariable("BELNEVAN_PROXY", $"user:secret@localhost:{((IPEndPoint)proxy.LocalEndpoint).Port}");
        var output = Path.GetTempFileName();
        try
        {
            // Hosts under .invalid never resolve, so the content can only have come from the
            // proxy.
            await FileDownloader.Http.Download(NullLogger.Instance, "http://updates.invalid/agent.msi", output,
                Dem.Protobuf.AgentLogEventType.FDDownloadError, TimeSpan.FromSeconds(10), CancellationToken.None);

            Assert.Equal("content", File.ReadAllText(output));
            // The absolute URL in the request line is the form a client sends to an HTTP proxy.
            Assert.Contains("GET http://updates.invalid/agent.msi HTTP/1.1", requests);
        }
        finally
        {
            // Environment variables are process-wide, so the proxy setting is cleared even on
            // failure.
            Environment.SetEnvironmentVariable("BELNEVAN_PROXY", null);
            File.Delete(output);
        }
    }

    [Fact]
    public async Task ShellExecutor_cancel_with_kill_ends_the_process_and_its_children_with_taskkill()
    {
        // Walks up from the output folder to the one holding Security.sln.
        var bin = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Join(bin.FullName, "Security.sln")))
            bin = bin.Parent!;
        // Puts the stubs/bin folder first on PATH, so a program there is found before a system one
        // of the same name.
        Environment.SetEnvironmentVariable("PATH", Path.Join(bin.FullName, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        var childFile = Path.GetTempFileName();
        var warnings = new List<Exception>();
        // The token cancels after 700 ms, long before the 30-second sleep ends.
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(700));

        // The shell runs sleep in the background, writes the child's pid to childFile and waits;
        // cancellation ends in a ShellException wrapping the OperationCanceledException.
        var error = await Assert.ThrowsAsync<ShellException>(() => ShellExecutor.Execute("sh", cts.Token, true, warnings.Add, "-c", $"sleep 30 & echo $! > {childFile}; wait"));

        // The state field follows the last ") " in /proc/pid/stat; a zombie (Z) counts as not
        // running, since a killed process can stay listed until it is reaped.
        static bool Running(string pid) => File.Exists($"/proc/{pid}/stat") && !File.ReadAllText($"/proc/{pid}/stat").Split(") ")[^1].StartsWith('Z');
        Assert.IsAssignableFrom<OperationCanceledException>(error.InnerException);
        Assert.Empty(warnings);
        // Both the shell and its background child must be gone.
        Assert.False(Running(error.RunningInfo.ProcessId.ToString()));
        Assert.False(Running(File.ReadAllText(childFile).Trim()));
    }

    [Fact]
    public void DateTimeRange_rules()
    {
        var range = DateTimeRange.Create(T0, T0.AddHours(1));

        // Create rejects a reversed pair, while CreateValid swaps it.
        Assert.Throws<ArgumentException>(() => DateTimeRange.Create(T0.AddHours(1), T0));
        Assert.Equal(range, DateTimeRange.CreateValid(T0.AddHours(1), T0));
        // Contains leaves out the end and ContainsInclusively keeps it; a one-point range is empty
        // and contains nothing.
        Assert.Equal((true, false, true), (range.Contains(T0), range.Contains(T0.AddHours(1)), range.ContainsInclusively(T0.AddHours(1))));
        Assert.Equal((true, false), (DateTimeRange.Create(T0).IsEmpty, DateTimeRange.Create(T0).Contains(T0)));
        // Union grows the range to cover both the other range and a single point.
        Assert.Equal(DateTimeRange.Create(T0.AddHours(-1), T0.AddHours(2)),
            range.Union(DateTimeRange.Create(T0.AddHours(1), T0.AddHours(2))).Union(T0.AddHours(-1)));
        Assert.Equal(TimeSpan.FromHours(1), range.Duration);
    }

    [Fact]
    public void TimeSeriesObservableCollection_tracks_its_range_through_changes_and_trim()
    {
        // Items are their own time keys.
        var collection = new TimeSeriesObservableCollection<DateTime>(t => t);
        var changes = 0;
        ((INotifyPropertyChanged)collection).PropertyChanged += (_, e) => changes += e.PropertyName == "Range" ? 1 : 0;

        // Adding 1, 0, 3 and 2 hours changes Range three times: it is created at 1, widened by 0
        // and by 3, and 2 already falls inside.
        foreach (var hours in new[] { 1, 0, 3, 2 })
            collection.Add(T0.AddHours(hours));
        Assert.Equal((DateTimeRange.Create(T0, T0.AddHours(3)), 3), (collection.Range, changes));

        // Removing an inner item leaves the range as it was and raises no change.
        collection.Remove(T0.AddHours(2));
        Assert.Equal((DateTimeRange.Create(T0, T0.AddHours(3)), 3), (collection.Range, changes));
        collection.Remove(T0);
        Assert.Equal(DateTimeRange.Create(T0.AddHours(1), T0.AddHours(3)), collection.Range);
        // After the removals the items are 1h and 3h; replacing index 1 with -1h moves the range
        // to -1h..1h.
        collection[1] = T0.AddHours(-1);
        Assert.Equal(DateTimeRange.Create(T0.AddHours(-1), T0.AddHours(1)), collection.Range);

        // Trim removes only the 1h item, leaving a one-point range at -1h, so the range's end is
        // exclusive for trimming.
        Assert.Equal(1, TimeSeriesObservableCollection.Trim(collection, DateTimeRange.Create(T0.AddHours(-1), T0.AddHours(1))));
        Assert.Equal(DateTimeRange.Create(T0.AddHours(-1)), collection.Range);
        collection.Add(T0);
        collection.Clear();
        // An empty collection has no range at all.
        Assert.Null(collection.Range);
    }

    /// <summary>
    /// Defer runs on every subscription and records it; the first failures subscriptions error, and
    /// later ones emit the subscription count.
    /// </summary>
    private static IObservable<int> FailingTimes(int failures, List<int> subscriptions, Exception? error = null) =>
        Observable.Defer(() =>
        {
            subscriptions.Add(subscriptions.Count);
            return subscriptions.Count <= failures
                ? Observable.Throw<int>(error ?? new TimeoutException())
                : Observable.Return(subscriptions.Count);
        });

    [Fact]
    public async Task RetryWithDelay_resubscribes_retryable_errors_up_to_the_count_and_passes_null_items()
    {
        var delay = TimeSpan.FromMilliseconds(1);
        var timeout = TimeSpan.FromSeconds(10);

        var attempts = new List<int>();
        // Two failures, then the third subscription emits 3.
        Assert.Equal(3, await FailingTimes(2, attempts).RetryWithDelay(delay, retryCount: 3).Timeout(timeout));

        attempts.Clear();
        // With three failures and retryCount 3, the error comes through after three subscriptions,
        // so the count covers all attempts.
        await Assert.ThrowsAsync<TimeoutException>(async () => await FailingTimes(3, attempts).RetryWithDelay(delay, retryCount: 3).Timeout(timeout));
        Assert.Equal(3, attempts.Count);

        attempts.Clear();
        // The predicate does not accept InvalidOperationException, so there is no resubscription
        // and only one attempt.
        await Assert.ThrowsAsync<InvalidOperationException>(async () => await FailingTimes(1, attempts, new InvalidOperationException())
            .RetryWithDelay(delay, error => error is TimeoutException).Timeout(timeout));
        Assert.Single(attempts);

        // A null item passes through untouched.
        Assert.Null(await Observable.Return<string?>(null).RetryWithDelay(delay).Timeout(timeout));
    }

    [Fact]
    public void RetryWithExponentialBackoff_waits_the_delay_times_the_square_of_the_attempt()
    {
        var scheduler = new HistoricalScheduler();
        var attempts = new List<int>();
        var values = new List<int>();
        // On virtual time the first subscription happens at once and fails.
        using var subscription = FailingTimes(2, attempts).RetryWithExponentialBackoff(TimeSpan.FromMilliseconds(100), scheduler: scheduler).Subscribe(values.Add);

        Assert.Single(attempts);
        // The second attempt comes after 100 ms times 1 squared.
        scheduler.AdvanceBy(TimeSpan.FromMilliseconds(100));
        Assert.Equal(2, attempts.Count);
        // The third attempt is due 400 ms later (100 ms times 2 squared); at 399 ms it has not
        // happened yet.
        scheduler.AdvanceBy(TimeSpan.FromMilliseconds(399));
        Assert.Equal(2, attempts.Count);
        scheduler.AdvanceBy(TimeSpan.FromMilliseconds(1));
        Assert.Equal([3], values);
    }
}
