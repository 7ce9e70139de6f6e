/*
 * These xunit tests give each test instance its own temporary tree: a package folder holding the
 * FireWire and USB inf files and a "C:" folder for the log, plus a windows/inf folder seeded per
 * test. Run starts the built program under mono with windir pointing into that tree and optionally
 * a folder put first on PATH, and it requires exit code 0. Each test then checks the inf folder's
 * texts in ordinal file-name order and the log text. Dispose deletes the whole tree.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Xunit;

namespace DriverFix2.Tests
{
    // Each test lays out its own driver package folder (FWx86, USB, C:) with a windir beside it,
    // and starts the built program there under mono, as the README does.
    public class ProgramTests : IDisposable
    {
        const string FireWireInf = "; FireWire camera driver";
        const string UsbInf = "; USB camera driver";
        const string OtherInf = "; some other driver";

        /// <summary>
        /// The Guid in "N" form gives each instance its own folder, so tests never share inf or log
        /// files.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "DriverFix2-" + Guid.NewGuid().ToString("N"));
        readonly string package;
        readonly string inf;
        readonly string log;

        public ProgramTests()
        {
            package = Path.Combine(root, "package");
            inf = Path.Combine(root, "windows", "inf");
            // The log sits in a folder literally named "C:" inside package, which is the working
            // directory of each run.
            log = Path.Combine(package, "C:", "CAlog.txt");
            Directory.CreateDirectory(inf);
            Directory.CreateDirectory(Path.Combine(package, "C:"));
            Directory.CreateDirectory(Path.Combine(package, "FWx86"));
            Directory.CreateDirectory(Path.Combine(package, "USB"));
            File.WriteAllText(Path.Combine(package, "FWx86", "pxlfw.inf"), FireWireInf);
            File.WriteAllText(Path.Combine(package, "USB", "pxlusb.inf"), UsbInf);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        /// <summary>
        /// CallerFilePath fills testFile with this source file's path at compile time, and two
        /// GetDirectoryName calls strip the file name and the tests folder to give the repository
        /// root.
        /// </summary>
        static string Repo([CallerFilePath] string testFile = "")
        {
            return Path.GetDirectoryName(Path.GetDirectoryName(testFile));
        }

        static string Stubs
        {
            get { return Path.Combine(Repo(), "stubs"); }
        }

        void Run(string folderOnPath)
        {
            // This is the Debug net48 build output, so the program must be built before these
            // tests run.
            ProcessStartInfo start = new ProcessStartInfo("mono", Path.Combine(Repo(), "src", "bin", "Debug", "net48", "DriverFix2.exe"));
            start.WorkingDirectory = package;
            start.Environment["windir"] = Path.Combine(root, "windows");
            start.Environment["MONO_IOMAP"] = "all";
            if (folderOnPath != null)
            {
                // Joined with ':' as on Unix, so the given folder is searched before the inherited
                // PATH. A null argument keeps the inherited PATH unchanged.
                start.Environment["PATH"] = folderOnPath + ":" + start.Environment["PATH"];
            }
            using (Process run = Process.Start(start))
            {
                // There is no timeout, so a program that never exits blocks the test.
                run.WaitForExit();
                Assert.Equal(0, run.ExitCode);
            }
        }

        string[] InfTexts()
        {
            // Ordinal ordering on full paths makes the array order independent of culture.
            return Directory.GetFiles(inf).OrderBy(path => path, StringComparer.Ordinal).Select(File.ReadAllText).ToArray();
        }

        [Fact]
        public void DriverNamedInAnOemInfInAnyCaseInstallsNothing()
        {
            File.WriteAllText(Path.Combine(inf, "OEM0.INF"), OtherInf);
            File.WriteAllText(Path.Combine(inf, "OEM1.INF"), "[Strings]\nService = \"RalBevelFw\"");

            Run(Stubs);

            // Both seeded files remain, no third file appears, and the log is empty, so nothing
            // was installed.
            Assert.Equal(2, InfTexts().Length);
            Assert.Equal("", File.ReadAllText(log));
        }

        [Fact]
        public void MissingDriverIsInstalledWithPnputil()
        {
            File.WriteAllText(Path.Combine(inf, "OEM0.INF"), OtherInf);

            Run(Stubs);

            Assert.Equal(new[] { OtherInf, FireWireInf, UsbInf }, InfTexts());
            Assert.StartsWith("Driver Files Missing, attempting to run PNPutil.exe\n", File.ReadAllText(log));
        }

        [Fact]
        public void InstallHelperInstallsWhenPnputilCannotStart()
        {
            File.WriteAllText(Path.Combine(inf, "OEM0.INF"), OtherInf);
            // The helper is copied next to the program because Run(null) puts no stubs folder on
            // PATH.
            File.Copy(Path.Combine(Stubs, "InstallHelper.exe"), Path.Combine(package, "InstallHelper.exe"));

            Run(null);

            Assert.Equal(new[] { OtherInf, FireWireInf, UsbInf }, InfTexts());
            Assert.Contains("Failed to run pnputil.exe\n", File.ReadAllText(log));
        }

        [Fact]
        public void InstallHelperInstallsWhenPnputilFails()
        {
            string failing = Path.Combine(root, "failing");
            Directory.CreateDirectory(failing);
            // /bin/false exits with code 1, which is the code the log assertion expects.
            File.Copy("/bin/false", Path.Combine(failing, "pnputil.exe"));
            File.Copy(Path.Combine(Stubs, "InstallHelper.exe"), Path.Combine(package, "InstallHelper.exe"));

            Run(failing);

            // No OEM0.INF is seeded here, so only the two package files are expected.
            Assert.Equal(new[] { FireWireInf, UsbInf }, InfTexts());
            Assert.Contains("pnputil.exe exited with code 1\n", File.ReadAllText(log));
        }

        [Fact]
        public void EmptyInfFolderInstallsBothDrivers()
        {
            Run(Stubs);

            Assert.Equal(new[] { FireWireInf, UsbInf }, InfTexts());
        }

        [Fact]
        public void ShorterRunLeavesNoTailOfTheLongerLog()
        {
            File.WriteAllText(Path.Combine(inf, "OEM0.INF"), OtherInf);
            File.Copy(Path.Combine(Stubs, "InstallHelper.exe"), Path.Combine(package, "InstallHelper.exe"));
            Run(null);

            // The first run writes a longer log, and this run's log must fully replace it.
            Run(Stubs);

            Assert.Equal("Driver Files Missing, attempting to run PNPutil.exe\n", File.ReadAllText(log));
        }
    }
}
