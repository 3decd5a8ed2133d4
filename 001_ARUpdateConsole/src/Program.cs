/*
 * Flashes Thunderbolt controller firmware by running command-line tools through cmd.exe and
 * turning their results into the process exit code. Main checks the arguments, requires a device
 * matching the given SSID that also reports Intel Graphics, and requires Windows 10. It then runs
 * PowerOnAR, asks FwUpdateCmd for the controller and its current NVM version, and flashes only
 * when the supplied version is higher. DrawProgress paces the console bar while the flash runs.
 * The static fields carry values between these steps within Main. Exit codes: 0 success, 1 usage,
 * 2 exception, 10 SSID, 11 OS, 12 up to date, 13 timeout, or the flash tool's own nonzero code.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.IO.Compression;
using System.Threading;
using System.Reflection;
using Microsoft.Win32;

namespace AR_Update_Console
{
    class Program
    {
        /// <summary>
        /// Holds the first output line of "FwUpdateCmd enumcontrollers", which is passed back in
        /// quotes as the controller id for later commands.
        /// </summary>
        private static string AR_Controller = "";
        private static string OSVersion = "";
        private static string ROM_Filename = "";
        private static bool SSID_Match = false;
        private static bool OS_Match = false;
        public static bool Update_Success = false;
        private static int Current_Nvm_Version = 0;
        /// <summary>
        /// Filled by TryParse during argument validation and set again from args[1] later, so both
        /// give the same number.
        /// </summary>
        private static int BIN_Nvm_Version = 0;
        private static string Current_Nvm_Version_Str;
        public Int32 temp = 0;
        public Int32 lineCount = 0;

        /// <summary>
        /// Runs the local rw tool with a fixed register write and waits up to 17 seconds for it.
        /// Main ignores the returned exit code.
        /// </summary>
        private static int PowerOnAR()
        {
            Console.WriteLine("Please wait 15 seconds for TBT_force_power_ON.");

            Process process = new Process();
            process.StartInfo.FileName = "cmd.exe";
            process.StartInfo.Arguments = "/c .\\rw /command=\"w 0xfdae06e8 1\" /stdout /nologo";
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.CreateNoWindow = true;
            process.Start();
            process.WaitForExit(17000);

            return process.ExitCode;
        }

        /// <summary>
        /// Redraws the whole screen with count bars and count*4 percent, so count 25 gives 100%,
        /// then sleeps speed milliseconds to pace the caller's loop.
        /// </summary>
        static void DrawProgress(Int32 count, Int32 speed)
        {
            Console.Clear();

            Console.WriteLine("Update FW Please Wait...");
            Console.WriteLine("=========================");

            for (int i = 0; i < count; i++)
            {
                Console.Write("I");
            }
            Console.Write("(" + (count * 4).ToString() + "%)\n");
            Console.WriteLine("=========================");

            Thread.Sleep(speed);
        }

        static Int32 Main(string[] args)
        {
            // The SSID must be letters or digits, the version must parse as an integer, and the
            // file name must contain no double quote. These values are pasted into cmd command
            // lines, some inside quotes.
            if (args.Length != 3 || !Int32.TryParse(args[1], out BIN_Nvm_Version)
                || !args[0].All(Char.IsLetterOrDigit) || args[2].Contains("\""))
            {
                Console.WriteLine();
                Console.WriteLine("Thunderbolt firmware flash tool Ver. " + FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion);
                Console.WriteLine();
                Console.WriteLine(" Usage:AR_Update_Console.exe [SSID] [NvmVersion] [ROM file name]");
                Console.WriteLine("    ex:AR_Update_Console.exe 8269103c 5 AR.bin");
                return 1;
            }

            try
            {
                ROM_Filename = args[2];

                Process Match_SSID = new Process();
                Match_SSID.StartInfo.FileName = "cmd.exe";
                // The pipeline's exit code is that of the last find, so it is 0 only if a devcon
                // line contains the SSID and also both "Intel" and "Graphics".
                Match_SSID.StartInfo.Arguments = "/c devcon find *" + args[0] + "* | find \"Intel\" | find \"Graphics\" > nul";
                Match_SSID.StartInfo.UseShellExecute = false;
                Match_SSID.StartInfo.RedirectStandardOutput = true;
                Match_SSID.StartInfo.CreateNoWindow = true;
                Match_SSID.Start();
                Match_SSID.WaitForExit(5000);

                SSID_Match = Match_SSID.ExitCode == 0;

                // Takes the second space-separated word of ProductName. For example, "Windows 10
                // Pro" becomes "10 Pro", then "10". A name with no space after that word makes
                // Substring throw, and the catch returns 2.
                OSVersion = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion").GetValue("ProductName").ToString();
                OSVersion = OSVersion.Substring(OSVersion.IndexOf(" ") + 1);
                OSVersion = OSVersion.Substring(0, OSVersion.IndexOf(" "));

                OS_Match = OSVersion == "10";

                if (!SSID_Match)
                {
                    Console.WriteLine("FW is not supported on the computer");
                    Console.WriteLine("Press any key to quit installation");
                    Console.ReadKey();
                    return 10;
                }

                if (!OS_Match)
                {
                    Console.WriteLine("FW is not supported on this OS");
                    Console.WriteLine("Press any key to quit installation");
                    Console.ReadKey();
                    return 11;
                }

                // Runs before enumeration, which appears to need the controller powered. Its
                // 15-second wait is why the message warns of a delay.
                PowerOnAR();

                Process process_enum = new Process();
                process_enum.StartInfo.FileName = "cmd.exe";
                process_enum.StartInfo.Arguments = "/c .\\FwUpdateCmd enumcontrollers";
                process_enum.StartInfo.UseShellExecute = false;
                process_enum.StartInfo.RedirectStandardOutput = true;
                process_enum.StartInfo.CreateNoWindow = true;
                process_enum.Start();
                process_enum.WaitForExit();
                // On failure, this first line is the tool's error text and becomes the exception
                // message, printed by the catch.
                AR_Controller = process_enum.StandardOutput.ReadLine();

                if (process_enum.ExitCode != 0)
                {
                    throw new Exception(AR_Controller);
                }

                Process process_nvmver = new Process();
                process_nvmver.StartInfo.FileName = "cmd.exe";
                // The output also goes to NvmVer.txt in the working directory and is echoed back
                // with type, so the first redirected line is the version text.
                process_nvmver.StartInfo.Arguments = "/c .\\FwUpdateCmd GetCurrentNvmVersion \"" + AR_Controller + "\" > NvmVer.txt && type NvmVer.txt";
                process_nvmver.StartInfo.UseShellExecute = false;
                process_nvmver.StartInfo.RedirectStandardOutput = true;
                process_nvmver.StartInfo.CreateNoWindow = true;
                process_nvmver.Start();
                process_nvmver.WaitForExit();

                Current_Nvm_Version_Str = process_nvmver.StandardOutput.ReadLine();

                if (process_nvmver.ExitCode != 0)
                {
                    throw new Exception(Current_Nvm_Version_Str);
                }

                // Non-numeric version text makes Convert.ToInt32 throw a FormatException, which
                // ends in exit code 2.
                Current_Nvm_Version = Convert.ToInt32(Current_Nvm_Version_Str);
                BIN_Nvm_Version = Convert.ToInt32(args[1]);

                // Only a strictly newer image is flashed. Equal or older versions fall through to
                // exit code 12.
                if (BIN_Nvm_Version > Current_Nvm_Version)
                {
                    Console.WriteLine("1. Do not unplug AC adapter from system during running");
                    Console.WriteLine("2. Dis-connected Type-C devices before execution");
                    Console.WriteLine("3. Save and Close all working item and application");

                    Process process_fwupdate = new Process();
                    process_fwupdate.StartInfo.FileName = "cmd.exe";
                    process_fwupdate.StartInfo.Arguments = "/c .\\FwUpdateCmd fwupdate \"" + AR_Controller + "\" \"" + ROM_Filename + "\"";
                    process_fwupdate.StartInfo.UseShellExecute = false;
                    process_fwupdate.StartInfo.RedirectStandardOutput = true;
                    process_fwupdate.StartInfo.CreateNoWindow = true;
                    process_fwupdate.EnableRaisingEvents = true;

                    process_fwupdate.Start();

                    int i;
                    // Runs exactly 25 steps. While the tool runs, each step waits 6 seconds, which
                    // caps the flash at about 150 seconds. After a clean exit, the remaining steps
                    // take 300 ms each to fill the bar.
                    for (i = 0; i < 25; i++)
                    {
                        if (process_fwupdate.HasExited)
                        {
                            if (process_fwupdate.ExitCode == 0)
                            {
                                DrawProgress(i + 1, 300);
                                continue;
                            }
                            else
                            {
                                // Passes the tool's nonzero exit code straight out without waiting
                                // for a key.
                                return process_fwupdate.ExitCode;
                            }
                        }
                        else
                        {
                            DrawProgress(i + 1, 6000);
                        }
                    }

                    if (i == 25)
                    {
                        // Reaching here means the loop ended without a return. Success needs the
                        // tool to have finished with code 0. Otherwise it is still running and is
                        // treated as timed out.
                        if (process_fwupdate.HasExited && process_fwupdate.ExitCode == 0)
                        {
                            Console.Clear();
                            Console.WriteLine("Update FW Complete!!");
                            Console.WriteLine("=========================");
                            Console.WriteLine("IIIIIIIIIIIIIIIIIIIIIIIII(100%)");
                            Console.WriteLine("=========================");
                        }
                        else
                        {
                            // taskkill /F /T ends FwUpdateCmd and its child processes. This
                            // process does not wait for the kill to finish.
                            Process kill_process = new Process();
                            kill_process.StartInfo.FileName = "cmd.exe";
                            kill_process.StartInfo.Arguments = "/c taskkill /F /IM FwUpdateCmd.exe /T > nul";
                            kill_process.StartInfo.UseShellExecute = false;
                            kill_process.StartInfo.RedirectStandardOutput = true;
                            kill_process.StartInfo.CreateNoWindow = true;
                            kill_process.EnableRaisingEvents = true;
                            kill_process.Start();

                            Console.WriteLine("Installation Fail with errorcode 13");
                            Console.WriteLine("Please install again or contact for Example Vendor support");
                            Console.WriteLine("Press any key to quit installation");
                            Console.ReadKey();
                            return 13;
                        }
                    }
                }
                else
                {
                    Console.WriteLine("NVM is up to date and no need to update");
                    Console.WriteLine("Press any key to quit installation");
                    Console.ReadKey();
                    return 12;
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.Message);
                return 2;
            }

            // Reached only after the success branch prints the completed bar.
            return 0;
        }
    }
}
