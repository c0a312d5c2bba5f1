using System;
using System.Linq;
using System.Threading.Tasks;
using System.Net;
using System.Xml.Serialization;
using System.IO;
using System.Threading;
using System.Runtime.Serialization;

namespace CloudStorageService.CloudMe
{
	static class CloudMeAPI
	{
		const string Resource = "CloudMe";
		public const string URL = "https://www.cloudme.com/v1";
		const string FoldersListURL = URL + "/folders/";
		const string ShareURL = URL + "/users/{0}/webshares/";
		const string ShareLinkURL = "http://my.cloudme.com/";

		const string LoginSOAP = @"<SOAP-ENV:Envelope xmlns:SOAP-ENV=""http://schemas.xmlsoap.org/soap/envelope/"" SOAP-ENV:encodingStyle=""http://schemas.xmlsoap.org/soap/encoding/""><SOAP-ENV:Body><login /></SOAP-ENV:Body></SOAP-ENV:Envelope>";
		const string UserSOAP = @"<SOAP-ENV:Envelope xmlns:SOAP-ENV=""http://schemas.xmlsoap.org/soap/envelope/"" SOAP-ENV:encodingStyle=""http://schemas.xmlsoap.org/soap/encoding/""><SOAP-ENV:Body><getUserEntry><user id=""{0}"" /></getUserEntry></SOAP-ENV:Body></SOAP-ENV:Envelope>";

		const string FolderListSOAP = @"<SOAP-ENV:Envelope xmlns:SOAP-ENV=""http://schemas.xmlsoap.org/soap/envelope/"" SOAP-ENV:encodingStyle=""http://schemas.xmlsoap.org/soap/encoding/""><SOAP-ENV:Body><queryFolder><folder id=""{0}"" /><query>{1}</query><offset>{2}</offset><count>{3}</count></queryFolder></SOAP-ENV:Body></SOAP-ENV:Envelope>";
		const string LoadFileMetadataWithIdSOAP = @"<SOAP-ENV:Envelope xmlns:SOAP-ENV=""http://schemas.xmlsoap.org/soap/envelope/"" SOAP-ENV:encodingStyle=""http://schemas.xmlsoap.org/soap/encoding/""><SOAP-ENV:Body><loadMetadata><folder id=""{0}"" /><document id=""{1}"" /></loadMetadata></SOAP-ENV:Body></SOAP-ENV:Envelope>";
		const string LoadFileMetadataWithNameSOAP = @"<SOAP-ENV:Envelope xmlns:SOAP-ENV=""http://schemas.xmlsoap.org/soap/envelope/"" SOAP-ENV:encodingStyle=""http://schemas.xmlsoap.org/soap/encoding/""><SOAP-ENV:Body><loadMetadata><folder id=""{0}"" /><document>{1}</document></loadMetadata></SOAP-ENV:Body></SOAP-ENV:Envelope>";
		const string CreateFolderSOAP = @"<SOAP-ENV:Envelope xmlns:SOAP-ENV=""http://schemas.xmlsoap.org/soap/envelope/"" SOAP-ENV:encodingStyle=""http://schemas.xmlsoap.org/soap/encoding/""><SOAP-ENV:Body><newFolder><folder id=""{0}"" /><childFolder>{1}</childFolder></newFolder></SOAP-ENV:Body></SOAP-ENV:Envelope>";

		const string RenameFolderSOAP = @"<SOAP-ENV:Envelope xmlns:SOAP-ENV=""http://schemas.xmlsoap.org/soap/envelope/"" SOAP-ENV:encodingStyle=""http://schemas.xmlsoap.org/soap/encoding/""><SOAP-ENV:Body><modifyFolder><folder id=""{0}"" /><childFolder id=""{1}"" /><name>{2}</name></modifyFolder></SOAP-ENV:Body></SOAP-ENV:Envelope>";
		const string RenameFileSOAP = @"<SOAP-ENV:Envelope xmlns:SOAP-ENV=""http://schemas.xmlsoap.org/soap/envelope/"" SOAP-ENV:encodingStyle=""http://schemas.xmlsoap.org/soap/encoding/""><SOAP-ENV:Body><renameDocument><folder id=""{0}"" /><document id=""{1}"" /><newName>{2}</newName></renameDocument></SOAP-ENV:Body></SOAP-ENV:Envelope>";
		const string DeleteFolderSOAP = @"<SOAP-ENV:Envelope xmlns:SOAP-ENV=""http://schemas.xmlsoap.org/soap/envelope/"" SOAP-ENV:encodingStyle=""http://schemas.xmlsoap.org/soap/encoding/""><SOAP-ENV:Body><deleteFolder><folder id=""{0}"" /><childFolder id=""{1}"" /></deleteFolder></SOAP-ENV:Body></SOAP-ENV:Envelope>";
		const string DeleteFileSOAP = @"<SOAP-ENV:Envelope xmlns:SOAP-ENV=""http://schemas.xmlsoap.org/soap/envelope/"" SOAP-ENV:encodingStyle=""http://schemas.xmlsoap.org/soap/encoding/""><SOAP-ENV:Body><deleteDocument><folder id=""{0}"" /><document id=""{1}"" /></deleteDocument></SOAP-ENV:Body></SOAP-ENV:Envelope>";
		const string RestoreFileXml = @"<restoreDocument newName=""{0}"" />";
		const string RestoreFolderXml = @"<restoreFolder  newName=""{0}"" />";

		const string MoveFolderSOAP = @"<SOAP-ENV:Envelope xmlns:SOAP-ENV=""http://schemas.xmlsoap.org/soap/envelope/"" SOAP-ENV:encodingStyle=""http://schemas.xmlsoap.org/soap/encoding/""><SOAP-ENV:Body><moveFolder><srcFolder id=""{0}"" /><srcChildFolder id=""{1}"" /><dstFolder id=""{2}"" /><name>{3}</name></moveFolder></SOAP-ENV:Body></SOAP-ENV:Envelope>";
		const string MoveFileSOAP = @"<SOAP-ENV:Envelope xmlns:SOAP-ENV=""http://schemas.xmlsoap.org/soap/envelope/"" SOAP-ENV:encodingStyle=""http://schemas.xmlsoap.org/soap/encoding/""><SOAP-ENV:Body><moveDocument><srcFolder id=""{0}"" /><srcDocument id=""{1}"" /><dstFolder id=""{2}"" /><dstDocument>{3}</dstDocument></moveDocument></SOAP-ENV:Body></SOAP-ENV:Envelope>";
		const string CopyFileSOAP = @"<SOAP-ENV:Envelope xmlns:SOAP-ENV=""http://schemas.xmlsoap.org/soap/envelope/"" SOAP-ENV:encodingStyle=""http://schemas.xmlsoap.org/soap/encoding/""><SOAP-ENV:Body><copyDocument><srcFolder id=""{0}"" /><srcDocument id=""{1}"" /><dstFolder id=""{2}"" /><dstDocument>{3}</dstDocument></copyDocument></SOAP-ENV:Body></SOAP-ENV:Envelope>";
		const string ShareFolderXml = @"<webshare name=""{0}"" visibility=""private"" type=""mail"" temporary =""true""><folder name=""{1}"" id=""{2}""/></webshare>";
		const string ShareFileXml = @"<webshare name=""{0}"" visibility=""private"" type=""mail"" temporary =""true""><document name='{1}' folder='{2}' id='{3}'/></webshare>";

		static readonly System.Runtime.Serialization.DataContractSerializer errorEnvelopeSerializer = new DataContractSerializer(typeof(ErrorEnvelope));

		static readonly DataContractSerializer userEnvelopeSerializer = new DataContractSerializer(typeof(UserEnvelope));
		static readonly XmlSerializer userEntryEnvelopeSerializer = new XmlSerializer(typeof(UserEntryEnvelope));

		static readonly XmlSerializer FoldersSerializer = new XmlSerializer(typeof(Folders));
		static readonly XmlSerializer FilesSerializer = new XmlSerializer(typeof(Files));
		static readonly XmlSerializer FileMetadataSerializer = new XmlSerializer(typeof(FileMetadata));

		static readonly DataContractSerializer RenameFileEnvelopeSerializer = new DataContractSerializer(typeof(RenameFileEnvelope));

		static readonly DataContractSerializer CreateFolderEnvelopeSerializer = new DataContractSerializer(typeof(CreateFolderEnvelope));

		static readonly XmlSerializer UploadFileSerializer = new XmlSerializer(typeof(UploadFileMeta));

		static readonly DataContractSerializer MoveFileEnvelopeSerializer = new DataContractSerializer(typeof(MoveFileEnvelope));

		static readonly DataContractSerializer CopyFileEnvelopeSerializer = new DataContractSerializer(typeof(CopyFileEnvelope));

		static readonly XmlSerializer ShareSerializer = new XmlSerializer(typeof(WebshareResponse));

		public static HttpWebRequest CreateHttp(string url, string accessToken)
		{
			var tokens = DeserializeToken(accessToken);
			var req = HttpWebRequestExtension.CreateHttpWebRequestWithTimeout(url);
			req.Credentials = new NetworkCredential(tokens[0], tokens[1]);
			req.SetPreAuthenticate(true);
			return req;
		}

		static string[] DeserializeToken(string accessToken)
		{
			if (accessToken == null)
				throw new CloudUnauthorizedAccessException();

			var tokens = accessToken.Split(':');
			if (tokens.Length != 2)
				throw new ArgumentException("Invalid access token", "accessToken");

			return tokens;
		}

		public static IExternalUploader CreateExternalUploader(string url, string accessToken)
		{
			var tokens = DeserializeToken(accessToken);
			var uploader = ExternalManager.ExternalTransfer.CreateExternalUploader(url);
			uploader.SetCredential(Resource, tokens[0], tokens[1]);
			return uploader;
		}

		public static IExternalDownloader CreateExternalDownloader(string url, string accessToken)
		{
			var tokens = DeserializeToken(accessToken);
			var downloader = ExternalManager.ExternalTransfer.CreateExternalDownloader(url);
			downloader.SetCredential(Resource, tokens[0], tokens[1]);
			return downloader;
		}

		public static Task<UserEnvelope> Login(string accessToken)
		{
			return Task<UserEnvelope>.Factory.StartNewTCS(tcs =>
			{
				var req = CreateHttp(URL, accessToken);
				req.Headers["soapaction"] = "login";
				req.ContentType = "text/xml";
				req.Method = "POST";

				req.SetStringBody(LoginSOAP).ContinueWithExceptionHandlerTCS(tcs, () =>
				{
					req.GetXMLResponse<UserEnvelope>(userEnvelopeSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException);
				}, HandleException);
			});
		}

		public static Task<UserEnvelope> GetUserInfo(CloudMeService service)
		{
			return Task<UserEnvelope>.Factory.StartNewTCS(tcs =>
			{
				service.CreateHttp(URL).ContinueWithTCS(tcs, req =>
				{
					req.Headers["soapaction"] = "login";
					req.ContentType = "text/xml";
					req.Method = "POST";

					req.SetStringBody(LoginSOAP).ContinueWithExceptionHandlerTCS(tcs, () =>
					{
						req.GetXMLResponse<UserEnvelope>(userEnvelopeSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException);
					}, HandleException);
				});
			});
		}

		public static Task<UserEntryEnvelope> GetAccountInfo(string userId, CloudMeService service)
		{
			return Task<UserEntryEnvelope>.Factory.StartNewTCS(tcs =>
			{
				service.CreateHttp(URL).ContinueWithTCS(tcs, req =>
				{
					req.Headers["soapaction"] = "getUserEntry";
					req.ContentType = "text/xml";
					req.Method = "POST";

					var postContent = string.Format(UserSOAP, userId);
					req.SetStringBody(postContent).ContinueWithExceptionHandlerTCS(tcs, () =>
					{
						req.GetXMLResponse<UserEntryEnvelope>(userEntryEnvelopeSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException);
					}, HandleException);
				});
			});
		}

		public static Task<Folders> ListFolders(string folderId, CloudMeService service, CancellationToken cancellationToken = default(CancellationToken))
		{
			return Task<Folders>.Factory.StartNewTCS(tcs =>
			{
				service.CreateHttp(FoldersListURL + folderId).ContinueWithTCS(tcs, req =>
				{
					req.Method = "GET";
					req.GetXMLResponse<Folders>(FoldersSerializer, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
				});
			});
		}

		public static Task<Files> ListFiles(string folderId, string queryName, int offset, int count, CloudMeService service, CancellationToken cancellationToken = default(CancellationToken))
		{
			return Task<Files>.Factory.StartNewTCS(tcs =>
			{
				service.CreateHttp(URL).ContinueWithTCS(tcs, req =>
				{
					req.Headers["soapaction"] = "queryFolder";
					req.ContentType = "text/xml";
					req.Method = "POST";

					var postContent = string.Format(FolderListSOAP, folderId, EscapeDataName(queryName), offset, count);
					req.SetStringBody(postContent, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, () =>
					{
						req.GetXMLResponse<Files>(FilesSerializer, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
					}, HandleException);
				});
			});
		}

		public static Task<FileMetadata> LoadFile(string fileId, string fileName, string folderId, CloudMeService service)
		{
			return Task<FileMetadata>.Factory.StartNewTCS(tcs =>
			{
				service.CreateHttp(URL).ContinueWithTCS(tcs, req =>
				{
					req.Headers["soapaction"] = "loadMetadata";
					req.ContentType = "text/xml";
					req.Method = "POST";

					var postContent = (fileName == null) ?
						string.Format(LoadFileMetadataWithIdSOAP, folderId, fileId) :
						string.Format(LoadFileMetadataWithNameSOAP, folderId, EscapeDataName(fileName));

					req.SetStringBody(postContent).ContinueWithExceptionHandlerTCS(tcs, () =>
					{
						req.GetXMLResponse<FileMetadata>(FileMetadataSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException);
					}, HandleException);
				});
			});
		}

		public static Task<CreateFolderEnvelope> CreateFolder(string folderName, string parentId, CloudMeService service, CancellationToken cancellationToken)
		{
			return Task<CreateFolderEnvelope>.Factory.StartNewTCS(tcs =>
			{
				service.CreateHttp(URL).ContinueWithTCS(tcs, req =>
				{
					req.Headers["soapaction"] = "newFolder";
					req.ContentType = "text/xml";
					req.Method = "POST";

					var postContent = string.Format(CreateFolderSOAP, parentId, EscapeDataName(folderName));
					req.SetStringBody(postContent, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, () =>
					{
						req.GetXMLResponse<CreateFolderEnvelope>(CreateFolderEnvelopeSerializer, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
					}, HandleException);
				});
			});
		}

		public static Task<File> UploadFile(string fileName, string folderId, long length, Func<long, Stream, Task> streamAction, CloudMeService service, CancellationToken cancellationToken)
		{
			return Task<File>.Factory.StartNewTCS(tcs =>
			{
				service.CreateHttp(URL + "/documents/" + folderId).ContinueWithTCS(tcs, req =>
				{
					var folderIdPart = new MultiPart.ParameterPart("folder_id", folderId);
					var filePart = new MultiPart.StreamActionPart("file", fileName, CloudMimeTypeMapping.GetMimeType(fileName), length, streamAction);
					req.SetMultipart(new MultiPart.Part[] { folderIdPart, filePart }, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, () =>
					{
						req.GetXMLResponse<UploadFileMeta>(UploadFileSerializer, cancellationToken)
						   .ContinueWithExceptionHandlerTCS<File, UploadFileMeta>(tcs, file => tcs.SetResult(file), HandleException);
					}, HandleException);
				});
			});
		}

		public static Task<File> UploadFileExternal(string fileName, string folderId, Stream stream, CancellationToken cancellationToken, Action<long> progress, CloudMeService service)
		{
			return Task<File>.Factory.StartNewTCS(tcs =>
			{
				service.CreateExternalUploader(URL + "/documents/" + folderId).ContinueWithTCS(tcs, uploader =>
				{
					var folderIdPart = new ExternalParameterPart("folder_id", folderId);
					var filePart = new ExternalFileStreamPart("file", fileName, CloudMimeTypeMapping.GetMimeType(fileName), stream);
					uploader.SetMultipart(new ExternalContentPart[] { folderIdPart, filePart }, cancellationToken, progress).ContinueWithExceptionHandlerTCS(tcs, () =>
					{
						uploader.GetXMLResponse<UploadFileMeta>(UploadFileSerializer, cancellationToken)
								.ContinueWithExceptionHandlerTCS<File, UploadFileMeta>(tcs, file => tcs.SetResult(file), HandleException);
					}, HandleException);
				});
			});
		}

		public static Task RenameFolder(string folderId, string parentId, string newName, CloudMeService service)
		{
			return Task.Factory.StartNewTCS(tcs =>
			{
				service.CreateHttp(URL).ContinueWithTCS(tcs, req =>
				{
					req.Headers["soapaction"] = "modifyFolder";
					req.ContentType = "text/xml";
					req.Method = "POST";

					var postContent = string.Format(RenameFolderSOAP, parentId, folderId, EscapeDataName(newName));
					req.SetStringBody(postContent).ContinueWithExceptionHandlerTCS(tcs, () =>
					{
						req.GetVoidResponse().CompleteWithExceptionHandlerTCS(tcs, HandleException);
					}, HandleException);
				});
			});
		}

		public static Task<RenameFileEnvelope> RenameFile(string fileId, string parentId, string newName, CloudMeService service)
		{
			return Task<RenameFileEnvelope>.Factory.StartNewTCS(tcs =>
			{
				service.CreateHttp(URL).ContinueWithTCS(tcs, req =>
				{
					req.Headers["soapaction"] = "renameDocument";
					req.ContentType = "text/xml";
					req.Method = "POST";

					var postContent = string.Format(RenameFileSOAP, parentId, fileId, EscapeDataName(newName));
					req.SetStringBody(postContent).ContinueWithExceptionHandlerTCS(tcs, () =>
					{
						req.GetXMLResponse<RenameFileEnvelope>(RenameFileEnvelopeSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException);
					}, HandleException);
				});
			});
		}

		public static Task DeleteFolder(string folderId, string parentId, CloudMeService service, CancellationToken cancellationToken = default(CancellationToken))
		{
			return Task.Factory.StartNewTCS(tcs =>
			{
				service.CreateHttp(URL).ContinueWithTCS(tcs, req =>
				{
					req.Headers["soapaction"] = "deleteFolder";
					req.ContentType = "text/xml";
					req.Method = "POST";

					var postContent = string.Format(DeleteFolderSOAP, parentId, folderId);
					req.SetStringBody(postContent, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, () =>
					{
						req.GetVoidResponse(cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
					}, HandleException);
				});
			});
		}

		public static Task DeleteFile(string fileId, string parentId, CloudMeService service, CancellationToken cancellationToken = default(CancellationToken))
		{
			return Task.Factory.StartNewTCS(tcs =>
			{
				service.CreateHttp(URL).ContinueWithTCS(tcs, req =>
				{
					req.Headers["soapaction"] = "deleteDocument";
					req.ContentType = "text/xml";
					req.Method = "POST";

					var postContent = string.Format(DeleteFileSOAP, parentId, fileId);
					req.SetStringBody(postContent, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, () =>
					{
						req.GetVoidResponse(cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
					}, HandleException);
				});
			});
		}

		public static Task<File> RestoreFile(string fileId, string fileName, string parentId, CloudMeService service)
		{
			return Task<File>.Factory.StartNewTCS(tcs =>
			{
				service.CreateHttp(string.Format("https://www.cloudme.com/v1/documents/{0}/{1}/restore", parentId, fileId)).ContinueWithTCS(tcs, req =>
				{
					req.ContentType = "application/xml; charset=utf-8";
					req.Method = "POST";

					var postContent = string.Format(RestoreFileXml, EscapeDataName(fileName));
					req.SetStringBody(postContent).ContinueWithExceptionHandlerTCS(tcs, () =>
					{
						req.GetXMLResponse<UploadFileMeta>(UploadFileSerializer).ContinueWithExceptionHandlerTCS<File, UploadFileMeta>(tcs, file => tcs.SetResult(file), HandleException);
					}, HandleException);
				});
			});
		}

		public static Task RestoreFolder(string folderId, string folderName, string parentId, CloudMeService service)
		{
			return Task.Factory.StartNewTCS(tcs =>
			{
				service.CreateHttp(string.Format("https://www.cloudme.com/v1/folders/{0}/{1}", parentId, folderId)).ContinueWithTCS(tcs, req =>
				{
					req.ContentType = "application/xml; charset=utf-8";
					req.Method = "POST";

					var postContent = string.Format(RestoreFolderXml, EscapeDataName(folderName));
					req.SetStringBody(postContent).ContinueWithExceptionHandlerTCS(tcs, () =>
					{
						req.GetVoidResponse().CompleteWithExceptionHandlerTCS(tcs, HandleException);
					}, HandleException);
				});
			});
		}

		public static Task<Uri> ShareFolder(string folderId, string name, CloudMeService service)
		{
			var userIdTask = Task.Factory.CompletedTask();

			if (string.IsNullOrEmpty(service._userId))
				userIdTask = service.GetKnownFolder(KnownFolderKey.Root);

			return Task<Uri>.Factory.StartNewTCS(tcs =>
			{
				userIdTask.ContinueWithTCS(tcs, () => service.CreateHttp(string.Format(ShareURL, service._userId)).ContinueWithTCS(tcs, req =>
				{
					req.ContentType = "application/xml";
					req.Method = "POST";
					name = EscapeDataName(name);
					var postContent = string.Format(ShareFolderXml, name + "_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"), name, folderId);
					req.SetStringBody(postContent).ContinueWithExceptionHandlerTCS(tcs, () =>
					{
						req.GetXMLResponse<WebshareResponse>(ShareSerializer).ContinueWithExceptionHandlerTCS<Uri, WebshareResponse>(tcs, res =>
						{
							tcs.TrySetResult(new Uri(ShareLinkURL + service._username + "/" + res.name));
						}, HandleException);
					}, HandleException);
				}));
			});
		}

		public static Task<Uri> ShareFile(string fileId, string name, string parentId, CloudMeService service)
		{
			var userIdTask = Task.Factory.CompletedTask();

			if (string.IsNullOrEmpty(service._userId))
				userIdTask = service.GetKnownFolder(KnownFolderKey.Root);

			return Task<Uri>.Factory.StartNewTCS(tcs =>
			{
				userIdTask.ContinueWithTCS(tcs, () =>
				{
					service.CreateHttp(string.Format(ShareURL, service._userId)).ContinueWithTCS(tcs, req =>
					{
						req.ContentType = "application/xml";
						req.Method = "POST";
						name = EscapeDataName(name);

						string encodedName = name;
						if (!string.IsNullOrEmpty(encodedName))
						{
							//remove two improper characters from the string that the server errors on
							encodedName = encodedName.Replace("#", "35").Replace("%", "37");
						}
						var postContent = string.Format(ShareFileXml, encodedName + "_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"), name, parentId, fileId);
						req.SetStringBody(postContent).ContinueWithExceptionHandlerTCS(tcs, () =>
						{
							req.GetXMLResponse<WebshareResponse>(ShareSerializer).ContinueWithExceptionHandlerTCS<Uri, WebshareResponse>(tcs, res =>
							{
								tcs.TrySetResult(new Uri(ShareLinkURL + service._username + "/" + Uri.EscapeDataString(res.name)));
							}, HandleException);
						}, HandleException);
					});
				});
			});
		}

		public static Task Download(string url, long rangeOffset, long rangeSize, Func<long, Stream, Task> streamAction, CloudMeService service, CancellationToken cancellationToken)
		{
			return Task.Factory.StartNewTCS(tcs =>
			{
				service.CreateHttp(url).ContinueWithTCS(tcs, req =>
				{
					req.Method = "GET";
					req.GetStreamResponse(rangeOffset, rangeSize, streamAction, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
				});
			});
		}

		public static Task DownloadExternal(string url, Stream stream, CancellationToken cancellationToken, Action<long> progress, CloudMeService service)
		{
			return Task.Factory.StartNewTCS(tcs =>
			{
				service.CreateExternalDownloader(url).ContinueWithTCS(tcs, downloader =>
				{
					downloader.DownloadToStreamAsync(stream, cancellationToken, progress).CompleteWithExceptionHandlerTCS(tcs, HandleException);
				});
			});
		}

		public static Task MoveFolder(string folderId, string name, string parentId, string newparentId, CloudMeService service)
		{
			return Task.Factory.StartNewTCS(tcs =>
			{
				service.CreateHttp(URL).ContinueWithTCS(tcs, req =>
				{
					req.Headers["soapaction"] = "moveFolder";
					req.ContentType = "text/xml";
					req.Method = "POST";
					var postContent = string.Format(MoveFolderSOAP, parentId, folderId, newparentId, EscapeDataName(name));
					req.SetStringBody(postContent).ContinueWithExceptionHandlerTCS(tcs, () =>
					{
						req.GetVoidResponse().CompleteWithExceptionHandlerTCS(tcs, HandleException);
					}, HandleException);
				});
			});
		}

		public static Task<MoveFileEnvelope> MoveFile(string fileId, string name, string parentId, string newParentId, CloudMeService service)
		{
			return Task<MoveFileEnvelope>.Factory.StartNewTCS(tcs =>
			{
				service.CreateHttp(URL).ContinueWithTCS(tcs, req =>
				{
					req.Headers["soapaction"] = "moveDocument";
					req.ContentType = "text/xml";
					req.Method = "POST";
					var postContent = string.Format(MoveFileSOAP, parentId, fileId, newParentId, EscapeDataName(name));
					req.SetStringBody(postContent).ContinueWithExceptionHandlerTCS(tcs, () =>
					{
						req.GetXMLResponse<MoveFileEnvelope>(MoveFileEnvelopeSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException);
					}, HandleException);
				});
			});
		}

		public static Task<CopyFileEnvelope> CopyFile(string fileId, string name, string parentId, string newParentId, CloudMeService service)
		{
			return Task<CopyFileEnvelope>.Factory.StartNewTCS(tcs =>
			{
				service.CreateHttp(URL).ContinueWithTCS(tcs, req =>
				{
					req.Headers["soapaction"] = "copyDocument";
					req.ContentType = "text/xml";
					req.Method = "POST";
					var postContent = string.Format(CopyFileSOAP, parentId, fileId, newParentId, EscapeDataName(name));
					req.SetStringBody(postContent).ContinueWithExceptionHandlerTCS(tcs, () =>
					{
						req.GetXMLResponse<CopyFileEnvelope>(CopyFileEnvelopeSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException);
					}, HandleException);
				});
			});
		}

		static string EscapeDataName(string name)
		{
			if (name != null)
				return name.Replace("\\", @"\\").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("'", "&apos;").Replace("\"", "&quot;");
			else
				return null;
		}

		static void HandleException<T>(TaskCompletionSource<T> tcs, AggregateException exception)
		{
			HttpStatusCode code;
			var webException = exception.InnerException as WebException;
			if (webException != null)
			{
				var response = webException.Response as HttpWebResponse;
				if (response != null)
				{
					code = response.StatusCode;
					response.GetXMLResponse<ErrorEnvelope>(errorEnvelopeSerializer).IgnoreExceptions().ContinueWith(task =>
					{
						if (task.Status == TaskStatus.RanToCompletion)
						{
							var errorEnvelope = task.Result;
							tcs.TrySetException(HandleExceptionError(errorEnvelope, webException));
						}
						else
						{
							tcs.TrySetException(HandleExceptionResponseStatus(code, webException));
						}
					}, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
				}
				else
				{
					tcs.TrySetException(HandleWebExceptionStatus(webException.Status, webException));
				}
			}
			else
			{
				tcs.TrySetException(HandleOtherException(exception.InnerException));
			}
		}

		static Exception HandleExceptionError(ErrorEnvelope errorEnvelope, WebException webException)
		{
			var errorMessage = errorEnvelope.body.error.errorDetails.errorMessage;

			if (errorMessage == "Invalid password" || errorMessage == "User not found")
			{
				return new CloudUnauthorizedAccessException(errorMessage, webException);
			}
			else if (errorMessage == "Illegal character found in folder name" || errorMessage == "Illegal character found in document name")
			{
				return new CloudInvaildFileNameException(errorMessage, webException);
			}
			else if (errorMessage == "Folder not found." || errorMessage.Contains("Document not found") || errorMessage == "Document/folder read access denied.")
			{
				return new CloudFileNotFoundException(webException);
			}
			else if (errorMessage.StartsWith("Term too long"))
			{
				return new CloudPathTooLongException(errorMessage, webException);
			}
			else if (errorMessage == "Document already exists.")
			{
				return new CloudDuplicateFileNameException(errorMessage, webException);
			}
			else
			{
				return new CloudUnknownException(errorMessage, webException);
			}
		}

		static Exception HandleExceptionResponseStatus(HttpStatusCode code, WebException webException)
		{
			switch (code)
			{
				case HttpStatusCode.NotModified: return new CloudNotModifiedException(null, webException);
				case HttpStatusCode.NotFound: return new CloudFileNotFoundException(null, webException);
				case HttpStatusCode.InternalServerError: return new CloudInternalServerErrorException(webException);
				case HttpStatusCode.ServiceUnavailable: return new CloudServiceUnavailableException(webException);
				case HttpStatusCode.Unauthorized: return new CloudUnauthorizedAccessException(null, webException);
				case HttpStatusCode.Forbidden: return new CloudForbiddenException(webException.Message, webException);
				case HttpStatusCode.BadGateway: return new CloudNoNetworkConnnectionException(webException);
				case HttpStatusCode.RequestEntityTooLarge: return new CloudRequestEntityTooLargeException(webException);
				default: return webException;
			}
		}

		static Exception HandleWebExceptionStatus(WebExceptionStatus status, WebException webException)
		{
			if (status == WebExceptionStatus.NameResolutionFailure)
			{
				return new CloudNoNetworkConnnectionException(webException);
			}
			else if (status == WebExceptionStatus.ConnectFailure)
			{
				return new CloudConnectFailureException(webException);
			}
			else if (status == WebExceptionStatus.ConnectionClosed)
			{
				return new CloudConnectionClosedException(webException);
			}
			else if (status == WebExceptionStatus.ReceiveFailure)
			{
				return new CloudReceiveFailureException(webException);
			}
			else
			{
				return webException;
			}
		}

		static Exception HandleOtherException(Exception exception)
		{
			var ioException = exception as IOException;
			if (ioException != null)
			{
				return ExceptionHandleHelper.HandleIOException(ioException);
			}
			else
			{
				return exception;
			}
		}
	}
}
