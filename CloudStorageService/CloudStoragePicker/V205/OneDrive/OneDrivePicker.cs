/*
 * Adapts OneDrive to the V205 picker base. The constructor passes the PersonalCloud type, the
 * OneDrive descriptions and icon, and two false flags. CreateService takes the auth handler from
 * the base and returns the service built by the OneDrive ServiceFactory.
 */
using System;
using System.Net.Sockets;
using System.ServiceModel.Channels;

using CloudStorageService;

namespace CloudStoragePicker.V205.OneDrive
{
    internal class OneDrivePicker : Picker
    {
        public OneDrivePicker(IPickerCallback callback,
                              int id,
                              string name,
                              int maxIdLength,
                              int maxNameLength,
                              bool comboPicker,
                              UInt64 caps,
                              Microsoft.Win32.RegistryKey regKey,
                              Microsoft.Win32.RegistryKey globalKey)
            : base(callback, id, name, maxIdLength, maxNameLength, comboPicker, caps,
                   PickerType.PersonalCloud,
                   CloudStoragePicker.OneDrive.Resources.ONEDRIVE_SHORT_DESC,
                   CloudStoragePicker.OneDrive.Resources.ONEDRIVE_LONG_DESC,
                   CloudStoragePicker.OneDrive.Resources.ONEDRIVE_ICO, regKey, globalKey, false, false)
        {
        }

        /// <summary>
        /// The base Picker calls this with its IAuthHandler, and how the service is built is left
        /// to the OneDrive ServiceFactory.
        /// </summary>
        protected override CloudStorageService.ICloudService CreateService(CloudStorageService.IAuthHandler handler)
        {
            return CloudStorageService.OneDrive.ServiceFactory.Create(handler);
        }
    }
}
