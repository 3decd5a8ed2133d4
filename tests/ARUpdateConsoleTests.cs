/*
 * Runs AR_Update_Console.exe under mono against a fresh temporary repository whose controller
 * holds a version-4 NVM, or an empty file for safe mode, and passes a version-5 image. Each test
 * checks the exit code and output for one outcome.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// AR_Update_Console on the stand-ins. It writes NvmVer.txt in its own folder, so these tests
    /// stay in one class, which xunit runs one test at a time. Its taskkill ends every FwUpdateCmd,
    /// so FwUpdateCmd's tests share its collection.
    /// </summary>
    [Collection("FwUpdateCmd")]
    public class ARUpdateConsoleTests
    {
        private static readonly string Exe = Path.Combine(Programs.Output("001_ARUpdateConsole/src"), "AR_Update_Console.exe");
        /// <summary>
        /// The success test counts this line and the unsupported-computer test expects it absent,
        /// so it shows how often power was forced.
        /// </summary>
        private const string PowerOnMessage = "Please wait 15 seconds for TBT_force_power_ON.";

        /// <summary>
        /// MONO_REGISTRY_PATH names the folder where mono keeps its emulated registry; by default
        /// that is stubs/registry, which the OS test replaces.
        /// </summary>
        private static (int ExitCode, string Output) Run(string repository, string arguments, string registry = null)
        {
            return Programs.Run(Exe, arguments, new Dictionary<string, string>
            {
                { "WMI_REPOSITORY", repository },
                { "MONO_REGISTRY_PATH", registry ?? Path.Combine(Programs.Root, "stubs/registry") },
            });
        }

        /// <summary>
        /// withPd false writes 0xFFFFFFFF as the image's PD pointer while the controller's NVM
        /// keeps a valid one, and that mismatch makes the updater fail.
        /// </summary>
        private static string Image(bool withPd = true)
        {
            return Images.WriteFile(Images.Build(5, withPd));
        }

        [Fact]
        public void BadArgumentsPrintUsage()
        {
            // 'five' is not a number, so the usage line and exit 1 are expected.
            var run = Programs.Run(Exe, "8269103c five AR.bin");

            Assert.Equal(1, run.ExitCode);
            Assert.Contains("Usage:AR_Update_Console.exe [SSID] [NvmVersion] [ROM file name]", run.Output);
        }

        [Fact]
        public void ComputerWithoutTheGraphicsDeviceIsNotSupported()
        {
            // Only the SSID differs from the other runs, which pass 8269103c.
            var run = Run(Images.WriteRepository(Images.Nvm(Images.Build(4))), "1234abcd 5 " + Image());

            Assert.Equal(10, run.ExitCode);
            Assert.Contains("FW is not supported on the computer", run.Output);
            Assert.DoesNotContain(PowerOnMessage, run.Output);
        }

        [Fact]
        public void OtherWindowsVersionIsNotSupported()
        {
            string registry = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            string key = Path.Combine(registry, "LocalMachine/software/microsoft/windows nt/currentversion");
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"), "<values><value name=\"ProductName\" type=\"string\">Windows 7 Professional</value></values>");

            var run = Run(Images.WriteRepository(Images.Nvm(Images.Build(4))), "8269103c 5 " + Image(), registry);

            Assert.Equal(11, run.ExitCode);
            Assert.Contains("FW is not supported on this OS", run.Output);
        }

        [Fact]
        public void ImageThatIsNotNewerIsNotFlashed()
        {
            // The requested version equals the installed one, 4, so nothing is flashed and the
            // exit code is 12.
            var run = Run(Images.WriteRepository(Images.Nvm(Images.Build(4))), "8269103c 4 " + Image());

            Assert.Equal(12, run.ExitCode);
            Assert.Contains("NVM is up to date and no need to update", run.Output);
        }

        [Fact]
        public void NewerImageIsFlashedAfterPowerIsForcedOnce()
        {
            string repository = Images.WriteRepository(Images.Nvm(Images.Build(4)));

            var run = Run(repository, "8269103c 5 " + Image());

            Assert.Equal(0, run.ExitCode);
            Assert.Contains("Update FW Complete!!", run.Output);
            Assert.Equal(1, run.Output.Split('\n').Count(line => line == PowerOnMessage));
            // Byte 0x0A of the controller's file is the major version that Images.Build wrote at
            // Digital + 0x0A; 5 means the image reached it.
            Assert.Equal(5, File.ReadAllBytes(Path.Combine(repository, "root/Intel/Thunderbolt/SdkTbtController", Images.ControllerId))[0x0A]);
        }

        [Fact]
        public void FailingUpdaterPassesItsExitCodeOut()
        {
            string repository = Images.WriteRepository(Images.Nvm(Images.Build(4)));

            var run = Run(repository, "8269103c 5 " + Image(withPd: false));

            // 1 is what FwUpdateCmd returns on any exception; the controller's file still holds
            // version 4.
            Assert.Equal(1, run.ExitCode);
            Assert.DoesNotContain("Update FW Complete!!", run.Output);
            Assert.Equal(4, File.ReadAllBytes(Path.Combine(repository, "root/Intel/Thunderbolt/SdkTbtController", Images.ControllerId))[0x0A]);
        }

        [Fact]
        public void UpdaterStillRunningAfterTheProgressStepsIsEndedWithCode13()
        {
            // The updater waits for ever to open this image, a FIFO that nothing writes.
            string image = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // mkfifo is a POSIX tool, so this test needs a Unix-like host.
            Process.Start("mkfifo", image).WaitForExit();

            var run = Run(Images.WriteRepository(Images.Nvm(Images.Build(4))), "8269103c 5 " + image);

            Assert.Equal(13, run.ExitCode);
            Assert.Contains("Installation Fail with errorcode 13", run.Output);
        }

        [Fact]
        public void ControllerInSafeModeFails()
        {
            // An empty controller file is a controller in safe mode; exit 2 is expected with no
            // update text printed at all.
            var run = Run(Images.WriteRepository(new byte[0]), "8269103c 5 " + Image());

            Assert.Equal(2, run.ExitCode);
            Assert.DoesNotContain("Update FW", run.Output);
        }
    }
}
