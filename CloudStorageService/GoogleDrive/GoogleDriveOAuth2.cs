using System;
using System.Threading.Tasks;
using System.Net;
using System.Threading;
using CloudStorageService;
using CloudStorageService.OAuth2;

namespace CloudStorageService.GoogleDrive
{
	/*
	 * https://developers.google.com/accounts/docs/OAuth2Login
	 */
	internal static class GoogleDriveOAuth2
	{
		private const string AuthURL = "https://accounts.google.com/o/oauth2/auth";
		private const string TokenURL = "https://accounts.google.com/o/oauth2/token";
		private const string OOBURL = "https://accounts.google.com/o/oauth2/approval"; // urn:ietf:wg:oauth:2.0:oob can not return code in title, use normal page url

		private const string EmailScope = "https://www.googleapis.com/auth/userinfo.email";
		private const string ProfileScope = "https://www.googleapis.com/auth/userinfo.profile";

		// Full, permissive scope to access all of a user's files. Request this scope only when it is strictly necessary.

		public static OAuth2Config CreateConfig(string clientId, string secret, string callbackURL, bool oob)
		{
			// Only the OOB config gets the approval page URL; otherwise this argument is null.
			var oobURL = oob ? OOBURL : null;

			return new OAuth2Config(AuthURL, TokenURL, oobURL, callbackURL, clientId, secret,
					new string[] { EmailScope, ProfileScope, GoogleDriveAPI.AllScope }, 630, 500, true);
		}

		/*
		 * Revoke Token:
		 * https://developers.google.com/identity/protocols/OAuth2WebServer#tokenrevoke
		 */
		public static Task RevokeRefreshToken(string refreshToken)
        {
			// The token travels in the query string, so it is escaped. The request is created when
			// the method is called, before the task starts.
			var req = HttpWebRequestExtension.CreateHttpWebRequestWithTimeout("https://accounts.google.com/o/oauth2/revoke?token=" + Uri.EscapeDataString(refreshToken));

			return Task.Factory.StartNewTCS(tcs =>
			{
				req.GetResponseAsync(CancellationToken.None).ContinueWithTCS(tcs, (WebResponse resp) =>
				{
					// The reply body is never read; the response is disposed before the task
					// completes.
					resp.Dispose();

					tcs.SetResult();
				});
			});
		}
	}
}
