using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace SelbeFen
{
    /// <summary>
    /// The boards' bootloader: internal flash programmed from Intel HEX (.hex) files, and on boards
    /// with an external PROM, the PROM from .mcs files (the same format), checked by CRC32.
    /// </summary>
    public class BootloaderUsb
    {
        // Requests that the bootloader answers; a refused request has no reply.
        public const byte REQUEST_INFO = 0;
        public const byte REQUEST_ERASE_INTERNAL = 1;
        public const byte REQUEST_ERASE_EXTERNAL = 2;
        public const byte REQUEST_WRITE_INTERNAL = 3;
        public const byte REQUEST_WRITE_EXTERNAL = 4;
        public const byte REQUEST_CRC_EXTERNAL = 5;
        public const byte REQUEST_RUN = 6;

        // Flags in the first byte of the info reply, followed by the bootloader version (major,
        // minor), the PROM's CRC32 (little endian) and the id string.
        public const byte INFO_APP = 1;
        public const byte INFO_PROM = 2;
        public const byte INFO_ENCRYPTED = 4;

        private const int BLOCK_SIZE = 256;

        private uint location_;
        private UsbDevice device_;
        private volatile uint progress_;
        private volatile bool stop_;

        /// <summary>
        /// The locations of the attached boards and displays.
        /// </summary>
        public static List<uint> listDevices()
        {
            return UsbDevice.listDevices("boot", "prom", "display");
        }

        /// <summary>
        /// The Boot, App, Id String and CRC32 columns of a device's row, or null when it cannot
        /// be read. Boot is "N/A" for a display, and CRC32 is empty but for a board with a PROM.
        /// </summary>
        public static string[] readRow(uint location)
        {
            BootloaderUsb dev = new BootloaderUsb();
            dev.setLocation(location);
            byte[] info = dev.openDevice() ? dev.request(REQUEST_INFO, 0, null) : null;
            dev.closeDevice();
            if (info == null || info.Length < 7)
            {
                return null;
            }
            return new string[]
            {
                (info[0] & INFO_ENCRYPTED) != 0 ? "N/A" : info[1] + "." + info[2],
                (info[0] & INFO_APP) != 0 ? "Yes" : "No",
                Encoding.ASCII.GetString(info, 7, info.Length - 7),
                (info[0] & INFO_PROM) != 0 ? BitConverter.ToUInt32(info, 3).ToString("X8") : ""
            };
        }

        /// <summary>
        /// The standard CRC32 (reflected polynomial 0xEDB88320) of the first length bytes.
        /// </summary>
        public static uint crc32(byte[] data, int length)
        {
            uint crc = 0xFFFFFFFF;
            for (int i = 0; i < length; ++i)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; ++bit)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                }
            }
            return ~crc;
        }

        /// <summary>
        /// Reads an Intel HEX image (record types 00, 01, 02 and 04; others are skipped) with 0xFF
        /// in its gaps, from the file or from the first .hex in a .zip. Null when the file cannot
        /// be read, or a line is malformed or fails its checksum.
        /// </summary>
        private static byte[] readHex(String filename)
        {
            List<byte> image = new List<byte>();
            try
            {
                using (Stream file = File.OpenRead(filename))
                {
                    TextReader reader = new StreamReader(file);
                    if (filename.ToLower().EndsWith(".zip"))
                    {
                        reader = new StreamReader(new ZipArchive(file).Entries.First(entry => entry.FullName.ToLower().EndsWith(".hex")).Open());
                    }
                    int base_address = 0;
                    for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
                    {
                        line = line.Trim();
                        if (line.Length == 0)
                        {
                            continue;
                        }
                        if (line[0] != ':' || line.Length < 11 || line.Length % 2 == 0)
                        {
                            return null;
                        }
                        byte[] record = new byte[line.Length / 2];
                        byte sum = 0;
                        for (int i = 0; i < record.Length; ++i)
                        {
                            record[i] = Convert.ToByte(line.Substring(1 + 2 * i, 2), 16);
                            sum += record[i];
                        }
                        if (sum != 0 || record[0] != record.Length - 5)
                        {
                            return null;
                        }
                        int address = base_address + (record[1] << 8 | record[2]);
                        if (record[3] == 0)
                        {
                            while (image.Count < address + record[0])
                            {
                                image.Add(0xFF);
                            }
                            for (int i = 0; i < record[0]; ++i)
                            {
                                image[address + i] = record[4 + i];
                            }
                        }
                        else if (record[3] == 1)
                        {
                            break;
                        }
                        else if (record[3] == 2)
                        {
                            base_address = (record[4] << 8 | record[5]) << 4;
                        }
                        else if (record[3] == 4)
                        {
                            base_address = (record[4] << 8 | record[5]) << 16;
                        }
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
            return image.ToArray();
        }

        public void setLocation(uint location)
        {
            location_ = location;
        }
        public bool openDevice()
        {
            device_ = location_ != 0 ? UsbDevice.openDevice(location_) : null;
            return device_ != null;
        }
        public void closeDevice()
        {
            device_ = null;
        }

        /// <summary>
        /// Also withdraws a stop request, since each job starts with it.
        /// </summary>
        public void resetProgress()
        {
            progress_ = 0;
            stop_ = false;
        }
        public uint getProgress()
        {
            return progress_;
        }
        public void requestStop()
        {
            stop_ = true;
        }

        private byte[] request(byte code, uint value, byte[] data)
        {
            return device_ == null ? null : device_.request(code, value, data ?? new byte[0]);
        }

        private bool erase(byte code)
        {
            if (stop_ || request(code, 0, null) == null)
            {
                return false;
            }
            progress_ = 100;
            return true;
        }

        /// <summary>
        /// Erases the memory, then writes the image from address 0 in blocks, progress by bytes.
        /// </summary>
        private bool program(String filename, byte erase_code, byte write_code)
        {
            byte[] image = readHex(filename);
            if (image == null || !erase(erase_code))
            {
                return false;
            }
            progress_ = 0;
            for (int address = 0; address < image.Length; address += BLOCK_SIZE)
            {
                byte[] block = new byte[Math.Min(BLOCK_SIZE, image.Length - address)];
                Array.Copy(image, address, block, 0, block.Length);
                if (stop_ || request(write_code, (uint)address, block) == null)
                {
                    return false;
                }
                progress_ = (uint)((address + block.Length) * 100L / image.Length);
            }
            progress_ = 100;
            return true;
        }

        public bool eraseInternal()
        {
            return erase(REQUEST_ERASE_INTERNAL);
        }
        public bool eraseExternal()
        {
            return erase(REQUEST_ERASE_EXTERNAL);
        }
        public bool programInternal(String filename)
        {
            return program(filename, REQUEST_ERASE_INTERNAL, REQUEST_WRITE_INTERNAL);
        }
        public bool programExternal(String filename)
        {
            return program(filename, REQUEST_ERASE_EXTERNAL, REQUEST_WRITE_EXTERNAL);
        }

        /// <summary>
        /// Compares the CRC32 of the .mcs image with the PROM's CRC32 over the same length.
        /// </summary>
        public bool verifyExternal(String filename)
        {
            byte[] image = readHex(filename);
            byte[] reply = image == null || stop_ ? null : request(REQUEST_CRC_EXTERNAL, (uint)image.Length, null);
            if (reply == null || BitConverter.ToUInt32(reply, 0) != crc32(image, image.Length))
            {
                return false;
            }
            progress_ = 100;
            return true;
        }

        public bool runDevice()
        {
            return request(REQUEST_RUN, 0, null) != null;
        }
    }
}
