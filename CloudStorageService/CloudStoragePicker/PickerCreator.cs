using System.Drawing;
using Microsoft.Win32;

namespace CloudStoragePicker
{
    // Builds the picker of one provider for PickerManager, over the provider's registry key.
    public abstract class PickerCreator
    {
        protected int _id;
        protected string _name;
        protected int _maxIdLength;
        protected ulong _caps;
        protected string _shortDesc;
        protected string _longDesc;
        protected Icon _icon;
        /// <summary>
        /// Every picker this creator builds is given this same key.
        /// </summary>
        readonly RegistryKey _authRootKey;

        protected PickerCreator(RegistryKey authRootKey, int id, string name, int maxIdLength, ulong caps, string shortDesc, string longDesc, Icon icon, bool reserved)
        {
            _authRootKey = authRootKey;
            _id = id;
            _name = name;
            _maxIdLength = maxIdLength;
            _caps = caps;
            _shortDesc = shortDesc;
            _longDesc = longDesc;
            _icon = icon;
        }

        public int Id
        {
            get { return _id; }
        }

        protected abstract Picker Create(RegistryKey regKey);

        // True when the provider's desktop sync client keeps local copies on this machine.
        public virtual bool DetectLocalCacheEnable()
        {
            return false;
        }

        internal Picker CreatePicker()
        {
            // Init runs on the calling thread, so CreatePicker has to be called on the UI thread.
            var picker = Create(_authRootKey);
            picker.Init();
            return picker;
        }
    }
}
