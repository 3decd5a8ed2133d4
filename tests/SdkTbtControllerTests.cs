/*
 * Calls SdkTbtController in-process, each test on a fresh repository from Images that holds a
 * version-4 NVM or an empty safe-mode file. The tests check versions, reads, flashing, image
 * checks and PD text. Controller() must run first in each test: it writes the repository, points
 * WMI_REPOSITORY at it and picks the controller by Images.ControllerId. Expected values come from
 * Images.Build: minor 0x07 with major 4 or 5 gives 4.07 or 5.07.
 */
using System;
using System.IO;
using System.Linq;
using ThunderboltFWLdr;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The library on the WMI stand-in. The repository is named by a process-wide variable, so
    /// these tests stay in one class, which xunit runs one test at a time.
    /// </summary>
    public class SdkTbtControllerTests
    {
        /// <summary>
        /// Kept so a test can read files the library changed, such as the service status.
        /// </summary>
        private string _repository;

        private SdkTbtController Controller(byte[] nvm)
        {
            _repository = Images.WriteRepository(nvm);
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", _repository);
            return SdkTbtController.GetControllersFromWmi()[Images.ControllerId];
        }

        [Fact]
        public void ControllersAreListedAfterTheStoppedServiceIsStarted()
        {
            Controller(Images.Nvm(Images.Build(4)));

            Assert.Equal(new[] { Images.ControllerId }, SdkTbtController.GetControllersFromWmi().Keys.ToArray());
            // The repository starts the service as Stopped, so Running shows that listing the
            // controllers started it.
            Assert.Equal("Running", File.ReadAllText(Path.Combine(_repository, "root/cimv2/Win32_Service/ThunderboltService")));
        }

        [Fact]
        public void ControllerReportsItsVersions()
        {
            var controller = Controller(Images.Nvm(Images.Build(4)));

            Assert.Equal(0u, controller.GetCurrentNvmVersion(out uint nvmVersion));
            Assert.Equal(0u, controller.GetCurrentFullNvmVersion(out string fullNvmVersion));
            Assert.Equal(0u, controller.GetCurrentPDVersion(out string pdVersion));
            Assert.Equal(4u, nvmVersion);
            Assert.Equal("4.07", fullNvmVersion);
            // This comes from the TI bytes 12 34 56 at PD + 52, printed second.first.third as
            // 34.12.56.
            Assert.Equal("34.12.56", pdVersion);
            Assert.False(controller.IsControllerSafeMode());
        }

        [Fact]
        public void ControllerInSafeModeHasNoVersion()
        {
            var controller = Controller(new byte[0]);

            Assert.True(controller.IsControllerSafeMode());
            // An empty NVM has no version byte, so the call returns 1.
            Assert.Equal(1u, controller.GetCurrentNvmVersion(out uint nvmVersion));
        }

        [Fact]
        public void ReadFirmwareReturnsTheBytesAtAnUnalignedOffset()
        {
            byte[] nvm = Images.Nvm(Images.Build(4));
            var controller = Controller(nvm);
            uint result = 1;

            // 0x75 is not a multiple of 4, and the four bytes there must come back as they are.
            Assert.Equal(nvm.Skip(0x75).Take(4), controller.ReadFirmware(0x75, 4, ref result));
            Assert.Equal(0u, result);
            // A read at the file's end runs past it, so the data is empty and result becomes 1.
            Assert.Empty(controller.ReadFirmware((uint)nvm.Length, 4, ref result));
            Assert.Equal(1u, result);
        }

        [Fact]
        public void FlashedImageBecomesTheControllersVersion()
        {
            var controller = Controller(Images.Nvm(Images.Build(4)));

            Assert.Equal(0u, controller.UpdateFirmwareFromFile(Images.WriteFile(Images.Build(5))));
            controller.GetCurrentNvmVersion(out uint nvmVersion);
            Assert.Equal(5u, nvmVersion);
        }

        [Fact]
        public void ImageForAnotherModelIsRejected()
        {
            var controller = Controller(Images.Nvm(Images.Build(4)));

            controller.ValidateImage(Images.WriteFile(Images.Build(5)), Images.ModelId);
            // 0x4321 differs from the model id 0x1234 that Build writes into the DROM.
            var exception = Assert.Throws<Exception>(() => controller.ValidateImage(Images.WriteFile(Images.Build(5, modelId: 0x4321)), Images.ModelId));
            Assert.Equal("Firmware image file is not compatible with model id.", exception.Message);
        }

        [Fact]
        public void ImageThatDiffersInPdExistenceIsRejected()
        {
            var controller = Controller(Images.Nvm(Images.Build(4)));

            // Both the controller and this image have a PD pointer, so no exception is expected.
            controller.ComparePdExistence(Images.WriteFile(Images.Build(5)));
            var exception = Assert.Throws<Exception>(() => controller.ComparePdExistence(Images.WriteFile(Images.Build(5, withPd: false))));
            Assert.Contains("differ regarding PD existence", exception.Message);
        }

        [Fact]
        public void ImageVersionsAreReadFromTheDigitalSectionThatTheBackupFarbPointerGives()
        {
            var controller = Controller(Images.Nvm(Images.Build(4)));
            // backupFarb fills the first three bytes with 0xFF and puts the pointer to 0x2000 at
            // 0x1000 instead.
            string image = Images.WriteFile(Images.Build(5, backupFarb: true));

            Assert.Equal(5u, controller.GetImageNvmVersion(image));
            Assert.Equal("5.07", controller.GetImageFullNvmVersion(image));
        }

        [Fact]
        public void ImageWithoutFarbPointerIsInvalid()
        {
            var controller = Controller(Images.Nvm(Images.Build(4)));

            // In an all-zero image, both the pointer at 0 and the one at 0x1000 read as 0.
            var exception = Assert.Throws<Exception>(() => controller.GetImageNvmVersion(Images.WriteFile(new byte[0x2000])));
            Assert.Equal("Invalid FW image file format", exception.Message);
        }

        [Fact]
        public void SdkVersionIsTheDriverVersion()
        {
            Assert.Equal(Images.SdkVersion, Controller(new byte[0]).GetSDKVersion());
        }

        [Fact]
        public void ImagePdVersionIsReadFromTheTiBlock()
        {
            string image = Images.WriteFile(Images.Build(5));

            // This image holds no PD_VER= text, only ACE1 at PD + 48 and the bytes 12 34 56 at PD
            // + 52.
            Assert.Equal("34.12.56", SdkTbtController.GetImagePdVersion(image, "PD_VER="));
        }

        [Fact]
        public void ImagePdVersionFollowsThePatternWithItsLeadingZeroPutBack()
        {
            string image = Images.WriteFile(Images.Build(5, pdText: "PD_VER=00.42.0007"));

            // The text 00.42.0007 is written at the start of the PD section, and one leading zero
            // is expected back.
            Assert.Equal("0.42.0007", SdkTbtController.GetImagePdVersion(image, "PD_VER="));
        }

        [Fact]
        public void ImageWithoutValidPdPointerHasNoPdVersion()
        {
            string image = Images.WriteFile(Images.Build(5, withPd: false));

            // withPd false writes 0xFFFFFFFF as the PD pointer, which gives N/A.
            Assert.Equal("N/A", SdkTbtController.GetImagePdVersion(image, "ACE1"));
        }
    }
}
