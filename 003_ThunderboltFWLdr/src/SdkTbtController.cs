/*
 * Wraps one WMI SdkTbtController object from the root\Intel\Thunderbolt namespace, passing
 * firmware updates, version queries and firmware reads through to its methods. It also parses
 * firmware image files with FileFwInfo to check model id, PD presence and versions.
 * GetControllersFromWmi first makes sure the Thunderbolt service is running, using a
 * ServiceController cached in a static field shared by every call, and then wraps each WMI
 * instance. ComparePdExistence reads a pointer from controller flash, follows it to the ARC area
 * and compares the PD-detect value there with the file's PD flag. The image version helpers read
 * bytes relative to the Digital or PD section offsets that FileFwInfo reports.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Linq;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.ServiceProcess;
using Cyralio;

namespace ThunderboltFWLdr
{
    public class SdkTbtController
    {
        /// <summary>
        /// ReadFirmware issues each WMI read at a multiple of this value and advances by it, so
        /// unaligned requests are widened to aligned chunks.
        /// </summary>
        private const uint BYTE_ALIGNMENT = 4;
        /// <summary>
        /// Flash address holding the 32-bit ARC offset; ARC_PD_DETECT_OFFSET is added to that
        /// offset to reach the PD-detect value.
        /// </summary>
        private const uint ARC_OFFSET_ADDRESS = 117;
        private const uint ARC_PD_DETECT_OFFSET = 268;
        /// <summary>
        /// The image offsets below are relative to the start of the Digital section:
        /// GetImageNvmVersion uses the byte at 10, and GetImageFullNvmVersion uses 10 as major and
        /// 9 as minor.
        /// </summary>
        private const uint NVM_VERSION_OFFSET_IN_IMAGE = 10;
        private const uint NVM_VER_MAJ_OFFSET_IN_IMAGE = 10;
        private const uint NVM_VER_MIN_OFFSET_IN_IMAGE = 9;
        /// <summary>
        /// Inside the PD section, the 4 ASCII bytes at 48 are compared with TI_PD_BLOCK_ID, and on
        /// a match the 3 bytes at 52 form the version.
        /// </summary>
        private const int PD_TI_BLOCK_ID_OFFSET = 48;
        private const int PD_TI_BLOCK_ID_LENGTH = 4;
        private const int VID_OFFSET = 52;
        private const string TI_PD_BLOCK_ID = "ACE1";

        private ManagementObject _MO;
        private static string SERVICE_NAME = "ThunderboltService";

        public SdkTbtController(ManagementObject mo)
        {
            _MO = mo;
        }

        public string ControllerId
        {
            get
            {
                return _MO.GetPropertyValue("ControllerId").ToString();
            }
        }

        /// <summary>
        /// Sends the whole image in a single WMI call and returns the provider's ReturnValue status
        /// unchanged.
        /// </summary>
        public UInt32 UpdateFirmware(UInt32 BufferSize, Byte[] Buffer)
        {

            ManagementBaseObject inParams = _MO.GetMethodParameters("UpdateFirmware");

            inParams["BufferSize"] = BufferSize;
            inParams["Buffer"] = Buffer;

            ManagementBaseObject outParams = _MO.InvokeMethod("UpdateFirmware", inParams, null);

            return (UInt32)outParams.GetPropertyValue("ReturnValue");

        }

        /// <summary>
        /// Both outputs come from one WMI call. The version is returned as a number, while
        /// GetCurrentFullNvmVersion returns a string.
        /// </summary>
        public UInt32 GetCurrentNvmVersion(out UInt32 NvmVersion)
        {

            ManagementBaseObject outParams = _MO.InvokeMethod("GetCurrentNvmVersion", null, null);
            NvmVersion = (UInt32)outParams.GetPropertyValue("NvmVersion");

            return (UInt32)outParams.GetPropertyValue("ReturnValue");
        }

        public UInt32 GetCurrentFullNvmVersion(out string NvmVersion)
        {
            ManagementBaseObject outParams = _MO.InvokeMethod("GetCurrentFullNvmVersion", null, null);
            NvmVersion = (string)outParams.GetPropertyValue("NvmVersion");

            return (UInt32)outParams.GetPropertyValue("ReturnValue");
        }

        public UInt32 GetCurrentPDVersion(out string PDVersion)
        {
            ManagementBaseObject outParams = _MO.InvokeMethod("GetCurrentPDVersion", null, null);
            PDVersion = (string)outParams.GetPropertyValue("pdVersion");

            return (UInt32)outParams.GetPropertyValue("ReturnValue");
        }

        /// <summary>
        /// Example: offset 117 and length 4 give unAlignedBytes 1, so the reads run at offsets 116
        /// and 120. Skip(1).Take(4) then returns bytes 117 to 120. If a read fails, the loop stops
        /// early, so the array can be shorter than length and result holds that failing status.
        /// </summary>
        public byte[] ReadFirmware(uint offset, uint length, ref uint result)
        {
            var inParams = _MO.GetMethodParameters("ReadFirmware");
            // The same inParams object is reused on every pass; only "offset" changes inside the
            // loop.
            inParams["length"] = 1;

            var tempBuffer = new List<Byte>();

            // BYTE alignment
            var unAlignedBytes = offset % BYTE_ALIGNMENT;
            for (var i = offset - unAlignedBytes; i < offset + length; i += BYTE_ALIGNMENT)
            {
                inParams["offset"] = i;

                ManagementBaseObject outParams = _MO.InvokeMethod("ReadFirmware", inParams, null);

                // The first failed chunk ends the read, so its status is the one reported.
                result = (UInt32)outParams.GetPropertyValue("ReturnValue");
                if (result != 0) break;
                tempBuffer.AddRange((Byte[])outParams.GetPropertyValue("data"));
            }

            return tempBuffer.Skip((int)unAlignedBytes).Take((int)length).ToArray();
        }

        public bool IsControllerSafeMode()
        {
            return (bool)_MO.GetPropertyValue("IsInSafeMode");
        }

        /// <summary>
        /// A ManagementException from a missing service propagates out of here. StartService's
        /// boolean result is not checked, so the query still runs if the start fails.
        /// Dictionary.Add throws if two instances report the same ControllerId.
        /// </summary>
        public static Dictionary<String, SdkTbtController> GetControllersFromWmi()
        {
            StartService();

            using (var searcher = new ManagementObjectSearcher(@"root\Intel\Thunderbolt", "SELECT * FROM SdkTbtController"))
            {
                var wmiControllersList = new Dictionary<String, SdkTbtController>();
                foreach (ManagementObject wmiController in searcher.Get().Cast<ManagementObject>())
                {
                    var controller = new SdkTbtController(wmiController);
                    wmiControllersList.Add(controller.ControllerId, controller);
                }

                return wmiControllersList;
            }
        }

        /// <summary>
        /// Loads the entire file into memory and returns UpdateFirmware's status code.
        /// </summary>
        public uint UpdateFirmwareFromFile(string filename)
        {

            using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                BinaryReader reader = new BinaryReader(fs);

                //Get bytes from file
                Byte[] buffer = reader.ReadBytes((int)fs.Length);

                //Call WMI Update Firmware Function with file buffer.
                return this.UpdateFirmware((UInt32)buffer.Length, buffer);
            }

        }

        /// <summary>
        /// Returns normally when the image's ModelId matches modelID. It throws for a missing file
        /// or a mismatch, and errors raised while FileFwInfo parses the image propagate as well.
        /// </summary>
        public void ValidateImage(string path, uint modelID)
        {
            if (!File.Exists(path))
            {
                throw new Exception("The FW file does not exist.");
            }

            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                BinaryReader reader = new BinaryReader(fs);
                Byte[] buffer = reader.ReadBytes((int)fs.Length);
                FileFwInfo fileinfo = new FileFwInfo(buffer);
                //if model id in the file is not the model id of the controller- -> exception
                if (fileinfo.ModelId != modelID)
                    throw new Exception("Firmware image file is not compatible with model id.");

            }

        }

        /// <summary>
        /// Throws unless the file and the controller agree on whether PD is present. The three
        /// flash reads share result, and each read overwrites it before it is checked.
        /// </summary>
        public void ComparePdExistence(string path)
        {
            if (!File.Exists(path))
            {
                throw new Exception("The FW file does not exist.");
            }

            bool isPDValidInFile = false;
            bool isPDValidInController = false;
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                BinaryReader reader = new BinaryReader(fs);
                Byte[] buffer = reader.ReadBytes((int)fs.Length);
                FileFwInfo fileinfo = new FileFwInfo(buffer);
                isPDValidInFile = fileinfo.IsPDValid;
            }

            uint result = 0;
            // BitConverter uses the machine's byte order, little-endian on x86, to build the
            // 32-bit ARC offset from the four bytes read.
            var arcOffset = BitConverter.ToUInt32(ReadFirmware(ARC_OFFSET_ADDRESS, 4, ref result), 0);
            if (result != 0)
            {
                throw new Exception("Read firmware: arc offset failed.");
            }

            var arcLength = BitConverter.ToUInt32(ReadFirmware(arcOffset, 4, ref result), 0);
            if (result != 0)
            {
                throw new Exception("Read firmware: arc length failed.");
            }

            // The value read at arcOffset + 268 is passed to CGlobal.ValidPointer, and its answer
            // is taken as the controller's PD presence.
            isPDValidInController = CGlobal.ValidPointer(BitConverter.ToUInt32(ReadFirmware(arcOffset + ARC_PD_DETECT_OFFSET, 4, ref result), 0), 4);
            if (result != 0)
            {
                throw new Exception("Read firmware: PD detect failed.");
            }

            if (isPDValidInController != isPDValidInFile)
            {
                throw new Exception("The controller and the file differ regarding PD existence (one of them has it and one doesn't).");
            }
        }

        /// <summary>
        /// Returns one byte widened to uint. For example, a Digital section at 0x4000 yields
        /// buffer[0x400A].
        /// </summary>
        public uint GetImageNvmVersion(string path)
        {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                int length = (int)fs.Length;
                BinaryReader reader = new BinaryReader(fs);
                Byte[] buffer = reader.ReadBytes(length);
                var info = new FileFwInfo(buffer);
                var offset = info.GetSectionInfo()[Sections.Digital].Offset;
                return buffer[NVM_VERSION_OFFSET_IN_IMAGE + offset];
            }            
        }

        public string GetImageFullNvmVersion(string path)
        {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                int length = (int)fs.Length;
                BinaryReader reader = new BinaryReader(fs);
                Byte[] buffer = reader.ReadBytes(length);
                var info = new FileFwInfo(buffer);
                var Offset = info.GetSectionInfo()[Sections.Digital].Offset;
                // The major value has no padding and the minor has two hex digits, so 0x1A and
                // 0x05 produce "1A.05".
                var nvmVersion = string.Format("{0:X}.{1:X2}", buffer[Offset + NVM_VER_MAJ_OFFSET_IN_IMAGE], buffer[Offset + NVM_VER_MIN_OFFSET_IN_IMAGE]);
                return nvmVersion;
            }            
        }

        #region Service Controller
        /// <summary>
        /// Cached for the life of the process and shared by every instance; it is never reset, even
        /// if the service is later removed.
        /// </summary>
        private static ServiceController serviceController = null;

        /// <summary>
        /// Returns true if the service is already running or reaches Running within one second of
        /// Start. Returns false if Start throws or the wait times out.
        /// </summary>
        public static bool StartService()
        {
            // The controller is looked up once and cached, and its status is refreshed on each
            // call; GetServiceController throws rather than returning null when the service is
            // missing.
            if (serviceController == null)
            {
                serviceController = GetServiceController();

            }
            serviceController.Refresh();
            //try to access the serviceController it is possible that 
            // it was removed thus we would throw an exception
            if (serviceController != null && serviceController.Status == ServiceControllerStatus.Running)
            {
                return true;
            }
            if(serviceController == null)
            {
                return false;            
            }
            try
            {
                // WaitForStatus throws when this timeout expires, and the catch turns that into
                // false.
                var timeout = TimeSpan.FromSeconds(1);
                serviceController.Start();
                serviceController.WaitForStatus(ServiceControllerStatus.Running, timeout);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static ServiceController GetServiceController()
        {       
            if (IsServiceExists())
                return new ServiceController(SERVICE_NAME);                      
            CCommonSDApi.WriteReleaseString("=====Thunderbolt(TM) service doesn't exist====");
            throw new ManagementException("Make sure Thunderbolt(TM) controller device exist.");      
        }

        /// <summary>
        /// Compares ServiceName with == against every installed service, so the match is exact and
        /// case-sensitive.
        /// </summary>
        public static bool IsServiceExists()
        {
            ServiceController[] services = ServiceController.GetServices();
            ServiceController tbtService = services.FirstOrDefault(s => s.ServiceName == SERVICE_NAME);
            if (tbtService == null)
                return false;
            return true;
        } 
        #endregion Service Controller

        #region PD VERSION
        /// <summary>
        /// Returns "N/A" when the image has no PD section, or when the non-TI search fails.
        /// </summary>
        public static string GetImagePdVersion(string path, string permanentValue)
        {
            byte[] buffer;
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                BinaryReader reader = new BinaryReader(fs);
                buffer = reader.ReadBytes((int)fs.Length);

            }

            var fileinfo = new FileFwInfo(buffer);
            var sectionDetails = fileinfo.GetSectionInfo();
            if (!sectionDetails.ContainsKey(Sections.Pd))
            {
                return "N/A";
            }

            string PDVersion;
            // If the PD section sits near the end of the buffer, Take yields fewer than four bytes
            // and the comparison fails.
            var verFromPD = Encoding.ASCII.GetString(buffer.Skip((int)sectionDetails[Sections.Pd].Offset + PD_TI_BLOCK_ID_OFFSET).Take(PD_TI_BLOCK_ID_LENGTH).ToArray());
            if (verFromPD == TI_PD_BLOCK_ID)
            {
                // For bytes 0x10, 0x02, 0x05, ToString gives "10-02-05", which is reordered to
                // "02.10.05" and trimmed below to "2.10.05".
                string[] tempStr = BitConverter.ToString(buffer.Skip((int)sectionDetails[Sections.Pd].Offset + VID_OFFSET).Take(3).ToArray(), 0).Split('-');
                PDVersion = string.Format("{0}.{1}.{2}", tempStr[1], tempStr[0], tempStr[2]);
            }
            else
            {
                // permanentValue is used as a regular expression over the whole file read as
                // ASCII. The 10 characters right after the first match are taken as the version,
                // and Substring throws if fewer than 10 remain.
                var stringContent = Encoding.ASCII.GetString(buffer);
                var reMatch = Regex.Match(stringContent, permanentValue, RegexOptions.Singleline);
                if (!reMatch.Success)
                {
                    return "N/A";
                }
                PDVersion = stringContent.Substring(reMatch.Index + reMatch.Length, 10);
            }
            // Leading zeros are dropped, but a leading zero before the dot is put back, so "00.12"
            // becomes "0.12", and a version made only of zeros becomes "0".
            PDVersion = PDVersion.TrimStart('0');
            if (PDVersion.Length == 0 || PDVersion[0] == '.') PDVersion = "0" + PDVersion;
            return PDVersion;
        } 
        #endregion PD VERSION

        /// <summary>
        /// Returns DriverVersion from the first TbtSWDetails instance, or an empty string when
        /// there are no instances or any exception occurs.
        /// </summary>
        public string GetSDKVersion()
        {
            string SDKVersion = string.Empty;

            try
            {
                ManagementObjectCollection theCollection;
                using (var theSearcher = new ManagementObjectSearcher(@"root\Intel\Thunderbolt", "SELECT * FROM TbtSWDetails"))
                {
                    theCollection = theSearcher.Get();
                }
                foreach (ManagementObject mo in theCollection)
                {
                    SDKVersion = (string)mo["DriverVersion"];
                    break;
                }
            } catch { }

            return SDKVersion;
        }
    }
}
