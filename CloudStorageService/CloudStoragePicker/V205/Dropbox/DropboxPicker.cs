/*
 * Dropbox picker for the V205 picker base, which also takes a callback, a maximum name length, a
 * combo flag and a global registry key. The descriptions and icon come straight from resources,
 * not from the caller.
 */
using CloudStorageService;
using CloudStoragePicker.Dropbox;
using Microsoft.Win32;
using System.Globalization;

namespace CloudStoragePicker.V205.Dropbox
{
    internal class DropboxPicker : Picker
    {
        public DropboxPicker(IPickerCallback callback, int id, string name, int maxIdLength, int maxNameLength, bool comboPicker, ulong caps, RegistryKey regKey, RegistryKey globalKey)
            : base(callback, id, name, maxIdLength, maxNameLength, comboPicker, caps, PickerType.Cloud, Resources.DROPBOX_SHORT_DESC, Resources.DROPBOX_LONG_DESC, Resources.DROPBOX_ICO,
                   regKey, globalKey, false, false)
        {
        }

        protected override CloudStorageService.ICloudService CreateService(IAuthHandler handler)
        {
            // Builds the service the same way as the non-V205 Dropbox picker: the current UI
            // language's two-letter code plus the auth callback language resource.
            return CloudStorageService.Dropbox.ServiceFactory.Create(handler, CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, Resources.AUTH_CALLBACK_LANG);
        }
    }
}
