using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace WinUSBInterfaceNamespace
{
    /// <summary>
    /// Wraps winusb.dll over the device's file handle: descriptors, the FX2's control requests and
    /// the two bulk pipes (commands out, samples in).
    /// </summary>
    public sealed class WinUsbDevice
    {

        #region DLL Imports

        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern Boolean WinUsb_Initialize(
            SafeFileHandle DeviceHandle,
            ref IntPtr InterfaceHandle);

        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern Boolean WinUsb_Free(
            IntPtr InterfaceHandle);

        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern Boolean WinUsb_QueryInterfaceSettings(
            IntPtr InterfaceHandle,
            Byte AlternateInterfaceNumber,
            ref USB_INTERFACE_DESCRIPTOR UsbAltInterfaceDescriptor);

        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern Boolean WinUsb_QueryPipe(
            IntPtr InterfaceHandle,
            Byte AlternateInterfaceNumber,
            Byte PipeIndex,
            ref WINUSB_PIPE_INFORMATION PipeInformation);

        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern Boolean WinUsb_GetDescriptor(
            IntPtr InterfaceHandle,
            Byte DescriptorType,
            Byte Index,
            UInt16 LanguageID,
            ref USB_DEVICE_DESCRIPTOR Buffer,
            UInt32 BufferLength,
            ref UInt32 LengthTransferred);

        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern Boolean WinUsb_ControlTransfer(
            IntPtr InterfaceHandle,
            WINUSB_SETUP_PACKET SetupPacket,
            Byte[] Buffer,
            UInt32 BufferLength,
            ref UInt32 LengthTransferred,
            IntPtr Overlapped);

        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern Boolean WinUsb_WritePipe(
            IntPtr InterfaceHandle,
            Byte PipeID,
            Byte[] Buffer,
            UInt32 BufferLength,
            ref UInt32 LengthTransferred,
            IntPtr Overlapped);

        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern Boolean WinUsb_ReadPipe(
            IntPtr InterfaceHandle,
            Byte PipeID,
            Byte[] Buffer,
            UInt32 BufferLength,
            ref UInt32 LengthTransferred,
            IntPtr Overlapped);

        /// <summary>
        /// The overlapped form: the buffer is pinned by the caller and LengthTransferred is null.
        /// </summary>
        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern Boolean WinUsb_ReadPipe(
            IntPtr InterfaceHandle,
            Byte PipeID,
            IntPtr Buffer,
            UInt32 BufferLength,
            IntPtr LengthTransferred,
            IntPtr Overlapped);

        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern Boolean WinUsb_GetOverlappedResult(
            IntPtr InterfaceHandle,
            IntPtr lpOverlapped,
            ref UInt32 lpNumberOfBytesTransferred,
            Boolean bWait);

        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern Boolean WinUsb_AbortPipe(
            IntPtr InterfaceHandle,
            Byte PipeID);

        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern Boolean WinUsb_SetPipePolicy(
            IntPtr InterfaceHandle,
            Byte PipeID,
            UInt32 PolicyType,
            UInt32 ValueLength,
            ref UInt32 Value);

        #endregion

        internal const Byte USB_DEVICE_DESCRIPTOR_TYPE = 1;
        internal const UInt32 PIPE_TRANSFER_TIMEOUT = 3;
        internal const Int32 ERROR_IO_PENDING = 997;
        /// <summary>
        /// The FX2 loads RAM through vendor request 0xA0 (in its boot ROM); 0xA2 is the firmware's
        /// EEPROM request by the same convention.
        /// </summary>
        internal const Byte FX2_LOAD_RAM = 0xA0;
        internal const Byte FX2_EEPROM = 0xA2;
        internal const Byte VENDOR_OUT = 0x40;
        internal const Byte VENDOR_IN = 0xC0;
        /// <summary>
        /// The FX2's boot EEPROM header: 0xC0, vendor ID, product ID, device ID and a config byte.
        /// </summary>
        internal const Int32 EEPROM_HEADER_LENGTH = 8;

        public enum USBD_PIPE_TYPE
        {
            UsbdPipeTypeControl,
            UsbdPipeTypeIsochronous,
            UsbdPipeTypeBulk,
            UsbdPipeTypeInterrupt
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct USB_DEVICE_DESCRIPTOR
        {
            internal Byte bLength;
            internal Byte bDescriptorType;
            internal UInt16 bcdUSB;
            internal Byte bDeviceClass;
            internal Byte bDeviceSubClass;
            internal Byte bDeviceProtocol;
            internal Byte bMaxPacketSize0;
            internal UInt16 idVendor;
            internal UInt16 idProduct;
            internal UInt16 bcdDevice;
            internal Byte iManufacturer;
            internal Byte iProduct;
            internal Byte iSerialNumber;
            internal Byte bNumConfigurations;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct USB_INTERFACE_DESCRIPTOR
        {
            internal Byte bLength;
            internal Byte bDescriptorType;
            internal Byte bInterfaceNumber;
            internal Byte bAlternateSetting;
            internal Byte bNumEndpoints;
            internal Byte bInterfaceClass;
            internal Byte bInterfaceSubClass;
            internal Byte bInterfaceProtocol;
            internal Byte iInterface;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct WINUSB_PIPE_INFORMATION
        {
            internal USBD_PIPE_TYPE PipeType;
            internal Byte PipeId;
            internal UInt16 MaximumPacketSize;
            internal Byte Interval;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct WINUSB_SETUP_PACKET
        {
            internal Byte RequestType;
            internal Byte Request;
            internal UInt16 Value;
            internal UInt16 Index;
            internal UInt16 Length;
        }

        internal struct DeviceInfo
        {
            internal List<Endpoint> endpoints;
            internal USB_INTERFACE_DESCRIPTOR interfaceDescriptor;
            internal USB_DEVICE_DESCRIPTOR deviceDescriptor;
            /// <summary>
            /// Pipe IDs (endpoint address with the direction bit) of the bulk pipes.
            /// </summary>
            internal Byte bulkInPipe;
            internal Byte bulkOutPipe;
        }

        internal DeviceInfo deviceInfo;

        private SafeFileHandle deviceHandle;
        private IntPtr winUsbHandle = IntPtr.Zero;

        /// <summary>
        /// Opens the device path for overlapped I/O, as WinUSB requires. A handle from an earlier
        /// connection is closed first.
        /// </summary>
        internal void GetDeviceHandle(String devicePathName)
        {
            CloseDeviceHandle();

            FileIO.SECURITY_ATTRIBUTES security = new FileIO.SECURITY_ATTRIBUTES();
            security.nLength = (UInt32)Marshal.SizeOf(security);

            deviceHandle = FileIO.CreateFile(devicePathName,
                FileIO.GENERIC_WRITE | FileIO.GENERIC_READ,
                FileIO.FILE_SHARE_READ | FileIO.FILE_SHARE_WRITE,
                ref security,
                FileIO.OPEN_EXISTING,
                FileIO.FILE_ATTRIBUTE_NORMAL | FileIO.FILE_FLAG_OVERLAPPED,
                IntPtr.Zero);

            if (deviceHandle.IsInvalid)
                throw new Exception("CreateFile failed, error " + Marshal.GetLastWin32Error());
        }

        /// <summary>
        /// Reads the interface (alternate setting 0), its pipes and the device descriptor.
        /// </summary>
        internal void InitializeDevice()
        {
            if (!WinUsb_Initialize(deviceHandle, ref winUsbHandle))
                throw new Exception("WinUsb_Initialize failed, error " + Marshal.GetLastWin32Error());

            deviceInfo = new DeviceInfo();
            deviceInfo.endpoints = new List<Endpoint>();

            if (!WinUsb_QueryInterfaceSettings(winUsbHandle, 0, ref deviceInfo.interfaceDescriptor))
                throw new Exception("WinUsb_QueryInterfaceSettings failed, error " + Marshal.GetLastWin32Error());

            for (Byte i = 0; i < deviceInfo.interfaceDescriptor.bNumEndpoints; i++)
            {
                WINUSB_PIPE_INFORMATION pipeInfo = new WINUSB_PIPE_INFORMATION();
                if (!WinUsb_QueryPipe(winUsbHandle, 0, i, ref pipeInfo))
                    throw new Exception("WinUsb_QueryPipe failed, error " + Marshal.GetLastWin32Error());

                Endpoint e = new Endpoint();
                e.type = pipeInfo.PipeType;
                e.address = (Byte)(pipeInfo.PipeId & 0x7F);
                // Bit 7 of the address is set for IN.
                e.direction = (pipeInfo.PipeId & 0x80) != 0 ? EndpointDirection.IN : EndpointDirection.OUT;
                e.size = pipeInfo.MaximumPacketSize;
                deviceInfo.endpoints.Add(e);

                if (e.type == USBD_PIPE_TYPE.UsbdPipeTypeBulk)
                {
                    if (e.direction == EndpointDirection.IN)
                        deviceInfo.bulkInPipe = pipeInfo.PipeId;
                    else
                        deviceInfo.bulkOutPipe = pipeInfo.PipeId;
                }
            }

            UInt32 lengthTransferred = 0;
            if (!WinUsb_GetDescriptor(winUsbHandle, USB_DEVICE_DESCRIPTOR_TYPE, 0, 0, ref deviceInfo.deviceDescriptor,
                (UInt32)Marshal.SizeOf(deviceInfo.deviceDescriptor), ref lengthTransferred))
                throw new Exception("WinUsb_GetDescriptor failed, error " + Marshal.GetLastWin32Error());
        }

        /// <summary>
        /// Writes data into the FX2's RAM at address (0xE600 is CPUCS: 1 holds the 8051 in reset).
        /// </summary>
        internal void DownloadFX2Data(UInt16 address, Byte[] data)
        {
            SendControlTransfer(VENDOR_OUT, FX2_LOAD_RAM, address, data);
        }

        internal void SetEeprom(Byte[] data)
        {
            SendControlTransfer(VENDOR_OUT, FX2_EEPROM, 0, data);
        }

        internal Byte[] GetEeprom()
        {
            Byte[] data = new Byte[EEPROM_HEADER_LENGTH];
            SendControlTransfer(VENDOR_IN, FX2_EEPROM, 0, data);
            return data;
        }

        private void SendControlTransfer(Byte requestType, Byte request, UInt16 value, Byte[] data)
        {
            WINUSB_SETUP_PACKET setupPacket = new WINUSB_SETUP_PACKET();
            setupPacket.RequestType = requestType;
            setupPacket.Request = request;
            setupPacket.Value = value;
            setupPacket.Index = 0;
            setupPacket.Length = (UInt16)data.Length;

            UInt32 lengthTransferred = 0;
            if (!WinUsb_ControlTransfer(winUsbHandle, setupPacket, data, (UInt32)data.Length, ref lengthTransferred, IntPtr.Zero))
                throw new Exception("WinUsb_ControlTransfer failed, error " + Marshal.GetLastWin32Error());
        }

        /// <summary>
        /// Sends the first count bytes of buffer on the bulk OUT pipe and waits until they are sent.
        /// </summary>
        internal void SendViaBulkTransfer(Byte[] buffer, UInt32 count)
        {
            UInt32 bytesWritten = 0;
            if (!WinUsb_WritePipe(winUsbHandle, deviceInfo.bulkOutPipe, buffer, count, ref bytesWritten, IntPtr.Zero))
                throw new Exception("WinUsb_WritePipe failed, error " + Marshal.GetLastWin32Error());
        }

        /// <summary>
        /// Queues an overlapped read on the bulk IN pipe into a pinned buffer. The overlapped's
        /// event is signalled when it completes.
        /// </summary>
        internal void StartRead(IntPtr buffer, UInt32 count, IntPtr overlapped)
        {
            if (!WinUsb_ReadPipe(winUsbHandle, deviceInfo.bulkInPipe, buffer, count, IntPtr.Zero, overlapped))
            {
                Int32 error = Marshal.GetLastWin32Error();
                if (error != ERROR_IO_PENDING)
                    throw new Exception("WinUsb_ReadPipe failed, error " + error);
            }
        }

        /// <summary>
        /// False while the read is still pending (when not waiting) or if it failed.
        /// </summary>
        internal bool GetOverlappedResult(IntPtr overlapped, ref UInt32 bytesRead, bool wait)
        {
            return WinUsb_GetOverlappedResult(winUsbHandle, overlapped, ref bytesRead, wait);
        }

        /// <summary>
        /// Cancels every read pending on the bulk IN pipe; each completes with an error.
        /// </summary>
        internal void AbortRead()
        {
            WinUsb_AbortPipe(winUsbHandle, deviceInfo.bulkInPipe);
        }

        /// <summary>
        /// A synchronous read on the bulk IN pipe that gives up after timeoutMs. Returns the bytes
        /// read, 0 on a timeout.
        /// </summary>
        internal UInt32 ReadWithTimeout(Byte[] buffer, UInt32 timeoutMs)
        {
            UInt32 bytesRead = 0;
            SetReadTimeout(timeoutMs);
            bool success = WinUsb_ReadPipe(winUsbHandle, deviceInfo.bulkInPipe, buffer, (UInt32)buffer.Length, ref bytesRead, IntPtr.Zero);
            // 0 is WinUSB's default: the overlapped reads of a capture never time out.
            SetReadTimeout(0);
            return success ? bytesRead : 0;
        }

        private void SetReadTimeout(UInt32 timeoutMs)
        {
            WinUsb_SetPipePolicy(winUsbHandle, deviceInfo.bulkInPipe, PIPE_TRANSFER_TIMEOUT, sizeof(UInt32), ref timeoutMs);
        }

        /// <summary>
        /// Frees whatever is open; with nothing open it calls no native code.
        /// </summary>
        internal void CloseDeviceHandle()
        {
            if (winUsbHandle != IntPtr.Zero)
            {
                WinUsb_Free(winUsbHandle);
                winUsbHandle = IntPtr.Zero;
            }
            if (deviceHandle != null)
            {
                deviceHandle.Dispose();
                deviceHandle = null;
            }
        }
    }
}
