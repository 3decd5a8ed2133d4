using System;
using ThunderboltFWLdr;

namespace FwUpdateCmd
{
    /// <summary>
    /// The library's short example, and the updater that AR_Update_Console runs:
    /// FwUpdateCmd enumcontrollers | GetCurrentNvmVersion ID | fwupdate ID IMAGE.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Returns the library call's own return value, 0 for enumcontrollers, and 1 with the
        /// message on any exception, an unknown controller among them.
        /// </summary>
        static Int32 Main(string[] args)
        {
            try
            {
                var controllers = SdkTbtController.GetControllersFromWmi();
                switch (args.Length > 0 ? args[0].ToLowerInvariant() : "")
                {
                    case "enumcontrollers":
                        foreach (string controllerId in controllers.Keys)
                        {
                            Console.WriteLine(controllerId);
                        }
                        return 0;
                    case "getcurrentnvmversion":
                        UInt32 nvmVersion;
                        UInt32 result = controllers[args[1]].GetCurrentNvmVersion(out nvmVersion);
                        Console.WriteLine(nvmVersion);
                        return (Int32)result;
                    case "fwupdate":
                        controllers[args[1]].ComparePdExistence(args[2]);
                        return (Int32)controllers[args[1]].UpdateFirmwareFromFile(args[2]);
                    default:
                        throw new ArgumentException("Usage: FwUpdateCmd enumcontrollers | GetCurrentNvmVersion ID | fwupdate ID IMAGE");
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.Message);
                return 1;
            }
        }
    }
}
