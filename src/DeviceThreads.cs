/*
 * Runs the bootloader jobs for the main form on a worker thread and reports on them through
 * status_ and the progress of the device in use. current_device picks whether getProgress and
 * threadRequestStop talk to dev_ or dev_display_. Each thread method hands threadJob a device, its
 * status texts and the call to make. threadJob opens the device at location_, makes the call, runs
 * the app when asked, closes the device, then clears current_device and sets just_finished_.
 */
using System;

namespace SelbeFen
{
    public partial class FormMain
    {
        private partial class DeviceThreads
        {
            public uint getProgress()
            {
                // 1 selects dev_ and 2 selects dev_display_.
                if (current_device == 1)
                {
                    return dev_.getProgress();
                }
                if (current_device == 2)
                {
                    return dev_display_.getProgress();
                }
                // Any other value, such as the 0 that threadJob leaves behind when a job ends,
                // reports no progress.
                return 0;
            }

            /// <summary>
            /// Asks the device in use to stop; the running job then ends as failed.
            /// </summary>
            public void threadRequestStop()
            {
                if (current_device == 1)
                {
                    dev_.requestStop();
                }
                else if (current_device == 2)
                {
                    dev_display_.requestStop();
                }
            }

            /// <summary>
            /// Stops the running job and waits for its thread to end.
            /// </summary>
            public void releaseResources()
            {
                // The stop comes first because a program job checks the flag only between blocks;
                // without it, Join would wait until the whole image was written.
                threadRequestStop();
                if (thread_ != null)
                {
                    thread_.Join();
                }
            }

            /// <summary>
            /// The shape of threadEraseEncrypted for the other workers; a program job that
            /// succeeded with run_after then runs the app on the same open device.
            /// </summary>
            private void threadJob(BootloaderUsb dev, String acting, String failed, Func<bool> job, bool run_after)
            {
                // This runs first so that a stop request left over from before this job does not
                // fail it at once.
                dev.resetProgress();
                dev.setLocation(location_);
                status_ = "Opening device...";
                if (dev.openDevice())
                {
                    status_ = acting;
                    if (!job())
                    {
                        status_ = failed;
                    }
                    else if (!run_after)
                    {
                        status_ = "Success";
                    }
                    else
                    {
                        // Shown only while runDevice runs on the device that is still open; the
                        // next line replaces it with the result.
                        status_ = "Running app...";
                        status_ = dev.runDevice() ? "Success" : "Failed to run app...";
                    }
                }
                else
                {
                    status_ = "Failed to open device...";
                }
                // Closed on every path, including a failed open.
                dev.closeDevice();
                current_device = 0;
                // Set last, after the final status and current_device are in place.
                just_finished_ = true;
            }

            private void threadEraseInternal()
            {
                threadJob(dev_, "Erasing...", "Failed to erase device...", dev_.eraseInternal, false);
            }
            private void threadEraseExternal()
            {
                threadJob(dev_, "Erasing...", "Failed to erase device...", dev_.eraseExternal, false);
            }
            private void threadProgramInternal()
            {
                threadJob(dev_, "Programming...", "Failed to program device...", () => dev_.programInternal(filename_), run_after_);
            }
            private void threadProgramExternal()
            {
                threadJob(dev_, "Programming...", "Failed to program device...", () => dev_.programExternal(filename_), run_after_);
            }
            private void threadProgramEncrypted()
            {
                // Displays go through their own bootloader object; every other job uses dev_.
                threadJob(dev_display_, "Programming...", "Failed to program device...", () => dev_display_.programDevice(filename_), run_after_);
            }
            private void threadVerifyExternal()
            {
                // Verify never runs the app, whatever run_after_ holds.
                threadJob(dev_, "Verifying...", "Failed to verify device...", () => dev_.verifyExternal(filename_), false);
            }
            private void threadRunApp()
            {
                threadJob(dev_, "Running app...", "Failed to run app...", dev_.runDevice, false);
            }
        }
    }
}
