using System;

namespace SelbeFen
{
    /// <summary>
    /// The display's encrypted bootloader. Its images are encrypted by their maker and are sent
    /// as they are, so it shares the board's transfers and only names them for the display.
    /// </summary>
    public class BootloaderDisplay : BootloaderUsb
    {
        public BootloaderDisplay(uint location)
        {
            setLocation(location);
        }

        public bool eraseDevice()
        {
            return eraseInternal();
        }

        /// <summary>
        /// Takes a .hex file, or a .zip that holds one.
        /// </summary>
        public bool programDevice(String filename)
        {
            return programInternal(filename);
        }
    }
}
