using System.IO;
using Xunit;

namespace Tests
{
    public class ARUpdateConsoleTests
    {
        private static readonly string Exe = Path.Combine(Programs.Output("001_ARUpdateConsole/src"), "AR_Update_Console.exe");

        [Fact]
        public void BadArgumentsPrintUsage()
        {
            var run = Programs.Run(Exe, "8269103c five AR.bin");

            Assert.Equal(1, run.ExitCode);
            Assert.Contains("Usage:AR_Update_Console.exe [SSID] [NvmVersion] [ROM file name]", run.Output);
        }
    }
}
