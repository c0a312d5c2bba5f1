/*
 * Builds a V205 Dropbox picker and runs its Init, so callers always receive an initialised picker.
 */
using Microsoft.Win32;
using System;
namespace CloudStoragePicker.V205.Dropbox
{
    public static class PickerFactory
    {
        public static Picker Create(RegistryKey regKey, RegistryKey globalKey, IPickerCallback callback, int id, string name, int maxIdLength, bool comboPicker, ulong caps)
        {
            // The maximum name length is fixed at Int32.MaxValue, and callers have no parameter to
            // change it.
            var picker = new DropboxPicker(callback, id, name, maxIdLength, Int32.MaxValue, comboPicker, caps, regKey, globalKey);
            picker.Init();
            return picker;
        }
    }
}
