using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using Sonic.ManagedStorage;

namespace QuaneMex.DataSourceFactory
{
    /// <summary>
    /// The drives the window offers: the recorders from the disc engine, loaded in the background, or (one-driver
    /// mode) the one drive named on the command line; each drive's compilation is kept through FileListDataMgr.
    /// </summary>
    public class DeviceListMgr
    {
        private static DeviceListMgr deviceListMgrInstance;

        private readonly bool oneDriverMode;
        private ClassicQuaneMex.MainWindow messageHandler;
        private ICollectionView view;

        private DeviceListMgr(bool oneDriverMode)
        {
            this.oneDriverMode = oneDriverMode;
            DeviceInfoItems = new ObservableCollection<DeviceInfoItem>();
        }

        public static DeviceListMgr GetDeviceListMgrInstance()
        {
            if (deviceListMgrInstance == null)
                deviceListMgrInstance = new DeviceListMgr(false);
            return deviceListMgrInstance;
        }

        /// <summary>One-driver mode: the list holds that drive ("X", "X:" or "X:\") alone, at once.</summary>
        public static DeviceListMgr GetDeviceListMgrInstance(string driveLetter)
        {
            if (deviceListMgrInstance == null)
            {
                deviceListMgrInstance = new DeviceListMgr(true);
                deviceListMgrInstance.DeviceInfoItems.Add(new DeviceInfoItem(new DriveInfo(driveLetter.Substring(0, 1)), 0));
            }
            return deviceListMgrInstance;
        }

        public ObservableCollection<DeviceInfoItem> DeviceInfoItems { get; private set; }

        public ICollectionView View
        {
            get { return view ?? (view = CollectionViewSource.GetDefaultView(DeviceInfoItems)); }
        }

        /// <summary>The index of the drive ("X", "X:" ...), or -1.</summary>
        public int GetDriverIndex(string driveLetter)
        {
            for (int i = 0; i < DeviceInfoItems.Count; i++)
            {
                if (string.Compare(DeviceInfoItems[i].DeviceDriverPath, 0, driveLetter, 0, 1, true) == 0)
                    return i;
            }
            return -1;
        }

        public void initMessageHandler(ClassicQuaneMex.MainWindow handler)
        {
            messageHandler = handler;
        }

        /// <summary>Asks the engine for the recorders on a worker; the window hears of the start and, on its own thread, of the end (with no drives when the engine fails).</summary>
        public void startLoadingDeviceList()
        {
            messageHandler.onStartLoadingDeviceList();
            Task.Factory.StartNew(() => new DeviceManager().GetDevices()).ContinueWith(devices =>
            {
                DeviceInfoItems.Clear();
                if (devices.Exception == null)
                    foreach (Device device in devices.Result)
                        DeviceInfoItems.Add(new DeviceInfoItem(device));
                messageHandler.onLoadingDeviceListComplete(0);
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>Saves the compilation of every drive that has one.</summary>
        public void SaveFileListForEachDevice()
        {
            foreach (DeviceInfoItem device in DeviceInfoItems.Where(d => d.VolumeDirectory != null))
                SaveFileListForDevice(device);
        }

        public void SaveFileListForDevice(DeviceInfoItem device)
        {
            FileListDataMgr.GetFileListDataMgrInstance().SaveFileListAsXmlDocForDevices(device.DeviceDriverPath, device.VolumeDirectory, oneDriverMode, FileListDataMgr.OPERATION_ADD);
        }

        public void SaveFileRemoveListForDevice(DeviceInfoItem device, DirectoryInfoItem removeList)
        {
            FileListDataMgr.GetFileListDataMgrInstance().SaveFileListAsXmlDocForDevices(device.DeviceDriverPath, removeList, oneDriverMode, FileListDataMgr.OPERATION_REMOVE);
        }
    }
}
