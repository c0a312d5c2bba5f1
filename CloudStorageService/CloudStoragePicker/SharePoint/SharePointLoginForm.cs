using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CloudStoragePicker.SharePoint
{
    // SharePoint's sign-in: the site's address (any page of it), the user (DOMAIN\user too) and the password.
    internal class SharePointLoginForm : DialogLoginForm
    {
        readonly TextBox _site, _user, _password;

        public SharePointLoginForm(Func<string[], CancellationToken, Task<string>> loginAction)
            : base(loginAction, Resources.SHAREPOINT_SHORT_DESC)
        {
            _site = AddField("site", "Site address");
            _user = AddField("user", "User name");
            _password = AddField("password", "Password", true);
        }

        protected override string[] GetFields()
        {
            // Readers of this array rely on the order site, user, password.
            return new[] { _site.Text, _user.Text, _password.Text };
        }
    }
}
