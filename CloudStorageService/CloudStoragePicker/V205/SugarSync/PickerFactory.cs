/*
 * Builds a V205 SugarSync picker with 255 as its maximum name length, and calls Init before
 * returning it, so callers always receive an already initialized instance.
 */
using System;
using Microsoft.Win32;
using CloudStorageService.SugarSync;

namespace CloudStoragePicker.V205.SugarSync
{
    public static class PickerFactory
    {
        public static Picker Create(RegistryKey regKey, RegistryKey globalKey, IPickerCallback callback, int id, String name,
           int maxIdLength,
           bool comboPicker, ulong caps)
        {
            var picker = new SugarSyncPicker(callback, id, name, maxIdLength, 255, comboPicker, caps, regKey, globalKey);
            picker.Init();
            return picker;
        }
    }
}
