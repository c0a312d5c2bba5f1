/*
 * Supplies the OneDrive kind of picker to the base PickerCreator. The constructor fixes the name
 * "ONEDRIVE", the OneDrive texts and icon, and a false flag. Create builds a OneDrivePicker from
 * the stored fields plus a registry key. Cache detection is passed on to OneDriveLocalCache.
 */
using Microsoft.Win32;

namespace CloudStoragePicker.OneDrive
{
    public class OneDrivePickerCreator : PickerCreator
    {
        public OneDrivePickerCreator(RegistryKey authRootKey, int id, int maxIdLength, ulong caps)
            : base(authRootKey, id, "ONEDRIVE", maxIdLength, caps, Resources.ONEDRIVE_SHORT_DESC, Resources.ONEDRIVE_LONG_DESC, Resources.ONEDRIVE_ICO, false)
        {

        }

        protected override Picker Create(RegistryKey regKey)
        {
            return new OneDrivePicker(_id, _name, _maxIdLength, _caps, _shortDesc, _longDesc, _icon, regKey);
        }

        public override bool DetectLocalCacheEnable()
        {
            return CloudStorageService.OneDrive.OneDriveLocalCache.DetectLocalCacheEnable();
        }
    }
}
