/*
 * Runs FwUpdateCmd.exe under mono against a temporary repository and checks each command's exit
 * code and exact output. The first test runs all commands on one repository in turn, so the second
 * version read sees the file that fwupdate rewrote. The other tests expect exit 1 with the
 * exception's message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Tests
{
    [Collection("FwUpdateCmd")]
    public class FwUpdateCmdTests
    {
        private static readonly string Exe = Path.Combine(Programs.Output("003_ThunderboltFWLdr/FwUpdateCmd"), "FwUpdateCmd.exe");

        private static (int ExitCode, string Output) Run(string repository, string arguments)
        {
            return Programs.Run(Exe, arguments, new Dictionary<string, string> { { "WMI_REPOSITORY", repository } });
        }

        [Fact]
        public void ListsReportsAndFlashesTheController()
        {
            string repository = Images.WriteRepository(Images.Nvm(Images.Build(4)));
            string image = Images.WriteFile(Images.Build(5));

            Assert.Equal((0, Images.ControllerId + "\n"), Run(repository, "enumcontrollers"));
            Assert.Equal((0, "4\n"), Run(repository, "GetCurrentNvmVersion " + Images.ControllerId));
            // fwupdate prints nothing when it succeeds, so the expected output is empty.
            Assert.Equal((0, ""), Run(repository, "fwupdate " + Images.ControllerId + " " + image));
            Assert.Equal((0, "5\n"), Run(repository, "GetCurrentNvmVersion " + Images.ControllerId));
        }

        [Fact]
        public void UnknownControllerFails()
        {
            // The repository's only controller is 0x8086_0x1234, so looking up NoSuchController
            // fails and the printed message names it.
            var run = Run(Images.WriteRepository(new byte[0]), "GetCurrentNvmVersion NoSuchController");

            Assert.Equal(1, run.ExitCode);
            Assert.Contains("NoSuchController", run.Output);
        }

        [Fact]
        public void MissingServiceFailsWithTheManagementExceptionsMessage()
        {
            // This folder does not exist, so no service or controller can be found.
            var run = Run(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()), "enumcontrollers");

            Assert.Equal(1, run.ExitCode);
            Assert.EndsWith("Make sure Thunderbolt(TM) controller device exist.\n", run.Output);
        }
    }
}
