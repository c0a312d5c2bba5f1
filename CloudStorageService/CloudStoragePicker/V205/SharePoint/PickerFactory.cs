/*
 * Builds the SharePoint picker. The factory constructs a SharePointPicker and initialises it. The
 * picker gives the base Picker the SharePoint resources, a SharePoint login form and a SharePoint
 * cloud service.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using Microsoft.Win32;
using CloudStorageService.SharePoint;

namespace CloudStoragePicker.V205.SharePoint
{
    public static class PickerFactory
    {
        public static Picker Create(RegistryKey regKey, RegistryKey globalKey, IPickerCallback callback, Int32 id, String name, Int32 maxIdLength, Boolean comboPicker, UInt64 caps)
        {
            // The maximum name length is fixed at 255 instead of being taken from a parameter, and
            // the two trailing false arguments go to the base constructor as they are.
            var picker = new SharePointPicker(callback, id, name, maxIdLength, 255, comboPicker, caps, regKey, globalKey);
            // Init runs before the picker is returned, so callers always receive an initialised
            // instance.
            picker.Init();
            return picker;
        }
    }

    internal class SharePointPicker : Picker
    {
        public SharePointPicker(IPickerCallback callback, Int32 id, String name, Int32 maxIdLength, Int32 maxNameLength, Boolean comboPicker, UInt64 caps, RegistryKey regKey, RegistryKey globalKey) :
            base(callback, id, name, maxIdLength, maxNameLength, comboPicker, caps, PickerType.SharePoint, CloudStoragePicker.SharePoint.Resources.SHAREPOINT_SHORT_DESC, CloudStoragePicker.SharePoint.Resources.SHAREPOINT_LONG_DESC, CloudStoragePicker.SharePoint.Resources.SHAREPOINT_ICO, regKey, globalKey, false, false)
        {
        }

        /// <summary>
        /// The login action from the base class is handed unchanged to the SharePoint login form.
        /// </summary>
        protected override DialogLoginForm CreateDialogLoginForm(Func<String[], CancellationToken, Task<String>> loginAction)
        {
            return new CloudStoragePicker.SharePoint.SharePointLoginForm(loginAction);
        }

        /// <summary>
        /// Service creation is delegated to ServiceFactory with the given auth handler.
        /// </summary>
        protected override CloudStorageService.ICloudService CreateService(CloudStorageService.IAuthHandler handler)
        {
            return ServiceFactory.Create(handler);
        }
    }
}
