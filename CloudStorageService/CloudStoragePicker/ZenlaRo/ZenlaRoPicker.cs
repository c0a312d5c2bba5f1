using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService;
using Microsoft.Win32;

namespace CloudStoragePicker.ZenlaRo
{
    internal class ZenlaRoPicker : Picker
    {
        /// <summary>
        /// Typed as a generic Cloud picker, not as one of its own.
        /// </summary>
        public ZenlaRoPicker(int id, string name, int maxIdLength, ulong caps, string shortDesc, string longDesc, Icon icon, RegistryKey regKey)
            : base(id, name, maxIdLength, caps, PickerType.Cloud, shortDesc, longDesc, icon, regKey, false)
        {
        }

        protected override DialogLoginForm CreateDialogLoginForm(Func<string[], CancellationToken, Task<string>> loginAction)
        {
            return new ZenlaRoLoginForm(loginAction);
        }

        protected override ICloudService CreateService(IAuthHandler handler)
        {
            return CloudStorageService.ZenlaRo.ServiceFactory.Create(handler);
        }
    }

    /// <summary>
    /// Its id becomes the picker's key in PickerManager, so a second creator with the same id
    /// replaces this picker there.
    /// </summary>
    public class ZenlaRoPickerCreator : PickerCreator
    {
        /// <summary>
        /// The name is always ZENLARO; id, maxIdLength and caps come from the host.
        /// </summary>
        public ZenlaRoPickerCreator(RegistryKey authRootKey, int id, int maxIdLength, ulong caps)
            : base(authRootKey, id, "ZENLARO", maxIdLength, caps, Resources.ZENLARO_SHORT_DESC, Resources.ZENLARO_LONG_DESC, Resources.ZENLARO_ICO, false)
        {
        }

        protected override Picker Create(RegistryKey regKey)
        {
            // Builds a new picker from the values this creator was given.
            return new ZenlaRoPicker(_id, _name, _maxIdLength, _caps, _shortDesc, _longDesc, _icon, regKey);
        }
    }

    // ZenlaRo's sign-in: e-mail and password.
    internal class ZenlaRoLoginForm : UserPasswordLoginForm
    {
        public ZenlaRoLoginForm(Func<string[], CancellationToken, Task<string>> loginAction)
            : base(loginAction, Resources.ZENLARO_SHORT_DESC, "E-mail")
        {
        }
    }
}
