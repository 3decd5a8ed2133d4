/*
 * Enables the EC driver, prints the chip and seven battery fields read through ECdll.Lib and
 * turned to text by Lib, then disables the driver and returns 0. When enabling fails, it prints
 * one message and returns 1 before any read.
 */
using System;

namespace EC
{
    class Program
    {
        /// <summary>
        /// Prints the EC chip and the battery's data. Returns 1 when the EC driver can't be
        /// enabled, and 0 otherwise.
        /// </summary>
        static Int32 Main(string[] args)
        {
            if (!ECdll.Lib.EnableDriver())
            {
                Console.WriteLine("EC driver is not available");
                return 1;
            }

            Console.WriteLine("EC chip:" + ECdll.Lib.GetECString(ECdll.Lib.rdECChip()));
            Console.WriteLine("Manufacturer: " + Lib.rdBatteryDataEx(SMBUS.MFC_NAME));
            Console.WriteLine("Device name: " + Lib.rdBatteryDataEx(SMBUS.DEVICE_NAME));
            Console.WriteLine("Chemistry: " + Lib.rdBatteryDataEx(SMBUS.DEVICE_CHEM));
            Console.WriteLine("Manufacture date: " + Lib.BatDateToString(ECdll.Lib.rdBatData(SMBUS.BAT_DATE)));
            Console.WriteLine("Specification: " + Lib.BatSpecToString(ECdll.Lib.rdBatData(SMBUS.BAT_SPEC)));
            Console.WriteLine("Temperature: " + Lib.BatTempToString(ECdll.Lib.rdBatData(SMBUS.BAT_TEMP)));
            Console.WriteLine("Current: " + Lib.BatCurrentToString(ECdll.Lib.rdBatData(SMBUS.BAT_CURRENT)));

            // Reached only when every read above returns without throwing.
            ECdll.Lib.DisableDriver();
            return 0;
        }
    }
}
