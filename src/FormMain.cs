/*
 * Lists USB bootloader devices and runs erase, program, verify and run-app jobs on the selected
 * one. A 50 ms timer keeps the rows in step with the bus, copies the job's status and progress
 * into the form, and, once a job ends, re-reads that device's row and turns the buttons back on.
 * The button handlers route by the selected row: "N/A" in the Boot column picks the Encrypted job
 * variant, a chosen file ending in ".mcs" picks the External variant, and anything else picks the
 * Internal variant. DeviceThreads runs at most one job on a background thread. The job thread
 * writes fields that the timer reads later, such as the status text and a finished flag.
 * map_filenames_ remembers which file was chosen for each device Id String.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using System.ComponentModel;



namespace SelbeFen
{
    public partial class FormMain : Form
    {
        /// <summary>
        /// Maps a device Id String (subitem 3) to the file last chosen for it. Key "" holds a file
        /// picked while no device was selected, and the next device that gets selected claims it.
        /// </summary>
        private readonly Dictionary<string, string> map_filenames_;


        /// <summary>
        /// Disposed by the form's Dispose(bool) after the base form and its components have been
        /// disposed.
        /// </summary>
        private readonly DeviceThreads device_thread_;

        public FormMain()
        {
            InitializeComponent();

            map_filenames_ = new Dictionary<string, string>();
            device_thread_ = new DeviceThreads();
        }

        /// <summary>
        /// Clears the "FileName" placeholder, sets the buttons, fills the list once, and only then
        /// starts the timer, so polling begins from a filled list.
        /// </summary>
        private void FormMain_Load(object sender, EventArgs e)
        {
            lblFileName.Text = "";
            enableButtons();

            // auto_select is true here whatever the checkbox says. Because the label was just
            // cleared, Auto Program cannot start a job at load.
            refreshList(true, true);
            timerUsb.Enabled = true;
        }

        private void timerUsb_Tick(object sender, EventArgs e)
        {
            // Without force, existing rows are left as read. New devices are selected only while
            // Auto Select is checked.
            refreshList(cbAutoSelect.Checked, false);
            txtStatus.Text = device_thread_.getStatus();

            // While a job runs, only the progress bar moves. getJustFinished clears its flag, so
            // the final progress, the row re-read and the button re-enable happen on a single tick
            // after each job.
            if (device_thread_.threadRunning())
            {
                progressBar1.Value = (int)device_thread_.getProgress();
            }
            else if (device_thread_.getJustFinished())
            {
                progressBar1.Value = (int)device_thread_.getProgress();
                uint location = device_thread_.getLocation();
                // Rebuilds the "bus:address" text that refreshList used as the row text, so the
                // job's device row can be found and re-read to show its state after the job.
                string loc_str = UsbLocation.getBus(location) + ":" + UsbLocation.getAddress(location);
                for (int i = 0; i < listDevices.Items.Count; ++i)
                {
                    if (listDevices.Items[i].Text == loc_str)
                    {
                        refreshListItem(listDevices.Items, i, true);
                    }
                }
                enableButtons();
            }
        }
        /// <summary>
        /// Verify is offered only when a selected row has a non-empty CRC32 column (subitem 4) and
        /// the file ends in ".mcs", compared in lower case. startVerifyExternal is the only verify
        /// path.
        /// </summary>
        private void enableButtonVerify()
        {
            if (listDevices.SelectedIndices.Count > 0 && listDevices.SelectedItems[0].SubItems.Count > 4
                    && listDevices.SelectedItems[0].SubItems[4].Text.Length > 0
                    && lblFileName.Text.ToLower().EndsWith(".mcs"))
            {
                btnVerify.Enabled = true;
            }
            else
            {
                btnVerify.Enabled = false;
            }
        }
        /// <summary>
        /// Runs before every job start. Stop stays enabled, and the timer tick calls enableButtons
        /// once the job has finished.
        /// </summary>
        private void disableButtons()
        {
            btnBrowse.Enabled = false;
            btnErase.Enabled = false;
            btnProgram.Enabled = false;
            btnVerify.Enabled = false;
            btnRunApp.Enabled = false;
        }
        private void enableButtons()
        {
            btnBrowse.Enabled = true;
            btnErase.Enabled = true;
            btnProgram.Enabled = true;
            // Verify keeps its own row and file conditions instead of being enabled
            // unconditionally.
            enableButtonVerify();
            btnRunApp.Enabled = true;
        }

        /// <summary>
        /// Parses row text "bus:address" back into a packed location. For example, "3:12" gives
        /// UsbLocation.makeLocation(3, 12). A colon with nothing before or after it, or no colon at
        /// all, gives 0. Convert.ToUInt16 throws on a part that is not numeric or is above 65535.
        /// </summary>
        private uint locationFromString(string str)
        {
            int i = str.IndexOf(":");
            if (i > 0 && i < str.Length - 1)
            {
                ushort bus = Convert.ToUInt16(str.Substring(0, i));
                ushort adr = Convert.ToUInt16(str.Substring(i + 1));
                return UsbLocation.makeLocation(bus, adr);
            }
            return 0;
        }

        /// <summary>
        /// Adds a row for each device that has appeared and removes the rows of those that are
        /// gone; force re-reads every row. With auto_select an added row is selected, and with
        /// Auto Program as well, that device is programmed with its file unless a job runs.
        /// </summary>
        private void refreshList(bool auto_select, bool force)
        {
            // This is the set of locations now on the bus. Matching rows remove their entries from
            // it, so whatever is left afterwards belongs to new devices.
            List<uint> locations = BootloaderUsb.listDevices();
            // Walks backwards so that RemoveAt does not shift rows that have not been visited yet.
            for (int i = listDevices.Items.Count - 1; i >= 0; --i)
            {
                // List.Remove takes out one matching entry and reports whether it found one. A row
                // whose location is no longer present is deleted.
                if (!locations.Remove(locationFromString(listDevices.Items[i].Text)))
                {
                    listDevices.Items.RemoveAt(i);
                }
                else if (force)
                {
                    refreshListItem(listDevices.Items, i, true);
                }
            }
            foreach (uint location in locations)
            {
                // With Sorting set to Ascending, the new item may not land at the end, so
                // item.Index is used instead of assuming the last position.
                ListViewItem item = listDevices.Items.Add(UsbLocation.getBus(location) + ":" + UsbLocation.getAddress(location));
                refreshListItem(listDevices.Items, item.Index, true);
                if (auto_select)
                {
                    item.Selected = true;
                    // Auto Program needs a chosen file and an idle job thread. Once one new device
                    // has started a job, later new devices in the same pass are skipped while that
                    // job is alive.
                    if (cbAutoProgram.Checked && lblFileName.Text.Length > 0 && !device_thread_.threadRunning())
                    {
                        btnProgram_Click(this, EventArgs.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// Fills the Boot, App, Id String and CRC32 columns of a row from its device; a row
        /// already filled is left as it is unless force.
        /// </summary>
        private void refreshListItem(ListView.ListViewItemCollection items, int index, bool force)
        {
            // Reads the device only when forced or when the row lacks its four data columns (fewer
            // than five subitems). Otherwise row stays null and the loop does nothing.
            string[] row = (force || items[index].SubItems.Count < 5) ? BootloaderUsb.readRow(locationFromString(items[index].Text)) : null;
            for (int i = 0; row != null && i < row.Length; ++i)
            {
                // Value i of the read row goes to subitem i+1, because subitem 0 holds the
                // location text. Existing subitems are overwritten, missing ones are appended, and
                // extra ones are left untouched.
                if (items[index].SubItems.Count > i + 1)
                {
                    items[index].SubItems[i + 1].Text = row[i];
                }
                else
                {
                    items[index].SubItems.Add(row[i]);
                }
            }
        }

        private void listDevices_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Fills selected rows lazily, without force, so an already-read row is not read again.
            for (int i = 0; i < listDevices.SelectedIndices.Count; ++i)
            {
                refreshListItem(listDevices.Items, listDevices.SelectedIndices[i], false);
            }

            string filename = "";
            if (listDevices.SelectedIndices.Count > 0)
            {
                int index = listDevices.SelectedIndices[0];
                if (listDevices.Items[index].SubItems.Count > 3)
                {
                    string id_str = listDevices.Items[index].SubItems[3].Text;
                    if (map_filenames_.ContainsKey(id_str))
                    {
                        filename = map_filenames_[id_str];
                    }
                    else if (map_filenames_.ContainsKey(""))
                    {
                        // A file picked with no selection moves to this device. For example, {"":
                        // "a.hex"} becomes {"": "", "X": "a.hex"} when a device with Id "X" is
                        // selected, so later unknown devices get an empty label.
                        filename = map_filenames_[""];
                        if (filename.Length > 0)
                        {
                            map_filenames_[""] = "";
                            map_filenames_[id_str] = filename;
                        }
                    }
                }
            }
            // Empty when nothing is selected or nothing is remembered. Setting the text raises
            // lblFileName_TextChanged, which updates Verify.
            lblFileName.Text = filename;
        }

        private void cbAutoSelect_CheckedChanged(object sender, EventArgs e)
        {
            // Auto Program only acts on a device that refreshList has just auto-selected, so it is
            // offered only alongside Auto Select.
            cbAutoProgram.Enabled = cbAutoSelect.Checked;
        }

        /// <summary>
        /// Builds the file filter from the selected row. A Boot column of "N/A" offers hex or zip,
        /// with zip preselected because FilterIndex counts from 1. A non-empty CRC32 column adds
        /// mcs. With no selection, every type is offered.
        /// </summary>
        private void configureOpenFileDialog()
        {
            if (listDevices.SelectedIndices.Count > 0)
            {
                if (listDevices.SelectedItems[0].SubItems.Count > 1
                        && listDevices.SelectedItems[0].SubItems[1].Text.Length > 0
                        && listDevices.SelectedItems[0].SubItems[1].Text == "N/A")
                {
                    openFileDialog1.Filter = "Hex files|*.hex|Zip files|*.zip";
                    openFileDialog1.FilterIndex = 2;
                }
                else if (listDevices.SelectedItems[0].SubItems.Count > 4
                        && listDevices.SelectedItems[0].SubItems[4].Text.Length > 0)
                {
                    openFileDialog1.Filter = "Hex files|*.hex|Prom files|*.mcs|All files|*.*";
                    openFileDialog1.FilterIndex = 1;
                }
                else
                {
                    openFileDialog1.Filter = "Hex files|*.hex|All files|*.*";
                    openFileDialog1.FilterIndex = 1;
                }
            }
            else
            {
                openFileDialog1.Filter = "Hex files|*.hex|Prom files|*.mcs|Zip files|*.zip|All files|*.*";
                openFileDialog1.FilterIndex = 1;
            }
        }

        private void btnBrowse_Click(object sender, EventArgs e)
        {
            configureOpenFileDialog();
            // The chosen path is handled in openFileDialog1_FileOk, so the return value is not
            // needed here.
            openFileDialog1.ShowDialog();
        }

        private void btnErase_Click(object sender, EventArgs e)
        {
            if (listDevices.SelectedIndices.Count > 0)
            {
                for (int i = 0; i < listDevices.SelectedIndices.Count; ++i)
                {
                    disableButtons();
                    // The "N/A" test needs more than three subitems, while the mcs choice depends
                    // on the chosen file, not the row. With MultiSelect off, at most one row is
                    // selected.
                    if (listDevices.Items[listDevices.SelectedIndices[i]].SubItems.Count > 3 && listDevices.Items[listDevices.SelectedIndices[i]].SubItems[1].Text == "N/A")
                    {
                        device_thread_.startEraseEncrypted(locationFromString(listDevices.Items[listDevices.SelectedIndices[i]].SubItems[0].Text));
                    }
                    else if (lblFileName.Text.ToLower().EndsWith(".mcs"))
                    {
                        device_thread_.startEraseExternal(locationFromString(listDevices.Items[listDevices.SelectedIndices[i]].SubItems[0].Text));
                    }
                    else
                    {
                        device_thread_.startEraseInternal(locationFromString(listDevices.Items[listDevices.SelectedIndices[i]].SubItems[0].Text));
                    }
                }
            }
            else
            {
                // setStatus is ignored while a job runs, so this message never replaces a job's
                // status.
                device_thread_.setStatus("No device selected");
            }
        }

        private void btnProgram_Click(object sender, EventArgs e)
        {
            if (listDevices.SelectedIndices.Count > 0)
            {
                // With no file chosen, the dialog opens first. FileOk sets lblFileName before
                // ShowDialog returns OK, so the next check sees the new path. Cancelling abandons
                // the program request.
                if (lblFileName.Text.Length <= 0)
                {
                    configureOpenFileDialog();
                    if (openFileDialog1.ShowDialog() != DialogResult.OK)
                        return;
                }

                if (lblFileName.Text.Length > 0)
                {
                    for (int i = 0; i < listDevices.SelectedIndices.Count; ++i)
                    {
                        disableButtons();
                        if (listDevices.Items[listDevices.SelectedIndices[i]].SubItems.Count > 3 && listDevices.Items[listDevices.SelectedIndices[i]].SubItems[1].Text == "N/A")
                        {
                            // cbAutoRunApp is stored as run_after_ for the job thread, together
                            // with the location and file name.
                            device_thread_.startProgramEncrypted(locationFromString(listDevices.Items[listDevices.SelectedIndices[i]].SubItems[0].Text), lblFileName.Text, cbAutoRunApp.Checked);
                        }
                        else if (lblFileName.Text.ToLower().EndsWith(".mcs"))
                        {
                            device_thread_.startProgramExternal(locationFromString(listDevices.Items[listDevices.SelectedIndices[i]].SubItems[0].Text), lblFileName.Text, cbAutoRunApp.Checked);
                        }
                        else
                        {
                            device_thread_.startProgramInternal(locationFromString(listDevices.Items[listDevices.SelectedIndices[i]].SubItems[0].Text), lblFileName.Text, cbAutoRunApp.Checked);
                        }
                    }
                }
            }
            else
            {
                device_thread_.setStatus("No device selected");
            }
        }

        /// <summary>
        /// Verify acts only for ".mcs" files. Other files, or no file, start nothing and set no
        /// status.
        /// </summary>
        private void btnVerify_Click(object sender, EventArgs e)
        {
            if (listDevices.SelectedIndices.Count > 0)
            {
                if (lblFileName.Text.Length > 0)
                {
                    for (int i = 0; i < listDevices.SelectedIndices.Count; ++i)
                    {
                        if (lblFileName.Text.ToLower().EndsWith(".mcs"))
                        {
                            // Buttons are disabled only when a verify job is actually requested.
                            disableButtons();
                            device_thread_.startVerifyExternal(locationFromString(listDevices.Items[listDevices.SelectedIndices[i]].SubItems[0].Text), lblFileName.Text);
                        }
                    }
                }
            }
            else
            {
                device_thread_.setStatus("No device selected");
            }
        }

        private void btnRunApp_Click(object sender, EventArgs e)
        {
            if (listDevices.SelectedIndices.Count > 0)
            {
                for (int i = 0; i < listDevices.SelectedIndices.Count; ++i)
                {
                    disableButtons();
                    // Run App ignores the chosen file and routes only on the Boot "N/A" test.
                    if (listDevices.Items[listDevices.SelectedIndices[i]].SubItems.Count > 3 && listDevices.Items[listDevices.SelectedIndices[i]].SubItems[1].Text == "N/A")
                    {
                        device_thread_.startRunAppEncrypted(locationFromString(listDevices.Items[listDevices.SelectedIndices[i]].SubItems[0].Text));
                    }
                    else
                    {
                        device_thread_.startRunApp(locationFromString(listDevices.Items[listDevices.SelectedIndices[i]].SubItems[0].Text));
                    }
                }
            }
            else
            {
                device_thread_.setStatus("No device selected");
            }
        }

        private void btnStop_Click(object sender, EventArgs e)
        {
            // Only asks the job to stop. The buttons return when the timer sees the job finish.
            device_thread_.threadRequestStop();
        }

        private void openFileDialog1_FileOk(object sender, CancelEventArgs e)
        {
            // The path is remembered under the selected row's Id String. A selected row with an
            // empty or missing Id String gets only the label, not an entry in the map.
            if (listDevices.SelectedIndices.Count > 0)
            {
                int index = listDevices.SelectedIndices[0];
                if (listDevices.Items[index].SubItems.Count > 3)
                {
                    string id_str = listDevices.Items[index].SubItems[3].Text;
                    if (id_str.Length > 0)
                    {
                        map_filenames_[id_str] = openFileDialog1.FileName;
                    }
                }
            }
            else // no device selected
            {
                // Stored under "" until listDevices_SelectedIndexChanged hands it to the next
                // selected device.
                map_filenames_[""] = openFileDialog1.FileName;
            }

            lblFileName.Text = openFileDialog1.FileName;
        }

        private void lblFileName_TextChanged(object sender, EventArgs e)
        {
            enableButtonVerify();
        }

        private partial class DeviceThreads : IDisposable
        {
            /// <summary>
            /// Set true as the last step of a job thread (see threadEraseEncrypted). It is read and
            /// cleared by getJustFinished on the UI timer.
            /// </summary>
            private bool just_finished_;
            /// <summary>
            /// Written by the start methods and job threads, and read by the timer on each tick.
            /// </summary>
            private String status_;
            /// <summary>
            /// The encrypted start methods set 2 and the others set 1. threadEraseEncrypted and
            /// threadRunAppEncrypted reset it to 0.
            /// </summary>
            private int current_device;
            /// <summary>
            /// A start method replaces this only when the previous thread is no longer alive.
            /// </summary>
            private Thread thread_;
            /// <summary>
            /// Packed bus and address of the job's device. It is kept after the job ends so the
            /// timer can find that row.
            /// </summary>
            private uint location_;
            private BootloaderUsb dev_;
            private BootloaderDisplay dev_display_;
            /// <summary>
            /// The file name and run-after flag are copied in before the thread starts, because the
            /// job thread reads them from these fields.
            /// </summary>
            private String filename_;
            private bool run_after_;

            public DeviceThreads()
            {
                just_finished_ = false;
                status_ = "";
                location_ = 0;
                current_device = 0;
                dev_ = new BootloaderUsb();
                // Bound to each job's device through setLocation before the device is opened.
                dev_display_ = new BootloaderDisplay(0);
            }

            /// <summary>
            /// Read-and-clear, so it returns true at most once per finished job.
            /// </summary>
            public bool getJustFinished()
            {
                bool just_finished = just_finished_;
                just_finished_ = false;
                return just_finished;
            }
            public void setStatus(String status)
            {
                // Ignored while a job runs, so messages such as "No device selected" cannot
                // overwrite the job's status.
                if (!threadRunning())
                {
                    status_ = status;
                }
            }
            public String getStatus()
            {
                return status_;
            }
            public uint getLocation()
            {
                return location_;
            }

            public bool threadRunning()
            {
                // False before the first job and after the thread has ended.
                return (thread_ != null) && thread_.IsAlive;
            }

            /// <summary>
            /// Each start method follows the same pattern. It returns false while a thread is
            /// alive. Otherwise it clears the status, stores its inputs in fields, and starts a new
            /// thread on the matching worker. The fields are set before Start because the worker
            /// reads them.
            /// </summary>
            public bool startEraseInternal(uint location)
            {
                if (!threadRunning())
                {
                    current_device = 1;
                    status_ = "";
                    location_ = location;

                    thread_ = new Thread(threadEraseInternal);
                    thread_.Start();
                    return true;
                }
                return false;
            }
            public bool startEraseExternal(uint location)
            {
                if (!threadRunning())
                {
                    current_device = 1;
                    status_ = "";
                    location_ = location;

                    thread_ = new Thread(threadEraseExternal);
                    thread_.Start();
                    return true;
                }
                return false;
            }
            public bool startEraseEncrypted(uint location)
            {
                if (!threadRunning())
                {
                    // The value 2 marks jobs that run through dev_display_.
                    current_device = 2;
                    status_ = "";
                    location_ = location;

                    thread_ = new Thread(threadEraseEncrypted);
                    thread_.Start();
                    return true;
                }
                return false;
            }

            public bool startProgramInternal(uint location, String filename, bool run_after)
            {
                if (!threadRunning())
                {
                    current_device = 1;
                    status_ = "";
                    location_ = location;
                    filename_ = filename;
                    run_after_ = run_after;

                    thread_ = new Thread(threadProgramInternal);
                    thread_.Start();
                    return true;
                }
                return false;
            }

            public bool startProgramExternal(uint location, String filename, bool run_after)
            {
                if (!threadRunning())
                {
                    current_device = 1;
                    status_ = "";
                    location_ = location;
                    filename_ = filename;
                    run_after_ = run_after;

                    thread_ = new Thread(threadProgramExternal);
                    thread_.Start();
                    return true;
                }
                return false;
            }
            public bool startProgramEncrypted(uint location, String filename, bool run_after)
            {
                if (!threadRunning())
                {
                    current_device = 2;
                    status_ = "";
                    location_ = location;
                    filename_ = filename;
                    run_after_ = run_after;

                    thread_ = new Thread(threadProgramEncrypted);
                    thread_.Start();
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Verify needs a file but takes no run-after flag.
            /// </summary>
            public bool startVerifyExternal(uint location, String filename)
            {
                if (!threadRunning())
                {
                    current_device = 1;
                    status_ = "";
                    location_ = location;
                    filename_ = filename;

                    thread_ = new Thread(threadVerifyExternal);
                    thread_.Start();
                    return true;
                }
                return false;
            }

            public bool startRunApp(uint location)
            {
                if (!threadRunning())
                {
                    current_device = 1;
                    status_ = "";
                    location_ = location;

                    thread_ = new Thread(threadRunApp);
                    thread_.Start();
                    return true;
                }
                return false;
            }
            public bool startRunAppEncrypted(uint location)
            {
                if (!threadRunning())
                {
                    current_device = 2;
                    status_ = "";
                    location_ = location;

                    thread_ = new Thread(threadRunAppEncrypted);
                    thread_.Start();
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Resets progress, binds dev_display_ to location_, then opens and erases, with a
            /// status for each step. closeDevice runs on every path, even after a failed open.
            /// </summary>
            private void threadEraseEncrypted()
            {
                dev_display_.resetProgress();
                dev_display_.setLocation(location_);
                status_ = "Opening device...";
                if (dev_display_.openDevice())
                {
                    status_ = "Erasing...";
                    if (dev_display_.eraseDevice())
                    {
                        status_ = "Success";
                    }
                    else
                    {
                        status_ = "Failed to erase device...";
                    }
                }
                else
                {
                    status_ = "Failed to open device...";
                }
                dev_display_.closeDevice();
                current_device = 0;
                // Set last so that the timer, when it reacts, sees the final status and progress.
                just_finished_ = true;
            }

            /// <summary>
            /// Same shape as threadEraseEncrypted, but calls runDevice instead of eraseDevice.
            /// </summary>
            private void threadRunAppEncrypted()
            {
                dev_display_.resetProgress();
                dev_display_.setLocation(location_);
                status_ = "Opening device...";
                if (dev_display_.openDevice())
                {
                    status_ = "Running app...";
                    if (dev_display_.runDevice())
                    {
                        status_ = "Success";
                    }
                    else
                    {
                        status_ = "Failed to run app...";
                    }
                }
                else
                {
                    status_ = "Failed to open device...";
                }
                dev_display_.closeDevice();
                current_device = 0;
                just_finished_ = true;
            }

            /// <summary>
            /// Resources are released only when disposing is true, and Dispose(false) does nothing.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (disposing)
                {
                    releaseResources();
                }
            }

            // This code added to correctly implement the disposable pattern.
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }
    }

}
