/*
 * Browse_Click loads and checks a file, and Write_Click sends it, so writing depends on a
 * successful browse. __Image is set, and the write button enabled, only after the size check
 * passes and the stamp has been read. CurrentFirmwareStamp must be set before browsing, because
 * the version comparison reads it. Only a DRMateChannel is written to; any other channel, or none,
 * leaves the dialog open with a message.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using ATADevices;
using Common;
using GUILib;
using Logger;

namespace MainApplication.GUI
{
    /// <summary>
    /// The firmware update dialog: the user picks a firmware image; it shows the unit's and the image's versions (from
    /// their firmware stamps) and writes the image into the unit's ROM through the bridge channel it was given. It
    /// closes with DialogResult true only when the whole image was written.
    /// </summary>
    public partial class wnd_FirmwareUpdate : Window
    {
        /// <summary>
        /// The stamp sits at this offset inside the 16 KB ROM, so an image must reach past the
        /// stamp and still fit in ROM_SIZE.
        /// </summary>
        private const int FIRMWARE_STAMP_OFFSET = 0x3EF0;
        private const int ROM_SIZE = 0x4000;

        private FirmwareStamp __CurrentFirmwareStamp;
        private byte[] __Image;

        public wnd_FirmwareUpdate()
        {
            InitializeComponent();
        }

        public FirmwareStamp CurrentFirmwareStamp
        {
            get { return __CurrentFirmwareStamp; }
            set
            {
                __CurrentFirmwareStamp = value;
                runCurrentVersion.Text = MiscUtils.FwVersionToString(value.Version);
            }
        }

        public ATAChannel ATAChannel { get; set; }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Firmware images (*.bin;*.rom)|*.bin;*.rom|All files (*.*)|*.*" };
            if (dialog.ShowDialog(this) != true)
                return;
            // Clears the previous image and its results first, so a file rejected below cannot
            // leave an earlier image enabled for writing.
            __Image = null;
            btnWrite.IsEnabled = false;
            tbNewVersion.Text = "";
            tbStatus.Text = "";
            tbFile.Text = dialog.FileName;

            byte[] image = File.ReadAllBytes(dialog.FileName);
            int stampSize = Marshal.SizeOf(typeof(FirmwareStamp));
            // With a 16-byte stamp, for example, an image must hold from 0x3EF0 + 16 = 16128 bytes
            // up to 16384 bytes.
            if (image.Length < FIRMWARE_STAMP_OFFSET + stampSize || image.Length > ROM_SIZE)
            {
                tbStatus.Text = String.Format("This is not a firmware image: it must hold {0} to {1} bytes.", FIRMWARE_STAMP_OFFSET + stampSize, ROM_SIZE);
                return;
            }
            byte[] stampBytes = new byte[stampSize];
            Array.Copy(image, FIRMWARE_STAMP_OFFSET, stampBytes, 0, stampSize);
            var stamp = (FirmwareStamp)Helper.BytesToStructure(stampBytes, typeof(FirmwareStamp));

            // A positive result marks the file as newer than the unit's firmware; the write is
            // offered whatever the result.
            int comparison = MiscUtils.FwCompareVersions(stamp.Version, __CurrentFirmwareStamp.Version);
            tbNewVersion.Text = "New firmware version: " + MiscUtils.FwVersionToString(stamp.Version) +
                (comparison > 0 ? " (newer)" : comparison == 0 ? " (the same)" : " (older)");
            __Image = image;
            btnWrite.IsEnabled = true;
        }

        private void Write_Click(object sender, RoutedEventArgs e)
        {
            var channel = ATAChannel as DRMateChannel;
            if (channel == null || __Image == null)
            {
                tbStatus.Text = "No DriveMate unit to write to.";
                return;
            }
            // The whole image is copied into a Segment and handed over from 0; WriteFirmware
            // returns how many bytes it wrote.
            var image = new Segment(__Image.Length);
            Helper.CopyBytesToSegment(__Image, image);
            uint written = channel.WriteFirmware(image, 0, (uint)__Image.Length);
            Log.WriteLine("FwUpdate", LogSeverity.Info, "{0} of {1} firmware bytes written", written, __Image.Length);
            // A short write keeps the dialog open and shows the count, so the caller never gets
            // true for a partial image.
            if (written != __Image.Length)
            {
                tbStatus.Text = String.Format("Writing the firmware failed: {0} of {1} bytes were written.", written, __Image.Length);
                return;
            }
            DialogResult = true;
        }
    }
}
