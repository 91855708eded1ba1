// Stand-in for the USB driver and the boards and displays on it, which this machine lacks. The
// attached devices are the lines of a text file, read each time they are listed: the path in the
// environment variable SELBEFEN_BOARDS, else stubs/boards.txt under the current folder. One device
// a line, "bus:address kind id-string", kind being boot, prom or display. Each device keeps its
// memory, blank (0xFF) at first, for as long as the program runs, and answers BootloaderUsb's
// requests on it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace SelbeFen
{
    public class UsbDevice
    {
        private static readonly Dictionary<string, UsbDevice> devices_ = new Dictionary<string, UsbDevice>();

        private readonly string kind_;
        private readonly string id_str_;
        private readonly byte[] flash_;
        private readonly byte[] prom_;
        private int prom_end_;

        private UsbDevice(string kind, string id_str)
        {
            kind_ = kind;
            id_str_ = id_str;
            flash_ = blank(kind == "display" ? 256 * 1024 : 64 * 1024);
            prom_ = kind == "prom" ? blank(1024 * 1024) : null;
        }

        private static byte[] blank(int size)
        {
            return Enumerable.Repeat((byte)0xFF, size).ToArray();
        }

        /// <summary>
        /// The lines of the board file as location, kind and id string; malformed lines are skipped.
        /// </summary>
        private static List<Tuple<uint, string, string>> readBoards()
        {
            string path = Environment.GetEnvironmentVariable("SELBEFEN_BOARDS") ?? Path.Combine("stubs", "boards.txt");
            List<Tuple<uint, string, string>> boards = new List<Tuple<uint, string, string>>();
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                string[] parts = line.Trim().Split(new char[] { ' ' }, 3);
                string[] location = parts[0].Split(':');
                ushort bus, address;
                if (parts.Length == 3 && location.Length == 2 && ushort.TryParse(location[0], out bus) && ushort.TryParse(location[1], out address))
                {
                    boards.Add(Tuple.Create(UsbLocation.makeLocation(bus, address), parts[1], parts[2].Trim()));
                }
            }
            return boards;
        }

        public static List<uint> listDevices(params string[] kinds)
        {
            return readBoards().Where(board => kinds.Contains(board.Item2)).Select(board => board.Item1).ToList();
        }

        /// <summary>
        /// The attached device at that location, or null.
        /// </summary>
        public static UsbDevice openDevice(uint location)
        {
            foreach (Tuple<uint, string, string> board in readBoards().Where(board => board.Item1 == location))
            {
                lock (devices_)
                {
                    string key = board.Item2 + " " + board.Item3;
                    if (!devices_.ContainsKey(key))
                    {
                        devices_[key] = new UsbDevice(board.Item2, board.Item3);
                    }
                    return devices_[key];
                }
            }
            return null;
        }

        private bool hasApp()
        {
            return flash_.Any(b => b != 0xFF);
        }

        /// <summary>
        /// Carries out a request and returns its reply, or null when the device refuses it.
        /// </summary>
        public byte[] request(byte code, uint value, byte[] data)
        {
            lock (this)
            {
                byte[] memory = code == BootloaderUsb.REQUEST_ERASE_EXTERNAL || code == BootloaderUsb.REQUEST_WRITE_EXTERNAL
                        || code == BootloaderUsb.REQUEST_CRC_EXTERNAL ? prom_ : flash_;
                if (memory == null)
                {
                    return null;
                }
                switch (code)
                {
                    case BootloaderUsb.REQUEST_INFO:
                        byte flags = (byte)((hasApp() ? BootloaderUsb.INFO_APP : 0) | (prom_ != null ? BootloaderUsb.INFO_PROM : 0)
                                | (kind_ == "display" ? BootloaderUsb.INFO_ENCRYPTED : 0));
                        byte[] version = kind_ == "display" ? new byte[2] : new byte[] { 2, 4 };
                        uint crc = prom_ != null ? BootloaderUsb.crc32(prom_, prom_end_) : 0;
                        return new byte[] { flags }.Concat(version).Concat(BitConverter.GetBytes(crc))
                                .Concat(Encoding.ASCII.GetBytes(id_str_)).ToArray();
                    case BootloaderUsb.REQUEST_ERASE_INTERNAL:
                    case BootloaderUsb.REQUEST_ERASE_EXTERNAL:
                        blank(memory.Length).CopyTo(memory, 0);
                        prom_end_ = memory == prom_ ? 0 : prom_end_;
                        return new byte[0];
                    case BootloaderUsb.REQUEST_WRITE_INTERNAL:
                    case BootloaderUsb.REQUEST_WRITE_EXTERNAL:
                        if (value + data.Length > memory.Length)
                        {
                            return null;
                        }
                        Thread.Sleep(1);
                        data.CopyTo(memory, value);
                        prom_end_ = memory == prom_ ? Math.Max(prom_end_, (int)value + data.Length) : prom_end_;
                        return new byte[0];
                    case BootloaderUsb.REQUEST_CRC_EXTERNAL:
                        return value > memory.Length ? null : BitConverter.GetBytes(BootloaderUsb.crc32(memory, (int)value));
                    case BootloaderUsb.REQUEST_RUN:
                        return hasApp() ? new byte[0] : null;
                }
                return null;
            }
        }
    }
}
