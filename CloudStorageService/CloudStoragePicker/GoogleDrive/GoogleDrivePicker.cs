/*
 * Gives the picker layer its Google Drive entry. The creator passes the fixed name "GOOGLEDRIVE"
 * and the Google Drive descriptions and icon to its base. Its Create builds a picker from those
 * stored values and a registry key. The picker turns an auth handler into a service through the
 * Google Drive service factory.
 */
using System.Drawing;
using System.IO;
using CloudStorageService;
using Microsoft.Win32;
using CloudStoragePicker.V205.GoogleDrive;

namespace CloudStoragePicker.GoogleDrive
{
    class GoogleDrivePicker : Picker
    {
        public GoogleDrivePicker(int id,
                    string name,
                    int maxIdLength, ulong caps, string shortDesc, string longDesc, Icon icon, RegistryKey regKey)
                    : base(id, name, maxIdLength, caps, PickerType.Standard, shortDesc, longDesc, icon, regKey, false)
        {
           
        }

        override protected CloudStorageService.ICloudService CreateService(IAuthHandler handler)
        {
            return CloudStorageService.GoogleDrive.ServiceFactory.Create(handler);
        }
    }
    public class GoogleDrivePickerCreator : PickerCreator
    {
        /// <summary>
        /// True only when the desktop client's databases exist and sync_config.db holds both a sync
        /// root and a user email.
        /// </summary>
        public override bool DetectLocalCacheEnable()
        {
            return CloudStorageService.GoogleDrive.GoogleDriveLocalCache.DetectLocalCacheEnable();
        }

        public GoogleDrivePickerCreator(RegistryKey authRootKey, int id, int maxIdLength, ulong caps)
            :base(authRootKey, id, "GOOGLEDRIVE",
            maxIdLength, caps, Resources.GOOGLEDRIVE_SHORT_DESC, Resources.GOOGLEDRIVE_LONG_DESC, Resources.GOOGLEDRIVE_ICO,
            false)
        {
            
        }
        

        protected override Picker Create(RegistryKey regKey)
        {
            return new GoogleDrivePicker(_id, _name, _maxIdLength, _caps, _shortDesc, _longDesc, _icon, regKey);
        }
        
    }
}
