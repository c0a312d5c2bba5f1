/*
 * Plugs CloudMe into the generic picker as a personal cloud. Besides the service, its picker
 * supplies the sign-in form. That form collects a user name and a password, in the order
 * CloudMeService's login action reads them.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService;
using Microsoft.Win32;

namespace CloudStoragePicker.CloudMe
{
    internal class CloudMePicker : Picker
    {
        public CloudMePicker(int id, string name, int maxIdLength, ulong caps, string shortDesc, string longDesc, Icon icon, RegistryKey regKey)
            : base(id, name, maxIdLength, caps, PickerType.PersonalCloud, shortDesc, longDesc, icon, regKey, false)
        {
        }

        /// <summary>
        /// loginAction is the service's own login, which requires exactly two fields, user first.
        /// </summary>
        protected override DialogLoginForm CreateDialogLoginForm(Func<string[], CancellationToken, Task<string>> loginAction)
        {
            return new CloudMeLoginForm(loginAction);
        }

        protected override ICloudService CreateService(IAuthHandler handler)
        {
            return CloudStorageService.CloudMe.ServiceFactory.Create(handler);
        }
    }

    public class CloudMePickerCreator : PickerCreator
    {
        public CloudMePickerCreator(RegistryKey authRootKey, int id, int maxIdLength, ulong caps)
            : base(authRootKey, id, "CLOUDME", maxIdLength, caps, Resources.CLOUDME_SHORT_DESC, Resources.CLOUDME_LONG_DESC, Resources.CLOUDME_ICO, false)
        {
        }

        protected override Picker Create(RegistryKey regKey)
        {
            return new CloudMePicker(_id, _name, _maxIdLength, _caps, _shortDesc, _longDesc, _icon, regKey);
        }

        /// <summary>
        /// The local-cache check defers to CloudMeLocalCache.
        /// </summary>
        public override bool DetectLocalCacheEnable()
        {
            return CloudStorageService.CloudMe.CloudMeLocalCache.DetectLocalCacheEnable();
        }
    }

    // CloudMe's sign-in: user name and password.
    internal class CloudMeLoginForm : UserPasswordLoginForm
    {
        /// <summary>
        /// The form's title is the short description; the first field is labelled "User name".
        /// </summary>
        public CloudMeLoginForm(Func<string[], CancellationToken, Task<string>> loginAction)
            : base(loginAction, Resources.CLOUDME_SHORT_DESC, "User name")
        {
        }
    }
}
