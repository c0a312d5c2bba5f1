/*
 * Plugs OneDrive into the generic picker as a PersonalCloud provider that supplies only its
 * service. It has no login form override, so a typed sign-in request reaches Picker's base
 * version, which throws NotSupportedException.
 */
using System.Drawing;
using CloudStorageService;
using Microsoft.Win32;

namespace CloudStoragePicker.OneDrive
{
    internal class OneDrivePicker : Picker
    {
        public OneDrivePicker(int id, string name, int maxIdLength, ulong caps, string shortDesc, string longDesc, Icon icon, RegistryKey regKey)
            : base(id, name, maxIdLength, caps, PickerType.PersonalCloud, shortDesc, longDesc, icon, regKey, false)
        {
        }

        protected override ICloudService CreateService(IAuthHandler handler)
        {
            return CloudStorageService.OneDrive.ServiceFactory.Create(handler);
        }
    }
}
