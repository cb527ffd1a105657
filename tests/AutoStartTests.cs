using Microsoft.Win32;
using Xunit;

namespace LockyMonitor.Tests
{
    public class AutoStartTests
    {
        [Fact]
        public void InstallAddsAndUninstallRemovesTheRunValue()
        {
            // Windows always has the Run key; Mono's registry may not.
            using (var run = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run"))
            {
                var functions = new CommonFunctions();

                functions.SetToWindowsAutoStart(true);
                Assert.EndsWith("LockyMonitor.exe -q", (string)run.GetValue("LockyMonitor.exe"));

                functions.SetToWindowsAutoStart(false);
                Assert.Null(run.GetValue("LockyMonitor.exe"));
            }
        }
    }
}
