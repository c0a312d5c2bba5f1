/*
 * Supplies the Dropbox picker as a cloud-type picker on the shared Picker base. Its service is
 * built through the Dropbox service factory, which is passed the current UI language.
 */
using System.Globalization;
using CloudStorageService.Dropbox;
using Microsoft.Win32;
using System.Drawing;

namespace CloudStoragePicker.Dropbox
{
    internal class DropboxPicker : Picker
    {
        public DropboxPicker(int id, string name, int maxIdLength, ulong caps, string shortDesc, string longDesc, Icon icon, RegistryKey regKey)
            : base(id, name, maxIdLength, caps, CloudStoragePicker.PickerType.Cloud, shortDesc, longDesc, icon, regKey, false)        
        {
        }

        protected override CloudStorageService.ICloudService CreateService(CloudStorageService.IAuthHandler handler)
        {
            // The factory gets the two-letter ISO code of the current UI culture, such as "en",
            // and the auth callback language resource.
            return CloudStorageService.Dropbox.ServiceFactory.Create(handler, CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, Resources.AUTH_CALLBACK_LANG);
        }
    }
}
