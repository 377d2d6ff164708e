/*
 * Declares the device layer the capture code talks to. Callers subscribe to the connect,
 * disconnect, data and error events and set SampleRateHz. They then call Start for real hardware
 * or StartSimulation for generated bytes, and end with Stop. Captured bytes arrive through OnData.
 */
using System;
using System.Collections.Generic;

namespace LogicInterfaceNamespace
{
    public delegate void OnConnectDelegate();
    public delegate void OnDisconnectDelegate();
    public delegate void OnDataDelegate(byte[] data);
    public delegate void OnErrorDelegate(USBErrorType errorType);

    /// <summary>
    /// Called once per simulated byte; may change the byte in place.
    /// </summary>
    public delegate void GenerateSimulatedDataDelegate(ref byte existingData);

    public enum USBErrorType { Disconnect, DataRate, InfiniteLoopDetected };

    public interface ILogicInterface
    {
        event OnConnectDelegate OnConnect;
        event OnDisconnectDelegate OnDisconnect;
        event OnDataDelegate OnData;
        event OnErrorDelegate OnError;

        ushort FirmwareVersion { get; }
        bool Connected { get; }
        int SampleRateHz { get; set; }
        int TransferSize { get; }

        void Init(string _applicationWriteablePath);
        void Init(string _applicationWriteablePath, Guid guid, bool _autoDownload, int options);
        void Start();
        void Stop();
        /// <summary>
        /// Each generator may rewrite every simulated byte in place. The tests below pass an empty
        /// list or one generator and get the stream back through OnData in TransferSize-long
        /// buffers.
        /// </summary>
        void StartSimulation(List<GenerateSimulatedDataDelegate> _GenerateSimulatedData);
    }
}
