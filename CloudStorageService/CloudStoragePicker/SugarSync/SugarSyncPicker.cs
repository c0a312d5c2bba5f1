using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService;
using Microsoft.Win32;

namespace CloudStoragePicker.SugarSync
{
    internal class SugarSyncPicker : Picker
    {
        /// <summary>
        /// Registered under its own type, SUGARSYNC, while ZenlaRo uses Cloud.
        /// </summary>
        public SugarSyncPicker(int id, string name, int maxIdLength, ulong caps, string shortDesc, string longDesc, Icon icon, RegistryKey regKey)
            : base(id, name, maxIdLength, caps, PickerType.SUGARSYNC, shortDesc, longDesc, icon, regKey, false)
        {
        }

        protected override DialogLoginForm CreateDialogLoginForm(Func<string[], CancellationToken, Task<string>> loginAction)
        {
            // Each call builds a new form.
            return new SugarSyncLoginForm(loginAction);
        }

        protected override ICloudService CreateService(IAuthHandler handler)
        {
            return CloudStorageService.SugarSync.ServiceFactory.Create(handler);
        }
    }

    // SugarSync's sign-in: e-mail and password.
    internal class SugarSyncLoginForm : UserPasswordLoginForm
    {
        /// <summary>
        /// Only the user field's label is set here, as E-mail; the rest comes from
        /// UserPasswordLoginForm.
        /// </summary>
        public SugarSyncLoginForm(Func<string[], CancellationToken, Task<string>> loginAction)
            : base(loginAction, Resources.SUGARSYNC_SHORT_DESC, "E-mail")
        {
        }
    }
}
