/*
 * Talks to an FTP server through FtpWebRequest: it builds authenticated requests from a
 * comma-separated access token, runs listing, metadata, create, rename, delete, upload, download
 * and copy commands, and turns server errors into the library's Cloud exception types. Most public
 * operations get a request from FTPService.CreateFtpRequest, set its Method, and complete a
 * TaskCompletionSource from the response continuation, passing failures through HandleException.
 * Directory listings are parsed line by line with the regex tables below into FTPFileInfo entries.
 * RemoveDirectory and CopyFile build on ListDetails, DeleteFile, CreateFile and Download.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService.FTP
{
    static class FTPAPI
    {
        /// <summary>
        /// Month abbreviations in calendar order; a name's index plus one gives the month number,
        /// and lookups compare case-sensitively.
        /// </summary>
        static string[] Months = { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };
        /// <summary>
        /// Date with a year and no time, e.g. "Mar 15 2019".
        /// </summary>
        static string TimeFormat1 = @"(?<month>\w{3})+\s+(?<day>\d{1,2})+\s+(?<year>\d{4})";
        /// <summary>
        /// Date with a time of day and no year, e.g. "Mar 15 14:30".
        /// </summary>
        static string TimeFormat2 = @"(?<month>\w{3})+\s+(?<day>\d{1,2})+\s+(?<hour>\d{1,2}):(?<minute>\d{1,2})";
        /// <summary>
        /// Numeric date with a two-digit year and an A/P suffix, e.g. "03-15-98 02:30PM".
        /// </summary>
        static string TimeFormat3 = @"(?<month>\d{1,2})\-(?<day>\d{1,2})\-(?<year>\d{2})\s+(?<hour>\d{1,2}):(?<minute>\d{1,2})(?<ampm>[AaPp])[mM]";

        /// <summary>
        /// Tried in order and the first match wins. The first five read Unix long listings whose
        /// type character is '-' or 'd', with owner/group as words or numbers; the last reads a
        /// listing where directories show "&lt;DIR&gt;" in place of a size.
        /// </summary>
        static string[] ParseFormats = 
        {
            @"(?<dir>[\-d])(?<permission>([\-r][\-w][\-xs]){3})\s+\d+\s+\w+\s+\w+\s+(?<size>\d+)\s+" + TimeFormat1 + @"\s+(?<name>.+)",
            @"(?<dir>[\-d])(?<permission>([\-r][\-w][\-xs]){3})\s+\d+\s+\d+\s+(?<size>\d+)\s+" + TimeFormat1 + @"\s+(?<name>.+)",
            @"(?<dir>[\-d])(?<permission>([\-r][\-w][\-xs]){3})\s+\d+\s+\d+\s+(?<size>\d+)\s+" + TimeFormat2 + @"\s+(?<name>.+)",
            @"(?<dir>[\-d])(?<permission>([\-r][\-w][\-xs]){3})\s+\d+\s+\w+\s+\w+\s+(?<size>\d+)\s+" + TimeFormat2 + @"\s+(?<name>.+)",
            @"(?<dir>[\-d])(?<permission>([\-r][\-w][\-xs]){3})(\s+)(?<size>(\d+))(\s+)(?<ctbit>(\w+\s\w+))(\s+)(?<size2>(\d+))\s+" + TimeFormat2 + @"\s+(?<name>.+)",
            @"" + TimeFormat3 + @"\s+(?<dir>\<\w+\>){0,1}(?<size>\d+){0,1}\s+(?<name>.+)"
        };

        /// <summary>
        /// The same Unix layouts but with type 'l' (symbolic link). A line that fails every
        /// ParseFormats entry but matches one of these is recognised and then dropped from the
        /// listing.
        /// </summary>
        static string[] FilteringParseFormats = 
        {
            @"(?<dir>[\-l])(?<permission>([\-r][\-w][\-xs]){3})\s+\d+\s+\w+\s+\w+\s+(?<size>\d+)\s+" + TimeFormat1 + @"\s+(?<name>.+)",
            @"(?<dir>[\-l])(?<permission>([\-r][\-w][\-xs]){3})\s+\d+\s+\d+\s+(?<size>\d+)\s+" + TimeFormat1 + @"\s+(?<name>.+)",
            @"(?<dir>[\-l])(?<permission>([\-r][\-w][\-xs]){3})\s+\d+\s+\d+\s+(?<size>\d+)\s+" + TimeFormat2 + @"\s+(?<name>.+)",
            @"(?<dir>[\-l])(?<permission>([\-r][\-w][\-xs]){3})\s+\d+\s+\w+\s+\w+\s+(?<size>\d+)\s+" + TimeFormat2 + @"\s+(?<name>.+)",
            @"(?<dir>[\-l])(?<permission>([\-r][\-w][\-xs]){3})(\s+)(?<size>(\d+))(\s+)(?<ctbit>(\w+\s\w+))(\s+)(?<size2>(\d+))\s+" + TimeFormat2 + @"\s+(?<name>.+)"
        };

        /// <summary>
        /// Builds one entry from a matched listing line; parentId is the listed folder's id without
        /// a trailing slash.
        /// </summary>
        private static FTPFileInfo GetEntryDetail(Match match, string parentId)
        {
            string name = match.Groups["name"].Value;
            string dir = match.Groups["dir"].Value;
            // Entries at the root keep their bare name; otherwise "docs" + "/" + "a.txt" gives
            // "docs/a.txt".
            string id = parentId == string.Empty ? name : parentId + "/" + name;

            long size;
            // When there is no size group, as for a "<DIR>" line, TryParse fails and size stays 0.
            long.TryParse(match.Groups["size"].Value, out size);

            // Both 'd' and "<DIR>" count as directories; '-' and an empty group mean a file.
            bool isDir = dir != "" && dir != "-";
            DateTime modifiedDate = GetModifiedTime(match);

            return new FTPFileInfo(isDir, id, name, modifiedDate, size);
        }

        /// <summary>
        /// Trace for "03-15-98 02:30PM": month "3" parses as a number, day 15, year 98 becomes
        /// 1998, hour 2 with "P" becomes 14, giving 1998-03-15 14:30. Groups absent from the
        /// matched format parse as 0.
        /// </summary>
        private static DateTime GetModifiedTime(Match match)
        {
            string month = match.Groups["month"].Value;
            int day;
            int.TryParse(match.Groups["day"].Value, out day);
            string year = match.Groups["year"].Value;
            int hour;
            int.TryParse(match.Groups["hour"].Value, out hour);
            int min;
            int.TryParse(match.Groups["minute"].Value, out min);
            string ampm = match.Groups["ampm"].Value.ToUpperInvariant();
            if (ampm != "")
            {
                // 12 AM is midnight, 12 PM noon
                hour = hour % 12 + (ampm == "P" ? 12 : 0);
            }

            int mon;
            if (!int.TryParse(month, out mon))
            {
                // An unrecognised name gives index -1, so mon becomes 0, which the DateTime
                // constructor rejects with an exception.
                mon = Array.FindIndex(Months, m => m.Equals(month)) + 1;
            }

            int yr;
            if (!int.TryParse(year, out yr))
            {
                // Listings in the time-of-day format carry no year, so the current UTC year is
                // used.
                yr = DateTime.UtcNow.Year;
            }

            // Two-digit years pivot at 50: 51–99 map to 1951–1999 and 0–50 to 2000–2050.
            // Four-digit years pass through unchanged.
            if (yr < 100 && yr > 50)
            {
                yr += 1900;
            }
            else if (yr < 100)
            {
                yr += 2000;
            }

            return new DateTime(yr, mon, day, hour, min, 0);
        }

        /// <summary>
        /// Returns a real Match for a usable line, Match.Empty (length 0) for a recognised line
        /// that should be skipped, and null for a line no pattern fits. Each pattern is compiled
        /// again for every record.
        /// </summary>
        private static Match GetMatchingRegex(string record)
        {
            foreach (string parseFormat in ParseFormats)
            {
                Regex parseRegex = new Regex(parseFormat);
                Match match = parseRegex.Match(record);
                if (match.Success)
                {
                    return match;
                }
            }

            foreach (string parseFormat in FilteringParseFormats)
            {
                Regex parseRegex = new Regex(parseFormat);
                if (parseRegex.Match(record).Success)
                {
                    return Match.Empty;
                }
            }

            return null;
        }

        /// <summary>
        /// Token fields are user and password (URL-escaped), then either a passive flag, or proxy
        /// address, ';'-separated bypass list and passive flag. Caching is disabled so listings and
        /// sizes are never served stale.
        /// </summary>
        public static FtpWebRequest CreateFtpRequest(string url, string accessToken)
        {
            string[] result = DeserializeToken(accessToken);
            FtpWebRequest req = FtpWebRequestExtension.CreateFtpWebRequestWithTimeout(url);
            req.Credentials = new NetworkCredential(Uri.UnescapeDataString(result[0]), Uri.UnescapeDataString(result[1]));
            HttpRequestCachePolicy policy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
            req.CachePolicy = policy;
            // Shows which fields the proxy case needs. "u,p,1" has 3 fields, which is not more
            // than 3, so result[2] is the passive flag. "u,p,host,list,1" has 5 fields, which is
            // more than 3, so a proxy is set and result[4] is the flag. 4 fields compare against 4
            // and 6 fields against 4.
            var lengthWithoutProxy = result.Length == 4 || result.Length == 6 ? 4 : 3;

            if (result.Length > lengthWithoutProxy)
            {
                WebProxy proxy = new WebProxy(result[2]);
                proxy.BypassList = result[3].Split(';');
                req.Proxy = proxy;
                if (result[4] == "1")
                {
                    req.UsePassive = true;
                }
            }
            else
            {
                if (result[2] == "1")
                {
                    req.UsePassive = true;
                }
            }

            return req;
        }

        /// <summary>
        /// Checks credentials by issuing a name-only listing of url, using the raw token instead of
        /// an FTPService.
        /// </summary>
        public static Task Login(string url, string accessToken)
        {
            return TaskFactoryExtension.StartNewTCS(Task.Factory, tcs =>
            {
                var req = CreateFtpRequest(url, accessToken);
                req.Method = WebRequestMethods.Ftp.ListDirectory;
                FtpWebRequestExtension.GetVoidResponse(req, new CancellationToken()).CompleteWithExceptionHandlerTCS(tcs, HandleException);
            });
        }

        /// <summary>
        /// Lists one folder with LIST and parses each line; the empty id lists the server's
        /// starting directory.
        /// </summary>
        public static Task<FTPFileInfo[]> ListDetails(string folderId, FTPService service, CancellationToken cancellationToken = default(CancellationToken))
        {
            return TaskFactoryExtension.StartNewTCS<FTPFileInfo[]>(Task<FTPFileInfo[]>.Factory, tcs =>
            {
                string folderPath = folderId;
                // The trailing slash makes the server list the folder's contents; folderId itself
                // stays unchanged for building child ids.
                if (folderPath != string.Empty && !folderPath.EndsWith("/"))
                {
                    folderPath += "/";
                }

                var reqTask = service.CreateFtpRequest(Uri.EscapeDataString(folderPath));
                reqTask.ContinueWithTCS(tcs, req =>
                {
                    req.Method = WebRequestMethods.Ftp.ListDirectoryDetails;
                    FtpWebRequestExtension.GetStringResponse(req, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, result =>
                    {
                        // Splitting on both characters with empty entries removed handles CRLF, LF
                        // and CR line endings alike.
                        string[] records = result.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                        List<FTPFileInfo> detailsList = new List<FTPFileInfo>();
                        for (int i = 0; i < records.Length; ++i)
                        {
                            Match match = GetMatchingRegex(records[i]);
                            // Skipped lines (Match.Empty) are dropped silently. An unparseable
                            // line sets a FormatException carrying that line, and because the
                            // TaskCompletionSource is already faulted, the TrySetResult below then
                            // has no effect.
                            if (match != null && match.Length != 0)
                            {
                                detailsList.Add(GetEntryDetail(match, folderId));
                            }
                            else if (match == null)
                            {
                                tcs.TrySetException(new FormatException(records[i]));
                            }
                        }

                        tcs.TrySetResult(detailsList.ToArray());

                    }, HandleException);
                });
            });
        }

        /// <summary>
        /// Uses the MDTM-style GetDateTimestamp command and reads the time from the response's
        /// LastModified.
        /// </summary>
        public static Task<DateTime> GetModifiedTime(string id, FTPService service)
        {
            return TaskFactoryExtension.StartNewTCS<DateTime>(Task<DateTime>.Factory, tcs =>
            {
                var reqTask = service.CreateFtpRequest(Uri.EscapeDataString(id));
                reqTask.ContinueWithTCS(tcs, req =>
                {
                    req.Method = WebRequestMethods.Ftp.GetDateTimestamp;
                    FtpWebRequestExtension.GetResponseAsync(req, new CancellationToken()).ContinueWithExceptionHandlerTCS(tcs, response =>
                    {
                        tcs.TrySetResult(((FtpWebResponse)response).LastModified);
                    }, HandleException);
                });
            });
        }

        /// <summary>
        /// Reads the size reported for the file from the response's ContentLength.
        /// </summary>
        public static Task<long> GetFileSize(string id, FTPService service)
        {
            return TaskFactoryExtension.StartNewTCS<long>(Task<long>.Factory, tcs =>
            {
                var reqTask = service.CreateFtpRequest(Uri.EscapeDataString(id));
                reqTask.ContinueWithTCS(tcs, req =>
                {
                    req.Method = WebRequestMethods.Ftp.GetFileSize;
                    FtpWebRequestExtension.GetResponseAsync(req, new CancellationToken()).ContinueWithExceptionHandlerTCS(tcs, response =>
                    {
                        tcs.TrySetResult(((FtpWebResponse)response).ContentLength);
                    }, HandleException);
                });
            });
        }

        public static Task CreateFolder(string folderId, FTPService service)
        {
            return TaskFactoryExtension.StartNewTCS(Task.Factory, tcs =>
            {
                var reqTask = service.CreateFtpRequest(Uri.EscapeDataString(folderId));
                reqTask.ContinueWithTCS(tcs, req =>
                {
                    req.Method = WebRequestMethods.Ftp.MakeDirectory;
                    FtpWebRequestExtension.GetVoidResponse(req, new CancellationToken()).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                });
            });
        }

        /// <summary>
        /// RenameTo receives newName unescaped, unlike the escaped source path.
        /// </summary>
        public static Task Rename(string fileId, string newName, FTPService service)
        {
            return TaskFactoryExtension.StartNewTCS(Task.Factory, tcs =>
            {
                var reqTask = service.CreateFtpRequest(Uri.EscapeDataString(fileId));
                reqTask.ContinueWithTCS(tcs, req =>
                {
                    req.Method = WebRequestMethods.Ftp.Rename;
                    req.RenameTo = newName;
                    FtpWebRequestExtension.GetVoidResponse(req, new CancellationToken()).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                });
            });
        }

        public static Task DeleteFile(string fileId, FTPService service, CancellationToken cancellationToken = default(CancellationToken))
        {
            return TaskFactoryExtension.StartNewTCS(Task.Factory, tcs =>
            {
                var reqTask = service.CreateFtpRequest(Uri.EscapeDataString(fileId));
                reqTask.ContinueWithTCS(tcs, req =>
                {
                    req.Method = WebRequestMethods.Ftp.DeleteFile;
                    FtpWebRequestExtension.GetVoidResponse(req, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                });
            });
        }

        /// <summary>
        /// Removes a folder recursively. It lists the folder, deletes files and subfolders
        /// concurrently, and issues RMD on a request created before the listing only after the
        /// children are gone, since servers refuse to remove a non-empty directory.
        /// </summary>
        public static Task RemoveDirectory(string folderId, FTPService service, CancellationToken cancellationToken = default(CancellationToken))
        {
            return TaskFactoryExtension.StartNewTCS(Task.Factory, tcs =>
            {
                var reqTask = service.CreateFtpRequest(Uri.EscapeDataString(folderId));
                reqTask.ContinueWithTCS(tcs, req =>
                {
                    req.KeepAlive = false;
                    var listDetailsTask = ListDetails(folderId, service);
                    listDetailsTask.ContinueWithTCS(tcs, detailsList =>
                    {
                        var tasks = new List<Task>();
                        // Changes the captured folderId only after the request has been created
                        // from it, so "a" becomes "a/" for building child paths like "a/b.txt".
                        // The root (empty) gets no slash.
                        if (folderId.Length != 0) folderId += "/";
                        foreach (FTPFileInfo detail in detailsList)
                        {
                            if (!detail.IsDir)
                            {
                                tasks.Add(DeleteFile(folderId + detail.Name, service, cancellationToken));
                            }
                            else
                            {
                                tasks.Add(RemoveDirectory(folderId + detail.Name, service, cancellationToken));
                            }
                        }

                        // An empty folder has nothing to wait for, so RMD is sent at once.
                        if (tasks.Count == 0)
                        {
                            req.Method = WebRequestMethods.Ftp.RemoveDirectory;
                            FtpWebRequestExtension.GetVoidResponse(req, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                            return;
                        }

                        Task.Factory.ContinueWhenAllTCSTask(tasks.ToArray(), tcs, _ =>
                        {
                            req.Method = WebRequestMethods.Ftp.RemoveDirectory;
                            FtpWebRequestExtension.GetVoidResponse(req, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                        });
                    });
                });
            });
        }

        /// <summary>
        /// Creates an empty file by uploading a zero-length body.
        /// </summary>
        public static Task CreateFile(string fileId, FTPService service)
        {
            return Upload(fileId, 0, Utils.EmptyDownloadUploadAction, service, new CancellationToken());
        }

        /// <summary>
        /// Copies by creating an empty destination, opening an upload stream to it, and downloading
        /// the whole source (rangeSize -1) straight into that stream, so the data passes through
        /// this process.
        /// </summary>
        public static Task CopyFile(string fileId, string destFileId, FTPService service)
        {
            return TaskFactoryExtension.StartNewTCS(Task.Factory, tcs =>
            {
                CreateFile(destFileId, service).ContinueWithTCS(tcs, () =>
                {
                    var uploadReqTask = service.CreateFtpRequest(Uri.EscapeDataString(destFileId));
                    uploadReqTask.ContinueWithTCS(tcs, uploadReq =>
                    {
                        uploadReq.Method = WebRequestMethods.Ftp.UploadFile;
                        var reqStreamTask = FtpWebRequestExtension.GetRequestStreamAsync(uploadReq, new CancellationToken());
                        reqStreamTask.ContinueWithTCS(tcs, reqStream =>
                        {
                            Download(fileId, 0, -1, Utils.DownloadAction(reqStream), service, new CancellationToken()).ContinueWithTCSTask(tcs, task =>
                            {
                                // Closing the request stream ends the upload's data transfer, so
                                // it has to happen before the upload response is requested, and
                                // whether or not the download succeeded.
                                reqStream.Dispose();
                                if (task.Status != TaskStatus.RanToCompletion)
                                {
                                    // A faulted or cancelled download passes its outcome to the
                                    // copy task, and no upload response is requested.
                                    task.TransferToTCS(tcs);
                                    return;
                                }
                                FtpWebRequestExtension.GetVoidResponse(uploadReq, new CancellationToken()).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                            });
                        });
                    });
                });
            });
        }

        /// <summary>
        /// Sends STOR with a body written by streamAction, which gets the declared length and the
        /// request stream. The response is requested only after the body has been written.
        /// </summary>
        public static Task Upload(string fileId, long length, Func<long, Stream, Task> streamAction, FTPService service, CancellationToken cancellationToken = default(CancellationToken))
        {
            return TaskFactoryExtension.StartNewTCS(Task.Factory, tcs =>
            {
                var reqTask = service.CreateFtpRequest(Uri.EscapeDataString(fileId));
                reqTask.ContinueWithTCS(tcs, req =>
                {
                    req.Method = WebRequestMethods.Ftp.UploadFile;
                    FtpWebRequestExtension.SetStreamBody(req, length, streamAction, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, () =>
                    {
                        FtpWebRequestExtension.GetVoidResponse(req, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                    }, HandleException);
                });
            });
        }

        /// <summary>
        /// Downloads from byte rangeOffset. A rangeSize of -1 reads to the end of the file; any
        /// other value limits the read to that many bytes.
        /// </summary>
        public static Task Download(string fileId, long rangeOffset, long rangeSize, Func<long, Stream, Task> streamAction, FTPService service, CancellationToken cancellationToken = default(CancellationToken))
        {
            return TaskFactoryExtension.StartNewTCS(Task.Factory, tcs =>
            {
                var reqTask = service.CreateFtpRequest(Uri.EscapeDataString(fileId));
                reqTask.ContinueWithTCS(tcs, req =>
                {
                    req.Method = WebRequestMethods.Ftp.DownloadFile;
                    req.ContentOffset = rangeOffset;
                    // For offset 1000 and size 500, the server starts at byte 1000 and
                    // streamAction receives 500 and a Substream capped at 500 bytes, instead of
                    // the response's own length.
                    Func<long, Stream, Task> rangeAction = (length, stream) => streamAction(rangeSize, new Substream(stream, rangeSize));
                    FtpWebRequestExtension.GetStreamResponse(req, rangeSize != -1 ? rangeAction : streamAction, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                });
            });
        }

        public static Task<Uri> GetShareLink(string fileId, FTPService service)
        {
            return TaskFactoryExtension.StartNewTCS<Uri>(Task<Uri>.Factory, tcs =>
            {
                string link = service._ftpSite;
                // Only the part of the stored token before the first ':' is parsed as the
                // comma-separated credential list.
                string[] credentialToken = DeserializeToken(service._accessToken.Split(':')[0]);
                link = link.Replace("ftp://", "ftp://" + credentialToken[0] + ":" + credentialToken[1] + "@");
                if (!fileId.StartsWith("/"))
                {
                    tcs.TrySetResult(new Uri(link + "/" + fileId));
                }
                else
                {
                    tcs.TrySetResult(new Uri(link + fileId));
                }
            });
        }

        /// <summary>
        /// Splits the token on commas and accepts only 3, 4, 5 or 6 fields; a null token counts as
        /// unauthorised.
        /// </summary>
        private static string[] DeserializeToken(string accessToken)
        {
            if (accessToken == null)
            {
                throw new CloudUnauthorizedAccessException();
            }

            var result = accessToken.Split(',');
            if (result.Length != 3 && result.Length != 5 && result.Length != 4 && result.Length != 6)
            {
                throw new ArgumentException("Invalid access token", "accessToken");
            }

            // For 3- and 5-field tokens the last field is the passive-mode flag and must be "0" or
            // "1".
            if (result.Length == 3 || result.Length == 5)
            {
                if (result[result.Length - 1] != "0" && result[result.Length - 1] != "1")
                {
                    throw new ArgumentException("Invalid access token", "accessToken");
                }
            }

            return result;
        }

        /// <summary>
        /// Unwraps the continuation's AggregateException and faults tcs with a mapped exception:
        /// FTP status codes first, then the WebException status, then IOException handling.
        /// </summary>
        private static void HandleException<T>(TaskCompletionSource<T> tcs, AggregateException exception)
        {
            var webException = exception.InnerException as WebException;
            if (webException != null)
            {
                var response = webException.Response as FtpWebResponse;
                if (response != null)
                {
                    var statusCode = response.StatusCode;
                    var statusDescription = response.StatusDescription;
                    // Status code and description are read before the using block disposes the
                    // response.
                    using (response)
                    {
                        if (statusCode != FtpStatusCode.Undefined)
                        {
                            tcs.TrySetException(HandleExceptionError(statusCode, statusDescription, webException));
                        }
                        else if (statusCode == FtpStatusCode.Undefined)
                        {
                            tcs.TrySetException(HandleWebExceptionStatus(webException.Status, webException));
                        }
                    }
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

        /// <summary>
        /// Maps FTP replies to Cloud exceptions using the code and, where the server's wording
        /// matters, the exact reply text; any reply not matched below becomes
        /// CloudUnknownException.
        /// </summary>
        private static Exception HandleExceptionError(FtpStatusCode statusCode, string statusDescription, WebException webException)
        {
            // Unauthorized
            if (statusCode == FtpStatusCode.NotLoggedIn)
            {
                return new CloudUnauthorizedAccessException();
            }
            // Not Found
            else if (statusCode == FtpStatusCode.ActionNotTakenFileUnavailable)
            {
                // A 550 whose text doesn't start with "550 " falls through to the unknown case.
                if (statusDescription.StartsWith("550 "))
                {
                    // Name Too Long
                    if (statusDescription.Equals("550 Rename failed.\r\n") || statusDescription.Equals("550 Create directory operation failed.\r\n"))
                    {
                        return new CloudNameTooLongException();
                    }
                    // Permission Denied
                    else if (statusDescription.Equals("550 Permission denied.\r\n") || statusDescription.Contains("Permission denied"))
                    {
                        statusDescription = statusDescription.Replace("550 ", string.Empty);
                        return new CloudAccessDeniedException(statusDescription);
                    }

                    // Any other 550 counts as not found, with the code prefix removed from the
                    // message.
                    statusDescription = statusDescription.Replace("550 ", string.Empty);
                    return new CloudFileNotFoundException(statusDescription);
                }
            }
            // Access Denied
            else if (statusCode == FtpStatusCode.ActionNotTakenFilenameNotAllowed)
            {
                // Only this exact 553 text counts as access denied; other 553 replies are unknown.
                if (statusDescription == "553 Could not create file.\r\n")
                {
                    return new CloudAccessDeniedException(statusDescription);
                }
            }
            else if (statusCode == FtpStatusCode.ArgumentSyntaxError)
            {
                // A 501 reply counts as access denied only with this exact text.
                if (statusDescription == "Not Implemented.\r\n")
                {
                    return new CloudAccessDeniedException(statusDescription);
                }
            }
            return new CloudUnknownException(statusDescription, webException);
        }

        /// <summary>
        /// Maps connection-level failures; statuses not handled here return the original
        /// WebException unchanged.
        /// </summary>
        private static Exception HandleWebExceptionStatus(WebExceptionStatus status, WebException webException)
        {
            if (status == WebExceptionStatus.ConnectFailure)
            {
                return new CloudConnectFailureException(webException);
            }
            else if (status == WebExceptionStatus.NameResolutionFailure || status == WebExceptionStatus.UnknownError)
            {
                return new CloudNoNetworkConnnectionException(webException);
            }
            else if (status == WebExceptionStatus.KeepAliveFailure)
            {
                return new CloudKeepAliveFailureException(webException);
            }
            return webException;
        }

        /// <summary>
        /// IOExceptions go through the shared helper, and any other exception is passed on as is.
        /// </summary>
        private static Exception HandleOtherException(Exception exception)
        {
            var ioException = exception as IOException;
            if (ioException != null)
            {
                return ExceptionHandleHelper.HandleIOException(ioException);
            }
            return exception;
        }
    }
}
