using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace LogicInterfaceNamespace
{
    public partial class WinUSBLogicInterface
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern Boolean CloseHandle(IntPtr hObject);

        private const UInt32 WAIT_TIMEOUT = 0x102;

        /// <summary>
        /// Runs on the read thread with every buffer queued and pinned by LockNLoad. Buffers are
        /// taken in the order they were queued, handed to OnData and queued again until Stop.
        /// </summary>
        unsafe private void XferData(byte[][] xBufs, byte[][] oLaps)
        {
            // Start waits for this before it tells the device to stream.
            readThreadReady.Set();

            int k = 0;
            bool queued = true;
            try
            {
                for (; ; k = (k + 1) % queueSize)
                {
                    fixed (byte* s = oLaps[k], newest = oLaps[(k + queueSize - 1) % queueSize], t = xBufs[k])
                    {
                        NativeOverlapped* oLap = (NativeOverlapped*)s;

                        // The wait is bounded so Stop is seen even while no data comes.
                        while (WaitForSingleObject(oLap->EventHandle, 100) == WAIT_TIMEOUT)
                        {
                            if (readThreadShouldTerminate)
                            {
                                SendStopCommand();
                                return;
                            }
                        }

                        uint bytesRead = 0;
                        if (!logicDevice.GetOverlappedResult((IntPtr)oLap, ref bytesRead, false))
                        {
                            // A read fails when the device is gone.
                            if (OnError != null)
                                OnError(USBErrorType.Disconnect);
                            return;
                        }

                        // If even the newest read has completed, the device had no buffer left to
                        // fill and samples were lost.
                        uint newestBytes = 0;
                        if (logicDevice.GetOverlappedResult((IntPtr)newest, ref newestBytes, false))
                        {
                            SendStopCommand();
                            if (OnError != null)
                                OnError(USBErrorType.DataRate);
                            return;
                        }

                        byte[] data = new byte[bytesRead];
                        Marshal.Copy((IntPtr)t, data, 0, (int)bytesRead);
                        if (OnData != null)
                            OnData(data);

                        if (readThreadShouldTerminate)
                        {
                            SendStopCommand();
                            return;
                        }

                        queued = false;
                        try
                        {
                            logicDevice.StartRead((IntPtr)t, (uint)transferSize, (IntPtr)oLap);
                        }
                        catch (Exception)
                        {
                            if (OnError != null)
                                OnError(USBErrorType.Disconnect);
                            return;
                        }
                        queued = true;
                    }
                }
            }
            finally
            {
                // The buffers are unpinned once this returns, so every read still queued is
                // cancelled and waited for first.
                logicDevice.AbortRead();
                for (int i = 0; i < queueSize; i++)
                {
                    fixed (byte* s = oLaps[i])
                    {
                        uint bytesRead = 0;
                        if (i != k || queued)
                            logicDevice.GetOverlappedResult((IntPtr)s, ref bytesRead, true);
                        CloseHandle(((NativeOverlapped*)s)->EventHandle);
                    }
                }
            }
        }

        /// <summary>
        /// Reads and drops what the device sent after an earlier capture stopped, for at most a
        /// second; a read that waits 50 ms for data ends it.
        /// </summary>
        private void PullExcessDataFromEndpoint()
        {
            byte[] buffer = new byte[transferSize];
            Stopwatch elapsed = Stopwatch.StartNew();
            while (elapsed.ElapsedMilliseconds < 1000 && logicDevice.ReadWithTimeout(buffer, 50) > 0)
            {
            }
        }
    }
}
