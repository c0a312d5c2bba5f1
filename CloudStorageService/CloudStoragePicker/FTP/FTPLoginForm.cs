using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CloudStoragePicker.FTP
{
    // FTP's sign-in: site, user, password, start folder and passive mode (5 fields), with a proxy and its bypass list (7).
    internal class FTPLoginForm : DialogLoginForm
    {
        readonly TextBox _site, _user, _password, _folder, _proxy, _bypass;
        readonly CheckBox _passive;

        public FTPLoginForm(Func<string[], CancellationToken, Task<string>> loginAction)
            : base(loginAction, Resources.FTP_SHORT_DESC)
        {
            _site = AddField("site", "Site (ftp://host:port)");
            _user = AddField("user", "User name");
            _password = AddField("password", "Password", true);
            _folder = AddField("folder", "Start folder");
            _proxy = AddField("proxy", "Proxy (optional)");
            _bypass = AddField("bypass", "Bypass proxy for (a;b)");
            _passive = AddCheckBox("passive", "Passive mode");
            // On by default; GetFields sends it as "1" or "0".
            _passive.Checked = true;
        }

        // The user and password are escaped: the stored sign-in separates its parts with ',' and '|'.
        protected override string[] GetFields()
        {
            // EscapeDataString turns ',' into "%2C" and '|' into "%7C", so "a,b|c" is sent as
            // "a%2Cb%7Cc".
            string user = Uri.EscapeDataString(_user.Text), password = Uri.EscapeDataString(_password.Text), passive = _passive.Checked ? "1" : "0";
            // With no proxy the bypass list is dropped even if typed. The count, 5 or 7, tells the
            // login which form it got.
            if (_proxy.Text.Length == 0)
                return new[] { _site.Text, user, password, _folder.Text, passive };
            return new[] { _site.Text, user, password, _folder.Text, _proxy.Text, _bypass.Text, passive };
        }
    }
}
