/*
 * Plugs MediaFire into the generic picker as a StandardService provider. MediaFirePickerCreator
 * builds a MediaFirePicker over the provider's registry key, and Picker.Init asks it for the
 * MediaFire service. When that service wants a typed sign-in, Picker's handler shows a
 * MediaFireLoginForm, the shared user-and-password form.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService;
using Microsoft.Win32;

namespace CloudStoragePicker.MediaFire
{
    internal class MediaFirePicker : Picker
    {
        public MediaFirePicker(int id, string name, int maxIdLength, ulong caps, string shortDesc, string longDesc, Icon icon, RegistryKey regKey)
            : base(id, name, maxIdLength, caps, PickerType.StandardService, shortDesc, longDesc, icon, regKey, false)
        {
        }

        protected override DialogLoginForm CreateDialogLoginForm(Func<string[], CancellationToken, Task<string>> loginAction)
        {
            return new MediaFireLoginForm(loginAction);
        }

        protected override ICloudService CreateService(IAuthHandler handler)
        {
            return CloudStorageService.MediaFire.ServiceFactory.Create(handler);
        }
    }

    public class MediaFirePickerCreator : PickerCreator
    {
        /// <summary>
        /// The name "MEDIAFIRE" becomes the picker's Name. PickerManager keys the picker by the id
        /// passed here.
        /// </summary>
        public MediaFirePickerCreator(RegistryKey authRootKey, int id, int maxIdLength, ulong caps)
            : base(authRootKey, id, "MEDIAFIRE", maxIdLength, caps, Resources.MEDIAFIRE_SHORT_DESC, Resources.MEDIAFIRE_LONG_DESC, Resources.MEDIAFIRE_ICO, false)
        {
        }

        protected override Picker Create(RegistryKey regKey)
        {
            return new MediaFirePicker(_id, _name, _maxIdLength, _caps, _shortDesc, _longDesc, _icon, regKey);
        }
    }

    // MediaFire's sign-in: e-mail and password.
    internal class MediaFireLoginForm : UserPasswordLoginForm
    {
        /// <summary>
        /// Hands the base form the provider's short name and "E-mail" as the label of the user
        /// field.
        /// </summary>
        public MediaFireLoginForm(Func<string[], CancellationToken, Task<string>> loginAction)
            : base(loginAction, Resources.MEDIAFIRE_SHORT_DESC, "E-mail")
        {
        }
    }
}
