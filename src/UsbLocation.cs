namespace SelbeFen
{
    /// <summary>
    /// A device's place on the USB, its bus and address packed into one uint; 0 is no device.
    /// </summary>
    public static class UsbLocation
    {
        public static uint makeLocation(ushort bus, ushort address)
        {
            return ((uint)bus << 16) | address;
        }
        public static ushort getBus(uint location)
        {
            return (ushort)(location >> 16);
        }
        public static ushort getAddress(uint location)
        {
            return (ushort)location;
        }
    }
}
