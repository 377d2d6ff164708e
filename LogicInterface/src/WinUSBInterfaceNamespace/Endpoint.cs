namespace WinUSBInterfaceNamespace
{
    /// <summary>
    /// One pipe of the device's interface, as WinUsb_QueryPipe reports it.
    /// </summary>
    public class Endpoint
    {
        public WinUsbDevice.USBD_PIPE_TYPE type;
        /// <summary>
        /// The endpoint number, without the direction bit.
        /// </summary>
        public byte address;
        public EndpointDirection direction;
        public ushort size;

        public override string ToString()
        {
            return "Endpoint " + address + " " + direction + ", " + type + ", " + size + " bytes";
        }
    }
}
