/*
 * Plugs FTP into the generic picker. FTPPickerCreator keeps the provider's id, name, texts and
 * icon, and builds an FTPPicker over the provider's registry key. Picker.Init then asks that
 * picker for the FTP service and hands it the auth handler.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService;
using Microsoft.Win32;

namespace CloudStoragePicker.FTP
{
    internal class FTPPicker : Picker
    {
        public FTPPicker(int id, string name, int maxIdLength, ulong caps, string shortDesc, string longDesc, Icon icon, RegistryKey regKey)
            : base(id, name, maxIdLength, caps, PickerType.FTP, shortDesc, longDesc, icon, regKey, false)
        {
        }

        /// <summary>
        /// Picker's DialogAuthenticate shows this form when the service asks for typed sign-in
        /// fields. The base version throws NotSupportedException.
        /// </summary>
        protected override DialogLoginForm CreateDialogLoginForm(Func<string[], CancellationToken, Task<string>> loginAction)
        {
            return new FTPLoginForm(loginAction);
        }

        protected override ICloudService CreateService(IAuthHandler handler)
        {
            return CloudStorageService.FTP.ServiceFactory.Create(handler);
        }
    }

    public class FTPPickerCreator : PickerCreator
    {
        public FTPPickerCreator(RegistryKey authRootKey, int id, int maxIdLength, ulong caps)
            : base(authRootKey, id, "FTP", maxIdLength, caps, Resources.FTP_SHORT_DESC, Resources.FTP_LONG_DESC, Resources.FTP_ICO, false)
        {
        }

        protected override Picker Create(RegistryKey regKey)
        {
            return new FTPPicker(_id, _name, _maxIdLength, _caps, _shortDesc, _longDesc, _icon, regKey);
        }
    }
}
