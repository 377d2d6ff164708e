/*
 * Connects to a USB logic-capture device through WinUSB, loads its firmware when needed, and
 * streams captured bytes to subscribers through OnData. Init shows a hidden form and starts a 100
 * ms timer. Each tick marshals CheckForDevice onto the form's thread, which looks the device up by
 * interface GUID and re-arms the timer on a miss. On a hit it runs ConnectSetup and registers the
 * form for arrival and removal notices, which later reach usbForm_OnDeviceChangeMessage. Start
 * launches ReadThread, waits on readThreadReady, then sends the start command. StartSimulation
 * runs SimulationThread instead, and the volatile connected, sampling and
 * readThreadShouldTerminate flags are shared between the caller and these threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Timers;
using WinUSBInterfaceNamespace;
using LogicInterfaceNamespace;
using HexFileHelperNamespace;
using System.Threading;
using System.IO;
using Microsoft.Win32.SafeHandles;


namespace LogicInterfaceNamespace
{
    public partial class WinUSBLogicInterface : ILogicInterface
    {

        /// <summary>
        /// Does no setup; nothing is detected until one of the Init overloads runs.
        /// </summary>
        public WinUSBLogicInterface() { }

        #region Public ILogicInterface methods

        /// <summary>
        /// OnConnect is raised from ConnectSetup on the form's thread, while SimulationThread
        /// raises OnData on its own background thread, so handlers may run off the UI thread.
        /// </summary>
        public event OnConnectDelegate OnConnect;
        public event OnDisconnectDelegate OnDisconnect;
        public event OnDataDelegate OnData;
        public event OnErrorDelegate OnError;
        public event OnDebugDelegate OnDebug;

        public delegate void OnDebugDelegate(string debugText);

        /// <summary>
        /// Used by LockNLoad to give each queued overlapped read its own event.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, IntPtr lpName);

        [DllImport("kernel32", SetLastError = true)]
        private static extern UInt32 WaitForSingleObject(IntPtr hHandle, UInt32 dwMilliseconds);

        public ushort FirmwareVersion
        {
            get
            {
                return firmwareVersion;
            }
        }

        /// <summary>
        /// Set true only at the end of ConnectSetup, once the firmware check has passed, and set
        /// false by DisconnectSetup.
        /// </summary>
        public bool Connected
        {
            get
            {
                return connected;
            }
        }



        /// <summary>
        /// Only exact divisors of 48 MHz that need at most 255 pauses are kept. For example, 12 MHz
        /// gives 3 pauses and reads back as 12 MHz, while 7 MHz is not a divisor and 100 kHz needs
        /// 479 pauses, so both fall back to 1 MHz. A value of zero throws DivideByZeroException in
        /// the modulo.
        /// </summary>
        public int SampleRateHz
        {
            set
            {
                //since we have a 48MHz clock we can only asynchronously sample at 48/(1+gpifPauses) where gpifPauses is an integer

                if ((48000000 % value == 0) && (48000000 / value) - 1 <= 255)
                {
                    // 48 MHz itself gives 0 pauses, and the check above keeps every accepted
                    // result within a byte.
                    gpifPauses = (byte)((48000000 / value) - 1);
                }
                else
                {
                    gpifPauses = 47;
                }

            }
            get
            {
                // Reconstructed from gpifPauses, so a request that is not accepted reads back as
                // the fallback rate, and the initial gpifPauses of 1 reads as 24 MHz.
                return 48000000 / (1 + gpifPauses);
            }

        }

        /// <summary>
        /// Holds the size computed when the last capture or simulation thread began, which is
        /// 512000 bytes before any capture.
        /// </summary>
        public int TransferSize {
            get
            {
                return transferSize;
            }
        
        }

        /// <summary>
        /// Sets up the interface. Call this after initilialize.
        /// </summary>
        public void Init(string _applicationWriteablePath)
        {
            // Kept for GetFirmwareFile, which writes the temporary firmware hex file under this
            // folder.
            applicationWriteablePath = _applicationWriteablePath;
            //Form must be present for USB message handling
            usbForm = new HiddenUsbEventForm();
            usbForm.OnDeviceChangeMessage += new HiddenUsbEventForm.OnDeviceChangeMessageDelegate(usbForm_OnDeviceChangeMessage);

            // Showing the form creates its window handle, which both the later BeginInvoke and
            // RegisterForDeviceNotifications depend on.
            usbForm.Show();


            //Start the system checking for the device:
            //If it does not find it now it will setup to keep checking
            //This also register the device for change notifications
            StartCheckingForDevice();

        }


        /// <summary>
        /// Sets up the interface. Call this after initilialize.
        /// </summary>
        public void Init(string _applicationWriteablePath,  Guid guid, bool _autoDownload, int options)
        {
            // Any other options value returns at once, leaving the GUID and autoDownload unchanged
            // and not starting detection.
            if (options != 4849483)
            {
                return;
            }
            logicGuid = guid;
            autoDownload = _autoDownload;

            // The GUID and autoDownload are stored before detection starts, because the first
            // timer tick already reads them.
            Init(_applicationWriteablePath);

        }

        /// <summary>
        /// Cleanup
        /// </summary>
        ~WinUSBLogicInterface()
        {
            // Runs on the finalizer thread; it closes the device handle and unregisters
            // notifications only if registration produced a handle.
            logicDevice.CloseDeviceHandle();

            if (deviceNotificationHandle != IntPtr.Zero)
                deviceManager.StopReceivingDeviceNotifications(deviceNotificationHandle);
        }


        /// <summary>
        /// One WinUsbDevice is used for the lifetime of the object and reopened by ConnectSetup on
        /// each arrival.
        /// </summary>
        private WinUsbDevice logicDevice = new WinUsbDevice();

        /// <summary>
        /// Runs on the form's thread for every WM_DEVICECHANGE and reacts only when the message's
        /// device path equals logicDevicePath.
        /// </summary>
        private void usbForm_OnDeviceChangeMessage(ref System.Windows.Forms.Message m)
        {
            IntPtr notification = m.WParam;

            // An arrival of the same path reconnects. An arrival of any other device returns
            // without looking at the removal case.
            if (notification.ToInt32() == WinUSBInterfaceNamespace.DeviceManagement.DBT_DEVICEARRIVAL)
            {
                if (deviceManager.DeviceNameMatch(m, logicDevicePath))
                {
                    System.Console.WriteLine("calling ConnectSetup from usbForm_OnDeviceChangeMessage");
                    ConnectSetup();

                }
                else
                    return;

            }
            // A matching removal only goes through DisconnectSetup, which clears the flag and
            // raises OnDisconnect.
            if (m.WParam.ToInt32() == WinUSBInterfaceNamespace.DeviceManagement.DBT_DEVICEREMOVECOMPLETE)
            {
                if (deviceManager.DeviceNameMatch(m, logicDevicePath))
                {
                    DisconnectSetup();

                }

            }
        }


        private void StartCheckingForDevice()
        {
            // Each tick schedules one lookup, and ticks continue only while the device is missing.
            checkForDeviceTimer.Interval = 100;
            checkForDeviceTimer.Elapsed += new ElapsedEventHandler(checkForDeviceTimer_Elapsed);
            checkForDeviceTimer.Start();
        }



        void checkForDeviceTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Stopping first ensures only one lookup is pending; CheckForDevice restarts the timer
            // itself when the device is absent.
            checkForDeviceTimer.Stop();
            CheckForDeviceDelegate checkForDeviceDel = new CheckForDeviceDelegate(CheckForDevice);
            // Elapsed fires on a thread-pool thread, and BeginInvoke moves the lookup onto the
            // form's thread, where ConnectSetup and the device-change handler also run.
            usbForm.BeginInvoke(checkForDeviceDel);

        }

        private void CheckForDevice()
        {

            // Reaching here while connected throws instead of searching again.
            if (connected)
            {
                //if we are connected we should not be checking for a device
                throw new Exception();
            }
            string devPathName = "";
            // On success devPathName holds the path of the last matching interface enumerated.
            bool myDeviceDetected = deviceManager.FindDeviceFromGuid(logicGuid, ref devPathName);
            if (!myDeviceDetected)
            {
                // The device is retried 100 ms later. After a successful find the timer is never
                // restarted, so later reconnects depend on device notifications.
                checkForDeviceTimer.Start();
                if (OnDebug != null)
                    OnDebug("Logic not found.");

                return;
            }

            if (OnDebug != null)
                OnDebug("Logic found.");

            if (OnDebug != null)
                OnDebug(devPathName);



            logicDevicePath = devPathName;

            //we have found it, set it up
            System.Console.WriteLine("calling ConnectSetup from CheckForDevice");
            // ConnectSetup runs before notifications are registered, so any exception it throws
            // leaves the form unregistered.
            ConnectSetup();

            //register for changes
            bool registered = deviceManager.RegisterForDeviceNotifications(logicDevicePath, usbForm.Handle, logicGuid, ref deviceNotificationHandle);

            if (OnDebug != null)
                OnDebug("deviceManager.RegisterForDeviceNotifications returned true");

            if (registered == false)  //if registration fails, we will not detact disconnects..
                throw new Exception();

        }



        /// <summary>
        /// Requires a connected device, no capture in progress and no live read thread; each failed
        /// check throws.
        /// </summary>
        public void Start()
        {
            if (connected == false)
            {
                throw new Exception("Logic is not connected");
            }
            if (sampling == true)
            {
                throw new Exception("Logic is already sampling");
            }
            if (readThread != null)
                if (readThread.IsAlive)
                    throw new Exception("thread is still alive");
            // Set before the thread exists, so a second Start or StartSimulation call is rejected
            // immediately.
            sampling = true;


            readThread = new Thread(ReadThread);
            readThread.IsBackground = true;
            readThread.Priority = ThreadPriority.AboveNormal;
            // Cleared before the thread starts so that a flag left over from a previous Stop does
            // not end the new capture at once.
            readThreadShouldTerminate = false;
            readThread.Start();

            // readThreadReady is a static AutoResetEvent, so this blocks until one signal arrives
            // from any instance's capture thread.
            readThreadReady.WaitOne();

            // The start command carries the current pause count and is sent only after the capture
            // thread has signalled.
            SendStartCommand();

        }

        /// <summary>
        /// Only requests a stop; each thread notices the flag on its own next check, and
        /// WaitForCaptureThread is the way to wait for that.
        /// </summary>
        public void Stop()
        {
            //signal the thread to stop reading
            readThreadShouldTerminate = true;
        }

        /// <summary>
        /// Returns once the thread of the last capture has ended, so it must have been stopped.
        /// </summary>
        public void WaitForCaptureThread()
        {
            // Join has no timeout, so this blocks for as long as a thread keeps running without
            // Stop having been called.
            if (readThread != null)
                readThread.Join();
            if (simulationThread != null)
                simulationThread.Join();
        }

        /// <summary>
        /// Each callback gets a ref to every simulated byte in list order and may rewrite it.
        /// </summary>
        private List<GenerateSimulatedDataDelegate> GenerateSimulatedData;

        /// <summary>
        /// Unlike Start, this does not require a connected device.
        /// </summary>
        public void StartSimulation(List<GenerateSimulatedDataDelegate> _GenerateSimulatedData)
        {

            if (sampling == true)
            {
                throw new Exception("Logic is already sampling");
            }
            GenerateSimulatedData = _GenerateSimulatedData;

            if (simulationThread != null)
                if (simulationThread.IsAlive)
                    throw new Exception("thread is still alive");
            sampling = true;
            simulationThread = new Thread(SimulationThread);
            simulationThread.IsBackground = true;
            simulationThread.Priority = ThreadPriority.AboveNormal;
            readThreadShouldTerminate = false;
            simulationThread.Start();

            // SimulationThread sets transferSize before signalling, so TransferSize is current
            // when this returns.
            readThreadReady.WaitOne();

        }

        #endregion


        #region Connection Management
        //Device detection and general management


        private HiddenUsbEventForm usbForm;
        



        //The first call of this function (the first time the device is detected) comes from CheckForDevice
        //Each subsequent call (device reinsertion) comes from the device change message handler
        private void ConnectSetup()
        {



            // Opens the path and reads the descriptors; any exception from these calls goes back
            // to whichever caller reached this method.
            logicDevice.GetDeviceHandle(logicDevicePath);

            if (OnDebug != null)
                OnDebug("GetDeviceHandle worked (no exception)");

            logicDevice.InitializeDevice();

            if (OnDebug != null)
                OnDebug("InitializeDevice worked (no exception)");

            foreach (Endpoint e in logicDevice.deviceInfo.endpoints)
            {
                if (OnDebug != null)
                    OnDebug(e.ToString());
            }

            // When the firmware is missing it is downloaded and the method returns with connected
            // still false; a later matching arrival notice runs this method again.
            if (autoDownload)
            {
                if (IsFirmwareDownloaded() == false)
                {
                    if (OnDebug != null)
                        OnDebug("IsFirmwareDownloaded returned false");

                    DownloadFirmware();
                    return;
                }
                else
                {
                    if (OnDebug != null)
                        OnDebug("IsFirmwareDownloaded returned true");
                }
            }
            // The version is read from the descriptor's bcdDevice field obtained during
            // InitializeDevice.
            GetFirmwareVersion();

            connected = true;

            if (OnConnect != null)
                OnConnect();

        }

        /// <summary>
        /// Returns the device info's own list object, so changes made by the caller show up in
        /// later calls.
        /// </summary>
        public List<Endpoint> GetEndpoints()
        {
            return logicDevice.deviceInfo.endpoints;
        }

        /// <summary>
        /// Returns false only when the interface does not report exactly two endpoints. Two
        /// endpoints that are not bulk EP1 OUT and bulk EP2 IN, both 512 bytes, throw instead.
        /// </summary>
        public bool IsFirmwareDownloaded()
        {
            //check the endpoints and interfaces..
            if (logicDevice.deviceInfo.interfaceDescriptor.bNumEndpoints != 2)
                return false;

            //check if there is an out endpoint 1
            bool foundEP1out = false;
            bool foundEP2in = false;
            foreach (Endpoint e in logicDevice.deviceInfo.endpoints)
            {
                if (e.type == WinUSBInterfaceNamespace.WinUsbDevice.USBD_PIPE_TYPE.UsbdPipeTypeBulk)
                {
                    if (e.address == 1)
                    {
                        if (e.direction == EndpointDirection.OUT)
                            if (e.size == 512)
                                foundEP1out = true;
                    }
                    if (e.address == 2)
                    {
                        if (e.direction == EndpointDirection.IN)
                            if (e.size == 512)
                                foundEP2in = true;
                    }
                }


            }

            if (!(foundEP1out && foundEP2in))
            {
                throw new Exception("Could not find the correct Logic endpoints");
            }

            return true;
        }


        public void DownloadAndReset(String[] hexFileLines, int options)
        {
            // Any other options value returns without touching the device.
            if (options != 948494)
            {
                return;
            }

            byte[] disableRequestBuff = { 1 };
            // The one-byte buffer is written as 1 here and reused as 0 afterwards, so the 8051 is
            // enabled only once every block has been written.
            logicDevice.DownloadFX2Data(0xe600, disableRequestBuff);


            //convert the text file into memory blocks
            var mem_ranges = HexFileHelper.GetAddressDataPairListFromHexFile(hexFileLines);
            foreach (AddressDataPair ap in mem_ranges)
            {
                // Each block goes to its parsed address cast to 16 bits.
                logicDevice.DownloadFX2Data((ushort)(ap.address), ap.data);
            }

            //enable the 8051
            disableRequestBuff[0] = 0;
            logicDevice.DownloadFX2Data(0xe600, disableRequestBuff);
        }

        public void SetOutput(byte val, int options)
        {
            if (options != 454232)
            {
                return;
            }

            // Command byte 4 followed by the value, sent as a single bulk write.
            Byte[] command = new byte[2];
            command[0] = 4;
            command[1] = val;

            logicDevice.SendViaBulkTransfer(command, (UInt32)command.Length);
        }

        public void Restart(int options)
        {
            if (options != 454264)
            {
                return;
            }

            // Loads the embedded firmware image, not lines supplied by the caller.
            DownloadFirmware();
        
        }

        public void SetEeprom(byte[] data, int options)
        {
            if (options != 426244)
            {
                return;
            }

            logicDevice.SetEeprom(data);
        }

        public byte[] GetEeprom(int options)
        {
            if (options != 84744)
            {
                // A wrong options value returns null rather than throwing.
                return null;
            }

            return logicDevice.GetEeprom();
        }

        private void GetFirmwareVersion()
        {

            firmwareVersion = logicDevice.deviceInfo.deviceDescriptor.bcdDevice;

        }

        /// <summary>
        /// Follows the same pattern as DownloadAndReset, but the image comes from the embedded
        /// resource and 0 is written to 0xe800 before the final enable at 0xe600.
        /// </summary>
        private void DownloadFirmware()
        {
            String firmwareFile = GetFirmwareFile();

            byte[] disableRequestBuff = { 1 };
            logicDevice.DownloadFX2Data(0xe600, disableRequestBuff);


            string[] rawFirmwareDataFIleLines = File.ReadAllLines(firmwareFile);
            List<AddressDataPair> mem_ranges = HexFileHelper.GetAddressDataPairListFromHexFile(rawFirmwareDataFIleLines);

            // The temporary file is deleted as soon as it has been parsed, before any block is
            // sent.
            RemoveFirmwareFile(firmwareFile);
            foreach (AddressDataPair ap in mem_ranges)
            {
                logicDevice.DownloadFX2Data((ushort)(ap.address), ap.data);
            }

            //clear the bit and start it up
            disableRequestBuff[0] = 0;
            logicDevice.DownloadFX2Data(0xe800, disableRequestBuff);
            logicDevice.DownloadFX2Data(0xe600, disableRequestBuff);
        }

        private String GetFirmwareFile()
        {
            // A fixed file name is used, so any earlier copy is deleted and replaced on each
            // download.
            string path = System.IO.Path.Combine(applicationWriteablePath, "temp.hex");

            if (File.Exists(path))
                File.Delete(path);


            File.WriteAllBytes(path, LogicInterfaceNamespace.Properties.Resources.Logic);

            // Throws when the file is not there after writing it.
            if (!File.Exists(path))
                throw new Exception();

            return path;
        }
        private void RemoveFirmwareFile(String file)
        {
            File.Delete(file);
        }

        /// <summary>
        /// Only the flag and the event change here; the device handle and any running capture
        /// thread are left as they are.
        /// </summary>
        private void DisconnectSetup()
        {

            connected = false;
            if (OnDisconnect != null)
                OnDisconnect();
        }


        /// <summary>
        /// Example: 24 MHz gives 24 × 5.21 = 125.04, truncated to 125 chunks or 512000 bytes, the
        /// largest allowed. 1 MHz gives 5 chunks or 20480 bytes. Below about 192 kHz the count is
        /// 0 and 48 MHz gives 250; they are kept to 1 and 125 chunks.
        /// </summary>
        private int ComputeTransferSize(int sampleRate)
        {
            //number of 4096 byte chunks per MHz of sample rate
            double chunksPerMHz = 5.2100840336134455;
            int chunks = (int)((sampleRate / 1e6) * chunksPerMHz);

            if (chunks < 1) 
                { chunks = 1; }
            if (chunks > 125) 
                { chunks = 125; }
            // The result is always a whole number of 4096-byte chunks, between 4096 and 512000
            // bytes.
            return 512 * 8 * chunks;
        }


        //alternative for testing when device is not present
        void SimulationThread()
        {
            // Chance that each bit flips on each simulated byte, so about one flip in every 125
            // bytes across the 8 bits.
            double fakeErrorRate = .001;
            Random rand = new Random(DateTime.Now.Millisecond);

            transferSize = ComputeTransferSize(SampleRateHz);

            // Signalled only after transferSize is set, which is what StartSimulation waits for.
            readThreadReady.Set();
            int dataVal = 0;
            int i = 0;

            while (true)
            {
                int newDataCount = 0;

                // The flag is checked once per buffer, so a stop takes effect after at most one
                // buffer plus the 10 ms sleep.
                if (readThreadShouldTerminate == true)
                {
                    sampling = false;
                    return;
                }
                byte[] dataToSend = new byte[transferSize];


                // dataVal persists across bytes and buffers, so each bit holds its level until a
                // random flip toggles it.
                for (int x = 0; x < transferSize; x++)
                {
                    i++;

                    int bitVal = 0x1;
                    for (int bit = 0; bit < 8; bit++)
                    {
                        if (rand.NextDouble() < fakeErrorRate)
                        {
                            dataVal = dataVal ^ bitVal;
                        }
                        bitVal = bitVal << 1;
                    }
                    newDataCount++;
                    dataToSend[x] = (byte)(dataVal);

                    
                    // The callbacks run on the byte after the base value is stored. A null list
                    // throws NullReferenceException on the first byte.
                    foreach(GenerateSimulatedDataDelegate gsdd in GenerateSimulatedData){
                        gsdd(ref dataToSend[x]);        
                    }
                }

                if (OnData != null)
                    OnData(dataToSend);

                // Pacing is a fixed 10 ms per buffer and does not depend on SampleRateHz.
                System.Threading.Thread.Sleep(10);
            }
      }

        /// <summary>
        /// The first command byte selects the action: 1 starts with the pause count, 2 stops, and 3
        /// restarts with the pause count.
        /// </summary>
        private void SendStartCommand()
        {
            Byte[] command = new byte[2];
            command[0] = 1;
            command[1] = gpifPauses;

            logicDevice.SendViaBulkTransfer(command, (UInt32)command.Length);
        }

        private void SendStopCommand()
        {
            Byte[] command = new byte[1];
            command[0] = 2;

            logicDevice.SendViaBulkTransfer(command, (UInt32)command.Length);
        }

        private void SendRestartCommand()
        {
            Byte[] command = new byte[2];
            command[0] = 3;
            command[1] = gpifPauses;

            logicDevice.SendViaBulkTransfer(command, (UInt32)command.Length);
        }

        private void ReadThread()
        {
            //handle any residual data from an early stop
            PullExcessDataFromEndpoint();




            // One data buffer and one OVERLAPPED byte block for each of the queueSize reads kept
            // in flight.
            byte[][] xBufs = new byte[queueSize][];
            byte[][] oLaps = new byte[queueSize][];

            // this is to handle the possibility that the software has specified a different sample rate than the device was operating at
            transferSize = ComputeTransferSize(SampleRateHz);

            try
            {

                int j = 0;
                // j counts how many reads LockNLoad has queued so far and starts from none.
                LockNLoad(ref j, xBufs, oLaps);
            }

            catch (System.NullReferenceException ex)
            {

                // Only NullReferenceException is turned into an InfiniteLoopDetected error; other
                // exception types are not caught here.
                if (OnError != null)
                   OnError(USBErrorType.InfiniteLoopDetected);
            }
            // Cleared once LockNLoad returns or the error is reported, so Start can be called
            // again.
            sampling = false;
        }

        /// <summary>
        /// Each recursion level pins one data buffer and its OVERLAPPED block with fixed, so all
        /// queueSize pairs stay pinned while XferData runs in the innermost call. The default of 10
        /// gives ten nested levels.
        /// </summary>
        unsafe private void LockNLoad(ref int j, byte[][] xBufs, byte[][] oLaps)
        {
            xBufs[j] = new byte[transferSize];


            IntPtr hEventOLap;
            // The OVERLAPPED is kept in a byte array sized to NativeOverlapped so it can be pinned
            // with the data buffer and cast to a pointer.
            int OLapStructLen = Marshal.SizeOf(new NativeOverlapped());
            oLaps[j] = new byte[OLapStructLen];


            fixed (byte* s = oLaps[j], t = xBufs[j])
            {
                NativeOverlapped* mySOLap = (NativeOverlapped*)s;
                //CreateEvent AutoEvents
                hEventOLap = CreateEvent(IntPtr.Zero, false, false, IntPtr.Zero);
                mySOLap->EventHandle = hEventOLap;

                uint bytesToRead = (uint)transferSize;

                // Both pointers stay valid only while this frame's fixed block is active, which
                // covers the whole XferData call.
                logicDevice.StartRead((IntPtr)t, bytesToRead, (IntPtr)mySOLap);
                j++;

                if (j < queueSize)
                {
                    LockNLoad(ref j, xBufs, oLaps);
                }
                else
                {
                    XferData(xBufs, oLaps);
                }

            }
        }



        #endregion

        private DeviceManagement deviceManager = new DeviceManagement();

        /// <summary>
        /// Static, so every instance's capture threads and waiting callers share this single event.
        /// </summary>
        static AutoResetEvent readThreadReady = new AutoResetEvent(false);


        /// <summary>
        /// Used unless the four-argument Init supplies another GUID.
        /// </summary>
        private Guid logicGuid = new Guid("{21459242-8155-11DD-BC59-51D755D89593}");
        private string logicDevicePath = "";
        private string applicationWriteablePath;
        private IntPtr deviceNotificationHandle = IntPtr.Zero;
        /// <summary>
        /// 1 pause means 48 / 2 = 24 MHz until SampleRateHz is set.
        /// </summary>
        private byte gpifPauses = 1;
        private bool autoDownload = true;

        private System.Timers.Timer checkForDeviceTimer = new System.Timers.Timer();
        /// <summary>
        /// 125 chunks of 4096 bytes, the maximum ComputeTransferSize allows.
        /// </summary>
        private int transferSize = 512 * 8 * 125;
        /// <summary>
        /// Number of overlapped reads LockNLoad queues before XferData is called.
        /// </summary>
        private int queueSize = 10;



        #region Generic USB Functions

        private delegate void CheckForDeviceDelegate();

        #endregion




        /// <summary>
        /// Volatile because it is written on the form's thread and read by Start and
        /// CheckForDevice.
        /// </summary>
        private volatile Boolean connected = false;

        /// <summary>
        /// Result from function GetFirmwareVersion, stores the Firmware version
        /// </summary>
        private ushort firmwareVersion;

        #region Thread and Data Management

        /// <summary>
        /// Set by Start and StartSimulation and cleared by whichever capture thread finishes.
        /// </summary>
        private volatile Boolean sampling;

        private Thread readThread;
        private Thread simulationThread;

        /// <summary>
        /// Written by Start, StartSimulation and Stop, and polled by the capture threads.
        /// </summary>
        private volatile Boolean readThreadShouldTerminate;

        #endregion

    }


    #region USB Detection
    /// <summary>
    /// helper class for usb events
    /// </summary>
    public class HiddenUsbEventForm : Form
    {

        public delegate void OnDeviceChangeMessageDelegate(ref System.Windows.Forms.Message m);
        public event OnDeviceChangeMessageDelegate OnDeviceChangeMessage;

        /// <summary>
        /// Kept minimized and off the taskbar; it exists only to own a window handle that receives
        /// device messages.
        /// </summary>
        public HiddenUsbEventForm()
        {
            ShowInTaskbar = false;
            WindowState = FormWindowState.Minimized;
        }

        //Handler for USB messages
        protected override void WndProc(ref System.Windows.Forms.Message m)
        {

            // Device-change messages are forwarded to subscribers first, and every message still
            // reaches the base handler.
            if (m.Msg == WinUSBInterfaceNamespace.DeviceManagement.WM_DEVICECHANGE)
            {
                if (OnDeviceChangeMessage != null)
                    OnDeviceChangeMessage(ref m);

            }
            base.WndProc(ref m);
        }

    }
    #endregion
}
