/*
 * Wraps SharePoint's SOAP web services (the Lists, usergroup and Copy endpoints) and plain HTTP
 * HEAD, PUT and GET on file URLs in task-returning operations for a cloud-storage layer. Most SOAP
 * operations get an authenticated HttpWebRequest from SharePointService.CreateHttp, set the
 * SOAPAction header, fill one of the constant XML templates with string.Format, write it as the
 * body, then deserialize the reply with a shared XmlSerializer and complete a TaskCompletionSource
 * with the result. Transport faults are passed to the generic HandleException, which turns the
 * HTTP status, a SOAP fault body or the WebException status into Cloud* exceptions. Per-item
 * errors inside UpdateListItems replies go through the Result overload instead. Values placed into
 * XML are escaped with EscapeDataName, while file URLs are percent-encoded with their slashes
 * kept.
 */
namespace CloudStorageService.SharePoint
{
    using System;
    using System.IO;
    using System.Net;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Xml.Serialization;

    /// <summary>
    /// Holds no mutable state: the templates, serializers and suffix table below are created once
    /// and shared by every call.
    /// </summary>
    internal static class SharePointAPI
    {
        /// <summary>
        /// SOAPAction header values; each must match the body element of the template sent with it,
        /// e.g. GetListItemsSOAPAction goes with GetDocumentListSOAPTemplate and
        /// UpdateListItemsSOAPAction with UpdateListItemsSOAPTemplate.
        /// </summary>
        private const string GetListCollectionSOAPAction = "http://schemas.microsoft.com/sharepoint/soap/GetListCollection";
        private const string GetListSOAPAction = "http://schemas.microsoft.com/sharepoint/soap/GetList";
        private const string CreateListSOAPAction = "http://schemas.microsoft.com/sharepoint/soap/AddList";
        private const string DeleteListSOAPAction = "http://schemas.microsoft.com/sharepoint/soap/DeleteList";
        /// <summary>
        /// The usergroup service uses the directory namespace, so this action and the xmlns of
        /// GetUserInfoSOAPTemplate both carry that extra path segment.
        /// </summary>
        private const string GetUserInfoSOAPAction = "http://schemas.microsoft.com/sharepoint/soap/directory/GetUserInfo";
        private const string GetListItemsSOAPAction = "http://schemas.microsoft.com/sharepoint/soap/GetListItems";
        private const string UpdateListItemsSOAPAction = "http://schemas.microsoft.com/sharepoint/soap/UpdateListItems";
        private const string CopyListItemsSOAPAction = "http://schemas.microsoft.com/sharepoint/soap/CopyIntoItemsLocal";

        /// <summary>
        /// Takes no arguments, so it is sent as-is; the templates after it have {n} placeholders
        /// filled by string.Format, and callers must XML-escape any value that can contain markup
        /// characters.
        /// </summary>
        private const string GetListCollectionSOAPTemplate =
            @"<?xml version='1.0' encoding='utf-8'?>
                        <soap:Envelope xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:xsd='http://www.w3.org/2001/XMLSchema' xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'>
                            <soap:Body>
                                <GetListCollection xmlns='http://schemas.microsoft.com/sharepoint/soap/'>
                                </GetListCollection>
                            </soap:Body>
                        </soap:Envelope>";

        private const string GetListSOAPTemplate =
            @"<?xml version='1.0' encoding='utf-8'?>
                        <soap:Envelope xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:xsd='http://www.w3.org/2001/XMLSchema' xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'>
                            <soap:Body>
                                <GetList xmlns='http://schemas.microsoft.com/sharepoint/soap/'>
                                    <listName>{0}</listName>
                                </GetList>
                            </soap:Body>
                        </soap:Envelope>";

        /// <summary>
        /// {0} and {1} are the list name and description, and {2} is the numeric template ID;
        /// CreateDocumentLibrary passes the library name for both of the first two.
        /// </summary>
        private const string CreateListSOAPTemplate =
            @"<?xml version='1.0' encoding='utf-8'?>
                        <soap:Envelope xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:xsd='http://www.w3.org/2001/XMLSchema' xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'>
                            <soap:Body>
                                <AddList xmlns='http://schemas.microsoft.com/sharepoint/soap/'>
                                    <listName>{0}</listName>
                                    <description>{1}</description>
                                    <templateID>{2}</templateID>
                                </AddList>
                            </soap:Body>
                        </soap:Envelope>";

        private const string DeleteListSOAPTemplate =
            @"<?xml version='1.0' encoding='utf-8'?>
                        <soap:Envelope xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:xsd='http://www.w3.org/2001/XMLSchema' xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'>
                            <soap:Body>
                                <DeleteList xmlns='http://schemas.microsoft.com/sharepoint/soap/'>
                                    <listName>{0}</listName>
                                </DeleteList>
                            </soap:Body>
                        </soap:Envelope>";

        private const string GetUserInfoSOAPTemplate =
            @"<?xml version='1.0' encoding='utf-8'?>
                        <soap:Envelope xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:xsd='http://www.w3.org/2001/XMLSchema' xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'>
                            <soap:Body>
                                <GetUserInfo xmlns='http://schemas.microsoft.com/sharepoint/soap/directory/'>
                                    <userLoginName>{0}</userLoginName>
                                </GetUserInfo>
                            </soap:Body>
                        </soap:Envelope>";

        /// <summary>
        /// {0} is the list ID, {1} an optional CAML Where clause, {2} the folder that scopes the
        /// listing and {3} the paging token from the previous page. string.Format writes a null {1}
        /// as empty text, which leaves an empty Query element. rowLimit caps each page at 1000
        /// rows.
        /// </summary>
        private const string GetDocumentListSOAPTemplate =
            @"<?xml version='1.0' encoding='utf-8'?>
                        <soap:Envelope xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:xsd='http://www.w3.org/2001/XMLSchema' xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'>
                            <soap:Body>
                                <GetListItems xmlns='http://schemas.microsoft.com/sharepoint/soap/'>
                                    <listName>{0}</listName>
                                    <viewFields>
                                        <ViewFields>
                                            <FieldRef Name='FileSizeDisplay' />
                                        </ViewFields>
                                    </viewFields>
                                    <rowLimit>1000</rowLimit>
                                    <!-- Below query element is null for listing whole folder or retrieving a document data in the folder -->
                                    <query>
                                        <Query>
                                            {1}
                                        </Query>
                                    </query>
                                    <queryOptions>
                                        <QueryOptions>
                                            <Folder>{2}</Folder>
                                            <Paging ListItemCollectionPositionNext='{3}' />
                                        </QueryOptions>
                                    </queryOptions>
                                </GetListItems>
                            </soap:Body>
                        </soap:Envelope>";

        /// <summary>
        /// {1} receives one or more Method elements built from the *MethodTemplate constants below.
        /// Each method's outcome comes back as its own Result entry, which callers check with
        /// HandleException(Result).
        /// </summary>
        private const string UpdateListItemsSOAPTemplate =
            @"<?xml version='1.0' encoding='utf-8'?>
                        <soap:Envelope xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:xsd='http://www.w3.org/2001/XMLSchema' xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'>
                            <soap:Body>
                                <UpdateListItems xmlns='http://schemas.microsoft.com/sharepoint/soap/'>
                                    <listName>{0}</listName>
                                    <updates>
                                        <Batch OnError='Continue' PreCalc='TRUE'>
                                            {1}
                                        </Batch>
                                   </updates>
                               </UpdateListItems>
                           </soap:Body>
                       </soap:Envelope>";

        /// <summary>
        /// {0} is the source URL and {1} the single destination URL, both built as absolute URLs by
        /// Copy.
        /// </summary>
        private const string CopyListItemsSOAPTemplate =
            @"<?xml version='1.0' encoding='utf-8'?>
                        <soap:Envelope xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:xsd='http://www.w3.org/2001/XMLSchema' xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'>
                            <soap:Body>
                                <CopyIntoItemsLocal xmlns='http://schemas.microsoft.com/sharepoint/soap/'>
                                    <SourceUrl>{0}</SourceUrl>
                                    <DestinationUrls>
                                        <string>{1}</string>
                                   </DestinationUrls>
                               </CopyIntoItemsLocal>
                           </soap:Body>
                       </soap:Envelope>";

        /// <summary>
        /// Created once and reused by every request; each maps one reply shape, and
        /// ErrorStatusSerializer reads the SOAP fault body of a failed HTTP response in
        /// HandleException.
        /// </summary>
        private static readonly XmlSerializer AllListsSerializer = new XmlSerializer(typeof(AllLists));
        private static readonly XmlSerializer ListInfoSerializer = new XmlSerializer(typeof(ListInfo));
        private static readonly XmlSerializer NewListSerializer = new XmlSerializer(typeof(NewList));
        private static readonly XmlSerializer UserInfoSerializer = new XmlSerializer(typeof(UserInfo));
        private static readonly XmlSerializer ItemsSerializer = new XmlSerializer(typeof(Items));
        private static readonly XmlSerializer UpdateItemsSerializer = new XmlSerializer(typeof(UpdateItems));
        private static readonly XmlSerializer ErrorStatusSerializer = new XmlSerializer(typeof(ErrorStatus));

        /// <summary>
        /// IsLegalFileName rejects any name ending with one of these strings, compared
        /// case-insensitively.
        /// </summary>
        private static readonly string[] IllegalEndStringsForFolderFileName = { ".files", "_files", "-Dateien", "_fichiers", "_bestanden", "_file", "_archivos", "-filer", "_tiedostot", "_pliki", "_soubory", "_elemei", "_ficheiros", "_arquivos", "_dosyalar", "_datoteke", "_fitxers", "_failid", "_fails", "_bylos", "_fajlovi", "_fitxategiak" };

        /// <summary>
        /// CAML filter that matches only the item whose FileLeafRef equals {0}; GetMetadata uses it
        /// to pick a single file out of its folder listing.
        /// </summary>
        private const string RetrieveDocumentDataQueryTemplate =
            @"<Where>
                                                                       <Eq>
                                                                           <FieldRef Name='FileLeafRef'/>
                                                                           <Value Type='Text'>{0}</Value>
                                                                       </Eq>
                                                                   </Where>";

        /// <summary>
        /// {0} is the Method ID and {1} the command. CreateFolder passes "1", "New", "New" as the
        /// item ID, "1" as FSObjType and the escaped folder path as BaseName.
        /// </summary>
        private const string CreateFolderMethodTemplate =
            @"<Method ID='{0}' Cmd='{1}'>
                                                                <Field Name='ID'>{2}</Field>
                                                                <Field Name='FSObjType'>{3}</Field>
                                                                <Field Name='BaseName'>{4}</Field>
                                                            </Method>";

        /// <summary>
        /// DeleteItem fills ID with the item's owsId and FileRef with the escaped site URL plus
        /// file path.
        /// </summary>
        private const string DeleteItemMethodTemplate =
            @"<Method ID='{0}' Cmd='{1}'>
                                                              <Field Name='ID'>{2}</Field>
                                                              <Field Name='FileRef'>{3}</Field>
                                                          </Method>";

        /// <summary>
        /// RenameItem writes the same new name into both BaseName and Title; FSObjType is the item
        /// type passed in by the caller.
        /// </summary>
        private const string RenameItemsMethodTemplate =
            @"<Method ID='{0}' Cmd='{1}'>
                                                               <Field Name='ID'>{2}</Field>
                                                               <Field Name='FileRef'>{3}</Field>
                                                               <Field Name='FSObjType'>{4}</Field>
                                                               <Field Name='BaseName'>{5}</Field>
                                                               <Field Name='Title'>{6}</Field>
                                                           </Method>";

        /// <summary>
        /// Move fills FileRef and MoveNewUrl with the escaped source and destination paths as
        /// given, without the site URL in front.
        /// </summary>
        private const string MoveItemsMethodTemplate =
            @"<Method ID='{0}' Cmd='{1}'>
                                                             <Field Name='ID'>{2}</Field>
                                                             <Field Name='FileRef'>{3}</Field>
                                                             <Field Name='MoveNewUrl'>{4}</Field>
                                                         </Method>";

        /// <summary>
        /// Builds a POST text/xml request for url using one of two credential schemes: SharePoint
        /// Online copies stored cookies into a Cookie header, while other sites get a
        /// NetworkCredential parsed from accessToken.
        /// </summary>
        public static HttpWebRequest CreateHttp(string url, string accessToken, CookieContainer cookieContainer = null, bool isSharePointOnline = false)
        {
            HttpWebRequest request = url.CreateHttpWebRequestWithTimeout();
            if (isSharePointOnline)
            {
                // The cookie lookup uses the www-prefixed URI from FixUriForCookies rather than
                // url itself.
                Uri uri = FixUriForCookies(url);
                foreach (Cookie cookie in cookieContainer.GetCookies(uri))
                {
                    // Appends name=value; for each cookie, e.g. cookies a=1 and b=2 give
                    // "a=1;b=2;". The first += starts from a null header value, which string
                    // concatenation treats as empty.
                    request.Headers["Cookie"] += cookie.Name + "=" + cookie.Value + ";";
                }
            }
            else
            {
                // The token must have exactly three colon-separated parts in the order
                // domain:user:password, e.g. "D:u:p" gives domain D, user u and password p;
                // anything else throws CloudUnauthorizedAccessException.
                string[] token = DeserializeToken(accessToken);
                request.Credentials = new NetworkCredential(token[1], token[2], token[0]);
            }

            // POST suits every SOAP call; UploadFile and DownloadFile overwrite Method on the
            // request they receive.
            request.ContentType = "text/xml;charset=utf-8";
            request.Accept = "text/xml";
            request.Method = "POST";
            return request;
        }

        /// <summary>
        /// Sends GetListCollection to the site's Lists.asmx using the given url and token rather
        /// than a SharePointService. It returns the first list's webFullUrl with leading slashes
        /// removed, e.g. "/sites/team" becomes "sites/team". siteUrl must already end with "/"
        /// because the endpoint path is appended directly.
        /// </summary>
        public static Task<string> Login(string siteUrl, string accessToken, CookieContainer cookie = null, bool isSharePointOnline = false)
        {
            return Task.Factory.StartNewTCS<string>(tcs =>
            {
                HttpWebRequest req = SharePointAPI.CreateHttp(siteUrl + "_vti_bin/Lists.asmx", accessToken, cookie, isSharePointOnline);
                req.SetStringBody(GetListCollectionSOAPTemplate).ContinueWithExceptionHandlerTCS(tcs, () =>
                {
                    req.GetXMLResponse<AllLists>(AllListsSerializer).ContinueWithExceptionHandlerTCS(tcs, allLists =>
                    {
                        // Takes the first list only; an empty list collection makes this indexer
                        // throw inside the continuation.
                        ListItem listItem = allLists.listsBody.listsResponse.listsResult.lists.listItems[0];
                        tcs.TrySetResult(listItem.webFullUrl.TrimStart(new[] { '/' }));
                    }, HandleException);
                }, HandleException);
            });
        }
        /// <summary>
        /// Returns every list on the site. service.CreateHttp is itself asynchronous, so the header
        /// and body are set only once its request task completes, and cancellationToken reaches
        /// both the body write and the response read.
        /// </summary>
        public static Task<AllLists> ListRoot(SharePointService service, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Factory.StartNewTCS<AllLists>(tcs =>
            {
                service.CreateHttp("_vti_bin/Lists.asmx").ContinueWithTCS(tcs, req =>
                {
                    req.Headers["SOAPAction"] = GetListCollectionSOAPAction;
                    req.SetStringBody(GetListCollectionSOAPTemplate, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, () =>
                    {
                        req.GetXMLResponse<AllLists>(AllListsSerializer, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                    }, HandleException);
                });
            });
        }

        /// <summary>
        /// Asks usergroup.asmx for the signed-in user's record; the login name sent is built
        /// differently for SharePoint Online and for credential-based sites.
        /// </summary>
        public static Task<UserInfo> GetAccountInfo(SharePointService service, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Factory.StartNewTCS<UserInfo>(tcs =>
            {
                service.CreateHttp("_vti_bin/usergroup.asmx").ContinueWithTCS(tcs, req =>
                {
                    string accountTemplate = string.Empty;
                    if (service._isSharePointOnline)
                    {
                        // For SharePoint Online, the text of the access token before its first
                        // colon becomes the login name after the fixed claims prefix, e.g. a token
                        // "u@x:secret" sends "u@x" after that prefix.
                        accountTemplate = string.Format(GetUserInfoSOAPTemplate, "i:0#.f|membership|" + service._accessToken.Split(new[] { ':' })[0]);
                    }
                    else
                    {
                        string[] token = DeserializeToken(service._accessToken);
                        accountTemplate = string.Format(GetUserInfoSOAPTemplate, "i:0#.w|" + token[0] + "\\" + token[1]);
                    }

                    req.Headers["SOAPAction"] = GetUserInfoSOAPAction;
                    req.SetStringBody(accountTemplate, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, () =>
                    {
                        // cancellationToken is passed to the body write but not to this response
                        // read.
                        req.GetXMLResponse<UserInfo>(UserInfoSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException);

                    }, HandleException);
                });
            });
        }

        /// <summary>
        /// Returns one page of items under folderPath in list listId. nextPagePosition is the
        /// paging token from the previous page, or empty for the first page; it must not be null
        /// because Replace is called on it. A non-empty searchName narrows the page to items whose
        /// file name contains it.
        /// </summary>
        public static Task<Items> ListFolder(string folderPath, string listId, string nextPagePosition, string searchName, SharePointService service, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Factory.StartNewTCS<Items>(tcs =>
            {
                service.CreateHttp("_vti_bin/Lists.asmx").ContinueWithTCS(tcs, req =>
                {
                    req.Headers["SOAPAction"] = GetListItemsSOAPAction;
                    string queryTemplate = null;
                    // With an empty or null searchName, queryTemplate stays null and the Query
                    // element is sent empty.
                    if (!string.IsNullOrEmpty(searchName))
                    {
                        queryTemplate =
                            @"<Where>
                                                        <Contains>
                                                            <FieldRef Name='FileLeafRef' />
                                                            <Value Type='File'>{0}</Value>
                                                        </Contains>
                                                    </Where>";
                        // The search text is escaped before it goes into the Value element so
                        // characters such as < or & cannot break the request XML.
                        queryTemplate = string.Format(queryTemplate, EscapeDataName(searchName));
                    }
                    // Only & is escaped in the paging token because it goes into an XML attribute,
                    // e.g. "Paged=TRUE&p_ID=42" becomes "Paged=TRUE&amp;p_ID=42"; listId is
                    // inserted without escaping.
                    string listTemplate = string.Format(GetDocumentListSOAPTemplate, listId, queryTemplate, EscapeDataName(folderPath), nextPagePosition.Replace("&", "&amp;"));
                    req.SetStringBody(listTemplate, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, () =>
                    {
                        req.GetXMLResponse<Items>(ItemsSerializer, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                    }, HandleException);
                });
            });
        }

        /// <summary>
        /// Runs GetList for listId and returns the list's schema; no cancellation token is
        /// accepted, and listId goes into the XML without escaping.
        /// </summary>
        public static Task<ListInfo> GetDocumentListMetadata(string listId, SharePointService service)
        {
            return Task.Factory.StartNewTCS<ListInfo>(tcs =>
            {
                service.CreateHttp("_vti_bin/Lists.asmx").ContinueWithTCS(tcs, req =>
                {
                    req.Headers["SOAPAction"] = GetListSOAPAction;
                    string queryTemplate = string.Format(GetListSOAPTemplate, listId);
                    req.SetStringBody(queryTemplate).ContinueWithExceptionHandlerTCS(tcs, () =>
                    {
                        req.GetXMLResponse<ListInfo>(ListInfoSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                    }, HandleException);
                });
            });
        }

        /// <summary>
        /// Finds a single file by listing its folder with a FileLeafRef filter. The path is split
        /// at its last slash, e.g. "Docs/a/b.txt" gives folder "Docs/a" and name "b.txt". A path
        /// with no slash is used whole as both folder and name. The paging token is empty, so only
        /// the first page of up to 1000 rows is searched.
        /// </summary>
        public static Task<Items> GetMetadata(string filePath, string listId, SharePointService service)
        {
            return Task.Factory.StartNewTCS<Items>(tcs =>
            {
                service.CreateHttp("_vti_bin/Lists.asmx").ContinueWithTCS(tcs, req =>
                {
                    int lastSlash = filePath.LastIndexOf('/');
                    string filename = lastSlash == -1 ? filePath : filePath.Substring(lastSlash + 1);
                    string query = string.Format(RetrieveDocumentDataQueryTemplate, EscapeDataName(filename));
                    string folderPath = lastSlash == -1 ? filePath : filePath.Substring(0, lastSlash);
                    string listTemplate = string.Format(GetDocumentListSOAPTemplate, listId, query, EscapeDataName(folderPath), string.Empty);

                    req.Headers["SOAPAction"] = GetListItemsSOAPAction;
                    req.SetStringBody(listTemplate).ContinueWithExceptionHandlerTCS(tcs, () =>
                    {
                        req.GetXMLResponse<Items>(ItemsSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                    }, HandleException);
                });
            });
        }

        /// <summary>
        /// Creates a list from template 101; the name is placed in the XML without escaping and
        /// also serves as the description.
        /// </summary>
        public static Task<NewList> CreateDocumentLibrary(string libraryName, SharePointService service, CancellationToken cancellationToken)
        {
            return Task.Factory.StartNewTCS<NewList>(tcs =>
            {
                service.CreateHttp("_vti_bin/Lists.asmx").ContinueWithTCS(tcs, req =>
                {
                    string createTemplate = string.Format(CreateListSOAPTemplate, libraryName, libraryName, 101);//101 is Document Library
                    req.Headers["SOAPAction"] = CreateListSOAPAction;
                    req.SetStringBody(createTemplate, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, () =>
                    {
                        req.GetXMLResponse<NewList>(NewListSerializer, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                    }, HandleException);
                });
            });
        }

        /// <summary>
        /// Creates folderName under folderPath with one "New" method in UpdateListItems and returns
        /// the created item from the reply.
        /// </summary>
        public static Task<FileItem> CreateFolder(string folderPath, string listId, string folderName, SharePointService service, CancellationToken cancellationToken)
        {
            return Task.Factory.StartNewTCS<FileItem>(tcs =>
            {
                service.CreateHttp("_vti_bin/Lists.asmx").ContinueWithTCS(tcs, req =>
                {
                    // GetFolderPath drops the first path segment, e.g. folderPath "Docs/a/b" and
                    // folderName "c" give BaseName "a/b/c". A folderPath with no slash gives null,
                    // which the + turns into "/c".
                    string methodTemplate = string.Format(CreateFolderMethodTemplate, "1", "New", "New", "1", EscapeDataName(GetFolderPath(folderPath) + "/" + folderName));
                    string updateListItemsTemplate = string.Format(UpdateListItemsSOAPTemplate, listId, methodTemplate);
                    req.Headers["SOAPAction"] = UpdateListItemsSOAPAction;
                    req.SetStringBody(updateListItemsTemplate, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, () =>
                    {
                        req.GetXMLResponse<UpdateItems>(UpdateItemsSerializer, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, updateItem =>
                        {
                            // Only one Method is sent, so the first Result belongs to it;
                            // HandleException(Result) throws for any non-zero ErrorCode before
                            // fileItem is returned.
                            Result result = updateItem.itemBody.listItemsResponse.listItemsResult.results.result[0];
                            HandleException(result);
                            tcs.TrySetResult(result.fileItem);
                        }, HandleException);
                    }, HandleException);
                });
            });
        }

        /// <summary>
        /// Uploads in two requests to the file's own URL: a HEAD, then a PUT carrying the content.
        /// The PUT is sent whether the HEAD succeeds or fails; only cancellation stops the upload.
        /// The path is percent-encoded with "/" restored, e.g. "Docs/my file.txt" becomes
        /// "Docs/my%20file.txt".
        /// </summary>
        public static Task UploadFile(string filePath, long length, Func<long, Stream, Task> streamAction, SharePointService service, CancellationToken cancellationToken)
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                service.CreateHttp(Uri.EscapeDataString(filePath).Replace("%2F", "/")).ContinueWithTCS(tcs, req =>
                {
                    req.SetUnsafeAuthenticatedConnectionSharing();
                    req.Method = "HEAD";
                    req.GetVoidResponse(cancellationToken).ContinueWithTCSTask(tcs, task =>
                    {
                        switch (task.Status)
                        {
                            case TaskStatus.RanToCompletion:
                            case TaskStatus.Faulted:
                                // Reading task.Exception marks a failed HEAD as observed, so the
                                // TPL does not report it as an unobserved task exception; the
                                // failure itself is ignored and the PUT goes ahead.
                                GC.KeepAlive(task.Exception);
                                service.CreateHttp(Uri.EscapeDataString(filePath).Replace("%2F", "/")).ContinueWithTCS(tcs, req1 =>
                                {
                                    req1.SetUnsafeAuthenticatedConnectionSharing();
                                    req1.Method = "PUT";
                                    // length and streamAction are handed to SetStreamBody to
                                    // produce the request body; faults in writing it or in the PUT
                                    // reply go to HandleException.
                                    req1.SetStreamBody(length, streamAction, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, () =>
                                    {
                                        req1.GetVoidResponse(cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                                    }, HandleException);
                                });
                                break;
                            // A cancelled HEAD cancels the whole upload without sending the PUT.
                            case TaskStatus.Canceled:
                                tcs.TrySetCanceled();
                                break;
                        }
                    });
                });
            });
        }

        /// <summary>
        /// Fetches rangeSize bytes starting at rangeOffset from the file's percent-encoded URL with
        /// a GET. GetStreamResponse receives the range and streamAction, and any fault is mapped by
        /// HandleException.
        /// </summary>
        public static Task DownloadFile(string filePath, long rangeOffset, long rangeSize, Func<long, Stream, Task> streamAction, SharePointService service, CancellationToken cancellationToken)
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                service.CreateHttp(Uri.EscapeDataString(filePath).Replace("%2F", "/")).ContinueWithTCS(tcs, req =>
                {
                    req.Method = "GET";
                    req.GetStreamResponse(rangeOffset, rangeSize, streamAction, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                });
            });
        }

        /// <summary>
        /// Renames one item through an "Update" method that identifies the item by owsId and
        /// FileRef and returns the updated item from the reply.
        /// </summary>
        public static Task<FileItem> RenameItem(string filePath, string listId, string owsId, string itemType, string newName, SharePointService service)
        {
            return Task.Factory.StartNewTCS<FileItem>(tcs =>
            {
                service.CreateHttp("_vti_bin/Lists.asmx").ContinueWithTCS(tcs, req =>
                {
                    // itemType "1" matches the FSObjType value CreateFolder sends for folders, so
                    // that kind keeps its full new name. Other items lose the text from the last
                    // dot on, e.g. "a.b.txt" becomes "a.b" and ".hidden" becomes empty. Both
                    // branches already return escaped text, so newName is not escaped again below.
                    newName = itemType == "1" ? EscapeDataName(newName) : GetFileNameWithoutExtension(newName);
                    // FileRef is the site URL joined with filePath, escaped as one string.
                    string methodTemplate = string.Format(RenameItemsMethodTemplate, "1", "Update", owsId, EscapeDataName(service._siteUrl + filePath), itemType, newName, newName);
                    string updateListItemsTemplate = string.Format(UpdateListItemsSOAPTemplate, listId, methodTemplate);
                    req.Headers["SOAPAction"] = UpdateListItemsSOAPAction;
                    req.SetStringBody(updateListItemsTemplate).ContinueWithExceptionHandlerTCS(tcs, () =>
                    {
                        req.GetXMLResponse<UpdateItems>(UpdateItemsSerializer).ContinueWithExceptionHandlerTCS(tcs, updateItem =>
                        {
                            // As in CreateFolder, the first Result belongs to the single method
                            // sent and is checked before its fileItem is returned.
                            Result result = updateItem.itemBody.listItemsResponse.listItemsResult.results.result[0];
                            HandleException(result);
                            tcs.TrySetResult(result.fileItem);
                        }, HandleException);
                    }, HandleException);
                });
            });
        }

        /// <summary>
        /// Deletes the whole list identified by listId. The reply body is not deserialized, so only
        /// transport faults are reported, through HandleException.
        /// </summary>
        public static Task DeleteList(string listId, SharePointService service, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                service.CreateHttp("_vti_bin/Lists.asmx").ContinueWithTCS(tcs, req =>
                {
                    string deleteTemplate = string.Format(DeleteListSOAPTemplate, listId);
                    req.Headers["SOAPAction"] = DeleteListSOAPAction;
                    req.SetStringBody(deleteTemplate, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, () =>
                    {
                        req.GetVoidResponse(cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                    }, HandleException);
                });
            });
        }

        /// <summary>
        /// Deletes one item identified by owsId and FileRef with a "Delete" method, and completes
        /// only after the first Result passes HandleException(Result).
        /// </summary>
        public static Task DeleteItem(string filePath, string listId, string owsId, SharePointService service, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                service.CreateHttp("_vti_bin/Lists.asmx").ContinueWithTCS(tcs, req =>
                {
                    string methodTemplate = string.Format(DeleteItemMethodTemplate, "1", "Delete", owsId, EscapeDataName(service._siteUrl + filePath));
                    string updateListItemsTemplate = string.Format(UpdateListItemsSOAPTemplate, listId, methodTemplate);
                    req.Headers["SOAPAction"] = UpdateListItemsSOAPAction;
                    req.SetStringBody(updateListItemsTemplate, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, () =>
                    {
                        req.GetXMLResponse<UpdateItems>(UpdateItemsSerializer, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, updateItem =>
                        {
                            HandleException(updateItem.itemBody.listItemsResponse.listItemsResult.results.result[0]);
                            tcs.TrySetResult();
                        }, HandleException);
                    }, HandleException);
                });
            });
        }

        /// <summary>
        /// Copies a file on the server by calling CopyIntoItemsLocal on Copy.asmx with absolute
        /// source and destination URLs; the reply is read by GetVoidResponse and is not
        /// deserialized.
        /// </summary>
        public static Task Copy(string srcFilePath, string dstFilePath, SharePointService service)
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                service.CreateHttp("_vti_bin/Copy.asmx").ContinueWithTCS(tcs, req =>
                {
                    // These URLs are percent-encoded rather than XML-escaped. Characters such as &
                    // become %26, so the XML stays well formed, e.g. "Docs/a&b.txt" becomes the
                    // site URL plus "Docs/a%26b.txt".
                    string methodTemplate = string.Format(CopyListItemsSOAPTemplate, service._siteUrl + Uri.EscapeDataString(srcFilePath).Replace("%2F", "/"), service._siteUrl + Uri.EscapeDataString(dstFilePath).Replace("%2F", "/"));
                    req.Headers["SOAPAction"] = CopyListItemsSOAPAction;
                    req.SetStringBody(methodTemplate).ContinueWithExceptionHandlerTCS(tcs, () =>
                    {
                        req.GetVoidResponse().CompleteWithExceptionHandlerTCS(tcs, HandleException);
                    }, HandleException);
                });
            });
        }

        /// <summary>
        /// Moves an item with a "Move" method, passing the source and destination paths as given
        /// (XML-escaped, without the site URL), then checks the first Result like DeleteItem.
        /// </summary>
        public static Task Move(string filePath, string dstFilePath, string listId, string owsId, SharePointService service)
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                service.CreateHttp("_vti_bin/Lists.asmx").ContinueWithTCS(tcs, req =>
                {
                    string methodTemplate = string.Format(MoveItemsMethodTemplate, "1", "Move", owsId, EscapeDataName(filePath), EscapeDataName(dstFilePath));
                    string updateListItemsTemplate = string.Format(UpdateListItemsSOAPTemplate, listId, methodTemplate);
                    req.Headers["SOAPAction"] = UpdateListItemsSOAPAction;
                    req.SetStringBody(updateListItemsTemplate).ContinueWithExceptionHandlerTCS(tcs, () =>
                    {
                        req.GetXMLResponse<UpdateItems>(UpdateItemsSerializer).ContinueWithExceptionHandlerTCS(tcs, updateItem =>
                        {
                            HandleException(updateItem.itemBody.listItemsResponse.listItemsResult.results.result[0]);
                            tcs.TrySetResult();
                        }, HandleException);
                    }, HandleException);
                });
            });
        }

        /// <summary>
        /// Makes no request: the link is simply the site URL followed by path, and new Uri throws
        /// UriFormatException for text it cannot parse.
        /// </summary>
        public static Task<Uri> GetShareLink(string path, SharePointService service)
        {
            return Task.Factory.StartNewTCS<Uri>(tcs => tcs.TrySetResult(new Uri(service._siteUrl + path)));
        }

        public static Uri FixUriForCookies(string Url)
        {
            Uri uri = new Uri(Url);

            if (!uri.Host.StartsWith("www"))
            {
                if (uri.Scheme == "http")
                {
                    uri = new Uri(Url.Replace("http://", "http://www."));
                }
                else if (uri.Scheme == "https")
                {
                    uri = new Uri(Url.Replace("https://", "https://www."));
                }
            }

            return uri;
        }

        /// <summary>
        /// Returns false when name ends with any suffix in the table, ignoring case, e.g.
        /// "Report_files" and "x.FILES" fail while "files" passes because it lacks a leading
        /// separator. An empty name passes, and a null name throws on EndsWith.
        /// </summary>
        public static bool IsLegalFileName(string name)
        {
            foreach (string illegalEndString in IllegalEndStringsForFolderFileName)
            {
                if (name.EndsWith(illegalEndString, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Splits on every colon, so exactly three parts are accepted and no part may contain a
        /// colon. A null token and any other part count both throw
        /// CloudUnauthorizedAccessException.
        /// </summary>
        private static string[] DeserializeToken(string accessToken)
        {
            if (accessToken == null)
            {
                throw new CloudUnauthorizedAccessException();
            }

            string[] token = accessToken.Split(new[] { ':' });
            if (token.Length != 3)
            {
                throw new CloudUnauthorizedAccessException();
            }
            return token;
        }

        /// <summary>
        /// Cuts at the last dot and escapes the remainder, e.g. "x.tar.gz" gives "x.tar". A name
        /// with no dot is escaped whole, and a name starting with its only dot gives an empty
        /// string.
        /// </summary>
        private static string GetFileNameWithoutExtension(string path)
        {
            int index = path.LastIndexOf('.');
            if (index == -1)
            {
                return EscapeDataName(path);
            }

            return EscapeDataName(path.Substring(0, index));
        }

        /// <summary>
        /// Removes the first path segment and its slash, e.g. "Docs/a/b" gives "a/b" and "Docs/"
        /// gives an empty string; a path with no slash gives null.
        /// </summary>
        private static string GetFolderPath(string path)
        {
            int index = path.IndexOf('/');
            if (index == -1)
            {
                return null;
            }

            return path.Substring(index + 1);
        }
        /// <summary>
        /// Doubles backslashes, then escapes the five XML special characters. &amp; is replaced
        /// before &lt;, &gt;, ' and " so the &amp; of entities added later is not escaped twice,
        /// e.g. a&lt;b&amp;c becomes a&amp;lt;b&amp;amp;c.
        /// </summary>
        private static string EscapeDataName(string name)
        {
            return name.Replace("\\", "\\\\").
                Replace("&", "&amp;").
                Replace("<", "&lt;").
                Replace(">", "&gt;").
                Replace("'", "&apos;").
                Replace("\"", "&quot;");
        }

        /// <summary>
        /// Throws for any Result whose ErrorCode is not "0x00000000". The comparison is ordinal
        /// text, so codes must arrive in exactly this lowercase 0x form. The listed codes map to
        /// specific exceptions, carrying ErrorText, and any other non-zero code becomes
        /// CloudUnknownException.
        /// </summary>
        private static void HandleException(Result result)
        {
            if (result.ErrorCode != "0x00000000")
            {
                if (result.ErrorCode == "0x81020073" || result.ErrorCode == "0x81020030")
                {
                    throw new CloudInvaildFileNameException(new Exception(result.ErrorText));
                }
                else if (result.ErrorCode == "0x800700ce")
                {
                    throw new CloudPathTooLongException(new Exception(result.ErrorText));
                }
                else if (result.ErrorCode == "0x81020020")
                {
                    throw new CloudFileNotFoundException(new Exception(result.ErrorText));
                }
                else if (result.ErrorCode == "0x80070005")
                {
                    throw new CloudAccessDeniedException(result.ErrorText);
                }
                else if (result.ErrorCode == "0x8102003d")
                {
                    throw new CloudDeleteNotSupportException();
                }
                else
                {
                    throw new CloudUnknownException(result.ErrorText, null);
                }
            }
        }

        /// <summary>
        /// Fault handler shared by every request chain above. It looks only at the aggregate's
        /// first inner exception and sets a mapped exception, or cancellation, on tcs instead of
        /// throwing.
        /// </summary>
        private static void HandleException<T>(TaskCompletionSource<T> tcs, AggregateException exception)
        {
            WebException webException = exception.InnerException as WebException;
            if (webException != null)
            {
                HttpWebResponse response = webException.Response as HttpWebResponse;
                if (response != null)
                {
                    HttpStatusCode statusCode = response.StatusCode;
                    // A 502 reply is reported as a lost network connection without reading its
                    // body, and the response is disposed here because nothing else reads it.
                    if (statusCode == HttpStatusCode.BadGateway)
                    {
                        response.Dispose();
                        tcs.TrySetException(new CloudNoNetworkConnnectionException(webException));
                        return;
                    }

                    // Tries to read the error body as a SOAP fault first. If that read faults, the
                    // mapping falls back to the HTTP status code, and a cancelled read cancels
                    // tcs.
                    response.GetXMLResponse<ErrorStatus>(ErrorStatusSerializer).ContinueWithTCSTask(tcs, task =>
                    {
                        switch (task.Status)
                        {
                            case TaskStatus.RanToCompletion:
                                ErrorStatus error = task.Result;
                                tcs.TrySetException(HandleExceptionError(error, webException));
                                break;
                            case TaskStatus.Faulted:
                                // Reading task.Exception marks the failed parse as observed; only
                                // the status-based exception is reported.
                                GC.KeepAlive(task.Exception);
                                tcs.TrySetException(HandleExceptionResponseStatus(statusCode, webException));
                                break;
                            case TaskStatus.Canceled:
                                tcs.TrySetCanceled();
                                break;
                        }
                    });
                    return;
                }
                else
                {
                    // A WebException without an HTTP response, such as a DNS, connect or timeout
                    // failure, is mapped from its Status alone.
                    tcs.TrySetException(HandleWebExceptionStatus(webException.Status, webException));
                    return;
                }
            }
            else
            {
                // Any other inner exception goes through HandleOtherException, which converts an
                // IOException through HandleIOException and passes everything else through
                // unchanged.
                tcs.TrySetException(HandleOtherException(exception.InnerException));
            }
        }

        /// <summary>
        /// Only fault code "0x82000006" becomes CloudFileNotFoundException. Every other fault
        /// becomes CloudUnknownException carrying both the fault text and code, and the
        /// WebException is always kept as the inner cause.
        /// </summary>
        private static Exception HandleExceptionError(ErrorStatus error, WebException webException)
        {
            ErrorDetail errorDetail = error.errorBody.errorFault.errorDetail;
            if (errorDetail.errorcode == "0x82000006")
            {
                return new CloudFileNotFoundException(errorDetail.errorstring, null, webException);
            }
            else
            {
                return new CloudUnknownException(errorDetail.errorstring, errorDetail.errorcode, webException);
            }
        }

        /// <summary>
        /// Maps HTTP statuses to Cloud* exceptions, with both 404 and 414 treated as file not
        /// found; any status not listed returns the original WebException unchanged.
        /// </summary>
        private static Exception HandleExceptionResponseStatus(HttpStatusCode code, WebException webException)
        {
            switch (code)
            {
                case HttpStatusCode.NotModified:
                    return new CloudNotModifiedException(null, webException);
                case HttpStatusCode.NotFound:
                case HttpStatusCode.RequestUriTooLong:
                    return new CloudFileNotFoundException(null, webException);
                case HttpStatusCode.InternalServerError:
                    return new CloudInternalServerErrorException(webException);
                case HttpStatusCode.ServiceUnavailable:
                    return new CloudServiceUnavailableException(webException);
                case HttpStatusCode.Unauthorized:
                    return new CloudUnauthorizedAccessException(null, webException);
                case HttpStatusCode.BadGateway:
                    return new CloudNoNetworkConnnectionException(webException);
                case HttpStatusCode.RequestEntityTooLarge:
                    return new CloudRequestEntityTooLargeException(webException);
                default:
                    return webException;
            }
        }

        /// <summary>
        /// Only name-resolution, connect and timeout failures are translated; any other status
        /// returns the original WebException.
        /// </summary>
        private static Exception HandleWebExceptionStatus(WebExceptionStatus status, WebException webException)
        {
            if (status == WebExceptionStatus.NameResolutionFailure)
            {
                return new CloudNoNetworkConnnectionException(webException);
            }
            else if (status == WebExceptionStatus.ConnectFailure)
            {
                return new CloudConnectFailureException(webException);
            }
            else if (status == WebExceptionStatus.Timeout)
            {
                return new CloudTimeOutException(webException);
            }
            else
            {
                return webException;
            }
        }

        /// <summary>
        /// Both branches return the exception for the caller to set on the TaskCompletionSource
        /// rather than throwing it here.
        /// </summary>
        private static Exception HandleOtherException(Exception exception)
        {
            IOException ioException = exception as IOException;
            if (ioException != null)
            {
                return ioException.HandleIOException();
            }
            else
            {
                return exception;
            }
        }
    }
}
