/*
 * A console tool that takes a board from blank chip to factory firmware in three stages. Pressing
 * Enter has avrdude flash a bootloader and fuses through an ISP programmer. When the bootloader's
 * serial port appears, avrdude uploads test firmware. When the board's own port appears, its
 * serial output is watched for "PASSED", then a 1200-baud open reboots it into the bootloader,
 * which gets the factory image. WMI insertion and removal callbacks only set static flags and port
 * names, and the polling loop in Main acts on them.
 */
using System;
using System.Management;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Ports;
using System.Reflection;
using System.Threading;

namespace ShakeyUploader
{
    class Program
    {
        private static readonly BackgroundWorker backgroundWorker1 = new BackgroundWorker();

        /// <summary>
        /// One port object serves both the 115200-baud test link and the 1200-baud trigger. Main
        /// sets its name and speed before every Open, and the removal handler may close it.
        /// </summary>
        static SerialPort serport = new SerialPort("COM1", 9600, Parity.None, 8, StopBits.One);

        /// <summary>
        /// Both identities share one VID, so only the PID separates the board's own firmware from
        /// the bootloader. Both are matched as substrings of the PNP device ID.
        /// </summary>
        static string deviceVID = "310A";
        static string devicePID = "1001";
        static string bootloaderVID = "310A";
        static string bootloaderPID = "1000";
        static string inputBuffer = "";
        /// <summary>
        /// Set by the serial handler when a line contains "PASSED". It is cleared when a new board
        /// is started with Enter and whenever the bootloader is flashed.
        /// </summary>
        static bool TestingPassed = false;

        static string AVRDudeFilename = "avrdude.exe";
        static string AVRDudeConfFilename = "avrdude.conf";
        static string BootloaderHEXFilename = "Caterina-shakey.hex";
        static string FactoryHEXFilename = "Factory.hex";
        static string FactoryTestHEXFilename = "ShakeyFactoryTest.hex";

        static string ProductTestFolder = "C:\\Users\\user\\OneDrive\\Example\\Shakey\\Production\\Test\\";

        /// <summary>
        /// These flags are written by WMI event callbacks and read by the polling loop.
        /// DeviceInsertedEvent keeps USBDetected and BootloaderDetected from both being set by one
        /// insertion.
        /// </summary>
        static bool USBDetected;
        static bool BootloaderDetected;
        /// <summary>
        /// Blocks Enter from reflashing after any successful upload. It is cleared only by
        /// DeviceRemovedEvent, which re-arms the tool for the next board.
        /// </summary>
        static bool FirmwareUploaded;

        static string DeviceComPort;
        static string BootloaderComPort;

        static bool manualStart;

        /// <summary>
        /// Builds the avrdude command line as config, then params, then the hex name with an
        /// Intel-hex suffix. Params are expected to end in "-Uflash:w:", giving for example
        /// "-Cavrdude.conf -q ... -Uflash:w:Factory.hex:i". Returns avrdude's exit code.
        /// </summary>
        static int LaunchAvrDude(string FileName, string AVRDudeConf, string HEXFile, string AVRDudeParams)
        {
            ProcessStartInfo startinfo = new ProcessStartInfo();
            startinfo.CreateNoWindow = false;
            startinfo.UseShellExecute = false;
            startinfo.FileName = FileName;
            startinfo.WindowStyle = ProcessWindowStyle.Hidden;

            startinfo.Arguments = "-C" + AVRDudeConf + " " + AVRDudeParams + HEXFile + ":i";
            Console.WriteLine(startinfo.Arguments);
            try
            {
                using (Process exeProcess = Process.Start(startinfo))
                {
                        // Blocks the polling loop for the whole avrdude run. Insert and remove
                        // events arriving meanwhile only update flags, which the loop reads
                        // afterwards.
                        exeProcess.WaitForExit();
                        Console.WriteLine("Exit code : {0}", exeProcess.ExitCode);
                    return exeProcess.ExitCode;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                // -1 marks a process that could not be started. Callers treat every nonzero result
                // as a failed flash.
                return -1;
            }
            
        }
        /// <summary>
        /// A plain substring test: an ID containing "310A" and "1001" matches the board, and one
        /// containing "310A" and "1000" matches the bootloader.
        /// </summary>
        static bool IsUSBMatched(string pnpdeviceid, string vid, string pid)
        {
            if (pnpdeviceid.Contains(pid) && pnpdeviceid.Contains(vid))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        static void DeviceInsertedEvent(object sender, EventArrivedEventArgs e)
        {
            // TargetInstance is the Win32_SerialPort that appeared. Its DeviceID is the COM port
            // name used later for opening and for avrdude's -P.
            ManagementBaseObject instance = (ManagementBaseObject)e.NewEvent["TargetInstance"];
            string pnpDeviceID = instance.Properties["PNPDeviceID"].Value.ToString();

            // The board identity is checked first and returns early, so the bootloader branch only
            // sees IDs without the board's PID.
            if (IsUSBMatched(pnpDeviceID, deviceVID, devicePID) == true)
            {
                DeviceComPort = instance.Properties["DeviceID"].Value.ToString();
                Console.WriteLine("Found board on " + DeviceComPort + ". Press TEST BUTTON on test jig to start test."); 
                USBDetected = true;
                BootloaderDetected = false;
                return;
            }
            if (IsUSBMatched(pnpDeviceID, bootloaderVID, bootloaderPID) == true)
            {
                BootloaderComPort = instance.Properties["DeviceID"].Value.ToString();
                Console.WriteLine("Found BOOTLOADER on " + BootloaderComPort);

                // Clearing USBDetected also ends Main's inner wait loop, so the pending bootloader
                // flash can run.
                BootloaderDetected = true;
                USBDetected = false;
            }
        }
        static void DeviceRemovedEvent(object sender, EventArrivedEventArgs e)
        {
            ManagementBaseObject instance = (ManagementBaseObject)e.NewEvent["TargetInstance"];
            string pnpDeviceID = instance.Properties["PNPDeviceID"].Value.ToString();

            // Only the board identity is acted on here; a bootloader port disappearing leaves all
            // flags as they are.
            if (IsUSBMatched(pnpDeviceID, deviceVID, devicePID) == true)
            {
                Console.WriteLine("Board REMOVED!");
                try
                {
                    serport.Close();
                }
                catch { }
                // Reset comport
                DeviceComPort = "";
                FirmwareUploaded = false;
                USBDetected = false;
            }
        }
        static void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            // WITHIN 2 makes WMI poll every 2 seconds, so port changes can be reported up to about
            // 2 seconds late. Start returns at once, and callbacks then run on WMI threads after
            // DoWork has finished.
            ManagementEventWatcher insertWatcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM __InstanceCreationEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_SerialPort'"));
            insertWatcher.EventArrived += new EventArrivedEventHandler(DeviceInsertedEvent);
            insertWatcher.Start();
            ManagementEventWatcher removeWatcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM __InstanceDeletionEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_SerialPort'"));
            removeWatcher.EventArrived += new EventArrivedEventHandler(DeviceRemovedEvent);
            removeWatcher.Start();
        }
        static void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // Keeps reading while bytes remain, so several lines delivered in one event are
                // all handled. Any exception ends reading for this event without reporting it.
                while (serport.BytesToRead > 0)
                {
                    // ReadLine blocks until a newline arrives, and throws if the board is unplugged
                    // meanwhile. Any line containing "PASSED" marks the self-test as passed.
                    inputBuffer = serport.ReadLine();
                    if (inputBuffer.Contains("PASSED"))
                        TestingPassed = true;

                    Console.WriteLine(inputBuffer);
                }
            }
            catch { }
        }
        static void Main(string[] args)
        {
            Console.WriteLine("Shakey Factory Test Software Verson " + Assembly.GetExecutingAssembly().GetName().Version.ToString());
            Console.WriteLine("Insert board, then press ENTER to start flashing.");

            USBDetected = false;
            BootloaderDetected = false;
            FirmwareUploaded = false;
            DeviceComPort = "";

            manualStart = false;

            backgroundWorker1.DoWork +=
                new DoWorkEventHandler(backgroundWorker1_DoWork);
            // The watchers start before the loop so a board already being plugged in is seen from
            // the first pass.
            backgroundWorker1.RunWorkerAsync();
            serport.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);

            string Params;
            string HEX;

            ConsoleKeyInfo key = new ConsoleKeyInfo();

            // Escape exits the tool. Each key is read once, by the keypress check below.
            while (key.Key != ConsoleKey.Escape)
            {
                Thread.Sleep(100);
                // Consumes one bootloader appearance per pass. The flag is cleared before flashing
                // so a single insertion causes only one avrdude run.
                if (BootloaderDetected == true)
                {
                    BootloaderDetected = false;
                    // Until the board has passed its self-test, the bootloader gets the test firmware.
                    // The result is used up here, so a board that starts again is not reset untested.
                    HEX = FactoryTestHEXFilename;
                    if (TestingPassed == true)
                        HEX = FactoryHEXFilename;
                    TestingPassed = false;
                    // Uploads through the bootloader's own serial port using the avr109 protocol
                    // at 57600 baud; -D skips the chip erase.
                    Params = "-q -patmega32u4 -cavr109 -P" + BootloaderComPort + " -b57600 -D -Uflash:w:";
                    if (LaunchAvrDude(AVRDudeFilename, AVRDudeConfFilename, HEX, Params) == 0)
                    {
                        if (HEX == FactoryHEXFilename)
                            Console.WriteLine("\r\nProgramming completed. Board PASSED, remove board for packaging.");
                        else
                            Console.WriteLine("\r\nProgramming completed, starting test firmware.");
                        FirmwareUploaded = true;
                    }
                    else
                    {
                        Console.WriteLine("Programming FAILED!");
                    }
                }

                // Check for keypress to initiate flashing
                if (Console.KeyAvailable)
                {
                    key = Console.ReadKey(true);
                    if (key.Key == ConsoleKey.Enter && FirmwareUploaded == false)
                    {
                        manualStart = true;
                    }
                }

                // Manual start takes priority. Because of the else-if, the serial test is only
                // entered on passes where no ISP flash was requested.
                if (manualStart == true & FirmwareUploaded == false)
                {                    
                    manualStart = false;
                    // A new board starts here, so no earlier board's self-test result counts for it.
                    TestingPassed = false;
                    HEX = BootloaderHEXFilename;
                    // Uses a USB ISP programmer rather than a COM port. Fuses are written first,
                    // then the bootloader image.
                    Params = "-q -B1 -pm32u4 -cusbtiny -Pusb -U efuse:w:0xcb:m -U hfuse:w:0xd8:m -U lfuse:w:0xff:m -Uflash:w:";
                    if (LaunchAvrDude(AVRDudeFilename, AVRDudeConfFilename, HEX, Params) == 0)
                    {
                        Console.WriteLine("\r\nProgramming completed, plug in USB cable.");
                        FirmwareUploaded = true;
                    }
                    else
                    {
                        Console.WriteLine("Programming FAILED!");
                    }
                }
                // Open serial port to test
                else if (USBDetected == true)
                {
                    serport.PortName = DeviceComPort;
                    serport.BaudRate = 115200;
                    serport.Handshake = Handshake.None;
                    serport.DtrEnable = true;

                    try
                    {
                        serport.Open();
                        // Drops what is left of a line from a board unplugged in the middle of it.
                        serport.DiscardInBuffer();
                    }
                    catch
                    {
                        Console.WriteLine("Unable to open COM {0}", DeviceComPort);
                    }
                    // Holds the outer loop, including key reads and bootloader flashing, until
                    // USBDetected is cleared. That happens on a pass result, on board removal, or
                    // when a bootloader port appears.
                    while(USBDetected)
                    {
                        if (TestingPassed == true)
                        {
                            if (serport.IsOpen)
                                serport.Close();

                            // Set up COM port at 1200 baud to trigger bootloader
                            serport.PortName = DeviceComPort;
                            // No data is sent. The port is only opened and closed at this speed,
                            // and that alone is the bootloader trigger.
                            serport.BaudRate = 1200;                            
                            serport.Handshake = Handshake.None;
                            serport.DtrEnable = false;
                            
                            inputBuffer = "";
                            // Clearing USBDetected ends the wait loop below. TestingPassed stays
                            // set, so the bootloader then gets the factory firmware.
                            USBDetected = false;

                            try
                            {
                                Console.WriteLine("Triggering BOOTLOADER on " + DeviceComPort + " at 1200");
                                serport.Open();
                                serport.Close();
                            }
                            catch
                            {
                                Console.WriteLine("Unable to open COM {0}", DeviceComPort);
                            }
                        
                            
                        }
                        // Polls TestingPassed every 100 ms while serial lines arrive through
                        // port_DataReceived on its own thread.
                        Thread.Sleep(100);
                    }
                }
            }
        }
    }
}
