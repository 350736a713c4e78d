/*
 * Checks that Utility.RunScript returns PowerShell's printed output when run in an existing
 * folder, and an empty string when the folder is missing.
 */
using System.IO;
using TorteRex;
using Xunit;

namespace TorteRex.Tests
{
    public class UtilityTests
    {
        [Fact]
        public void RunScriptReturnsWhatPowerShellPrintsAndEmptyWhenItCannotStart()
        {
            Assert.Equal("hello", Utility.RunScript("Write-Output hello", Path.GetTempPath()).Trim());
            Assert.Equal("", Utility.RunScript("Write-Output hello", Path.Combine(Path.GetTempPath(), "no-such-folder-" + System.Guid.NewGuid())));
        }
    }
}
