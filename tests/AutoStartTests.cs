using Microsoft.Win32;
using Xunit;

namespace LockyMonitor.Tests
{
    public class AutoStartTests
    {
        const string RunKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";

        [Fact]
        public void InstallAddsAndUninstallRemovesTheRunValue()
        {
            // Windows always has the Run key; Mono's registry may not. A value an earlier run left is removed.
            using (var run = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run"))
                run.DeleteValue("LockyMonitor.exe", false);
            var functions = new CommonFunctions();

            functions.SetToWindowsAutoStart(true);
            Assert.EndsWith("LockyMonitor.exe -q", (string)Registry.GetValue(RunKey, "LockyMonitor.exe", null));

            functions.SetToWindowsAutoStart(false);
            Assert.Null(Registry.GetValue(RunKey, "LockyMonitor.exe", null));
        }
    }
}
