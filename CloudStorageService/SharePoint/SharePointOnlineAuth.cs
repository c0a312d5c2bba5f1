/*
 * Signs in to SharePoint Online in two chained HTTP steps. First, a SOAP WS-Trust issue request
 * carrying the user name and password goes to the STS, and its binary security token is read from
 * the reply. Second, that token is posted to the site root's sign-in page with redirects off, and
 * the FedAuth and rtFa cookies are taken from that response. A missing token, a missing cookie or
 * an access token without a colon ends in CloudUnauthorizedAccessException. The result is a new
 * CookieContainer with both cookies for the site's host, expiring when the token does.
 */
using System;
using System.Net;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace CloudStorageService.SharePoint
{
    // The SharePoint Online sign-in: the user's name and password buy a security token from Microsoft's STS,
    // which the site's sign-in page turns into the FedAuth and rtFa cookies.
    internal static class SharePointOnlineAuth
    {
        /// <summary>
        /// Also filled in as the envelope's To address, placeholder {0}.
        /// </summary>
        private const string STSUrl = "https://login.microsoftonline.com/extSTS.srf";
        /// <summary>
        /// Relative to the site root, not to the site's own path.
        /// </summary>
        private const string SignInPage = "_forms/default.aspx?wa=wsignin1.0";

        /// <summary>
        /// Placeholders: {0} the STS address, {1} user name, {2} password, {3} the AppliesTo
        /// address. The template must hold no other braces, since string.Format would read them as
        /// placeholders.
        /// </summary>
        private const string RSTTemplate =
            @"<?xml version='1.0' encoding='utf-8'?>
                        <s:Envelope xmlns:s='http://www.w3.org/2003/05/soap-envelope' xmlns:a='http://www.w3.org/2005/08/addressing' xmlns:u='http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd'>
                            <s:Header>
                                <a:Action s:mustUnderstand='1'>http://schemas.xmlsoap.org/ws/2005/02/trust/RST/Issue</a:Action>
                                <a:ReplyTo><a:Address>http://www.w3.org/2005/08/addressing/anonymous</a:Address></a:ReplyTo>
                                <a:To s:mustUnderstand='1'>{0}</a:To>
                                <o:Security s:mustUnderstand='1' xmlns:o='http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd'>
                                    <o:UsernameToken>
                                        <o:Username>{1}</o:Username>
                                        <o:Password>{2}</o:Password>
                                    </o:UsernameToken>
                                </o:Security>
                            </s:Header>
                            <s:Body>
                                <t:RequestSecurityToken xmlns:t='http://schemas.xmlsoap.org/ws/2005/02/trust'>
                                    <wsp:AppliesTo xmlns:wsp='http://schemas.xmlsoap.org/ws/2004/09/policy'>
                                        <a:EndpointReference><a:Address>{3}</a:Address></a:EndpointReference>
                                    </wsp:AppliesTo>
                                    <t:KeyType>http://schemas.xmlsoap.org/ws/2005/05/identity/NoProofKey</t:KeyType>
                                    <t:RequestType>http://schemas.xmlsoap.org/ws/2005/02/trust/Issue</t:RequestType>
                                    <t:TokenType>urn:oasis:names:tc:SAML:1.0:assertion</t:TokenType>
                                </t:RequestSecurityToken>
                            </s:Body>
                        </s:Envelope>";

        /// <summary>
        /// Reads the STS reply; kept in a field so it is built once.
        /// </summary>
        private static readonly XmlSerializer RSTSerializer = new XmlSerializer(typeof(RST));

        // accessToken is "user:password" (the password may hold ':')
        public static Task<CookieContainer> GetCookie(string siteUrl, string accessToken)
        {
            return Task<CookieContainer>.Factory.StartNewTCS(tcs =>
            {
                // The split is at the first colon, so "user:pa:ss" gives user "user" and password
                // "pa:ss"; with no colon, no request is sent.
                int colon = accessToken.IndexOf(':');
                if (colon < 0)
                    throw new CloudUnauthorizedAccessException();

                Uri site = new Uri(siteUrl);
                string siteRoot = site.GetLeftPart(UriPartial.Authority) + "/";
                HttpWebRequest req = STSUrl.CreateHttpWebRequestWithTimeout();
                req.Method = "POST";
                req.ContentType = "application/soap+xml; charset=utf-8";
                // SecurityElement.Escape turns &, <, >, " and ' in the credentials into entities
                // so they cannot break the XML.
                string rst = string.Format(RSTTemplate, STSUrl, SecurityElement.Escape(accessToken.Substring(0, colon)), SecurityElement.Escape(accessToken.Substring(colon + 1)), siteRoot);
                req.SetStringBody(rst).ContinueWithTCS(tcs, () =>
                {
                    req.GetXMLResponse<RST>(RSTSerializer).ContinueWithTCS(tcs, token =>
                    {
                        RequestSecurityTokenResponse response = token.rstBody == null ? null : token.rstBody.rstResponse;
                        // Each level of the reply may be null; any gap, or an empty token, counts
                        // as a failed sign-in.
                        if (response == null || response.rst == null || string.IsNullOrEmpty(response.rst.bst))
                            throw new CloudUnauthorizedAccessException();

                        // The token's expiry becomes the cookies' expiry, and the site Uri gives
                        // their domain.
                        MsoCookies msoCookies = new MsoCookies { expires = Convert.ToDateTime(response.lifeTime.expires), host = site };
                        HttpWebRequest signIn = (siteRoot + SignInPage).CreateHttpWebRequestWithTimeout();
                        signIn.Method = "POST";
                        // Keeps the response read below as the sign-in page's own, whose headers
                        // set the cookies.
                        signIn.AllowAutoRedirect = false;
                        // HttpWebResponse.Cookies is filled only when the request has a
                        // CookieContainer, so without this the cookie check would always fail.
                        signIn.CookieContainer = new CookieContainer();
                        signIn.SetStringBody(response.rst.bst).ContinueWithTCS(tcs, () =>
                        {
                            signIn.GetResponseAsync(CancellationToken.None).ContinueWithTCS(tcs, signInResponse =>
                            {
                                // Disposes the response even when the cookie check throws.
                                using (signInResponse)
                                {
                                    CookieCollection cookies = ((HttpWebResponse)signInResponse).Cookies;
                                    if (cookies["FedAuth"] == null || cookies["rtFa"] == null)
                                        throw new CloudUnauthorizedAccessException();
                                    msoCookies.fedAuth = cookies["FedAuth"].Value;
                                    msoCookies.rtFa = cookies["rtFa"].Value;
                                }
                                tcs.TrySetResult(CreateCookieContainer(msoCookies));
                            });
                        });
                    });
                });
            });
        }

        // Domain cookies of the site's host, found again through SharePointAPI.FixUriForCookies.
        private static CookieContainer CreateCookieContainer(MsoCookies msoCookies)
        {
            // Both cookies use path "/", Secure and HttpOnly, so they go with HTTPS requests to
            // any path on the host.
            CookieContainer container = new CookieContainer();
            container.Add(new Cookie("FedAuth", msoCookies.fedAuth) { Expires = msoCookies.expires, Path = "/", Secure = true, HttpOnly = true, Domain = msoCookies.host.Host });
            container.Add(new Cookie("rtFa", msoCookies.rtFa) { Expires = msoCookies.expires, Path = "/", Secure = true, HttpOnly = true, Domain = msoCookies.host.Host });
            return container;
        }
    }
}
