/*
 * Builds a Google Drive picker that takes a callback, a name length limit and a global registry
 * key, and reuses the descriptions and icon from the CloudStoragePicker.GoogleDrive resources.
 * PickerFactory is the entry point: it passes int.MaxValue as the name length limit and calls Init
 * before returning, so callers always receive an initialized picker.
 */
using System;
using Microsoft.Win32;
using CloudStorageService;

namespace CloudStoragePicker.V205.GoogleDrive
{
    class GoogleDrivePicker : Picker
    {
        public GoogleDrivePicker(IPickerCallback callback, int id, string name, int maxIdLength, int maxNameLength,
            bool comboPicker, UInt64 caps, RegistryKey regKey, RegistryKey globalKey)
            :base(callback, id, name, maxIdLength, maxNameLength, comboPicker, caps, 
            PickerType.Standard, 
            CloudStoragePicker.GoogleDrive.Resources.GOOGLEDRIVE_SHORT_DESC, 
            CloudStoragePicker.GoogleDrive.Resources.GOOGLEDRIVE_LONG_DESC, 
            CloudStoragePicker.GoogleDrive.Resources.GOOGLEDRIVE_ICO,
            regKey, globalKey, false, false)
        {
        }

        protected override ICloudService CreateService(IAuthHandler handler)
        {
            return CloudStorageService.GoogleDrive.ServiceFactory.Create(handler);
        }
    }

    public static class PickerFactory
    {
        public static Picker Create(RegistryKey regKey, RegistryKey globalKey, IPickerCallback callback,
        int id, string name, int maxIdLength,
        bool comboPicker, UInt64 caps)
        {
            var picker = new GoogleDrivePicker(callback, id, name, maxIdLength, int.MaxValue, comboPicker, caps, regKey, globalKey);
            picker.Init();
            return picker;
        }
    }
}
