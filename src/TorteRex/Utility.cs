/*
 * Helpers for the service. RunScript starts PowerShell hidden with a command and returns its
 * standard output. ValidateSignatures checks a fixed install folder for files named like system
 * DLLs. StopService asks the service control manager to stop this service from a separate thread.
 * Failures are logged through Logger.ErrorLog and returned as an empty string or false rather than
 * thrown.
 */
namespace TorteRex
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Threading;

    public class Utility
    {
        #region Internal Variables
        public const string ServiceName = "TorteRex";
        /// <summary>
        /// The base path
        /// </summary>
        public static string Base_Path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        /// <summary>
        /// The powershell path64
        /// </summary>
        public const string PowershellPath64 = @"C:\Windows\System32\WindowsPowerShell\v1.0\powershell.exe";

        /// <summary>
        /// The powershell path32
        /// </summary>
        public const string PowershellPath32 = @"C:\Windows\SysWOW64\WindowsPowerShell\v1.0\powershell.exe";

        /// <summary>
        /// The safe dll search mode command
        /// </summary>
        public const string SafeDllSearchModeCommand = "Set-ItemProperty -Path 'HKLM:\\System\\CurrentControlSet\\Control\\Session Manager'-Name 'SafeDllSearchMode' -Value '1'";

        /// <summary>
        /// ValidateSignatures looks for these names in the install folder, and the check fails if
        /// any one of them is there.
        /// </summary>
        public static string[] VulnerableDlls = { "advapi32.dll", "kernel32.dll", "BCrypt.dll", "ntdll.dll", "ucrtbase.dll", "user32.dll" };
        #endregion

        #region Methods

        /// <summary>
        /// Runs the script.
        /// </summary>
        /// <param name="Command">The command.</param>
        /// <param name="WorkingDirectory">The working directory.</param>
        /// <returns></returns>
        public static string RunScript(string Command, string WorkingDirectory)
        {
            try
            {
                string PowerShellPath;
                // The System32 path is used on any 64-bit Windows, and the SysWOW64 path is used
                // otherwise.
                if (Environment.Is64BitOperatingSystem)
                {
                    PowerShellPath = PowershellPath64;
                }
                else
                {
                    PowerShellPath = PowershellPath32;
                }

                using Process Ps = new()
                {
                    StartInfo = new(PowerShellPath, Command)
                    {
                        WorkingDirectory = WorkingDirectory,
                        RedirectStandardOutput = true,
                        CreateNoWindow = true,
                        Verb = "runas",
                        UseShellExecute = false
                    }
                };

                // If Start throws, for example because the executable is missing, the catch logs
                // the error and the method returns an empty string.
                Ps.Start();
                StreamReader streamReader = Ps.StandardOutput;
                // Reads the output to the end before returning, so the call blocks until
                // PowerShell closes its output stream.
                return streamReader.ReadToEnd();
            }
            catch (Exception ex)
            {
                Logger.ErrorLog("RunScript", ex);
            }
            return string.Empty;
        }

        public static bool ValidateSignatures()
        {
            try
            {
                // Starts as valid and turns false when any file is found, but the loop runs over
                // every name so each one is logged as found or not found.
                bool isValid = true;
                foreach (var file in VulnerableDlls)
                {
                    // Uses a fixed folder rather than Base_Path, so this folder is checked
                    // wherever the service itself runs from.
                    string filePath = @"C:\Program Files\selriRen\TorteRex\" + file;
                    if (File.Exists(filePath))
                    {
                        Logger.Log($"File found: {filePath}");
                        isValid = false;
                    }
                    else
                    {
                        Logger.Log($"File not found: {filePath}");
                    }
                }
                return isValid;
            }
            catch (Exception ex)
            {
                Logger.ErrorLog("ValidateSignatures", ex);
            }
            // Reached only after a caught exception, so a check that could not finish counts as
            // invalid.
            return false;
        }

        public static void StopService()
        {
            // Runs the stop on a new thread, so the caller returns without waiting for PowerShell
            // or the service to stop.
            new Thread(() =>
            {
                RunScript($"sc.exe stop {ServiceName}", Base_Path);
            }).Start();

        }

        #endregion Methods
    }
}
