/*
 * Reads the managed stack traces of chosen threads in another .NET process while a second copy of
 * this program keeps that process suspended. The stacktrace command creates a named mutex it owns,
 * starts a copy of itself with the freeze command, and waits for that copy to print the frozen
 * line. The copy attaches with suspension and then blocks on the mutex. The first copy attaches
 * without suspending, reads the traces, releases the mutex and prints them as JSON; the copy then
 * returns, and disposing its attachment lets the target run again.
 */
using System.Diagnostics;
using System.Text.Json;
using RentaRel.archITekt.StackTraceRead;

class Program
{
    static int Main(string[] args)
    {
        if (Command.TryParse(args) is not { } command)
        {
            return ExitCodes.InvalidArguments;
        }

        switch (command)
        {
            case FreezeCommand f:
            {
                // The out value is true when this call created the mutex, which means no
                // stacktrace run holds that name, so there is nothing to wait for.
                var mutex = new Mutex(false, f.MutexName, out var doesNotExist);
                if (doesNotExist)
                {
                    return ExitCodes.SharedMutexMissing;
                }

                // Passing true suspends the target for as long as this attachment lives, and
                // disposing it on return resumes the target.
                using var target = Microsoft.Diagnostics.Runtime.DataTarget.AttachToProcess(f.Pid, true);

                // The parent reads only its first output line and counts anything but this as a
                // failed freeze.
                Console.WriteLine(RunSelf.FreezeCompleted);
                try
                {
                    // Waits at most five seconds for the parent to release its mutex; after a
                    // timeout the target is resumed even if the parent is still reading.
                    return mutex.WaitOne(TimeSpan.FromSeconds(5)) ? ExitCodes.Success : ExitCodes.FreezeTimeout;
                }
                catch (AbandonedMutexException)
                {
                    // The wait throws this when the owner exits without releasing the mutex, which
                    // still means the parent is done, so the freeze ends normally.
                    return ExitCodes.Success;
                }
            }

            case StackTraceCommand s:
            {
                try
                {
                    // A fresh name per run keeps concurrent runs from sharing a mutex.
                    var mutexName = Guid.NewGuid().ToString();
                    // The mutex is owned from creation, so the freeze copy blocks until the
                    // ReleaseMutex call below.
                    var mutex = new Mutex(true, mutexName);

                    if (!RunSelf.StartFreeze(s.Pid, mutexName))
                    {
                        return ExitCodes.FreezeFailed;
                    }

                    var stackTraces = StackTraceReader.GetStackTraces(s.Pid, s.ManagedThreadIds);
                    mutex.ReleaseMutex();

                    Console.WriteLine(JsonSerializer.Serialize(stackTraces));

                    return ExitCodes.Success;
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.ToString());
                    return ExitCodes.UnhandledException;
                }
            }

            default:
                return ExitCodes.InvalidArguments;
        }
    }
}

namespace RentaRel.archITekt.StackTraceRead
{
    public static class ExitCodes
    {
        public const int Success = 0;
        public const int FreezeTimeout = 1;

        public const int InvalidArguments = -1;
        public const int FreezeFailed = -3;
        public const int SharedMutexMissing = -4;
        public const int UnhandledException = -5;
    }

    public static class Command
    {
        public static object? TryParse(IReadOnlyList<string> raw)
        {
            if (raw.Count == 0)
            {
                return null;
            }

            switch (raw[0])
            {
                case "freeze":
                    if (raw.Count != 3 || !int.TryParse(raw[1], out var freezePid))
                    {
                        return null;
                    }

                    return new FreezeCommand(freezePid, raw[2]);
                case "stacktrace":
                    // Every value after the command must parse as an int, and at least two are
                    // needed: "stacktrace 1234 1 5" gives pid 1234 and thread ids 1 and 5, while a
                    // single "12x" anywhere rejects the whole command.
                    if (raw.Count < 3 || GetIds(raw.Skip(1)) is not { Count: >= 2 } stackTraceIds)
                    {
                        return null;
                    }

                    return new StackTraceCommand(stackTraceIds.First(), stackTraceIds.Skip(1).ToList());

                default:
                    return null;
            }

            IReadOnlyCollection<int>? GetIds(IEnumerable<string> values)
            {
                var original = values.ToList();
                var ids = original.Select(value => int.TryParse(value, out var id) ? id : (int?)null)
                    .Where(id => id != null)
                    .Select(id => id!.Value)
                    .ToList();
                return ids.Count == original.Count ? ids : null;
            }
        }
    }

    public record FreezeCommand(int Pid, string MutexName);

    public record StackTraceCommand(int Pid, IReadOnlyCollection<int> ManagedThreadIds);

    public static class RunSelf
    {
        public const string FreezeCompleted = "frozen";

        public static bool StartFreeze(int pid, string mutexName)
        {
            var process = Process.Start(new ProcessStartInfo(
                    Environment.ProcessPath!,
                    $"freeze {pid} {mutexName}")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                })
                ?? throw new Exception("Unable to start copy of self process.");

            // Only the first line is read, and ReadLine returns null if the copy exits without
            // output, which counts as a failed freeze.
            return process.StandardOutput.ReadLine() == FreezeCompleted;
        }
    }

    public record ThreadStackTrace(
        int ManagedThreadId,
        string StackTrace);

    public class StackTraceReader
    {
        public static IEnumerable<ThreadStackTrace> GetStackTraces(int pid, IEnumerable<int> managedThreadIds)
        {
            using var target = Microsoft.Diagnostics.Runtime.DataTarget.AttachToProcess(pid, false);

            var is64Bit = target.DataReader.PointerSize == 8;
            // The reading process must have the same pointer size as the target.
            if (Environment.Is64BitProcess != is64Bit)
            {
                throw new Exception("Architecture mismatch:  Process is " + (Environment.Is64BitProcess ? "64 bit" : "32 bit") + " but target is " + (is64Bit ? "64 bit" : "32 bit"));
            }

            if (target.ClrVersions.Length > 1)
            {
                throw new Exception("More than one clr version found: " + string.Join(", ", target.ClrVersions) + ".");
            }

            var managedIds = managedThreadIds.ToHashSet();

            using var runtime = target.ClrVersions.Single().CreateRuntime();
            // ToList builds the results while the runtime and target are still attached, since
            // both are disposed when the method returns. Threads that are not alive or not listed
            // are left out, each trace keeps at most 500 frames, and each frame ends with its
            // instruction pointer as 12 hex digits.
            return runtime
                .Threads
                .Where(thread => thread.IsAlive && managedIds.Contains(thread.ManagedThreadId))
                .Select(thread => new ThreadStackTrace(thread.ManagedThreadId, string.Join(Environment.NewLine, thread.EnumerateStackTrace().Take(500).Select(frame => $"{frame}@{frame.InstructionPointer:x12}"))))
                .ToList();
        }
    }
}
