/*
 * Wraps the SetupAPI and user32 calls that find a device interface by class GUID, register a
 * window for that class's arrival and removal notices, and match incoming WM_DEVICECHANGE messages
 * to a stored path. FindDeviceFromGuid enumerates present interfaces and returns a path, and
 * RegisterForDeviceNotifications hands a DEV_BROADCAST_DEVICEINTERFACE filter to the window.
 * DeviceNameMatch reads the broadcast structure behind a message's LParam. The handle returned by
 * registration is kept by the caller and passed back to StopReceivingDeviceNotifications.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace WinUSBInterfaceNamespace
{
    internal sealed class DeviceManagement
    {

        #region DLL Imports
        /// <summary>
        /// With a window handle as recipient, matching notices arrive as WM_DEVICECHANGE messages
        /// in that window's WndProc; the call returns zero on failure.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern IntPtr RegisterDeviceNotification(
            IntPtr hRecipient,
            IntPtr NotificationFilter,
            Int32 Flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern Int32 SetupDiCreateDeviceInfoList(
            ref System.Guid ClassGuid,
            Int32 hwndParent);

        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern Int32 SetupDiDestroyDeviceInfoList(
            IntPtr DeviceInfoSet);

        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern Boolean SetupDiEnumDeviceInterfaces(
            IntPtr DeviceInfoSet,
            IntPtr DeviceInfoData,
            ref System.Guid InterfaceClassGuid,
            Int32 MemberIndex,
            ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData);

        /// <summary>
        /// Returns the set of devices that FindDeviceFromGuid enumerates and frees with
        /// SetupDiDestroyDeviceInfoList.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern IntPtr SetupDiGetClassDevs(
            ref System.Guid ClassGuid,
            [MarshalAs(UnmanagedType.LPTStr)] String Enumerator,
            IntPtr hwndParent,
            Int32 Flags);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern Boolean SetupDiGetDeviceInterfaceDetail(
            IntPtr DeviceInfoSet,
            ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData,
            IntPtr DeviceInterfaceDetailData,
            Int32 DeviceInterfaceDetailDataSize,
            ref Int32 RequiredSize,
            IntPtr DeviceInfoData);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern Boolean UnregisterDeviceNotification(
            IntPtr Handle);
        #endregion

        // internal Constants
        internal const Int32 DBT_DEVICEARRIVAL = 0x8000;
        internal const Int32 DBT_DEVICEREMOVECOMPLETE = 0x8004;
        internal const Int32 DBT_DEVTYP_DEVICEINTERFACE = 0x05;
        internal const Int32 DBT_DEVTYP_HANDLE = 6;
        internal const Int32 DEVICE_NOTIFY_ALL_INTERFACE_CLASSES = 0x04;
        internal const Int32 DEVICE_NOTIFY_SERVICE_HANDLE = 1;
        internal const Int32 DEVICE_NOTIFY_WINDOW_HANDLE = 0;
        internal const Int32 WM_DEVICECHANGE = 0x0219;
        /// <summary>
        /// The two flags are OR'ed to list only present devices that expose an interface of the
        /// given class.
        /// </summary>
        internal const Int16 DIGCF_PRESENT = 2;
        internal const Int16 DIGCF_DEVICEINTERFACE = 16;


        /// <summary>
        /// Read layout: the name is a fixed char array, so the characters after the header can be
        /// copied out of the message.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        internal class DEV_BROADCAST_DEVICEINTERFACE_1
        {
            internal Int32 dbcc_size;
            internal Int32 dbcc_devicetype;
            internal Int32 dbcc_reserved;
            /// <summary>
            /// The GUID is read as 16 raw bytes and never used by the matching code.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16, ArraySubType = UnmanagedType.U1)]
            private byte[] dbcc_classguid;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 255)]
            internal char[] dbcc_name;
        }

        /// <summary>
        /// Registration layout: it carries a real Guid, and the Int16 only reserves room for the
        /// start of the name.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class DEV_BROADCAST_DEVICEINTERFACE
        {
            internal Int32 dbcc_size;
            internal Int32 dbcc_devicetype;
            internal Int32 dbcc_reserved;
            internal System.Guid dbcc_classguid;
            internal Int16 dbcc_name;
        }

        /// <summary>
        /// Common prefix of every broadcast, read first to learn the type and total size before
        /// reading further.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class DEV_BROADCAST_HDR
        {
            internal Int32 dbch_size;
            internal Int32 dbch_devicetype;
            internal Int32 dbch_reserved;
        }

        internal bool DeviceNameMatch(Message m, String mydevicePathName)
        {
            int devNameLength;
            DEV_BROADCAST_DEVICEINTERFACE_1 devBroadcastDeviceInterface1 = new DEV_BROADCAST_DEVICEINTERFACE_1();
            DEV_BROADCAST_HDR devBroadcastHeader = new DEV_BROADCAST_HDR();
            // Only the header is copied at this point, so broadcasts of other device types are
            // rejected without reading the name.
            Marshal.PtrToStructure(m.LParam, devBroadcastHeader);
            if (devBroadcastHeader.dbch_devicetype == DBT_DEVTYP_DEVICEINTERFACE)
            {
                // Converts the byte size to a character count; a dbch_size of 132 gives (132 - 32)
                // / 2 = 50 characters and an array of 51.
                devNameLength = (devBroadcastHeader.dbch_size - 32) / 2;
                devBroadcastDeviceInterface1.dbcc_name = new char[devNameLength + 1];
                Marshal.PtrToStructure(m.LParam, devBroadcastDeviceInterface1);
                string currentDevicePath = new string(devBroadcastDeviceInterface1.dbcc_name, 0, devNameLength);
                // The comparison ignores case, and a zero result means the paths are equal.
                if (0 == string.Compare(currentDevicePath, mydevicePathName, true))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// cbSize has to be filled in before each enumeration call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct SP_DEVICE_INTERFACE_DATA
        {
            internal Int32 cbSize;
            internal System.Guid InterfaceClassGuid;
            internal Int32 Flags;
            internal IntPtr Reserved;
        }


        [StructLayout(LayoutKind.Sequential)]
        internal struct SP_DEVICE_INTERFACE_DETAIL_DATA
        {
            internal Int32 cbSize;
            internal String DevicePath;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct SP_DEVINFO_DATA
        {
            internal Int32 cbSize;
            internal System.Guid ClassGuid;
            internal Int32 DevInst;
            internal Int32 Reserved;
        }
    

    /// <summary>
    /// Walks member indexes from 0 until enumeration fails. Every interface found overwrites
    /// devicePathName, so the last one wins, and the result is true if at least one was seen.
    /// </summary>
    internal bool FindDeviceFromGuid(System.Guid myGuid, ref String devicePathName)
        {
            int bufferSize = 0;
            IntPtr deviceInfoTable = new IntPtr();
            Boolean myDeviceDetected = false;
            Boolean lastDevice = false;
            IntPtr pDevice = new IntPtr();
            int memberIndex = 0;
            Boolean success = new Boolean();
            SP_DEVICE_INTERFACE_DATA deviceInterfaceData = new SP_DEVICE_INTERFACE_DATA();
            deviceInfoTable = SetupDiGetClassDevs(ref myGuid, null, (IntPtr)0, DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);
            //enumerate through all devices in Set

            myDeviceDetected = false;
            memberIndex = 0;
            do
            {
                // Set on every pass, since the API checks this field on each call.
                deviceInterfaceData.cbSize = Marshal.SizeOf(deviceInterfaceData);
                success = SetupDiEnumDeviceInterfaces
                    (deviceInfoTable,
                    (IntPtr)0,//No extra Device information
                    ref myGuid,//My GUID
                    memberIndex,//The member index of device
                    ref deviceInterfaceData);//Get information here :)

                if (!(success)) //no more devices in this set, exit
                {
                    lastDevice = true;
                }
                else
                {
                    //first call only gets the required buffer size
                    SetupDiGetDeviceInterfaceDetail
                        (deviceInfoTable,
                        ref deviceInterfaceData,
                        IntPtr.Zero,
                        0,
                        ref bufferSize,
                        IntPtr.Zero);

                    // Sized from the first detail call, which only reports the required buffer
                    // size.
                    pDevice = Marshal.AllocHGlobal(bufferSize);
                    var detailDataSize = 0;
                    // The cbSize written into the detail structure must be the fixed size the API
                    // expects for the process bitness, not the buffer size.
                    if (IntPtr.Size == 8)
                    {
                        detailDataSize = 8;
                    }
                    else
                    {
                        detailDataSize = 6;
                    }
                    Marshal.WriteInt32(pDevice, detailDataSize);
                    SetupDiGetDeviceInterfaceDetail
                        (deviceInfoTable,
                        ref deviceInterfaceData,
                        pDevice,
                        bufferSize,
                        ref bufferSize,
                        IntPtr.Zero);

                    //Convert the device path from unmanaged pointer to a string
                    IntPtr pDevicePathName = new IntPtr(pDevice.ToInt64() + 4);
                    // The path text starts right after the 4-byte cbSize field.
                    devicePathName = Marshal.PtrToStringAuto(pDevicePathName);
                    // Freed on every pass, so only the string copy outlives the loop.
                    Marshal.FreeHGlobal(pDevice);
                    myDeviceDetected = true;
                }
                memberIndex = memberIndex + 1;
            } while (!lastDevice);
            // Releases the device set whether or not a device was found.
            SetupDiDestroyDeviceInfoList(deviceInfoTable);
            return myDeviceDetected;
        }

        internal bool RegisterForDeviceNotifications(String devicePathName, IntPtr formHandle, Guid classGuid, ref IntPtr deviceNotificationHandle)
        {
            DEV_BROADCAST_DEVICEINTERFACE devBroadcastDeviceInterface = new DEV_BROADCAST_DEVICEINTERFACE();
            IntPtr devBroadcastDeviceInterfaceBuffer = new IntPtr();
            Int32 size = 0;
            // Marshalled size of the filter with the Int16 name placeholder, which is also written
            // into dbcc_size.
            size = Marshal.SizeOf(devBroadcastDeviceInterface);
            devBroadcastDeviceInterface.dbcc_size = size;
            devBroadcastDeviceInterface.dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE;
            devBroadcastDeviceInterface.dbcc_reserved = 0;
            devBroadcastDeviceInterface.dbcc_classguid = classGuid;
            devBroadcastDeviceInterfaceBuffer = Marshal.AllocHGlobal(size);
            Marshal.StructureToPtr(devBroadcastDeviceInterface, devBroadcastDeviceInterfaceBuffer, true);

            // Sends matching notices for the given interface class to the form's window.
            deviceNotificationHandle= RegisterDeviceNotification(formHandle, devBroadcastDeviceInterfaceBuffer, DEVICE_NOTIFY_WINDOW_HANDLE);
            Marshal.PtrToStructure(devBroadcastDeviceInterfaceBuffer, devBroadcastDeviceInterface);
            // The filter buffer is freed right after the call.
            Marshal.FreeHGlobal(devBroadcastDeviceInterfaceBuffer);

            // A zero handle means registration failed.
            if (deviceNotificationHandle == IntPtr.Zero)
                return false;
            return true;

        }

        /// <summary>
        /// Takes the handle returned by RegisterForDeviceNotifications.
        /// </summary>
        internal void StopReceivingDeviceNotifications(IntPtr deviceNotificationHandle)
        {
            UnregisterDeviceNotification(deviceNotificationHandle);
        }

        }

    }
