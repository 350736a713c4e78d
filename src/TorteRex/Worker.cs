/*
 * Runs as the hosted background service. It sets the DLL search mode, checks the install folder,
 * and then either starts TorteRex.jar under java with a log heartbeat every five minutes, or warns
 * logged-on users, stops the service and exits the process. The jar runs on its own thread, and
 * its output goes into the log. StopAsync and Dispose both kill the java process tree if it is
 * still running.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;


namespace TorteRex
{
    public class Worker : BackgroundService
    {
        /// <summary>
        /// Set on the jar thread and read by StopAsync and Dispose, and it stays null until that
        /// thread creates the process.
        /// </summary>
        private Process _javaProcess;
        private readonly string _javaJarPath;
        public Worker()
        {
            // Expects the jar in the same folder as the service binaries.
            _javaJarPath = AppDomain.CurrentDomain.BaseDirectory + "TorteRex.jar";
            Logger.Log("Java jar path  " + _javaJarPath);
        }
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Sets SafeDllSearchMode to 1 in the registry before anything else runs, and the
            // command's output is ignored.
            Utility.RunScript(Utility.SafeDllSearchModeCommand, Utility.Base_Path);
            if (Utility.ValidateSignatures())
            {
                RunJar();
                while (!stoppingToken.IsCancellationRequested)
                {
                    Logger.Log($"Worker running at: {DateTimeOffset.Now}");
                    // 300000 ms is five minutes. When the token is cancelled during the wait, the
                    // delay throws instead of returning, so the line after the loop runs only when
                    // cancellation is seen at the loop check.
                    await Task.Delay(300000, stoppingToken);
                }
                Logger.Log($"Cancellation Token requested");
            }
            else
            {
                ShowMaliciousNotification();
                Logger.Log("Malicious files found. Please reinstall the application.");
                Utility.RunScript($"sc.exe stop {Utility.ServiceName}", Utility.Base_Path);
                // Exit code 110 ends the whole process at once, after the stop request has been
                // sent.
                Environment.Exit(110);
            }
        }

        public static void ShowMaliciousNotification()
        {
            // msg * sends the text to every session on the machine.
            Utility.RunScript("msg * \"Malicious files found. Please reinstall the application.\"", Utility.Base_Path);
        }

        private void RunJar()
        {
            try
            {

                // A separate thread blocks on WaitForExit so that ExecuteAsync is not held up, and
                // RunJar returns as soon as that thread starts.
                var javaThread = new Thread(() =>
                {
                    try
                    {
                        _javaProcess = new Process();

                        _javaProcess.StartInfo.FileName = "java";
                        _javaProcess.StartInfo.Arguments = $"-jar \"{_javaJarPath}\"";
                        _javaProcess.StartInfo.CreateNoWindow = true;
                        _javaProcess.StartInfo.UseShellExecute = false;
                        _javaProcess.StartInfo.RedirectStandardOutput = true;
                        _javaProcess.StartInfo.RedirectStandardError = true;
                        _javaProcess.StartInfo.RedirectStandardInput = true;

                        // Goes through Log, which drops null or blank data, such as the null that
                        // arrives when the stream closes.
                        _javaProcess.OutputDataReceived += (sender, e) => { Logger.Log(e.Data); };
                        _javaProcess.ErrorDataReceived += (sender, e) => { Logger.Log("Error: " + e.Data); };

                        _javaProcess.Start();
                        _javaProcess.BeginOutputReadLine();
                        _javaProcess.BeginErrorReadLine();

                        Logger.Log("Process id " + _javaProcess.Id.ToString());
                        _javaProcess.WaitForExit();

                        _javaProcess.Close();
                        _javaProcess.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("Exception " + ex);
                    }
                });

                javaThread.Start();
            }
            catch (Exception ex)
            {
                Logger.Log("Exception " + ex);
            }
        }

        public override async Task StopAsync(CancellationToken stoppingToken)
        {
            try
            {
                Logger.Log("On stop");
                // Kill(true) ends the java process and its child processes, and waiting with
                // CancellationToken.None means this wait ignores the host's shutdown token.
                if (_javaProcess != null && !_javaProcess.HasExited)
                {
                    _javaProcess.Kill(true);
                    await _javaProcess.WaitForExitAsync(CancellationToken.None);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Exception in stopping java process " + ex);
            }
            await base.StopAsync(stoppingToken);
        }
        public override void Dispose()
        {
            try
            {
                Logger.Log("On dispose");
                // Uses the same check as StopAsync, so Dispose kills the java process tree only if
                // it is still running.
                if (_javaProcess != null && !_javaProcess.HasExited)
                {
                    _javaProcess.Kill(true); // Terminate the child process on service stop
                    Logger.Log("JAR process terminated in Dispose.");
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Exception in stopping java process " + ex);
            }
            base.Dispose();
        }
    }
}
