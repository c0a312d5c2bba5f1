/*
 * A V205 picker for SugarSync. It passes the SugarSync picker type, descriptions and icon to the
 * base Picker, and supplies the two service-specific pieces that base class asks for: a login
 * dialog wrapped around a login callback, and the cloud service built from an auth handler.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using CloudStorageService;
using CloudStorageService.SugarSync;
using CloudStoragePicker.SugarSync;

namespace CloudStoragePicker.V205.SugarSync
{
    class SugarSyncPicker : Picker
    {
        public SugarSyncPicker(IPickerCallback callback, int id, String name, int maxIdLength, int maxNameLength,
        bool comboPicker, ulong caps, RegistryKey regKey, RegistryKey globalKey)
            : base(callback, id, name, maxIdLength, maxNameLength, comboPicker, caps, PickerType.SUGARSYNC, Resources.SUGARSYNC_SHORT_DESC,
            Resources.SUGARSYNC_LONG_DESC, Resources.SUGARSYNC_ICO, regKey, globalKey, false, false)
        {
        }

        protected override DialogLoginForm CreateDialogLoginForm(Func<string[], CancellationToken, Task<string>> loginAction)
        {
            // The form is only handed the callback; the username and password handling lives in
            // whatever loginAction the caller provides.
            return new SugarSyncLoginForm(loginAction);
        }

        protected override ICloudService CreateService(IAuthHandler handler)
        {
            // The returned service is built from the handler alone; account credentials and tokens
            // are managed behind the handler, not in this picker.
            return ServiceFactory.Create(handler);
        }
    }
}
