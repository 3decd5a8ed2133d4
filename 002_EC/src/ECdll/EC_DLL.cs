/*
 * Declares the managed side of the native EC.dll: chip ids, fan and battery ids, and a Lib class
 * of P/Invoke entry points for port and memory I/O, EC commands and RAM, sensors, fans, batteries,
 * EEPROM, LEDs, radios and diagnostic codes. Every extern carries a bare DllImport, so each entry
 * is found by its method name, the platform's default calling convention applies, and the runtime
 * loads the library on the first call. Callers such as EC.Lib.rdBatteryDataEx ask rdECChip for a
 * chip id, compare it with the Chip constants, and then pick the RAM accessor for that chip.
 * GetECString is the only managed logic.
 */
namespace ECdll
{
    /// <summary>
    /// These are the ids returned by rdECChip. They are not a continuous range (0x00–0x03, then
    /// 0x10, 0x20, 0x40, 0x80), so test them by equality against these names.
    /// </summary>
    public class Chip
    {
        /// <summary>
        /// 0xFF marks an unrecognised chip; GetECString has no case for it.
        /// </summary>
        public const byte UnKonwnEC = 0xFF;
        public const byte WPCE775 = 0x00;
        public const byte NPCE781 = 0x01;
        public const byte NPCE791 = 0x02;
        public const byte NPCE885 = 0x03;
        public const byte NPCE985 = 0x10;
        public const byte ITE8587 = 0x20;
        public const byte ENE3930 = 0x40;
        public const byte NPCE985L = 0x80;

        /// <summary>
        /// These are mutable statics that start at 0xFFFF, the largest ushort value; nothing in
        /// this class assigns them.
        /// </summary>
        public static ushort IO_Index = 0xFFFF;
        public static ushort IO_Data = 0xFFFF;
    }

    public class Fan
    {
        /// <summary>
        /// Byte ids of the same type as the Fid parameter of the fan functions in Lib.
        /// </summary>
        public const byte Fan_01 = 0x01;
        public const byte Fan_02 = 0x02;
    }

    public class Bat
    {
        /// <summary>
        /// Byte ids of the same type as the BatId parameter of the battery functions in Lib.
        /// </summary>
        public const byte Bat_01 = 0x01;
        public const byte Bat_02 = 0x02;
    }

    /// <summary>
    /// No DllImport here names an EntryPoint, so each export is looked up by the C# method name. A
    /// missing export raises EntryPointNotFoundException only when that method is first called,
    /// while a missing EC.dll raises DllNotFoundException on the first call of any of them.
    /// </summary>
    public class Lib
    {
        /// <summary>
        /// A bool return is marshalled from a four-byte Win32 BOOL by default, so any nonzero
        /// native result reads as true.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern bool EnableDriver();

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern bool DisableDriver();

        /// <summary>
        /// Returns a single byte that callers compare with the Chip constants;
        /// EC.Lib.rdBatteryDataEx picks its RAM area from it, and GetECString turns it into a
        /// label.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern byte rdECChip();

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern ushort  rdECSIO();

        /// <summary>
        /// inb, inw and indw hand the port value straight back and give no success flag; rdIOBYTE
        /// and its word and dword forms report the outcome separately.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern byte inb(uint portIndex);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern ushort inw(uint portIndex);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern uint indw(uint portIndex);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void outb(uint portIndex, byte portData);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void outw(uint portIndex, ushort portData);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void outdw(uint portIndex, uint portData);

        /// <summary>
        /// The value comes back through the ref argument, and the bool only reports the call's
        /// outcome; C# requires the ref variable to be assigned before the call.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern bool rdIOBYTE(uint addr, ref byte rdDATA);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern bool rdIOWORD(uint addr, ref ushort rdDATA);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern bool rdIODWORD(uint addr, ref uint rdDATA);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern bool wrIOBYTE(uint addr, byte data);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern bool wrIOWORD(uint addr, ushort data);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern bool wrIODWORD(uint addr, uint data);

        /// <summary>
        /// rdb, rdw and rddw read at a 32-bit memIndex and return the value with no status;
        /// rdMMBYTE and its wider forms below return a bool and fill a ref instead.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern byte rdb(uint memIndex);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern ushort rdw(uint memIndex);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern uint rddw(uint memIndex);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wrb(uint memIndex, byte memData);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wrw(uint memIndex, ushort memData);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wrdw(uint memIndex, uint memData);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern bool rdMMBYTE(uint addr, ref byte rdDATA);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern bool rdMMWORD(uint addr, ref ushort rdDATA);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern bool rdMMDWORD(uint addr, ref uint rdDATA);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern bool wrMMBYTE(uint addr, byte data);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern bool wrMMWORD(uint addr, ushort data);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern bool wrMMDWORD(uint addr, uint data);

        /// <summary>
        /// The EC2 and EC3 groups have the same six shapes: write a command, write data, write
        /// both, read data, and read after sending a command with or without a data byte.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wrEC2Cmd(byte Cmd);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wrEC2Data(byte Data);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wrEC2CmdData(byte Cmd, byte Data);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern byte rdEC2Data();

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern byte rdEC2Cmd(byte Cmd);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern byte rdEC2CmdData(byte Cmd, byte Data);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wrEC3Cmd(byte Cmd);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wrEC3Data(byte Data);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wrEC3CmdData(byte Cmd, byte Data);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern byte rdEC3Data();


        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern byte rdEC3Cmd(byte Cmd);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern byte rdEC3CmdData(byte Cmd, byte Data);


        /// <summary>
        /// Reads one byte at an 8-bit address, so only offsets 0–255 are reachable;
        /// EC.Lib.rdBatteryDataEx uses it with the ECRAM.SMS_* offsets.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern byte rdECRAM(byte addr);

        

        [System.Runtime.InteropServices.DllImport("EC.dll")]

        public static extern byte rdQRAM(byte addr);

        /// <summary>
        /// EC.Lib.rdBatteryDataEx uses this with the smbram offsets on NPCE781, NPCE985 and
        /// ITE8587.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern byte rdSMBRAM(byte addr);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern byte rdBIOSRAM(byte addr);


        /// <summary>
        /// This is the write side of rdECRAM; rdBatteryDataEx writes 0 to ECRAM.SMS_PRO through it
        /// after copying a string.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wrECRAM(byte addr, byte data);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wrQRAM(byte addr, byte data);


        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wrSMBRAM(byte addr, byte data);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wrBIOSRAM(byte addr, byte data);


        /// <summary>
        /// Unlike the RAM accessors above, rdREG and wrREG take a 16-bit address, so they reach
        /// past offset 255.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern byte rdREG(ushort addr);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wrREG(ushort addr, byte data);

        /// <summary>
        /// Each temperature reader returns a single byte, so a result is limited to 0–255 in
        /// whatever unit the native side uses.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern byte rdCPUTemp();

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern byte rdCPUOffset();


        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern byte rdPCHTemp();

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern byte rdSYSTemp();

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern byte rdVGATemp();


        /// <summary>
        /// Fan functions take the fan id as a byte, the type of the Fan constants, and rdFanSpeed
        /// alone returns a 16-bit value.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern byte rdFanStep(byte Fid);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern ushort rdFanSpeed(byte Fid);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern byte rdFanPWM(byte Fid);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wrFanPWM(byte Fid, byte Fout);


        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wrFANPEMode(byte Fid);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wrFANECMode();

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wrFanOFF(byte Fid);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wrFanSpeed1(byte Fid);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wrFanSpeed2(byte Fid);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wrFanSpeed3(byte Fid);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wrFanSpeed4(byte Fid);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wrFanSpeed5(byte Fid);


        /// <summary>
        /// Returns a 16-bit word, the same type decoded by the EC.Lib helpers BatDateToString,
        /// BatSpecToString, BatCurrentToString and BatTempToString.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern ushort rdBatData(byte cmd);

        /// <summary>
        /// Returns a byte that EC.Lib.rdBatteryDataEx uses as the number of string bytes to copy
        /// out of EC or SMB RAM, so a string is at most 255 bytes.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern byte rdBatStr(byte cmd);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern ushort rdChargerData(byte cmd);

        /// <summary>
        /// Battery commands take a BatId byte, the type of the Bat constants; wrBatExitHostMode
        /// takes none.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wrBatChargeCmd(byte BatId);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wrBatDischargeCmd(byte BatId);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wrBatExitHostMode();

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wrBat_Learn_On(byte BatId);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wrBat_Learn_Off(byte BatId);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wrBatShopMode(byte BatId);

        /// <summary>
        /// check_AC_Status, check_Bat_Status and check_Lid_Status return bool, marshalled from a
        /// four-byte BOOL like the other bool results.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern bool check_AC_Status();

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern bool check_Bat_Status(byte BatId);        

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern bool check_Lid_Status();

        /// <summary>
        /// EEPROM access uses a byte offset, so these two calls can address only 256 locations.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern byte rdEEPROM(byte offset);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wrEEPROM(byte offset, byte data);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void syncEEPROM_Boot();

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void syncEEPROM_Off();


        /// <summary>
        /// wrLEDPEMode and wrLEDECMode take no argument, and the LED setters that follow take a
        /// byte, not a bool.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wrLEDPEMode();

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wrLEDECMode();

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wrPOWERLED(byte  LEDOn);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wrSLEEPLED(byte  LEDOn);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wrBATCHGLED(byte  LEDOn);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wrBATFULLED(byte  LEDOn);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wrBATDSTLED(byte  LEDOn);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wrWIFILED(byte LEDOn);


        /// <summary>
        /// rdRFStatus returns one byte and wrRFStatus takes one; the enable and disable calls below
        /// take nothing.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern byte rdRFStatus();

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wrRFStatus(byte DevStatus);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wrWLEnable();

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wrWLDisable();

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wrBTEnable();

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wrBTDisable();

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wr3GEnable();

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wr3GDisable();

        /// <summary>
        /// rdP80Value and rdOFFValue take a byte index; rdP80AtcivePage, rdP80Index and rdOFFIndex
        /// take nothing and return a byte.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern byte rdP80Value(byte Index);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern byte rdP80AtcivePage();

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern byte rdP80Index();

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern byte rdOFFValue(byte Index);


        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern byte rdOFFIndex();

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wrQSleepTimer(byte sTimer);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wrQSleepEnable();

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wriFFS_S3_RunIn();

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wriFFS_RTC_RunIn();

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wriFFS_Clear();


        /// <summary>
        /// wriTPD_ID_cmd sends a byte and rdiTPD_ID_sts returns one; rdiTPD_ID reads by byte index.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern void wriTPD_ID_cmd(byte TPcmd);

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern byte rdiTPD_ID_sts();

        [System.Runtime.InteropServices.DllImport("EC.dll")]
        public static extern byte rdiTPD_ID(byte index);

        /// <summary>
        /// Builds a chip label for display, and every result begins with a space because RetString
        /// starts as one.
        /// </summary>
        public static string GetECString(byte ECId)
        {
            string RetString = " ";
            switch (ECId)
            {
                // ENE3930 (0x40) has no case, so it falls to the numeric default.
                case Chip.WPCE775:
                    RetString += "WPCE775";
                    break;
                case Chip.NPCE781:
                    RetString += "NPCE781";
                    break;
                case Chip.NPCE791:
                    RetString += "NPCE791";
                    break;
                case Chip.NPCE885:
                    RetString += "NPCE885";
                    break;
                case Chip.NPCE985:
                    RetString += "NPCE985";
                    break;
                case Chip.NPCE985L:
                    RetString += "NPCE985L";
                    break;
                case Chip.ITE8587:
                    RetString += "ITE8587";
                    break;
                default:
                    // Appending a byte to a string uses its decimal text, so 0x40 gives " 64" and
                    // 0xFF gives " 255".
                    RetString += ECId;
                    break;
            }
            return RetString;
        }
    }
}
