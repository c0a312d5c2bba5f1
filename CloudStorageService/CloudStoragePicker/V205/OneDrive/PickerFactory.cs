/*
 * Public entry point that builds a V205 OneDrive picker and runs its Init before handing it back,
 * so callers get a picker that is already initialized.
 */
using System.Net.Sockets;
using System.ServiceModel.Channels;

using CloudStorageService;

namespace CloudStoragePicker.V205.OneDrive
{
    public static class PickerFactory
    {
        public static Picker Create(Microsoft.Win32.RegistryKey regKey,
                                    Microsoft.Win32.RegistryKey globalKey,
                                    IPickerCallback callback,
                                    int id,
                                    string name,
                                    int maxIdLength,
                                    bool comboPicker,
                                    ulong caps)
        {            
            // 246 goes in as the maxNameLength argument. The other values are forwarded unchanged,
            // with the two registry keys moved to the end.
            var picker = new OneDrivePicker(callback, id, name, maxIdLength, 246, comboPicker, caps, regKey, globalKey);
            picker.Init();
            return picker;
        }
    }
}
