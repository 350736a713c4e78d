/*
 * Log and ErrorLog put timestamped lines on queues and echo them to the console, while
 * UpdateLogFile and UpdateErrorLogFile poll those queues and append the lines to the path set by
 * LoggerFile. LoggerFile must run before any entry is written, because it sets the file paths. The
 * two-argument Log skips the queue and writes straight to the file. All file appends share one
 * lock, so the direct writer and the two loops never append at the same time.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

namespace TorteRex
{
    public class Logger
    {
        /// <summary>
        /// An unbounded, thread-safe queue, so Add never blocks, and entries wait here until
        /// UpdateLogFile takes them.
        /// </summary>
        private static BlockingCollection<string> LogMessages = new BlockingCollection<string>();
        private static BlockingCollection<string> ErrorLogsMessages = new BlockingCollection<string>();
        /// <summary>
        /// This is only a prefix, and LoggerFile appends the date and the extension.
        /// </summary>
        private static string LoggerFilePath = @"C:\Windows\Temp\TorteRex_";
        private static string LoggerMsgPublish = "";
        private static readonly object LogFileLock = new object();
        public static string LogFilePath { get; set; }
        public static string LogMsgPublishFilePath { get; set; }
        public static string FailedMsgFilePath { get; set; }
        public static string CountPerCustomerFilePath { get; set; }

        public static bool IsDebugBuild = IsDebug();

        public static void LoggerFile()
        {
            // Month and day are not zero padded, so 5 March 2024 gives "TorteRex_2024-3-5.log".
            LogFilePath = LoggerFilePath + DateTime.Now.Year.ToString() + "-" + DateTime.Now.Month.ToString() + "-" +
                              DateTime.Now.Day.ToString() + ".log";
            // Gets the same value as LogFilePath, so queued error entries and normal entries go to
            // one file.
            LogMsgPublishFilePath = LoggerFilePath + DateTime.Now.Year.ToString() + "-" + DateTime.Now.Month.ToString() + "-" +
                              DateTime.Now.Day.ToString() + ".log";
        }

        public static void Log(string message)
        {
            try
            {
                if (!String.IsNullOrWhiteSpace(message))
                {
                    // Each entry is two spaces, the local time, " ~ ", the message and a newline,
                    // so the drain loop can append it unchanged.
                    LogMessages.Add("  " + DateTime.Now + " ~ " + message + Environment.NewLine);
                    Print(message);
                }
            }
            catch (Exception e)
            {
                Log("Logger not initialized yet: " + e.GetBaseException()?.ToString());
            }
        }

        public static void ErrorLog(string message, Exception ex)
        {
            if (ex != null && !string.IsNullOrWhiteSpace(message))
            {
                try
                {
                    // Error entries start with the managed thread id of the calling thread.
                    ErrorLogsMessages.Add(Thread.CurrentThread.ManagedThreadId.ToString() + " ~ " + DateTime.Now + " ~ " + message + " exception : " + ex?.ToString() + Environment.NewLine);
                    Print(message + " ~ " + ex?.ToString());
                }
                catch (Exception e)
                {
                    Log("Logger not initialized yet: " + e.GetBaseException().ToString());
                }
            }
        }

        public static void Log(string message, Exception ex)
        {
            if (ex != null && !string.IsNullOrWhiteSpace(message))
            {
                try
                {
                    // Writes at once under the lock shared with both drain loops, so this entry
                    // can land in the file ahead of older queued entries.
                    lock (LogFileLock)
                        File.AppendAllText(LogFilePath, Thread.CurrentThread.ManagedThreadId.ToString() + " ~ " + DateTime.Now + " ~ " + message + Environment.NewLine + ex?.ToString() + Environment.NewLine);
                    Print(message + " ~ " + ex?.ToString());
                }
                catch (Exception e)
                {
                    Log("Logger not initialized yet: " + e.GetBaseException().ToString());
                }
            }
        }

        private static void Print(string logMessage)
        {
            Console.WriteLine(logMessage);
        }

        /// <summary>
        /// Returns true only if the assembly carries exactly one DebuggableAttribute and that
        /// attribute both disables the JIT optimizer and enables JIT tracking.
        /// </summary>
        private static bool IsDebug()
        {
            var thisAssembly = Assembly.GetExecutingAssembly();
            var attributes = thisAssembly.GetCustomAttributes(typeof(DebuggableAttribute), false);
            if (attributes == null || attributes.Length != 1)
                return false;

            var debuggableAttribute = attributes[0] as DebuggableAttribute;
            return debuggableAttribute.IsJITOptimizerDisabled && debuggableAttribute.IsJITTrackingEnabled;
        }

        public static void UpdateLogFile(bool keepRunning)
        {
            while (keepRunning)
            {
                // TryTake returns at once when the queue is empty, so each pass moves at most one
                // entry and then sleeps 100 ms, and a burst of 50 entries takes about 5 seconds to
                // reach the file.
                if (LogMessages.TryTake(out var log) && log != null)
                    lock (LogFileLock)
                        File.AppendAllText(LogFilePath, log);
                Thread.Sleep(100);
            }
        }
        public static void UpdateErrorLogFile(bool keepRunning)
        {
            while (keepRunning)
            {
                // Drains the error queue into LogMsgPublishFilePath at the same
                // one-entry-per-100-ms pace as UpdateLogFile.
                if (ErrorLogsMessages.TryTake(out var log) && log != null)
                    lock (LogFileLock)
                        File.AppendAllText(LogMsgPublishFilePath, log);
                Thread.Sleep(100);
            }
        }
    }
}
