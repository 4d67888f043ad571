using System.Diagnostics;

namespace ICCPConfigLoader;

// Launches the host service console and sends "init <device name>" commands
// to trigger adapter initialization for each processed device.
public static class AdapterInitializer
{
    public static void InitializeAdapters(ProcessParameters processParams)
    {
        // A missing or blank console path is only a warning, so loading the database and
        // configuration still counts as done even when no adapters are started.
        if (string.IsNullOrWhiteSpace(processParams.Settings.ConsolePath) || !File.Exists(processParams.Settings.ConsolePath))
        {
            Console.WriteLine("     WARNING: host console application not found. Skipping adapter initialization.");
            return;
        }

        IEnumerable<string> processedAcronyms = processParams.ProcessedAcronyms;

        Console.WriteLine();
        Console.WriteLine("Initializing adapters...");

        ProcessStartInfo startInfo = new()
        {
            FileName = processParams.Settings.ConsolePath,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(processParams.Settings.ConsolePath) ?? Environment.CurrentDirectory
        };

        try
        {
            using Process? process = Process.Start(startInfo);

            if (process == null)
            {
                Console.WriteLine($"       ERROR: Failed to start \"{processParams.Settings.ConsolePath}\", check the path and permissions.");
                return;
            }

            // Drain the host service's stdout/stderr so its console buffer never fills up
            // and blocks on Write. Track whether a connection to the server has been made
            // since we can't send commands until then.
            bool connected = false;
            object ioLock = new();

            // Both pipes are read on separate threads because reading only one could let the other
            // fill its buffer and stall the host. They share "connected" by reference and use
            // ioLock to keep their echoed lines from mixing with the stdin writes.
            Thread stdoutReader = new(() => ReadOutput(process.StandardOutput, Console.Out, ref connected, ioLock)) { IsBackground = true };
            Thread stderrReader = new(() => ReadOutput(process.StandardError, Console.Error, ref connected, ioLock)) { IsBackground = true };

            stdoutReader.Start();
            stderrReader.Start();

            // Wait until a connection to the server is established (up to 5s) or we time out.
            Console.WriteLine($"Waiting for connection to {processParams.Settings.HostService}...");
            // The wait is 50 polls of 100 ms, so about 5 seconds. After that the code moves on
            // whether or not a connection line was seen.
            for (int i = 0; !connected && i < 50; i++)
                Thread.Sleep(100);

            // The pause in milliseconds after each flush of a batch of commands.
            int commandDelay = processParams.Settings.CommandDelayMilliseconds;

            if (connected)
            {
                int commandCount = 0;

                foreach (string acronym in processedAcronyms)
                {
                    Console.WriteLine();
                    Console.WriteLine($"    Initializing adapter for device: {acronym}...");
                    Console.WriteLine();

                    try
                    {
                        lock (ioLock)
                            process.StandardInput.WriteLine($"init {acronym}");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"    WARNING: Failed to send command: {ex.Message}");
                        // A failed write usually means the host has closed stdin, so the remaining
                        // devices are not attempted.
                        break;
                    }

                    commandCount++;

                    // Commands are flushed in groups of 20, with a pause after each group, so the
                    // host is never sent every init at once. For example, 45 devices give flushes
                    // after 20, after 40, and a final one for the last 5.
                    if (commandCount % 20 == 0)
                    {
                        FlushCommands(process, ioLock);
                        Thread.Sleep(commandDelay);
                    }
                }

                // This flushes the last partial group. When the count is an exact multiple of 20,
                // including zero, the loop has already flushed it.
                if (commandCount % 20 != 0)
                {
                    FlushCommands(process, ioLock);
                    Thread.Sleep(commandDelay);
                }

                Console.WriteLine();
                // This prints the number of acronyms given, not the number of commands sent, so it
                // can be higher when the loop stopped early.
                Console.WriteLine($"Initialized {processedAcronyms.Count():N0} adapters.");
            }
            else
            {
                Console.WriteLine($"WARNING: Never detected connection to {processParams.Settings.HostService}, adapter initializations may not have succeeded.");
            }

            // Close stdin so the host service sees EOF and exits on its own.
            try
            {
                lock (ioLock) process.StandardInput.Close();
            }
            catch
            {
                // ignored
            }

            // Give the host service the timeout to work through its queued commands and exit,
            // and kill it only as a fallback in case it ignores the EOF, then drain the readers
            // to their natural EOF before disposing. Cap each join so a pathological host that
            // keeps the pipes open past kill doesn't hang the caller.
            if (!process.WaitForExit(processParams.Settings.ProcessTimeoutMilliseconds))
                process.Kill();
            // The reader threads are joined only after the exit or kill and wait, so they see EOF.
            // Each join is limited to 1 s because they are background threads and cannot keep the
            // process alive.
            process.WaitForExit(processParams.Settings.ProcessTimeoutMilliseconds);
            stdoutReader.Join(1000);
            stderrReader.Join(1000);
            process.StandardOutput.Close();
            process.StandardError.Close();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"       ERROR: Failed to initialize adapters: {ex.Message}");
        }

        Console.WriteLine();
    }

    // Drains a captured pipe until EOF. Until a connection is detected, echoes lines
    // mentioning ICCP or connections and latches "connected" the first time a line
    // contains "connected", since no commands can be sent until the server is up.
    private static void ReadOutput(StreamReader pipe, TextWriter output, ref bool connected, object ioLock)
    {
        try
        {
            while (true)
            {
                string? line = pipe.ReadLine();

                if (line == null)
                    break;

                // Once connected, lines are still read so the pipe keeps draining, but they are no
                // longer echoed or inspected.
                if (!connected)
                {
                    string trimmed = line.Trim();
                    if (trimmed.Contains("iccp", StringComparison.OrdinalIgnoreCase) || trimmed.Contains("connect", StringComparison.OrdinalIgnoreCase))
                    {
                        lock (ioLock)
                        {
                            output.WriteLine($"        {line}");
                            output.Flush();
                        }
                    }

                    // The bare "connect" filter above is broader than this check, so lines such as
                    // "connecting" are echoed without setting the flag.
                    if (trimmed.Contains("connected", StringComparison.OrdinalIgnoreCase))
                        connected = true;
                }
            }
        }
        catch
        {
            // Pipe may be closed at shutdown.
        }
    }

    private static void FlushCommands(Process process, object ioLock)
    {
        try
        {
            lock (ioLock)
                process.StandardInput.Flush();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"    WARNING: Failed to flush stdin: {ex.Message}");
        }
    }
}
