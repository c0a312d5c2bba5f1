// Stand-in for the disc engine Sonic.ManagedStorage (a Windows recorder engine that can't be had here). Its recorders
// are the machine's optical drives; a drive's medium is read through DriveInfo: one the file system can't read (no disc,
// or a blank disc) shows as no medium; a readable one gives capacity, bytes used and free (blank when nothing is used,
// appendable while space is free; the media type follows the capacity). Its tray is opened through the Windows
// multimedia API. Only what ClassicBurn calls.
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Sonic.ManagedStorage
{
    public enum StorageError
    {
        None = 0,
        Failed = -1
    }

    public class Volume
    {
        public enum FormatType { Data, Audio, Video, VideoDVD, MiniDVDVideo, IIVCDVideo, HDVideo, ForcedHDVideo, SVCDVideo, SuperVideoDVD, VCD }
    }

    /// <summary>A recorder and the medium in it.</summary>
    public class Device
    {
        public enum State { NoMedia, MediaReady }

        public const uint MediaIsBlank = 0x1;
        public const uint MediaIsAppendable = 0x2;

        public const ulong MediaIsCdr = 0x1;
        public const ulong MediaIsDvdr = 0x2;
        public const ulong MediaIsBdr = 0x4;
        public const ulong MediaIsDvdRam = 0x8;
        public const ulong MediaIsDvdprw = 0x10;
        public const ulong MediaIsBdre = 0x20;

        private const ulong CD_MAX = 1UL << 30;
        private const ulong DVD_MAX = 10UL << 30;

        internal Device(int index, DriveInfo drive)
        {
            Index = index;
            DriveLetter = drive.Name[0];
            Name = DriveLetter + ":";
            if (!drive.IsReady)
                return;
            Name += " " + drive.VolumeLabel;
            DeviceState = State.MediaReady;
            MediaCapacity = (ulong)drive.TotalSize;
            MediaBytesFree = (ulong)drive.TotalFreeSpace;
            MediaBytesUsed = MediaCapacity - MediaBytesFree;
            MediaState = (MediaBytesUsed == 0 ? MediaIsBlank : 0) | (MediaBytesFree > 0 ? MediaIsAppendable : 0);
            MediaType = MediaCapacity <= CD_MAX ? MediaIsCdr : MediaCapacity <= DVD_MAX ? MediaIsDvdr : MediaIsBdr;
        }

        public int Index { get; private set; }
        public char DriveLetter { get; private set; }
        public string Name { get; private set; }
        public State DeviceState { get; private set; }
        public uint MediaState { get; private set; }
        public ulong MediaType { get; private set; }
        public Volume.FormatType VolumeFormat { get; private set; }
        public ulong MediaCapacity { get; private set; }
        public ulong MediaBytesUsed { get; private set; }
        public ulong MediaBytesFree { get; private set; }
    }

    public class DeviceManager
    {
        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        private static extern int mciSendString(string command, StringBuilder returnValue, int returnLength, System.IntPtr callback);

        public List<Device> GetDevices()
        {
            List<Device> devices = new List<Device>();
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                if (drive.DriveType == DriveType.CDRom)
                    devices.Add(new Device(devices.Count, drive));
            }
            return devices;
        }

        /// <summary>Opens the tray of the recorder with that index.</summary>
        public int trayConrol(int driveIndex)
        {
            List<Device> devices = GetDevices();
            if (driveIndex < 0 || driveIndex >= devices.Count)
                return (int)StorageError.Failed;
            string alias = "tray" + driveIndex;
            bool opened = mciSendString("open " + devices[driveIndex].DriveLetter + ": type cdaudio alias " + alias, null, 0, System.IntPtr.Zero) == 0
                && mciSendString("set " + alias + " door open", null, 0, System.IntPtr.Zero) == 0;
            mciSendString("close " + alias, null, 0, System.IntPtr.Zero);
            return (int)(opened ? StorageError.None : StorageError.Failed);
        }
    }

    public static class DeviceUtil
    {
        public static string GetStringFromMediaType(ulong mediaType)
        {
            if ((mediaType & Device.MediaIsBdre) != 0) return "BD-RE";
            if ((mediaType & Device.MediaIsBdr) != 0) return "BD-R";
            if ((mediaType & Device.MediaIsDvdRam) != 0) return "DVD-RAM";
            if ((mediaType & Device.MediaIsDvdprw) != 0) return "DVD+RW";
            if ((mediaType & Device.MediaIsDvdr) != 0) return "DVD-R";
            if ((mediaType & Device.MediaIsCdr) != 0) return "CD-R";
            return string.Empty;
        }
    }
}
