// Stand-in for WMI (System.Management) with the Thunderbolt provider, holding only what
// SdkTbtController calls. The repository is the folder named by WMI_REPOSITORY: an object is a
// file in <repository>/<namespace>/<Class>/, named by the object's key. A SdkTbtController file
// holds the controller's NVM from its digital section on; an empty one is a controller in safe mode.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get { return GetPropertyValue(propertyName); }
            set { _properties[propertyName] = value; }
        }

        public object GetPropertyValue(string propertyName)
        {
            // An unknown name throws KeyNotFoundException here, where System.Management throws
            // ManagementException.
            return _properties[propertyName];
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        private const int NVM_VER_MIN = 0x09;
        private const int NVM_VER_MAJ = 0x0A;
        private const int ARC_PARAMS_POINTER = 0x75;
        private const int PD_POINTER_IN_ARC = 0x10C;
        private const int PD_VERSION_IN_PD = 52;

        private readonly string _file;

        internal ManagementObject(string file, string keyProperty)
        {
            _file = file;
            this[keyProperty] = Path.GetFileName(file);
            this["IsInSafeMode"] = new FileInfo(file).Length == 0;
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            // Ignores methodName and returns an empty object, where System.Management returns one
            // holding the method's declared in-parameters.
            return new ManagementBaseObject();
        }

        /// <summary>
        /// options is ignored, and each method reads or writes the controller's file instead of
        /// calling a WMI provider.
        /// </summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, object options)
        {
            byte[] nvm = File.ReadAllBytes(_file);
            bool hasVersion = nvm.Length > NVM_VER_MAJ;
            var outParameters = new ManagementBaseObject();
            bool success = hasVersion;
            switch (methodName)
            {
                case "GetCurrentNvmVersion":
                    outParameters["NvmVersion"] = hasVersion ? (uint)nvm[NVM_VER_MAJ] : 0u;
                    break;
                case "GetCurrentFullNvmVersion":
                    outParameters["NvmVersion"] = hasVersion ? string.Format("{0:X}.{1:X2}", nvm[NVM_VER_MAJ], nvm[NVM_VER_MIN]) : null;
                    break;
                case "GetCurrentPDVersion":
                    outParameters["pdVersion"] = hasVersion ? PdVersion(nvm) : null;
                    break;
                case "ReadFirmware":
                    // length counts 4-byte words from a byte offset; a read past the end fails.
                    long offset = Convert.ToInt64(inParameters["offset"]);
                    long end = offset + 4 * Convert.ToInt64(inParameters["length"]);
                    success = end <= nvm.Length;
                    outParameters["data"] = success ? nvm.Skip((int)offset).Take((int)(end - offset)).ToArray() : new byte[0];
                    break;
                case "UpdateFirmware":
                    // The buffer is an image file: from its FARB pointer on, it becomes the NVM.
                    var image = (byte[])inParameters["Buffer"];
                    uint digital = FarbPointer(image, 0);
                    if (digital == 0 || digital == 0xFFFFFF)
                    {
                        digital = FarbPointer(image, 0x1000);
                    }
                    success = digital != 0 && digital < image.Length && Convert.ToInt64(inParameters["BufferSize"]) == image.Length;
                    if (success)
                    {
                        File.WriteAllBytes(_file, image.Skip((int)digital).ToArray());
                    }
                    break;
                default:
                    throw new ManagementException("Method not found");
            }
            outParameters["ReturnValue"] = success ? 0u : 1u;
            return outParameters;
        }

        private static uint FarbPointer(byte[] image, int offset)
        {
            return image.Length < offset + 3 ? 0 : (uint)(image[offset] | image[offset + 1] << 8 | image[offset + 2] << 16);
        }

        private static string PdVersion(byte[] nvm)
        {
            uint pd = BitConverter.ToUInt32(nvm, (int)BitConverter.ToUInt32(nvm, ARC_PARAMS_POINTER) + PD_POINTER_IN_ARC);
            if (pd == 0 || pd == 0xFFFFFFFF)
            {
                return "N/A";
            }
            // The TI block's three version bytes, as second.first.third without leading zeros.
            string version = string.Format("{1:X2}.{0:X2}.{2:X2}", nvm[pd + PD_VERSION_IN_PD], nvm[pd + PD_VERSION_IN_PD + 1], nvm[pd + PD_VERSION_IN_PD + 2]).TrimStart('0');
            return version.StartsWith(".") ? "0" + version : version;
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return _objects.GetEnumerator();
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Dictionary<string, string> KeyProperties = new Dictionary<string, string>
        {
            { "SdkTbtController", "ControllerId" },
            { "TbtSWDetails", "DriverVersion" },
        };

        private readonly string _className;
        private readonly string _folder;

        /// <summary>
        /// Takes queries of the form "SELECT * FROM Class".
        /// </summary>
        public ManagementObjectSearcher(string scope, string queryString)
        {
            // The query is not parsed as WQL: the last word is taken as the class name, so any
            // WHERE clause is dropped.
            _className = queryString.Split(' ').Last();
            _folder = Repository.Folder(scope.Replace('\\', '/'), _className);
        }

        public ManagementObjectCollection Get()
        {
            var objects = new List<ManagementObject>();
            // A missing class folder gives an empty collection, where System.Management throws
            // ManagementException once an unknown namespace or class is queried.
            if (Directory.Exists(_folder))
            {
                objects.AddRange(Directory.GetFiles(_folder).OrderBy(f => f).Select(f => new ManagementObject(f, KeyProperties[_className])));
            }
            return new ManagementObjectCollection(objects);
        }

        /// <summary>
        /// Does nothing here.
        /// </summary>
        public void Dispose()
        {
        }
    }

    internal static class Repository
    {
        /// <summary>
        /// A path in the repository that WMI_REPOSITORY names, or null when it is unset.
        /// </summary>
        public static string Folder(params string[] parts)
        {
            string repository = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
            return repository == null ? null : Path.Combine(new[] { repository }.Concat(parts).ToArray());
        }
    }
}
