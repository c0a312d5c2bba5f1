/*
 * Plain data holder for two cookie strings, an expiry time and the host Uri they belong to.
 */
using System;

namespace CloudStorageService.SharePoint
{
    internal class MsoCookies
    {
        #region Properties

        public string fedAuth { get; set; }
        public string rtFa { get; set; }
        public DateTime expires { get; set; }
        public Uri host { get; set; }

        #endregion
    }

}
