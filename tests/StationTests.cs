/*
 * Runs the built program end to end and plays the station operator. Each test types keys into the
 * program and fakes USB serial ports by adding and removing symbolic links in the watched folder.
 * It also drives a board simulator as a separate process. Progress is checked by waiting, in
 * order, for expected text in the captured terminal output. A Station must be built first, because
 * its constructor waits for the first prompt, and on Dispose it ends its processes and deletes its
 * temporary folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Xunit;

namespace ShakeyUploader.Tests
{
    // Runs the built program as stubs/start joins it: under a terminal (script), in a copy of stubs/,
    // with a SERIAL_PORTS_DIR of its own and the modem-line library preloaded.
    sealed class Station : IDisposable
    {
        /// <summary>
        /// Goes four folders up from the test binary folder, so that stubs/ and src/ are found from
        /// there.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        /// <summary>
        /// Built once in the static initializer and shared by every Station. If gcc fails, the
        /// Assert throws inside type initialization, and that makes every use of Station fail.
        /// </summary>
        static readonly string ModemLines = BuildModemLines();

        [DllImport("libc")]
        static extern int kill(int pid, int signal);

        /// <summary>
        /// Each Station gets its own folder, so copied files and fake ports are never shared
        /// between stations.
        /// </summary>
        readonly string work = Directory.CreateTempSubdirectory("station").FullName;
        readonly StringBuilder output = new StringBuilder();
        readonly Process program;
        Process board;
        /// <summary>
        /// Offset in Output just past the last text that WaitFor matched.
        /// </summary>
        int seen;

        public string Ports => Path.Combine(work, "ports");

        public Station(Action<string> prepare = null)
        {
            foreach (string file in Directory.GetFiles(Path.Combine(Root, "stubs")))
                File.Copy(file, Path.Combine(work, Path.GetFileName(file)));
            Directory.CreateDirectory(Ports);
            prepare?.Invoke(work);
            // exec replaces the shell with the program, so the process that script runs is the
            // program itself. With -e, script's exit code is the program's, which is what Escape
            // returns.
            string command = "LD_PRELOAD='" + ModemLines + "' exec '" + Path.Combine(Root, "src/bin/Debug/net10.0/Program") + "'";
            program = Start("script", "-qfec", command, "/dev/null");
            // The handler runs on another thread while WaitFor reads, hence the lock. The null
            // Data that comes at end of stream appends an empty line.
            program.OutputDataReceived += (sender, e) => { lock (output) output.Append(e.Data).Append('\n'); };
            program.BeginOutputReadLine();
            // Blocks until the first prompt appears, so keys typed afterwards reach a program that
            // is already waiting for Enter.
            WaitFor("Insert board, then press ENTER to start flashing.");
        }

        static string BuildModemLines()
        {
            string library = Path.Combine(Directory.CreateTempSubdirectory("modemlines").FullName, "modemlines.so");
            // Compiles stubs/modemlines.c into a shared library linked with libdl, for use through
            // LD_PRELOAD.
            Process gcc = Process.Start("gcc", new[] { "-shared", "-fPIC", "-o", library, Path.Combine(Root, "stubs/modemlines.c"), "-ldl" });
            gcc.WaitForExit();
            Assert.Equal(0, gcc.ExitCode);
            return library;
        }

        Process Start(string fileName, params string[] arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(fileName, arguments);
            info.WorkingDirectory = work;
            // Points the stub watcher inside the program at this station's own ports folder.
            info.Environment["SERIAL_PORTS_DIR"] = Ports;
            // Input is redirected for Type and output for capture. script passes the keys to the
            // program's terminal.
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            return Process.Start(info);
        }

        public void Type(string keys)
        {
            program.StandardInput.Write(keys);
            program.StandardInput.Flush();
        }

        // Waits until text appears after what was waited for last.
        public void WaitFor(string text)
        {
            DateTime deadline = DateTime.Now.AddSeconds(20);
            int found;
            // Searches only from seen onward. For example, if Output is "abc prompt" and seen is
            // 0, WaitFor("prompt") sets seen to 10, and a second WaitFor("prompt") then needs a
            // new occurrence. After 20 seconds the Assert fails and shows the whole output.
            while ((found = Output.IndexOf(text, seen, StringComparison.Ordinal)) < 0)
            {
                Assert.True(DateTime.Now < deadline, "no \"" + text + "\" in:\n" + Output);
                Thread.Sleep(50);
            }
            seen = found + text.Length;
        }

        public void PlugBoard(params string[] lines)
        {
            // The expected lines are passed to the simulator as command-line arguments.
            board = Start("python3", new[] { Path.Combine(Root, "stubs/board.py") }.Concat(lines).ToArray());
        }

        public void UnplugBoard()
        {
            // Signal 15 is SIGTERM. This waits for the simulator to exit before returning.
            kill(board.Id, 15);
            board.WaitForExit();
        }

        public int Escape()
        {
            // Escape ends the program. If it has not exited within 10 seconds, the test fails and
            // shows the output.
            Type("\x1b");
            Assert.True(program.WaitForExit(10000), Output);
            return program.ExitCode;
        }

        public string Output
        {
            get { lock (output) return output.ToString(); }
        }

        public void Dispose()
        {
            if (board != null && !board.HasExited)
                UnplugBoard();
            if (!program.HasExited)
                program.Kill(true);
            Directory.Delete(work, true);
        }
    }

    public class StationTests
    {
        // The programmer stage, the test firmware through the bootloader, the board's self-test, the
        // 1200-baud reset, the factory firmware through the bootloader, then Escape.
        [Fact]
        public void BoardIsProgrammedTestedAndGivenItsFirmware()
        {
            using (Station station = new Station())
            {
                station.Type("\r");
                station.WaitFor("-Cavrdude.conf -q -B1 -pm32u4 -cusbtiny -Pusb -U efuse:w:0xcb:m -U hfuse:w:0xd8:m -U lfuse:w:0xff:m -Uflash:w:Caterina-shakey.hex:i");
                station.WaitFor("Programming completed, plug in USB cable.");
                string bootloader = Path.Combine(station.Ports, "USB\\VID_310A&PID_1000\\1");
                // The entry's name carries the bootloader VID and PID, and its link target
                // /dev/null becomes the port passed to avrdude as -P.
                File.CreateSymbolicLink(bootloader, "/dev/null");
                station.WaitFor("-cavr109 -P/dev/null -b57600 -D -Uflash:w:ShakeyFactoryTest.hex:i");
                station.WaitFor("Programming completed, starting test firmware.");
                // Removing the bootloader entry lets the test firmware stage begin before the
                // simulated board appears.
                File.Delete(bootloader);
                station.PlugBoard("LED OK", "Self test PASSED");
                // Only the prefix is matched, since the pseudo-terminal number varies. For the
                // same reason the avrdude line at 244 and 245 is split around it.
                station.WaitFor("Found board on /dev/pts/");
                station.WaitFor("LED OK");
                station.WaitFor("Self test PASSED");
                station.WaitFor("Triggering BOOTLOADER on /dev/pts/");
                station.WaitFor("Found BOOTLOADER on /dev/pts/");
                station.WaitFor("-cavr109 -P/dev/pts/");
                station.WaitFor(" -b57600 -D -Uflash:w:Factory.hex:i");
                station.WaitFor("Programming completed. Board PASSED, remove board for packaging.");
                Assert.Equal(0, station.Escape());
            }
        }

        // A board removed before PASSED, in the middle of a line, ends the wait, and Enter starts the
        // programmer stage again; the next board's lines come without that line's rest; an Enter while
        // the firmware is uploaded is not kept for after the next removal; a port with another VID or PID
        // is ignored.
        [Fact]
        public void BoardRemovedBeforePassingLetsEnterStartTheNextBoard()
        {
            using (Station station = new Station())
            {
                station.Type("\r");
                station.WaitFor("Programming completed, plug in USB cable.");
                // One port has a foreign VID and one has PID 1002, and both link to /dev/zero. The
                // later DoesNotContain on /dev/zero shows that neither was used.
                File.CreateSymbolicLink(Path.Combine(station.Ports, "USB\\VID_1234&PID_1001\\1"), "/dev/zero");
                File.CreateSymbolicLink(Path.Combine(station.Ports, "USB\\VID_310A&PID_1002\\1"), "/dev/zero");
                // The second argument is a partial line. The final DoesNotContain("Self te")
                // checks that it never reaches the output.
                station.PlugBoard("LED FAIL", "Self te\\c");
                station.WaitFor("Found board on /dev/pts/");
                station.WaitFor("LED FAIL");
                station.UnplugBoard();
                station.WaitFor("Board REMOVED!");
                station.Type("\r");
                station.WaitFor("Programming completed, plug in USB cable.");
                station.Type("\r");
                station.PlugBoard("LED FAIL");
                station.WaitFor("LED FAIL");
                station.UnplugBoard();
                station.WaitFor("Board REMOVED!");
                string port = Path.Combine(station.Ports, "USB\\VID_310A&PID_1001\\1");
                // A port with PID 1001 that points at /dev/null is picked up but cannot be opened
                // as a COM port.
                File.CreateSymbolicLink(port, "/dev/null");
                station.WaitFor("Unable to open COM /dev/null");
                File.Delete(port);
                station.WaitFor("Board REMOVED!");
                Assert.Equal(0, station.Escape());
                // Two occurrences split the output into three parts, for example
                // "a-cusbtinyb-cusbtinyc". So the programmer stage ran exactly twice, which also
                // shows that the Enter typed during the upload was dropped.
                Assert.Equal(3, station.Output.Split("-cusbtiny").Length);
                Assert.DoesNotContain("/dev/zero", station.Output);
                Assert.DoesNotContain("Self te", station.Output);
            }
        }

        // The programmer stage's failures: avrdude failing on a bad hex file, and avrdude.exe missing
        // (exit code -1).
        [Fact]
        public void FailedProgrammingIsReported()
        {
            // Replaces the station's copy of the bootloader hex with content that avrdude is
            // expected to reject with exit code 1.
            using (Station station = new Station(work => File.WriteAllText(Path.Combine(work, "Caterina-shakey.hex"), ":04000000FFFFFFFF01\r\n:00000001FF\r\n")))
            {
                station.Type("\r");
                station.WaitFor("Exit code : 1");
                station.WaitFor("Programming FAILED!");
            }
            // Uses a fresh Station, since the first one is disposed after its failure. Only the
            // FAILED message is checked here.
            using (Station station = new Station(work => File.Delete(Path.Combine(work, "avrdude.exe"))))
            {
                station.Type("\r");
                station.WaitFor("Programming FAILED!");
            }
        }
    }
}
