/*
 * Checks that Logger writes both plain and error entries to the day's log file through background
 * writer tasks, and that a whitespace-only message leaves no blank entry.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TorteRex;
using Xunit;

namespace TorteRex.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void LogAndErrorLogReachTheDailyFileButBlankMessagesDoNot()
        {
            Logger.LoggerFile();
            // The writer tasks are not awaited; the test polls the file below until both entries
            // appear.
            Task.Run(() => Logger.UpdateLogFile(true));
            Task.Run(() => Logger.UpdateErrorLogFile(true));
            // The marker ties lines to this run, since earlier runs can share the same daily file.
            string marker = Guid.NewGuid().ToString("N");

            Logger.Log("   ");
            Logger.Log("message " + marker);
            Logger.ErrorLog("error " + marker, new InvalidOperationException("boom"));

            string text = "";
            // The lambda reassigns text on each poll, so after a timeout text holds the last read
            // and the asserts below fail.
            ServiceTests.WaitUntil(() => (text = File.Exists(Logger.LogFilePath) ? File.ReadAllText(Logger.LogFilePath) : "").Contains("message " + marker) && text.Contains("error " + marker));

            var lines = text.Split(Environment.NewLine);
            Assert.Contains(lines, l => l.EndsWith(" ~ message " + marker));
            // Error lines must begin with the calling thread's managed id, followed by " ~ ".
            Assert.Contains(lines, l => l.StartsWith(Environment.CurrentManagedThreadId + " ~ ") && l.Contains("error " + marker + " exception : System.InvalidOperationException: boom"));
            Assert.DoesNotContain(lines, l => l.StartsWith("  ") && l.Split(" ~ ", 2).Last().Trim().Length == 0);
        }
    }
}
