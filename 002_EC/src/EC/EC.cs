/*
 * Holds byte offsets and command codes for EC RAM, SMB RAM and battery commands, plus helpers that
 * turn raw 16-bit battery words into display strings. The converters are plain arithmetic on a
 * ushort. rdBatteryDataEx is the one method with side effects, and it calls into ECdll.Lib in a
 * fixed order. It asks for the chip type, gets a byte count from rdBatStr, copies that many bytes
 * from the RAM area that chip uses, and then writes 0 to that area's protocol byte.
 */
using System;

namespace EC
{
    internal class P0RAM
    {
        public static byte ShutdownCode = 0;
    }

    internal class P1RAM
    {
    }

    internal class P2RAM
    {
        /// <summary>
        /// Offsets in this class are constants, and the trailing number on each battery entry is
        /// the same offset in decimal, for example 0x58 is 88 and 0x70 is 112.
        /// </summary>
        public const byte P80CodeIndex = 0x80;
        public const byte P80PageIndex = 0x81;
        public const byte BAT2_MODEL = 0x58;//88;
        public const byte BAT2_STATUS = 0x59;//89;
        public const byte BAT2_RSOC = 0x5D;//93;
        public const byte BAT2_ALARM = 0x5E;//94;
        public const byte BAT2_TEMP = 0x62;//98;
        public const byte BAT2_I = 0x66;//102;
        public const byte BAT2_RMCAP = 0x68;//104;
        public const byte BAT2_VOLT = 0x6A;//106;
        public const byte BAT2_FCC = 0x70;//112;
        public static byte bBAT2_in = 0x01;
    }

    internal class ECRAM
    {
        /// <summary>
        /// SMS_* are the EC RAM offsets rdBatteryDataEx uses on NPCE791 and NPCE885: string bytes
        /// are read from SMS_DATA0 upward, and SMS_PRO is written with 0 afterwards.
        /// </summary>
        public const byte SMS_PRO = 0x18;
        public const byte SMS_STS = 0x19;
        public const byte SMS_ADDR = 0x1A;
        public const byte SMS_CMD = 0x1B;
        public const byte SMS_DATA0 = 0x1C;
        public const byte SMS_DATA1 = 0x1D;
        public const byte SMS_BCNT = 0x3C;

        /// <summary>
        /// Everything from here down is a static field, not a const, so these values can change at
        /// run time and cannot serve as case labels or other constant expressions.
        /// </summary>
        public static byte PE_FLAG = 0x00;
        public static byte PE_HOTKEY = 0x01;
        public static byte PE_FAN = 0x02;
        public static byte PE_LED = 0x04;
        public static byte PE_LID = 0x08;
        public static byte PE_TDBG = 0x20;
        public static byte CPU_FLAG = 0x4E;
        public static byte VGA_MXM = 0x10;
        public static byte MISC_FLAG = 0x60;
        public static byte WLAN_in = 0x01;
        public static byte BT_in = 0x02;
        public static byte TG_in = 0x04;
        public static byte WLAN_On = 0x40;
        public static byte BT_On = 0x80;
        public static byte TG_On = 0x20;
        public static byte AC_TYPE = 0x6D;

        public static byte BAT1_MODEL = 0x70;
        public static byte BAT1_STATUS = 0x71;
        public static byte bit_bat_in = 0x01;
        public static byte BAT1_CHGSTS = 0x72;
        public static byte BAT1_MISC = 0x73;
        public static byte BAT1_ALARM = 0x75;
        public static byte BAT1_RSOC = 0x77;
        public static byte BAT1_TEMP = 0x7A;
        public static byte BAT1_I = 0x7E;
        public static byte BAT1_RMCAP = 0x80;
        public static byte BAT1_VOLT = 0x82;
        public static byte BAT1_FCC = 0x88;
        public static byte BAT1_AUTO_STEP = 0x94;

        public static byte BAT1_ALARM_RDC = 0x76;  //118
        public static byte BAT1_RSOC_RDC = 0x75;   //117
    }

    internal class P4RAM
    {
    }

    internal class CmdP686C
    {
    }

    internal class CmdP6A6E
    {
        public const byte rdShutdownCode = 0xB0;

        public const byte rdShutdownIndex = 0xB1;

        public const byte rdP80Code = 0xB7;

        public const byte rdP80Index = 0xB9;

        public const byte rdP80Page = 0xB8;
    }

    internal class SMBUS
    {
        public const byte MFC_ACCESS = 0x00;
        public const byte REMCAP_ALARM = 0x01;   
        public const byte REMTIME_ALARM = 0x02;    
        public const byte BAT_MODE = 0x03;      
        public const byte BAT_ATRATE = 0x04;
        public const byte BAT_AT_FULL = 0x05;
        public const byte BAT_AT_EMPTY = 0x06;
        public const byte BAT_AT_OK = 0x07;
        public const byte BAT_TEMP = 0x08;
        public const byte BAT_VOLTAGE = 0x09;
        public const byte BAT_CURRENT = 0x0A;
        public const byte BAT_AVCURRENT = 0x0B;
        public const byte BAT_MAXERROR = 0x0C;
        public const byte BAT_RSOC = 0x0D;
        public const byte BAT_ASOC = 0x0E;
        public const byte BAT_RMCAP = 0x0F;
        public const byte BAT_FULLCAP = 0x10;
        public const byte RUNTME_EMPTY = 0x11; 
        public const byte AVTIME_EMPTY = 0x12; 
        public const byte AVTIME_FULL = 0x13;
        public const byte CHG_CURRENT = 0x14; 
        public const byte CHG_VOLTAGE = 0x15;       
        public const byte BAT_STATUS = 0x16;          
        public const byte CYCLE_CNT = 0x17;            
        public const byte BAT_DESIGNCAP = 0x18;    
        public const byte BAT_DESIGNVOLT = 0x19;   
        public const byte BAT_SPEC = 0x1A;        
        public const byte BAT_DATE = 0x1B;             
        public const byte BAT_SN = 0x1C;              
        public const byte NAC = 0x1F; //ROMSMB_NAC =31 =0x1F; //MASK addr:0x1F 1 Byte
        public const byte MFC_NAME = 0x20; //ROMSMB_MFC_NAME
        public const byte DEVICE_NAME = 0x21;
        public const byte DEVICE_CHEM = 0x22;
        public const byte MFC_DATA= 0x23;
        public const byte GASAGE_FLAG = 0x2F; //ROMSMB_GASAGE_FLAG=47 =0x2F //R/W    
        public const byte VCell4 = 0x3C;
        public const byte VCell3 = 0x3D;
        public const byte VCell2 = 0x3E;
        public const byte VCell1 = 0x3F;
        public const byte InputCurrent = 0x3F;
    }

    public class smbram
    {
        /// <summary>
        /// These have the same roles as the SMS_* offsets in ECRAM but live in the SMB RAM area,
        /// read with rdSMBRAM; rdBatteryDataEx uses them on NPCE781, NPCE985 and ITE8587.
        /// </summary>
        public const byte SMB_PRO = 0x00;
        public const byte SMB_STS = 0x01;
        public const byte SMB_ADDR = 0x02;
        public const byte SMB_CMD = 0x03;
        public const byte SMB_DATA0 = 0x04;
        public const byte SMB_DATA1 = 0x05;
        public const byte SMB_BCNT = 0x24;
    }

    internal class Lib
    {
        /// <summary>
        /// Splits a packed 16-bit date word into year, month and day, joined with slashes and no
        /// zero padding. The year is the high byte halved, which drops bit 8 and keeps bits 15–9,
        /// plus 1980, so a word of 0 gives year 1980, month 0, day 0.
        /// </summary>
        public static string BatDateToString(ushort mData)
        {
            int mYear = 0;
            int mMonth = 0;
            int mDay = 0;
            #region "Date + Spec in SDB5B~5E 2bytes"
            //Bit 15~9 | Bit 8~5 | Bit 4~0 for 2bytes
            //Year     | Month   | Day
            mYear = (mData >> 8) / 2 + 1980;
            // The month spans both bytes: bits 7–5 of the low byte give 0–7 through division by
            // 32, and bit 8 adds 8. For example, low byte 0x45 (69) with bit 8 set gives 69/32 =
            // 2, plus 8, so month 10.
            mMonth = ((mData & 0xFF) / 32) + (((mData >> 8) & 0x01) * 8);
            // The day is the low five bits; the same 69 leaves 69 % 32 = 5.
            mDay = (mData & 0xFF) % 32;
            #endregion
            return mYear.ToString() + "/" + mMonth.ToString() + "/" + mDay.ToString();
        }

        public static string BatSpecToString(ushort mData)
        {
            int mH1 = 0;
            int mH2 = 0;
            #region "Date + Sepc in  SDB5D 1bytes"
            //Bit 7-4 | Bit 3-0
            //bit 3-0 = end 0000-->v.0; 1000 --> v.8
            //bit 7-4 = 0000-->v.0; 1000 --> v.8        
            #endregion
            mH1 = (mData & 0xFF) >> 4;
            // Only the low byte is used: its high nibble goes before the dot and its low nibble
            // after it, so 0x31 gives "3.1" and anything in bits 15–8 is ignored.
            mH2 = (mData & 0xFF) % 16;
            return mH1.ToString() + "." + mH2.ToString();
        }

        /// <summary>
        /// Without bit 15 the word is printed as an unsigned decimal, so 0x7FFF gives "32767".
        /// </summary>
        public static string BatCurrentToString(ushort mData)
        {
            if ((mData & 0x8000) == 0x8000)
            {
                // Bit 15 set means a negative two's-complement reading: inverting all 16 bits and
                // adding 1 gives its size. So 0xFF38 becomes 0x00C7 + 1 = 200 and prints "-200",
                // and 0x8000 prints "-32768".
                int re_data = (((mData ^ 0xFFFF) + 1) & 0x0007FFFF);
                return "-" + re_data.ToString();
            }                
            else
                return mData.ToString();
        }


        public static string BatTempToString(ushort mData)
        {
            int mH1 = 0;
            int mH2 = 0;
            // The raw value is in tenths of a kelvin, so 2731 is taken off to get tenths of a
            // degree Celsius; a reading below 2731 is below 0 degrees and keeps its sign.
            int mTemp = mData - 2731;
            // Example: 2981 becomes 250, giving "25.0", and 2726 becomes -5, giving "-0.5".
            mH1 = Math.Abs(mTemp) / 10;
            mH2 = Math.Abs(mTemp) % 10;
            // A raw 0 gives -2731 and prints "-273.1"; there is no upper clamp, so 65535 prints
            // "6280.4".
            return (mTemp < 0 ? "-" : "") + mH1.ToString() + "." + mH2.ToString();
        }

        public static string rdBatteryDataEx(byte Cmd)
        {
            byte Chip = 0;
            int CmdData = 0;
            string RetString = "";
            int Index = 0;
            Chip = ECdll.Lib.rdECChip();
            // rdBatStr returns a byte, so the length is 0 to 255; with 0 the loop is skipped and
            // the method returns "", but the protocol byte is still cleared.
            CmdData = ECdll.Lib.rdBatStr(Cmd);
            // Chips with no case here (WPCE775, ENE3930, NPCE985L or an unknown id) append
            // nothing, so the loop runs, the result stays empty and no protocol byte is written.
            for (Index = 0; Index < CmdData; Index++)
            {
                switch (Chip)
                {
                    case ECdll.Chip.NPCE791:
                    case ECdll.Chip.NPCE885:
                        {
                            // Each RAM byte becomes one char by its numeric value, with no text
                            // decoding. Convert.ToByte checks the offset, so a count that pushes
                            // SMS_DATA0 + Index past 255 (Index 228 or more) throws
                            // OverflowException.
                            RetString += Convert.ToString(Convert.ToChar(ECdll.Lib.rdECRAM(Convert.ToByte(ECRAM.SMS_DATA0 + Index))));
                        }
                        break;
                    case ECdll.Chip.NPCE781:
                    case ECdll.Chip.NPCE985:
                    case ECdll.Chip.ITE8587:
                        {
                            // This copies from SMB RAM in the same way, and since SMB_DATA0 is
                            // 0x04, the offset throws the same exception once Index reaches 252.
                            RetString += Convert.ToString(Convert.ToChar(ECdll.Lib.rdSMBRAM(Convert.ToByte(smbram.SMB_DATA0 + Index))));
                        }
                        break;
                }
            }

            // The protocol byte is written only after every data byte has been copied, and in the
            // same RAM area the bytes came from.
            switch (Chip)
            {
                case ECdll.Chip.NPCE791:
                case ECdll.Chip.NPCE885:
                    {
                        ECdll.Lib.wrECRAM(ECRAM.SMS_PRO, 0x00);
                    }
                    break;
                case ECdll.Chip.NPCE781:
                case ECdll.Chip.NPCE985:
                case ECdll.Chip.ITE8587:
                    {
                        ECdll.Lib.wrSMBRAM(smbram.SMB_PRO, 0x00);
                    }
                    break;
            }

            return RetString;
        }
    }
}
