/*
 * Runs FormMain in-process against a temporary board file and checks its buttons, list columns and
 * status text from end to end. Each test calls open to write the device list and show the form,
 * and builds Intel HEX or .mcs images with hex. It then selects a row and clicks buttons through
 * click, which pumps the message loop until the job ends in Success or a Failed status. Helpers
 * find controls by name, and choose calls the private file dialog handler by reflection.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SelbeFen.Tests
{
    /// <summary>
    /// Drives FormMain as the program runs it, on a board file of each test's own. The stand-in
    /// keeps each device's memory by its kind and id string, so every test names its own devices.
    /// </summary>
    public class FormMainTests : IDisposable
    {
        /// <summary>
        /// A fresh random folder under the temp path for each test object; it holds the board file
        /// and every image, and Dispose deletes it.
        /// </summary>
        private readonly string dir_ = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        private FormMain form_;

        private void open(string boards)
        {
            File.WriteAllText(Path.Combine(dir_, "boards.txt"), boards);
            // Set before the form is built so that its device list reads this file; later edits to
            // the file change the devices it finds.
            Environment.SetEnvironmentVariable("SELBEFEN_BOARDS", Path.Combine(dir_, "boards.txt"));
            form_ = new FormMain();
            form_.Show();
        }

        public void Dispose()
        {
            form_.Dispose();
            Directory.Delete(dir_, true);
        }

        /// <summary>
        /// Searches child controls at any depth; a missing name throws, because index 0 of an empty
        /// result is taken.
        /// </summary>
        private T find<T>(string name) where T : Control
        {
            return (T)form_.Controls.Find(name, true)[0];
        }
        /// <summary>
        /// Null when no row has that location text, for example before a newly listed device shows
        /// up.
        /// </summary>
        private ListViewItem row(string location)
        {
            return find<ListView>("listDevices").Items.Cast<ListViewItem>().FirstOrDefault(item => item.Text == location);
        }
        /// <summary>
        /// Index 0 is the location, then Boot, App, Id String and CRC32, so 2 is App and 4 is
        /// CRC32.
        /// </summary>
        private string column(string location, int index)
        {
            return row(location).SubItems[index].Text;
        }

        private void pump(Func<bool> done)
        {
            // Each wait fails the test after 30 seconds; DoEvents lets the form's handlers and
            // timers run on this thread between checks.
            DateTime end = DateTime.Now.AddSeconds(30);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Application.DoEvents();
                Thread.Sleep(5);
            }
        }

        /// <summary>
        /// Clicks an enabled button and returns the job's last status once the buttons are
        /// enabled again; the tick that enables them may still show the status before it.
        /// </summary>
        private string click(string button)
        {
            // A disabled button ignores PerformClick, so this check makes a wrong state fail here
            // instead of timing out.
            Assert.True(find<Button>(button).Enabled, button);
            find<Button>(button).PerformClick();
            pump(() => find<Button>("btnErase").Enabled && finished());
            return find<TextBox>("txtStatus").Text;
        }
        private bool finished()
        {
            return find<TextBox>("txtStatus").Text == "Success" || find<TextBox>("txtStatus").Text.StartsWith("Failed");
        }

        /// <summary>
        /// Selects a row and sets the file to program, as Browse leaves it.
        /// </summary>
        private void select(string location, string filename)
        {
            row(location).Selected = true;
            find<Label>("lblFileName").Text = filename;
        }

        /// <summary>
        /// A file choice as the dialog's OK makes it.
        /// </summary>
        private void choose(string filename)
        {
            // Sets FileName on the private dialog and calls its private FileOk handler by
            // reflection, so no dialog is shown.
            OpenFileDialog dialog = (OpenFileDialog)typeof(FormMain).GetField("openFileDialog1", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form_);
            dialog.FileName = filename;
            typeof(FormMain).GetMethod("openFileDialog1_FileOk", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form_, new object[] { dialog, new CancelEventArgs() });
        }

        private static string record(int type, int address, byte[] data)
        {
            byte[] bytes = new byte[] { (byte)data.Length, (byte)(address >> 8), (byte)address, (byte)type }.Concat(data).ToArray();
            // The checksum is the two's complement of the byte sum: data 0x41 at address 0 gives
            // 01 00 00 00 41, whose sum is 0x42, so the line is :0100000041BE.
            return ":" + BitConverter.ToString(bytes).Replace("-", "") + ((byte)-bytes.Sum(b => b)).ToString("X2") + "\n";
        }

        /// <summary>
        /// Writes data from address 0 as an Intel HEX file, 16 bytes a line.
        /// </summary>
        private string hex(string name, byte[] data)
        {
            StringBuilder text = new StringBuilder();
            for (int address = 0; address < data.Length; address += 16)
            {
                // Record addresses keep only 16 bits, so at each 64 KiB boundary a type 04 record
                // sets the upper address; at 0x10000 it carries 00 01.
                if (address > 0 && address % 0x10000 == 0)
                {
                    text.Append(record(4, 0, new byte[] { 0, (byte)(address >> 16) }));
                }
                // The last line is shorter when the length is not a multiple of 16; the 21 bytes
                // of app_ give lines of 16 and 5.
                text.Append(record(0, address, new ArraySegment<byte>(data, address, Math.Min(16, data.Length - address)).ToArray()));
            }
            File.WriteAllText(Path.Combine(dir_, name), text + record(1, 0, new byte[0]));
            return Path.Combine(dir_, name);
        }

        private static readonly byte[] app_ = Encoding.ASCII.GetBytes("123456789 application");

        [Fact]
        public void erasesInternalFlash()
        {
            open("1:2 boot erase board\n");
            select("1:2", hex("app.hex", app_));
            Assert.Equal("Success", click("btnProgram"));
            // App reads Yes once any flash byte differs from 0xFF.
            Assert.Equal("Yes", column("1:2", 2));
            Assert.Equal("Success", click("btnErase"));
            Assert.Equal("No", column("1:2", 2));
        }

        [Fact]
        public void programsInternalFlashAndAutoRunsApp()
        {
            open("1:2 boot program board\n");
            select("1:2", hex("app.hex", app_));
            Assert.Equal("Success", click("btnProgram"));
            Assert.Equal("Yes", column("1:2", 2));
            // A blank image leaves no app to run after it.
            select("1:2", hex("blank.hex", new byte[] { 0xFF, 0xFF }));
            // Programming succeeds; only the run after it is refused, because the flash is still
            // all 0xFF.
            Assert.Equal("Failed to run app...", click("btnProgram"));
        }

        [Fact]
        public void runsApp()
        {
            open("1:2 boot run board\n");
            find<CheckBox>("cbAutoRunApp").Checked = false;
            select("1:2", hex("app.hex", app_));
            Assert.Equal("Success", click("btnProgram"));
            Assert.Equal("Success", click("btnRunApp"));
        }

        [Fact]
        public void programsAndVerifiesProm()
        {
            open("1:3 prom verify board\n");
            find<CheckBox>("cbAutoRunApp").Checked = false;
            // Nothing has been written to the PROM yet, and the CRC32 over zero bytes is 00000000.
            Assert.Equal("00000000", column("1:3", 4));
            select("1:3", hex("prom.mcs", Encoding.ASCII.GetBytes("123456789")));
            Assert.Equal("Success", click("btnProgram"));
            // CBF43926 is the standard CRC32 check value for the ASCII digits 123456789, the nine
            // bytes written here.
            Assert.Equal("CBF43926", column("1:3", 4));
            Assert.Equal("No", column("1:3", 2));
            Assert.Equal("Success", click("btnVerify"));
            // The PROM is erased, and with it the CRC32 of what was written.
            Assert.Equal("Success", click("btnErase"));
            Assert.Equal("00000000", column("1:3", 4));
        }

        [Fact]
        public void programsDisplayFromZip()
        {
            open("2:5 display zip display\n");
            // A display shows N/A for Boot because its info reply sets the encrypted flag.
            Assert.Equal("N/A", column("2:5", 1));
            string zip = Path.Combine(dir_, "image.zip");
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                // A non-.hex entry comes first, so the reader must skip it and take the first .hex
                // entry.
                archive.CreateEntryFromFile(hex("notes.txt", new byte[] { 0 }), "notes.txt");
                archive.CreateEntryFromFile(hex("image.hex", app_), "image.hex");
            }
            select("2:5", zip);
            Assert.Equal("Success", click("btnProgram"));
            Assert.Equal("Yes", column("2:5", 2));
        }

        [Fact]
        public void stopsLongProgram()
        {
            open("1:3 prom stop board\n");
            // 1 MiB fills the PROM in 4096 blocks of 256 bytes, and each write sleeps at least a
            // millisecond, so the job lasts long enough to be stopped.
            select("1:3", hex("big.mcs", Enumerable.Range(0, 1024 * 1024).Select(i => (byte)i).ToArray()));
            find<Button>("btnProgram").PerformClick();
            // Progress above 0 means the write loop has begun, past the erase.
            pump(() => find<TextBox>("txtStatus").Text == "Programming..." && find<ProgressBar>("progressBar1").Value > 0);
            find<Button>("btnStop").PerformClick();
            pump(() => find<Button>("btnErase").Enabled && finished());
            Assert.Equal("Failed to program device...", find<TextBox>("txtStatus").Text);
            Assert.NotEqual("Yes", column("1:3", 2));
        }

        [Fact]
        public void failsJobsThatCannotBeDone()
        {
            open("1:2 boot error board\n1:3 prom error prom board\n");
            find<CheckBox>("cbAutoRunApp").Checked = false;
            // The file is selected before it exists; it is read only when the job runs.
            select("1:2", Path.Combine(dir_, "bad.hex"));
            // The first record's checksum is 41BF where 41BE is due, so readHex returns null and
            // the job fails before erasing or writing anything.
            File.WriteAllText(Path.Combine(dir_, "bad.hex"), ":0100000041BF\n:00000001FF\n");
            Assert.Equal("Failed to program device...", click("btnProgram"));
            Assert.Equal("Failed to run app...", click("btnRunApp"));

            select("1:3", hex("prom.mcs", app_));
            Assert.Equal("Success", click("btnProgram"));
            // Same length as app_ with only the last letter changed, so the CRC32 over the PROM's
            // first 21 bytes differs.
            find<Label>("lblFileName").Text = hex("other.mcs", Encoding.ASCII.GetBytes("123456789 applicatioN"));
            Assert.Equal("Failed to verify device...", click("btnVerify"));

            row("1:3").Selected = false;
            find<Button>("btnErase").PerformClick();
            pump(() => find<TextBox>("txtStatus").Text == "No device selected");
        }

        [Fact]
        public void browseKeepsEachBoardsFile()
        {
            open("1:2 boot browse board\n1:3 prom browse prom board\n");
            row("1:2").Selected = true;
            // Each row keeps the file chosen while it was selected, and a row with none shows an
            // empty name.
            choose(Path.Combine(dir_, "a.hex"));
            row("1:3").Selected = true;
            Assert.Equal("", find<Label>("lblFileName").Text);
            choose(Path.Combine(dir_, "b.mcs"));
            row("1:2").Selected = true;
            Assert.Equal(Path.Combine(dir_, "a.hex"), find<Label>("lblFileName").Text);
            row("1:3").Selected = true;
            Assert.Equal(Path.Combine(dir_, "b.mcs"), find<Label>("lblFileName").Text);
        }

        [Fact]
        public void listFollowsPluggedDevicesAndAutoPrograms()
        {
            open("1:2 boot list board\n2:5 display list display\n");
            // Boot shows the version 2.4 from the info reply, and CRC32 is empty for a board
            // without a PROM.
            Assert.Equal(new string[] { "1:2", "2.4", "No", "list board", "" }, row("1:2").SubItems.Cast<ListViewItem.ListViewSubItem>().Select(item => item.Text));
            Assert.Equal("N/A", column("2:5", 1));

            row("2:5").Selected = false;
            find<CheckBox>("cbAutoProgram").Checked = true;
            choose(hex("app.hex", app_));
            // Adding a line plugs in a device; with auto program on and a file chosen, the form
            // should select the new row and program it.
            File.AppendAllText(Path.Combine(dir_, "boards.txt"), "3:7 boot plugged board\n");
            pump(() => row("3:7") != null && row("3:7").Selected && find<Button>("btnErase").Enabled && finished());
            Assert.Equal("Success", find<TextBox>("txtStatus").Text);
            Assert.Equal("Yes", column("3:7", 2));

            File.WriteAllText(Path.Combine(dir_, "boards.txt"), "1:2 boot list board\n");
            pump(() => find<ListView>("listDevices").Items.Count == 1);
            Assert.NotNull(row("1:2"));
        }
    }
}
