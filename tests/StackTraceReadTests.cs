/*
 * Tests a command-line tool by parsing arguments through Command.TryParse and by running the built
 * executable as a child process, checking its exit code and standard output. Freeze tests hold a
 * named mutex, start a sleeping target, have the tool freeze it, then read /proc to confirm the
 * stop and check the exit code after the mutex is released or not. Expected codes are masked with
 * 0xFF because a Linux exit status keeps only the low byte.
 */
using System.Diagnostics;
using System.Text.Json;
using Xunit;

namespace RentaRel.archITekt.StackTraceRead.Tests;

public class StackTraceReadTests
{
    /// <summary>
    /// A null result is expected for an unknown verb, a missing argument, a non-numeric id, or a
    /// stacktrace call with no thread id.
    /// </summary>
    public static TheoryData<object?, string[]> Lines => new()
    {
        { new FreezeCommand(42, "name"), ["freeze", "42", "name"] },
        { new StackTraceCommand(42, [1, 5]), ["stacktrace", "42", "1", "5"] },
        { null, [] },
        { null, ["unknown", "42", "1"] },
        { null, ["freeze", "42"] },
        { null, ["freeze", "x", "name"] },
        { null, ["stacktrace", "42"] },
        { null, ["stacktrace", "42", "1", "x"] },
    };

    [Theory]
    [MemberData(nameof(Lines))]
    public void TryParseAcceptsOnlyWellFormedLines(object? expected, string[] args) =>
        Assert.Equivalent(expected, Command.TryParse(args), strict: true);

    [Theory]
    [InlineData(true, ExitCodes.Success)]
    [InlineData(false, ExitCodes.FreezeTimeout)]
    public void FreezeHoldsTheTargetUntilTheMutexIsReleased(bool release, int expected)
    {
        var name = Guid.NewGuid().ToString();
        // Passing true makes the test thread own the mutex from the start, so the tool's freeze
        // stays held until it is released.
        using var mutex = new Mutex(true, name);
        WithSleepingTarget(pid =>
        {
            using var freeze = Start("freeze", pid.ToString(), name);
            // Reading the completion line first ensures the target is already stopped before /proc
            // is checked.
            Assert.Equal(RunSelf.FreezeCompleted, freeze.StandardOutput.ReadLine());
            // "t" is the state of a process stopped under a tracer.
            Assert.Contains(") t ", File.ReadAllText($"/proc/{pid}/stat"));
            if (release)
            {
                // ReleaseMutex must run on the owning thread; the lambda runs synchronously on it.
                mutex.ReleaseMutex();
            }

            freeze.WaitForExit();
            Assert.Equal(expected & 0xFF, freeze.ExitCode);
        });
    }

    [Fact]
    public void FreezeWithoutTheParentsMutexFails() =>
        Assert.Equal(ExitCodes.SharedMutexMissing & 0xFF, Run("freeze", "1", Guid.NewGuid().ToString()).ExitCode);

    [Fact]
    public void StackTraceReadsTheListedLiveThreads()
    {
        var threadId = Environment.CurrentManagedThreadId;
        // No live thread is expected to have id int.MaxValue, so exactly one result shows that
        // only existing listed threads are returned.
        var (exitCode, output) = Run("stacktrace", Environment.ProcessId.ToString(), threadId.ToString(), int.MaxValue.ToString());

        Assert.Equal(ExitCodes.Success, exitCode);
        var thread = Assert.Single(JsonSerializer.Deserialize<ThreadStackTrace[]>(output)!);
        Assert.Equal(threadId, thread.ManagedThreadId);
        Assert.Contains(nameof(StackTraceReadsTheListedLiveThreads), thread.StackTrace);
    }

    [Fact]
    public void StackTraceOfAProcessWithoutARuntimeFails() => WithSleepingTarget(pid =>
    {
        // The sleep process hosts no .NET runtime, so reading it fails with an unhandled
        // exception.
        var (exitCode, output) = Run("stacktrace", pid.ToString(), "1");

        Assert.Equal(ExitCodes.UnhandledException & 0xFF, exitCode);
        Assert.Contains("Exception", output);
    });

    static void WithSleepingTarget(Action<int> test)
    {
        using var target = Process.Start("sleep", "30");
        try
        {
            test(target.Id);
        }
        finally
        {
            // Killing in finally keeps a failed assertion from leaving the target running.
            target.Kill();
        }
    }

    static (int ExitCode, string Output) Run(params string[] args)
    {
        using var program = Start(args);
        // Reading all output before waiting keeps a full pipe from blocking the child.
        var output = program.StandardOutput.ReadToEnd();
        program.WaitForExit();
        return (program.ExitCode, output);
    }

    static Process Start(params string[] args) =>
        Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "StackTraceRead"), args)
        {
            RedirectStandardOutput = true,
        })!;
}
