/*
 * Runs the built TorteRex executable as a child process in a new temporary folder, then checks its
 * stdout lines, the files it writes and its exit code. Each test polls with WaitUntil and stops
 * the service with SIGTERM through the kill command. A finally block kills the whole process tree
 * if the service is still running.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace TorteRex.Tests
{
    /// <summary>
    /// Starts the real program from the test output, in a fresh working folder, under the PATH of
    /// the README's test command.
    /// </summary>
    public class ServiceTests
    {
        /// <summary>
        /// Checks the condition every 100 ms and returns true once it holds, or false after 60
        /// seconds; the condition is always evaluated at least once.
        /// </summary>
        public static bool WaitUntil(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed > TimeSpan.FromSeconds(60))
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }

        /// <summary>
        /// UseShellExecute must be false for both the stdout redirection and the Environment
        /// override; a null path keeps the inherited PATH.
        /// </summary>
        private static Process StartService(string folder, ConcurrentQueue<string> output, string path = null)
        {
            var service = new Process
            {
                StartInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "TorteRex"))
                {
                    WorkingDirectory = folder,
                    RedirectStandardOutput = true,
                    UseShellExecute = false
                }
            };
            if (path != null)
                service.StartInfo.Environment["PATH"] = path;
            // Null Data marks the end of the stream and is skipped; lines arrive on a reader
            // thread, so they go into a concurrent queue.
            service.OutputDataReceived += (sender, e) => { if (e.Data != null) output.Enqueue(e.Data); };
            service.Start();
            service.BeginOutputReadLine();
            return service;
        }

        [Fact]
        public void RunsTheConnectorLogsItsLinesAndKillsItOnSigterm()
        {
            string folder = Directory.CreateTempSubdirectory("TorteRex").FullName;
            var output = new ConcurrentQueue<string>();
            var service = StartService(folder, output);
            try
            {
                Assert.True(WaitUntil(() => output.Contains("Connector stand-in started") && output.Contains("Error: Connector stand-in has no real connector behind it")), string.Join("\n", output));
                // Takes the first "Process id N" line as the connector's id; First throws if no
                // such line was printed.
                int connectorId = int.Parse(output.Select(l => Regex.Match(l, @"^Process id (\d+)$")).First(m => m.Success).Groups[1].Value);

                // On Unix, where kill runs, the backslashed path is not rooted, so Path.Combine
                // keeps it as one file name inside the working folder; month and day are not
                // zero-padded, so March gives "-3-".
                string log = Path.Combine(folder, @"C:\Windows\Temp\TorteRex_" + DateTime.Now.Year + "-" + DateTime.Now.Month + "-" + DateTime.Now.Day + ".log");
                Assert.True(WaitUntil(() => File.Exists(log) && File.ReadAllText(log).Contains("####Application Starting####")));

                Process.Start("kill", "-TERM " + service.Id).WaitForExit();
                Assert.True(service.WaitForExit(60000));
                // GetProcessById throws ArgumentException when no process has that id, showing the
                // connector ended with the service.
                Assert.Throws<ArgumentException>(() => Process.GetProcessById(connectorId));
            }
            finally
            {
                if (!service.HasExited)
                    service.Kill(true);
            }
        }

        [Fact]
        public void KeepsRunningAndStopsCleanlyWhenJavaCannotBeStarted()
        {
            string folder = Directory.CreateTempSubdirectory("TorteRex").FullName;
            var output = new ConcurrentQueue<string>();
            // PATH holds only the empty fresh folder, so nothing launched by name can be found;
            // the service must print the resulting Win32Exception and keep running.
            var service = StartService(folder, output, folder);
            try
            {
                Assert.True(WaitUntil(() => output.Any(l => l.StartsWith("Exception System.ComponentModel.Win32Exception"))), string.Join("\n", output));
                // The pause gives a crash after the exception time to happen before HasExited is
                // checked.
                Thread.Sleep(1000);
                Assert.False(service.HasExited);

                Process.Start("kill", "-TERM " + service.Id).WaitForExit();
                Assert.True(service.WaitForExit(60000));
                Assert.Equal(0, service.ExitCode);
            }
            finally
            {
                if (!service.HasExited)
                    service.Kill(true);
            }
        }

        [Fact]
        public void StopsWithCode110AndNoConnectorWhenADllIsPlanted()
        {
            string folder = Directory.CreateTempSubdirectory("TorteRex").FullName;
            // Same path rule as the log name: this creates an empty file whose name is that whole
            // string, inside the working folder.
            File.WriteAllText(Path.Combine(folder, @"C:\Program Files\selriRen\TorteRex\ntdll.dll"), "");
            var output = new ConcurrentQueue<string>();
            var service = StartService(folder, output);
            try
            {
                Assert.True(service.WaitForExit(60000));
                // The parameterless WaitForExit also waits for the asynchronous output handlers to
                // finish, so the queue is complete before the asserts.
                service.WaitForExit();
                Assert.Equal(110, service.ExitCode);
                Assert.Contains("Malicious files found. Please reinstall the application.", output);
                Assert.DoesNotContain(output, l => l.StartsWith("Process id"));
            }
            finally
            {
                if (!service.HasExited)
                    service.Kill(true);
            }
        }
    }
}
