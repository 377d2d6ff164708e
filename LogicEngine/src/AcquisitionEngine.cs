using System;
using System.Collections.Generic;
using AcquisitionEngine;
using LogicInterfaceNamespace;

namespace Logic
{
    /// <summary>
    /// Runs one capture at a time on the device (or its simulation): samples pass through the
    /// session's trigger, up to SamplesToCollectPreTrigger of them are kept from before it and
    /// SamplesToCollectPostTrigger are collected from it on. The events come on the interface's
    /// threads, or on the caller's for Stop.
    /// </summary>
    public class AcquisitionEngine
    {
        public delegate void OnConnectDelegate();
        public delegate void OnDisconnectDelegate();
        public delegate void OnErrorDelegate(USBErrorType errorType);
        public delegate void OnProgressDelegate(double percentComplete);
        public delegate void OnStartDelegate();
        public delegate void OnTriggerDelegate(double proportionOfPreTriggerBufferFilled);
        public delegate void OnSuccessDelegate();

        public event OnConnectDelegate OnConnect;
        public event OnDisconnectDelegate OnDisconnect;
        public event OnErrorDelegate OnError;
        public event OnProgressDelegate OnProgress;
        public event OnStartDelegate OnStart;
        public event OnTriggerDelegate OnTrigger;
        public event OnSuccessDelegate OnSuccess;

        public Session session;
        /// <summary>
        /// The last whole capture; a cancelled one leaves it as it was.
        /// </summary>
        public AcquisitionResults results;

        public AcquisitionEngine(Session _session)
        {
            session = _session;
            logicInterface.OnConnect += new LogicInterfaceNamespace.OnConnectDelegate(logicInterface_OnConnect);
            logicInterface.OnDisconnect += new LogicInterfaceNamespace.OnDisconnectDelegate(logicInterface_OnDisconnect);
            logicInterface.OnError += new LogicInterfaceNamespace.OnErrorDelegate(logicInterface_OnError);
            logicInterface.OnData += new OnDataDelegate(logicInterface_OnData);
        }

        public bool Connected
        {
            get { return logicInterface.Connected; }
        }

        public bool InProgress
        {
            get { return inProgress; }
        }

        public bool IsTriggered
        {
            get { return isTriggered; }
        }

        /// <summary>
        /// Starts looking for the device. The developer switch for firmware has the interface
        /// load its own firmware into the part once it is found; the interface offers no default
        /// EEPROM image, so the EEPROM switch has nothing to load.
        /// </summary>
        public void Init(string path, bool loadDefaultCypressFirmware, bool loadDefaultCypressEeprom)
        {
            reloadFirmware = loadDefaultCypressFirmware;
            logicInterface.Init(path);
        }

        public void Start()
        {
            Prepare();
            logicInterface.Start();
        }

        /// <summary>
        /// Captures the interface's simulated data, which each generator marks in turn.
        /// </summary>
        public void StartSimulation(List<GenerateSimulatedDataDelegate> generateSimulatedData)
        {
            Prepare();
            logicInterface.StartSimulation(generateSimulatedData);
        }

        /// <summary>
        /// Before the trigger this cancels the capture; after it, the capture ends with the
        /// samples collected so far and OnSuccess is raised.
        /// </summary>
        public void Stop()
        {
            lock (sync)
            {
                if (inProgress == false)
                    return;
                if (isTriggered)
                {
                    Finish();
                    return;
                }
                logicInterface.Stop();
                inProgress = false;
            }
        }

        /// <summary>
        /// Waits, outside sync, for the interface's last capture thread to end, so a cancelled
        /// capture can neither refuse the new one nor hand it a late buffer.
        /// </summary>
        private void Prepare()
        {
            logicInterface.WaitForCaptureThread();
            logicInterface.SampleRateHz = session.logicSettings.SampleRateHz;
            lock (sync)
            {
                trigger = session.trigger;
                trigger.ResetState();
                preTriggerBuffer = new byte[session.logicSettings.SamplesToCollectPreTrigger];
                preTriggerCount = 0;
                preTriggerPosition = 0;
                samplesToCollectPostTrigger = session.logicSettings.SamplesToCollectPostTrigger;
                postTriggerBlocks = new List<byte[]>();
                postTriggerCount = 0;
                isTriggered = false;
                inProgress = true;
            }
            if (OnStart != null)
                OnStart();
        }

        void logicInterface_OnData(byte[] data)
        {
            lock (sync)
            {
                if (inProgress == false)
                    return;
                int i = 0;
                if (isTriggered == false)
                {
                    while (i < data.Length && trigger.DoesIntSatisfyTrigger(data[i]) == false)
                        i++;
                    KeepPreTriggerSamples(data, i);
                    if (i == data.Length)
                        return;
                    isTriggered = true;
                    if (OnTrigger != null)
                        OnTrigger(preTriggerBuffer.Length == 0 ? 1 : (double)preTriggerCount / preTriggerBuffer.Length);
                }

                // the interface may reuse its buffer, so the samples are copied out
                int count = Math.Min(data.Length - i, samplesToCollectPostTrigger - postTriggerCount);
                byte[] block = new byte[count];
                Buffer.BlockCopy(data, i, block, 0, count);
                postTriggerBlocks.Add(block);
                postTriggerCount += count;

                if (OnProgress != null)
                    OnProgress((double)postTriggerCount / samplesToCollectPostTrigger);
                if (postTriggerCount == samplesToCollectPostTrigger)
                    Finish();
            }
        }

        /// <summary>
        /// Adds the first count samples of data to the pre-trigger ring, which keeps the newest.
        /// </summary>
        private void KeepPreTriggerSamples(byte[] data, int count)
        {
            int size = preTriggerBuffer.Length;
            if (count >= size)
            {
                Buffer.BlockCopy(data, count - size, preTriggerBuffer, 0, size);
                preTriggerPosition = 0;
                preTriggerCount = size;
                return;
            }
            int first = Math.Min(count, size - preTriggerPosition);
            Buffer.BlockCopy(data, 0, preTriggerBuffer, preTriggerPosition, first);
            Buffer.BlockCopy(data, first, preTriggerBuffer, 0, count - first);
            preTriggerPosition = (preTriggerPosition + count) % size;
            preTriggerCount = Math.Min(size, preTriggerCount + count);
        }

        /// <summary>
        /// Called holding sync once triggered: stops the interface, sets results and raises
        /// OnSuccess.
        /// </summary>
        private void Finish()
        {
            logicInterface.Stop();

            // oldest pre-trigger sample first: a full ring starts at the write position
            byte[] preTriggerSamples = new byte[preTriggerCount];
            int start = preTriggerCount < preTriggerBuffer.Length ? 0 : preTriggerPosition;
            Buffer.BlockCopy(preTriggerBuffer, start, preTriggerSamples, 0, preTriggerCount - start);
            Buffer.BlockCopy(preTriggerBuffer, 0, preTriggerSamples, preTriggerCount - start, start);
            postTriggerBlocks.Insert(0, preTriggerSamples);

            results = new AcquisitionResults(new CompressedDataSource(postTriggerBlocks), logicInterface.SampleRateHz, preTriggerCount);
            postTriggerBlocks = null;
            preTriggerBuffer = null;
            inProgress = false;
            if (OnSuccess != null)
                OnSuccess();
        }

        void logicInterface_OnConnect()
        {
            if (reloadFirmware)
            {
                reloadFirmware = false;
                logicInterface.Restart(454264);
            }
            if (OnConnect != null)
                OnConnect();
        }

        void logicInterface_OnDisconnect()
        {
            if (OnDisconnect != null)
                OnDisconnect();
        }

        /// <summary>
        /// A USB error ends the capture in progress without results.
        /// </summary>
        void logicInterface_OnError(USBErrorType errorType)
        {
            lock (sync)
            {
                if (inProgress)
                {
                    logicInterface.Stop();
                    inProgress = false;
                }
            }
            if (OnError != null)
                OnError(errorType);
        }

        private WinUSBLogicInterface logicInterface = new WinUSBLogicInterface();
        private object sync = new object();
        private volatile bool inProgress;
        private volatile bool isTriggered;
        private bool reloadFirmware;

        private SimpleTrigger trigger;
        private byte[] preTriggerBuffer;
        private int preTriggerCount;
        private int preTriggerPosition;
        private int samplesToCollectPostTrigger;
        private List<byte[]> postTriggerBlocks;
        private int postTriggerCount;
    }
}
