/*
 * Runs EC.exe under mono with EC_DEVICE naming a text device file and checks what it prints. The
 * sample device under stubs/EC/battery gives the full expected output. The other tests write small
 * temporary files made of a chip line and register lines, or name a path that does not exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The EC program on the EC.dll stand-in, whose device file these tests write.
    /// </summary>
    public class ECTests
    {
        private static readonly string Exe = Path.Combine(Programs.Output("002_EC/src/EC"), "EC.exe");

        private static (int ExitCode, string Output) Run(string device)
        {
            return Programs.Run(Exe, "", new Dictionary<string, string> { { "EC_DEVICE", device } });
        }

        private static string Device(string text)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void SampleBatteryIsReadThroughTheSmbRamMailboxAndDecoded()
        {
            var run = Run(Path.Combine(Programs.Root, "stubs/EC/battery"));

            Assert.Equal(0, run.ExitCode);
            Assert.Equal(
                "EC chip: NPCE985\nManufacturer: SMP\nDevice name: BAT-5X28\nChemistry: LION\n" +
                "Manufacture date: 2017/3/15\nSpecification: 3.1\nTemperature: 25.0\nCurrent: -1\n", run.Output);
        }

        [Fact]
        public void BatteryStringsAreReadThroughTheEcRamMailbox()
        {
            // The register value 0x0123 appears as Current 291, its decimal form.
            var run = Run(Device("chip 0x02\n0x20 ACME Cells\n0x21 BAT2\n0x22 LiP\n0x0A 0x0123\n"));

            Assert.Contains("EC chip: NPCE791\nManufacturer: ACME Cells\nDevice name: BAT2\nChemistry: LiP\n", run.Output);
            Assert.Contains("Current: 291\n", run.Output);
        }

        [Fact]
        public void ChipWithoutMailboxGivesEmptyStringsAndItsNumber()
        {
            var run = Run(Device("chip 0x40\n0x20 SMP\n"));

            // Chip 0x40 is printed as its decimal number, 64, and the SMP written at 0x20 is not
            // shown.
            Assert.Contains("EC chip: 64\nManufacturer: \n", run.Output);
        }

        [Fact]
        public void MissingDeviceMeansNoDriver()
        {
            var run = Run(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));

            // Comparing the whole tuple also checks that nothing else is printed.
            Assert.Equal((1, "EC driver is not available\n"), run);
        }
    }
}
