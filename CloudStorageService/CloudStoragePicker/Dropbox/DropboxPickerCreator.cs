/*
 * Creates Dropbox pickers for the shared PickerCreator. The base gets the fixed name "DROPBOX" and
 * the Dropbox description and icon resources, Create passes those stored values and a registry key
 * to a new DropboxPicker, and local-cache detection is handed to DropboxLocalCache.
 */
using Microsoft.Win32;

namespace CloudStoragePicker.Dropbox
{
    public class DropboxPickerCreator : PickerCreator
    {
        public DropboxPickerCreator(RegistryKey authRootKey, int id, int maxIdLength, ulong caps) :
            base(authRootKey, id, "DROPBOX", maxIdLength, caps, Resources.DROPBOX_SHORT_DESC, Resources.DROPBOX_LONG_DESC, Resources.DROPBOX_ICO, false)
        {
        }

        protected override Picker Create(RegistryKey regKey)
        {
            return new DropboxPicker(_id, _name, _maxIdLength, _caps, _shortDesc, _longDesc, _icon, regKey);
        }

        public override bool DetectLocalCacheEnable()
        {
            return CloudStorageService.Dropbox.DropboxLocalCache.DetectLocalCacheEnable();
        }
    }
}
