/*
 * Google Drive cloud service built on the shared OAuth2 base. Each asynchronous method opens a
 * completion source through StartNewTCS and calls a GoogleDriveAPI helper, passing this service
 * for authorization. It then maps the reply into the common types: user fields into account info,
 * the about reply into quota and upload limit, and the root folder into a folder object. Login,
 * logout and token revocation go to the OAuth2 base and GoogleDriveOAuth2.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Runtime.Serialization.Json;
using CloudStorageService.OAuth2;

namespace CloudStorageService.GoogleDrive
{
	internal class GoogleDriveService : OAuth2Service, ICloudService, IEDPService
	{
		public GoogleDriveService(IAuthHandler authHandler, OAuth2Config config)
			: base(authHandler, config) { }


        /// <summary>
        /// Revocation needs only the refresh token; the client id and secret are not passed on.
        /// </summary>
        protected override Task RevokeRefreshToken(string clientId, string secret, string refreshToken)
        {
            return GoogleDriveOAuth2.RevokeRefreshToken(refreshToken);
        }
		/// <summary>
		/// Reports download and upload only; no other capability flag is set.
		/// </summary>
		public CloudCapability GetCapability()
		{
			CloudCapability ret = CloudCapability.None;
			ret |= CloudCapability.Download | CloudCapability.Upload;
			return ret;
		}

		public KnownFolderKey SupportedFolders
		{
			get { return KnownFolderKey.UploadFolder | KnownFolderKey.DownloadFolder; }
		}

		#region ICloudService
		public System.Threading.Tasks.Task<CloudAccountInfo> GetAccountInfo()
		{
			return TaskFactoryExtension.StartNewTCS<CloudAccountInfo>(Task<CloudAccountInfo>.Factory, tcs =>
			{
                GoogleDriveAPI.GetUser(this).ContinueWithTCS(tcs, userInfo =>
				{
                    tcs.SetResult(new CloudAccountInfo()
                    {
                        userName = userInfo.name,
                        email = userInfo.email,
                        countryId = userInfo.locale,
                        groupName = string.Empty,
                        accountType = string.Empty,
                        userId = userInfo.sub,
                    });
                });
			});
		}

		public System.Threading.Tasks.Task<ICloudFolder> GetKnownFolder(KnownFolderKey key)
		{
            //用root代替app root
            if (key == KnownFolderKey.AppRootFolder)
                key = KnownFolderKey.RootFolder;
			// After the app-root swap, every key resolves to the Drive root folder; the key only
			// labels the resulting folder object.
			return TaskFactoryExtension.StartNewTCS<ICloudFolder>(Task<ICloudFolder>.Factory, tcs =>
			{
                GoogleDriveAPI.GetRootFolderId(this).ContinueWithTCS(tcs, rootId =>
                {
                    GoogleDriveAPI.Get(rootId, this).ContinueWith((task) =>
                    {
                        // Handles each outcome itself. A CloudNotModifiedException fault still
                        // yields a folder, built with null file data. Other faults pass on all
                        // inner exceptions, and cancellation cancels the result.
                        switch (task.Status)
                        {
                            case TaskStatus.Faulted:
                                {
                                    if (task.Exception.InnerException is CloudNotModifiedException)
                                    {
                                        File notModified = null;
                                        var res = new GoogleDriveFolder(notModified, null, this, key);
                                        tcs.SetResult(res);
                                    }
                                    else
                                        tcs.TrySetException(task.Exception.InnerExceptions);
                                    break;
                                }
                            case TaskStatus.RanToCompletion:
                                {
                                    var res = new GoogleDriveFolder(task.Result, null, this, key);
                                    tcs.SetResult(res);
                                    break;
                                }
                            case TaskStatus.Canceled:
                                tcs.TrySetCanceled();
                                break;
                        }

                    }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                });
			});
			

		}

		/// <summary>
		/// Builds the file object from the id alone with a null parent; this method fetches
		/// nothing.
		/// </summary>
		public ICloudFile GetFileById(string fileId, string filename = null)
		{
            return new GoogleDriveFile(fileId, filename, null, this);
		}

		public ICloudFolder GetFolderById(string folderId, string foldername = null)
		{
            return new GoogleDriveFolder(folderId, foldername, null, this);
		}

		public System.Threading.Tasks.Task<CloudQuota> GetQuota()
		{
			return TaskFactoryExtension.StartNewTCS<CloudQuota>(Task<CloudQuota>.Factory, tcs =>
			{
				GoogleDriveAPI.GetAbout(this).ContinueWithTCS(tcs, about =>
				{
                    
                    // total stays null and available stays 0 unless the account has a positive
                    // limit.
                    long? total = null;
                    long available = 0;
                    //-1 means unlimited（用戶不是付費用戶）
                    if (about.storageQuota.limit > 0)   
                    {
                        total = about.storageQuota.limit;
                        // Usage above the limit is clamped. A limit of 100 with usage of 120 gives
                        // available 0 and a reported used value of 100.
                        if (about.storageQuota.usage <= about.storageQuota.limit)
                            available = about.storageQuota.limit - about.storageQuota.usage;
                        else
                        {
                            available = 0;
                            about.storageQuota.usage = about.storageQuota.limit;
                        }
                            
                    }
                        
                    

					tcs.SetResult(new CloudQuota
						{
                            available = available,
							total = total,
							used = about.storageQuota.usage,
						});
				});
			});
		}


		/// <summary>
		/// Reads maxUploadSize from the same about reply that GetQuota uses.
		/// </summary>
		public Task<long> GetMaxUploadSize()
		{
			return TaskFactoryExtension.StartNewTCS<long>(Task<long>.Factory, tcs =>
			{
				GoogleDriveAPI.GetAbout(this).ContinueWithTCS(tcs, about =>
				{
					tcs.SetResult(about.maxUploadSize);
				});
			});
		}
		#endregion
        /// <summary>
        /// Appended to the authorization URL. Offline access asks Google for a refresh token, and
        /// forcing the approval prompt shows the consent screen, so a refresh token is issued on
        /// each sign-in.
        /// </summary>
        protected override string GetExtraAuthParam()
        {
            return "&access_type=offline&approval_prompt=force";
        }
        /// <summary>
        /// Every entry gets the same answer: the host part of GoogleDriveAPI.UploadURL.
        /// </summary>
        public string GetDomain(ICloudEntry cloudEntry)
        {
            var uri = new Uri(GoogleDriveAPI.UploadURL);
            return uri.Host;
        }
        
        /// <summary>
        /// Explicit interface members that forward to the OAuth2 base login and logout.
        /// </summary>
        Task ICloudService.Login()
        {
            return base.Login();
        }

        Task ICloudService.Logout()
        {
            return base.Logout();
        }
	}
}
