using HexFileHelperNamespace;
using Microsoft.Win32.SafeHandles;

namespace WinUSBInterfaceNamespace
{
    // 
    //    USB endpoint direction, in Windows this is defined by MSB of endpoint address.
    // 
   public enum EndpointDirection { IN, OUT };
    
}
