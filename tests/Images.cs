using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Tests
{
    /// <summary>
    /// Builds Thunderbolt NVM images in the format that Cyralio reads, with the digital section
    /// away from the start of the file so that a pointer read from the wrong base shows.
    /// </summary>
    internal static class Images
    {
        public const int Digital = 0x2000;
        public const byte Minor = 0x07;
        public const ushort ModelId = 0x1234;
        private const int Arc = 0x400;
        private const int Drom = 0x300;
        private const int Pd = 0x800;

        /// <summary>
        /// The PD section holds the TI block with version bytes 12 34 56 unless pdText is given,
        /// which then stands there instead.
        /// </summary>
        public static byte[] Build(byte major, bool withPd = true, string pdText = null, ushort modelId = ModelId, bool backupFarb = false)
        {
            var image = new byte[Digital + 0x1000];
            BitConverter.GetBytes(Digital).CopyTo(image, backupFarb ? 0x1000 : 0);
            if (backupFarb)
            {
                image[0] = image[1] = image[2] = 0xFF;
            }
            image[Digital + 0x09] = Minor;
            image[Digital + 0x0A] = major;
            BitConverter.GetBytes(Arc).CopyTo(image, Digital + 0x75);
            BitConverter.GetBytes(Drom).CopyTo(image, Digital + 0x10E);
            BitConverter.GetBytes(modelId).CopyTo(image, Digital + Drom + 0x12);
            BitConverter.GetBytes(withPd ? Pd : 0xFFFFFFFF).CopyTo(image, Digital + Arc + 0x10C);
            Encoding.ASCII.GetBytes(pdText ?? "ACE1").CopyTo(image, Digital + Pd + (pdText == null ? 48 : 0));
            new byte[] { 0x12, 0x34, 0x56 }.CopyTo(image, Digital + Pd + 52);
            return image;
        }

        /// <summary>
        /// What the controller's flash holds once the image is on it: the image from its digital
        /// section on.
        /// </summary>
        public static byte[] Nvm(byte[] image)
        {
            return image.Skip(Digital).ToArray();
        }

        public static string WriteFile(byte[] image)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bin");
            File.WriteAllBytes(path, image);
            return path;
        }

        public const string ControllerId = "0x8086_0x1234";
        public const string SdkVersion = "1.2.3.4";

        /// <summary>
        /// Writes a WMI repository for the stand-in: ThunderboltService stopped, one TbtSWDetails
        /// and one controller whose flash holds nvm.
        /// </summary>
        public static string WriteRepository(byte[] nvm)
        {
            string repository = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            string thunderbolt = Path.Combine(repository, "root/Intel/Thunderbolt");
            Directory.CreateDirectory(Path.Combine(repository, "root/cimv2/Win32_Service"));
            Directory.CreateDirectory(Path.Combine(thunderbolt, "TbtSWDetails"));
            Directory.CreateDirectory(Path.Combine(thunderbolt, "SdkTbtController"));
            File.WriteAllText(Path.Combine(repository, "root/cimv2/Win32_Service/ThunderboltService"), "Stopped");
            File.WriteAllText(Path.Combine(thunderbolt, "TbtSWDetails", SdkVersion), "");
            File.WriteAllBytes(Path.Combine(thunderbolt, "SdkTbtController", ControllerId), nvm);
            return repository;
        }
    }
}
