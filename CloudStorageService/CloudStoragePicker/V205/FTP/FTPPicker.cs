/*
 * Builds the FTP kind of the shared Picker base. The factory constructs an FTPPicker, calls Init
 * on it and returns it as a Picker. The subclass passes the FTP type, text and icon to the base,
 * and overrides two hooks: a login form wrapping the login action, and a service built from the
 * auth handler.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CloudStoragePicker.FTP;
using CloudStorageService;
using CloudStorageService.FTP;
using Microsoft.Win32;

namespace CloudStoragePicker.V205.FTP
{
    internal class FTPPicker : Picker
    {
        public FTPPicker(IPickerCallback callback, int id, string name, int maxIdLength, int maxNameLength, bool comboPicker, ulong caps, RegistryKey regKey, RegistryKey globalKey) :
            base(callback, id, name, maxIdLength, maxNameLength, comboPicker, caps, PickerType.FTP, CloudStoragePicker.FTP.Resources.FTP_SHORT_DESC, CloudStoragePicker.FTP.Resources.FTP_LONG_DESC, CloudStoragePicker.FTP.Resources.FTP_ICO, regKey, globalKey, false, false)
        {
        }

        protected override CloudStoragePicker.DialogLoginForm CreateDialogLoginForm(Func<string[], CancellationToken, Task<string>> loginAction)
        {
            return new FTPLoginForm(loginAction);
        }

        protected override ICloudService CreateService(IAuthHandler handler)
        {
            return ServiceFactory.Create(handler);
        }
    }

    public static class PickerFactory
    {
        public static Picker Create(RegistryKey regKey, RegistryKey globalKey, IPickerCallback callback, int id, string name, int maxIdLength, bool comboPicker, ulong caps)
        {
            // The maximum name length is fixed at 255 rather than taken from the caller.
            var ret = new FTPPicker(callback, id, name, maxIdLength, 255, comboPicker, caps, regKey, globalKey);
            // Init is called after the constructor finishes, so callers get an already initialized
            // picker.
            ret.Init();
            return ret;
        }
    }
}
