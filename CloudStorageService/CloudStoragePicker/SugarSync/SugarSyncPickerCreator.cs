/*
 * Creates SugarSync pickers for the picker framework. It passes fixed SugarSync name, description
 * and icon resources to the base PickerCreator, builds each SugarSyncPicker from the stored base
 * fields and a registry key, and asks SugarSyncLocalCache whether a local sync database is
 * present.
 */
using Microsoft.Win32;
using CloudStorageService;
using CloudStorageService.SugarSync;

namespace CloudStoragePicker.SugarSync
{
    public class SugarSyncPickerCreator : PickerCreator
    {
        public SugarSyncPickerCreator(RegistryKey authRootKey, int id, int maxIdLength, ulong caps)
            : base(authRootKey, id, "SUGARSYNC", maxIdLength, caps, Resources.SUGARSYNC_SHORT_DESC, Resources.SUGARSYNC_LONG_DESC,
            Resources.SUGARSYNC_ICO, false)
        {
        }

        protected override Picker Create(RegistryKey regKey)
        {
            return new SugarSyncPicker(_id, _name, _maxIdLength, _caps,
              _shortDesc, _longDesc, _icon, regKey);
        }

        public override bool DetectLocalCacheEnable()
        {
            return SugarSyncLocalCache.DetectLocalCacheEnable();
        }
    }
}
