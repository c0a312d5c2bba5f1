/*
 * Plugs Box into the generic picker. The creator registers it under "BOX" with its texts and icon.
 * Each picker builds its service through the Box ServiceFactory, and the creator's local-cache
 * check defers to BoxLocalCache.
 */
using System.Drawing;
using CloudStorageService;
using Microsoft.Win32;

namespace CloudStoragePicker.Box
{
    internal class BoxPicker : Picker
    {
        /// <summary>
        /// A Box picker is of the Cloud picker type.
        /// </summary>
        public BoxPicker(int id, string name, int maxIdLength, ulong caps, string shortDesc, string longDesc, Icon icon, RegistryKey regKey)
            : base(id, name, maxIdLength, caps, PickerType.Cloud, shortDesc, longDesc, icon, regKey, false)
        {
        }

        protected override ICloudService CreateService(IAuthHandler handler)
        {
            return CloudStorageService.Box.ServiceFactory.Create(handler);
        }
    }

    public class BoxPickerCreator : PickerCreator
    {
        public BoxPickerCreator(RegistryKey authRootKey, int id, int maxIdLength, ulong caps)
            : base(authRootKey, id, "BOX", maxIdLength, caps, Resources.BOX_SHORT_DESC, Resources.BOX_LONG_DESC, Resources.BOX_ICO, false)
        {
        }

        protected override Picker Create(RegistryKey regKey)
        {
            return new BoxPicker(_id, _name, _maxIdLength, _caps, _shortDesc, _longDesc, _icon, regKey);
        }

        /// <summary>
        /// True when a "Box" or "Box Sync" folder exists in the user's profile.
        /// </summary>
        public override bool DetectLocalCacheEnable()
        {
            return CloudStorageService.Box.BoxLocalCache.DetectLocalCacheEnable();
        }
    }
}
