/*
 * Installs two camera drivers, one FireWire and one USB, only when no OEM*.INF file in the Windows
 * INF folder mentions the FireWire package name. Each driver is first staged with pnputil.exe from
 * an architecture-specific folder under the current directory. If pnputil cannot start or exits
 * nonzero, InstallHelper.exe is run with a key=value argument string for that driver. The two
 * drivers are handled one after the other, so the USB attempt runs whatever happened to the
 * FireWire one. FireWire failure details go to a log file; USB failures only print console
 * messages.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;

namespace DriverFix2
{
    class Program
    {
        static void Main(string[] args)
        {
            // Create truncates an existing log, so each run's log holds only that run.
            FileStream log = new FileStream(@"C:\CAlog.txt", FileMode.Create, FileAccess.Write);
            StreamWriter swLog = new StreamWriter(log);
            // Each write reaches the file at once, so an exception that ends the run loses no log text.
            swLog.AutoFlush = true;

            // If windir is unset, the concatenation yields just "\inf", a path relative to the
            // current drive.
            string sWinDirInf = Environment.GetEnvironmentVariable("windir") + @"\inf";
            string fileName = "RalbevelFW";
            bool driverNotInstalled = true;

            DirectoryInfo myDirectory = new DirectoryInfo(sWinDirInf);

            // Only files named OEM*.INF are scanned. If there are none, the loop never runs, the
            // flag stays true and both drivers are installed.
            FileInfo[] filesInInf = myDirectory.GetFiles("OEM*.INF");
            
            foreach (FileInfo oemInf in filesInInf)
            {
                using (StreamReader sr = new StreamReader(oemInf.FullName))
                {
                    // The whole INF is read and lowercased, and so is the search name, which makes
                    // the match case-insensitive.
                    string infData = sr.ReadToEnd().ToLower();

                    if (infData.Contains(fileName.ToLower()))
                    {
                        // Because of the break, the first matching INF ends the scan, so the flag
                        // is false exactly when some OEM INF contains the name.
                        driverNotInstalled = false;
                        break;
                    }
                    else
                    {
                        driverNotInstalled = true;
                    }
                }
            }
            if (driverNotInstalled == true)
            {
                swLog.Write("Driver Files Missing, attempting to run PNPutil.exe\n");
                ProcessStartInfo startPnP = new ProcessStartInfo();
                ProcessStartInfo startPnP2 = new ProcessStartInfo();

                // This reads the machine-level variable, not the process environment. Any value
                // other than "AMD64", including null, selects the x86 folders.
                string architecture = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE", EnvironmentVariableTarget.Machine);
                string fwDir = "";
                string usbDir = "";
                if (architecture == "AMD64")
                {
                    // Driver folders are resolved against the current directory, so the program
                    // must be started from the folder that holds them.
                    fwDir = Environment.CurrentDirectory + @"\FWx64";
                    usbDir = Environment.CurrentDirectory + @"\USBx64";
                }
                else
                {
                    fwDir = Environment.CurrentDirectory + @"\FWx86";
                    usbDir = Environment.CurrentDirectory + @"\USB";
                }
                DirectoryInfo workingDir = new DirectoryInfo(fwDir);
                startPnP.Arguments = "-a pxlfw.inf";
                startPnP.FileName = "pnputil.exe";
                startPnP.WorkingDirectory = workingDir.ToString();
                // The runas verb only takes effect when the process is started through the shell.
                startPnP.Verb = "runas";

                DirectoryInfo workingDir2 = new DirectoryInfo(usbDir);
                startPnP2.Arguments = "-a pxlusb.inf";
                startPnP2.FileName = "pnputil.exe";
                startPnP2.WorkingDirectory = workingDir2.ToString();
                startPnP2.Verb = "runas";

                startPnP.WindowStyle = ProcessWindowStyle.Hidden;
                startPnP.CreateNoWindow = true;
                startPnP2.WindowStyle = ProcessWindowStyle.Hidden;
                startPnP2.CreateNoWindow = true;

                // One Process object is reused for every launch; each Start uses whatever
                // StartInfo is assigned just before it.
                Process runPnP = new Process();
                // A Win32Exception from Start, or a nonzero exit code from pnputil, triggers the
                // fallback.
                try
                {
                    runPnP.StartInfo = startPnP;
                    runPnP.Start();
                    runPnP.WaitForExit();
                    if (runPnP.ExitCode != 0)
                    {
                        // A nonzero exit becomes a Win32Exception, so a launch failure and a
                        // pnputil failure reach the same fallback. For example, exit code 2 is
                        // logged as NativeErrorCode 2.
                        throw new System.ComponentModel.Win32Exception(runPnP.ExitCode, "pnputil.exe exited with code " + runPnP.ExitCode);
                    }
                }
                catch (System.ComponentModel.Win32Exception pnpException)
                {
                    swLog.Write("Failed to run pnputil.exe\n");
                    swLog.Write("{0}\n", pnpException.Message);
                    swLog.Write("{0}\n", pnpException.ErrorCode.ToString());
                    swLog.Write("{0}\n", pnpException.NativeErrorCode.ToString());
                    swLog.Write("{0}\n", pnpException.StackTrace);
                    swLog.Write("{0}\n", pnpException.Source);
                    // With no inner exception, GetBaseException returns the same exception, so
                    // this repeats the message logged above.
                    Exception pnpException2 = pnpException.GetBaseException();
                    swLog.Write("{0}\n", pnpException2.Message);

                    Console.WriteLine("Running Install Helper For FireWire Driver");
                    Console.WriteLine("Please Wait");

                    if (architecture == "AMD64")
                    {
                        // Only the driver file name differs between architectures; the INF name
                        // and model name stay the same.
                        startPnP.Arguments = "DRIVERFILE=PxLFW64.sys;INFFILE=PxLFW.inf;MODELNAME=FIREWIRE_CAMERA_RELEASE_4;SUPPORTDIR=" + fwDir + ";VENDORNAME=LANLEVAN;";
                    }
                    else
                    {
                        startPnP.Arguments = "DRIVERFILE=PxLFW.sys;INFFILE=PxLFW.inf;MODELNAME=FIREWIRE_CAMERA_RELEASE_4;SUPPORTDIR=" + fwDir + ";VENDORNAME=LANLEVAN;";
                    }
                    // startPnP is overwritten for the helper, and the helper's exit code is not
                    // examined.
                    startPnP.FileName = "InstallHelper.exe";
                    startPnP.WorkingDirectory = Environment.CurrentDirectory;
                    startPnP.Verb = "runas";

                    runPnP.StartInfo = startPnP;
                    runPnP.Start();
                    runPnP.WaitForExit();
                }

                // The USB install is attempted whether or not the FireWire step succeeded.
                try
                {
                    runPnP.StartInfo = startPnP2;
                    runPnP.Start();
                    runPnP.WaitForExit();
                    if (runPnP.ExitCode != 0)
                    {
                        throw new System.ComponentModel.Win32Exception(runPnP.ExitCode, "pnputil.exe exited with code " + runPnP.ExitCode);
                    }
                }
                catch (System.ComponentModel.Win32Exception)
                {

                    Console.WriteLine("Running Install Helper For USB Driver");
                    Console.WriteLine("Please Wait");

                    if (architecture == "AMD64")
                    {
                        startPnP2.Arguments = "DRIVERFILE=PxLUSB64.sys;INFFILE=PxLUSB.inf;MODELNAME=PID_B700;SUPPORTDIR=" + usbDir + ";VENDORNAME=VID_1996;";
                    }
                    else
                    {
                        startPnP2.Arguments = "DRIVERFILE=PxLUSB.sys;INFFILE=PxLUSB.inf;MODELNAME=PID_B700;SUPPORTDIR=" + usbDir + ";VENDORNAME=VID_1996;";
                    }
                    startPnP2.FileName = "InstallHelper.exe";
                    startPnP2.WorkingDirectory = Environment.CurrentDirectory;
                    startPnP2.Verb = "runas";

                    runPnP.StartInfo = startPnP2;
                    runPnP.Start();
                    runPnP.WaitForExit();
                }
            }
            // Closing the writer also closes the underlying FileStream.
            swLog.Close();
        }
    }
}
