/*
 * Builds the MediaFire picker. MediaFirePicker hands a fixed picker type, the resource texts and
 * the icon to the Picker base class, supplies the MediaFire login form, and creates its service
 * through ServiceFactory. PickerFactory.Create constructs the picker and calls Init on it before
 * handing it out.
 */
using CloudStorageService;
using CloudStorageService.MediaFire;
using System.IO;
using Microsoft.Win32;

namespace CloudStoragePicker.V205
{
    namespace MediaFire
    {
        internal class MediaFirePicker : Picker
        {
            public MediaFirePicker(IPickerCallback callback, int id, string name, int maxIdLength, int maxNameLength, bool comboPicker, ulong caps, RegistryKey regKey, RegistryKey globalKey)
                : base(callback, id, name, maxIdLength, maxNameLength, comboPicker, caps,
                PickerType.StandardService, CloudStoragePicker.MediaFire.Resources.MEDIAFIRE_SHORT_DESC, CloudStoragePicker.MediaFire.Resources.MEDIAFIRE_LONG_DESC, CloudStoragePicker.MediaFire.Resources.MEDIAFIRE_ICO, regKey, globalKey, false, false)
            {
            }

            protected override DialogLoginForm CreateDialogLoginForm(System.Func<string[], System.Threading.CancellationToken, System.Threading.Tasks.Task<string>> loginAction)
            {
                return new CloudStoragePicker.MediaFire.MediaFireLoginForm(loginAction);
            }

            protected override ICloudService CreateService(IAuthHandler handler)
            {

                return ServiceFactory.Create(handler);
            }
        }
    }

    public static class PickerFactory
    {
        public static Picker Create(RegistryKey regKey, RegistryKey globalKey, IPickerCallback callback, int id, string name, int maxIdLength, bool comboPicker, ulong caps)
        {
            // The maximum name length is fixed at 255 here, so callers choose only maxIdLength.
            var picker = new MediaFire.MediaFirePicker(callback, id, name, maxIdLength, 255, comboPicker, caps, regKey, globalKey);
            // Init runs before the picker is returned, so callers always receive an initialized
            // instance.
            picker.Init();
            return picker;
        }
    }
}
