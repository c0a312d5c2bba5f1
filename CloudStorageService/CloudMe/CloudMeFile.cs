/*
 * Represents one CloudMe file and carries out file operations through CloudMeAPI, passing the bare
 * id from ExtractId and the parent segment from ParentId, and finishing each returned task through
 * a TaskCompletionSource. OnLoad(File) copies in server metadata and also derives the parent
 * folder from the composite id. Reads, downloads, sharing and uploads call Load first when the
 * name or download URL they need is missing. Uploads and reloads by name can give the file a new
 * server id, which replaces the last id segment.
 */
using System;
using System.Threading.Tasks;
using System.IO;

namespace CloudStorageService.CloudMe
{
    class CloudMeFile : CloudMeEntry, ICloudFile, ICloudFileReadWrite, ICloudFileDownloadUploadExternal
    {
        private long _size;
        private string _downloadUrl;

        /// <summary>
        /// A name-only entry has no parent, _loaded false and no download URL, so writes and reads
        /// load metadata before acting.
        /// </summary>
        public CloudMeFile(string id, string filename, CloudMeService service)
            : base(id, null, service)
        {
            _name = filename;
        }

        public CloudMeFile(File file, CloudMeFolder parentFolder, CloudMeService service)
            : base(parentFolder == null ? file.parentId + ":" + file.id : parentFolder.Id + ":" + file.id, parentFolder, service)
        {
            OnLoad(file);
        }

        public long FileSize
        {
            get
            {
                return _size;
            }
        }

        protected void OnLoad(File file)
        {
            OnLoad(file.name);
            _size = file.fileLink.size;
            _modifiedDate = Convert.ToDateTime(file.lastModifiedTime);
            _createDate = Convert.ToDateTime(file.createTime);
            _downloadUrl = file.fileLink.downloadUrl?.Replace("http://", "https://");
            // With no parent object, or when its segment differs from the metadata's parent id, a
            // CloudMeFolder is built from everything before the last colon: "r:f1:x" gives folder
            // id "r:f1". Without a colon, ParentId is used instead, and that is null then.
            if (_parentFolder == null || ParentId != file.parentId)
            {
                string parentId = ParentId;
                int idIndex = _id.LastIndexOf(':');
                if (idIndex != -1)
                {
                    parentId = _id.Substring(0, idIndex);
                }
                _parentFolder = new CloudMeFolder(parentId, null, _service);
            }
        }

        public override Task Load()
        {
            return Task.Factory.StartNewTCS((tcs) =>
            {
                    CloudMeAPI.LoadFile(ExtractId(_id), null, ParentId, _service).ContinueWithTCSTask(tcs, task =>
                    {
                        // The status is checked directly so that a not-found fault can trigger a
                        // second lookup instead of failing.
                        switch (task.Status)
                        {
                            case TaskStatus.RanToCompletion:
                                OnLoad(task.Result.fileBody.loadMetadataResponse.file);
                                tcs.TrySetResult();
                                break;
                            case TaskStatus.Canceled:
                                tcs.SetCanceled();
                                break;
                            case TaskStatus.Faulted:
                                // The lookup by id failed, so it is retried with the stored name.
                                // On success the last id segment is swapped for the id the server
                                // returns, e.g. "r:f1:old" becomes "r:f1:new". A failure of the
                                // retry is reported through CloudFileNotFoundHandler.
                                if (task.Exception.InnerException is CloudFileNotFoundException)
                                {
                                    CloudMeAPI.LoadFile(ExtractId(_id), _name, ParentId, _service).ContinueWithExceptionHandlerTCS(tcs, (fileMeta) =>
                                    {
                                        File newFile = fileMeta.fileBody.loadMetadataResponse.file;
                                        int idIndex = _id.LastIndexOf(':');
                                        if (idIndex >= 0)
                                        {
                                            _id = _id.Substring(0, idIndex) + ":" + newFile.id;
                                        }
                                        else
                                        {
                                            _id = newFile.id;
                                        }
                                        OnLoad(fileMeta.fileBody.loadMetadataResponse.file);
                                        tcs.TrySetResult();
                                    }, CloudFileNotFoundHandler);
                                }
                                else
                                {
                                    tcs.TrySetException(task.Exception.InnerException);
                                }
                                break;
                        }
                    });
            });
        }

        public override Task<ICloudEntry> Rename(string name)
        {
            return Task<ICloudEntry>.Factory.StartNewTCS((tcs) =>
            {
                CloudMeAPI.RenameFile(ExtractId(_id), ParentId, name, _service).ContinueWithTCS(tcs, file =>
                {
                    // The same instance is updated and returned. Only the name and modified date
                    // change, and the other cached metadata is kept.
                    _name = name;

                    _modifiedDate = Convert.ToDateTime(file.body.renameDocumentResponse.file.lastModifiedTime);
                    tcs.TrySetResult(this);
                });
            });
        }

        public override Task Delete(System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            return Task.Factory.StartNewTCS((tcs) =>
            {
                CloudMeAPI.DeleteFile(ExtractId(_id), ParentId, _service, cancellationToken).ContinueWithTCS(tcs, () =>
                {
                    // The id and name are kept, and Restore uses both afterwards.
                    _loaded = false;
                    tcs.TrySetResult();
                });
            });
        }

        public override Task<ICloudEntry> Restore()
        {
            return Task<ICloudEntry>.Factory.StartNewTCS((tcs) =>
            {
                // Restores by bare id, name and parent segment, then reloads all metadata from the
                // returned file, which can also reset the parent folder.
                CloudMeAPI.RestoreFile(ExtractId(_id), _name, ParentId, _service).ContinueWithTCS(tcs, (restoredFile) =>
                {
                    OnLoad(restoredFile);
                    tcs.TrySetResult(this);
                });
            });
        }

        public override Task<Uri> GetSharedLink()
        {
            return Task<Uri>.Factory.StartNewTCS((tcs) =>
            {
                // ShareFile needs the name, so an entry without one is loaded first.
                if (_name == null)
                {
                    Load().ContinueWithTCS(tcs, () =>
                        {
                            CloudMeAPI.ShareFile(ExtractId(_id), _name, ParentId, _service).CompleteWithTCS(tcs);
                        });
                }
                else
                {
                    CloudMeAPI.ShareFile(ExtractId(_id), _name, ParentId, _service).CompleteWithTCS(tcs);
                }
            });
        }

        public Task ReadStream(Func<long, Stream, Task> readAction, long rangeOffset, long rangeSize, System.Threading.CancellationToken cancellationToken)
        {
            return Task.Factory.StartNewTCS((tcs) =>
            {
                // Only OnLoad fills the download URL, so a missing URL forces a Load before the
                // ranged download.
                if (_downloadUrl == null)
                {
                    Load().ContinueWithTCS(tcs, () =>
                    {
                        CloudMeAPI.Download(_downloadUrl, rangeOffset, rangeSize, readAction, _service, cancellationToken).CompleteWithTCS(tcs);
                    });
                }
                else
                {
                    CloudMeAPI.Download(_downloadUrl, rangeOffset, rangeSize, readAction, _service, cancellationToken).CompleteWithTCS(tcs);
                }
            });
        }

        public Task DownloadExternal(System.IO.Stream stream, System.Threading.CancellationToken cancellationToken, Action<long> progress)
        {
            return Task.Factory.StartNewTCS((tcs) =>
            {
                // The same lazy Load as ReadStream, after which the whole download goes to the
                // given stream with the progress callback passed through.
                if (_downloadUrl == null)
                {
                    Load().ContinueWithTCS(tcs, () =>
                    {
                        CloudMeAPI.DownloadExternal(_downloadUrl, stream, cancellationToken, progress, _service).CompleteWithTCS(tcs);
                    });
                }
                else
                {
                    CloudMeAPI.DownloadExternal(_downloadUrl, stream, cancellationToken, progress, _service).CompleteWithTCS(tcs);
                }
            });
        }

        public override Task<ICloudEntry> Move(ICloudFolder folder)
        {
            return Task<ICloudEntry>.Factory.StartNewTCS((tcs) =>
            {
                // The new object reuses this one's bare id, size and download URL. Only the dates
                // and name are taken from the move response.
                string moveId = ExtractId(_id);
                CloudMeAPI.MoveFile(moveId, _name, ParentId, ExtractId(folder.Id), _service).ContinueWithTCS(tcs, movedFile =>
                {
                    File fileInfo = new File();
                    fileInfo.createTime = movedFile.body.moveDocumentResponse.file.createTime;
                    fileInfo.fileLink = new FileLink();
                    fileInfo.fileLink.downloadUrl = _downloadUrl;
                    fileInfo.fileLink.size = _size;
                    fileInfo.id = moveId;
                    fileInfo.lastModifiedTime = movedFile.body.moveDocumentResponse.file.lastModifiedTime;
                    fileInfo.name = movedFile.body.moveDocumentResponse.file.name;
                    fileInfo.parentId = folder.Id;
                    // A new CloudMeFile is returned, and this instance keeps its old id and
                    // parent. If folder is not a CloudMeFolder, its id still prefixes the new id
                    // through fileInfo.parentId.
                    tcs.TrySetResult(new CloudMeFile(fileInfo, folder as CloudMeFolder, _service));
                });
            });
        }

        public override Task<ICloudEntry> Copy(ICloudFolder folder)
        {
            return Task<ICloudEntry>.Factory.StartNewTCS((tcs) =>
            {
                CloudMeAPI.CopyFile(ExtractId(_id), _name, ParentId, ExtractId(folder.Id), _service).ContinueWithTCS(tcs, copyFile =>
                {
                    // A shallow copy, so the name, size and create date come from the source,
                    // while the id, parent and modified date are reset from the response. The
                    // download URL is cleared so that the copy's first read loads its own.
                    var copy = (CloudMeFile)MemberwiseClone();
                    copy._id = folder.Id + ":" + copyFile.body.copyDocumentResponse.file.id;
                    copy._parentFolder = folder as CloudMeFolder;
                    copy._modifiedDate = Convert.ToDateTime(copyFile.body.copyDocumentResponse.file.lastModifiedTime);
                    copy._downloadUrl = null;
                    tcs.TrySetResult(copy);
                });
            });
        }

        public Task<ICloudFile> WriteStream(long length, Func<long, System.IO.Stream, System.Threading.Tasks.Task> writeAction, System.Threading.CancellationToken cancellationToken)
        {
            return Task<ICloudFile>.Factory.StartNewTCS((tcs) =>
                {
                    // Unlike UploadExternal, this also loads when _loaded is false, which a
                    // name-only entry is until its first load.
                    if (_name == null || !_loaded)
                    {
                        Load().ContinueWithTCS(tcs, () =>
                            {
                                WriteStreamTCS(tcs, length, writeAction, cancellationToken);
                            });
                    }
                    else
                    {
                        WriteStreamTCS(tcs, length, writeAction, cancellationToken);
                    }
                });
        }

        /// <summary>
        /// Uploads under the current name into the parent segment, then swaps the last id segment
        /// for the uploaded id and reloads metadata, so this instance now stands for the uploaded
        /// file: "r:f1:old" becomes "r:f1:new". With no colon, the id is replaced outright.
        /// </summary>
        private void WriteStreamTCS(TaskCompletionSource<ICloudFile> tcs, long length, Func<long, System.IO.Stream, System.Threading.Tasks.Task> writeAction, System.Threading.CancellationToken cancellationToken)
        {
            CloudMeAPI.UploadFile(_name, ParentId, length, writeAction, _service , cancellationToken).ContinueWithTCS(tcs, uploadedFile =>
            {
                int idIndex = _id.LastIndexOf(':');
                if (idIndex >= 0)
                {
                    _id = _id.Substring(0, idIndex) + ":" + uploadedFile.id;
                }
                else
                {
                    _id = uploadedFile.id;
                }
                OnLoad(uploadedFile);
                tcs.TrySetResult(this);
            });

        }

        public Task<ICloudFile> UploadExternal(System.IO.Stream stream, System.Threading.CancellationToken cancellationToken, Action<long> progress)
        {
            return Task<ICloudFile>.Factory.StartNewTCS((tcs) =>
            {
                // Only a missing name triggers Load here, so a name-only entry uploads without
                // loading first.
                if (_name == null)
                {
                    Load().ContinueWithTCS(tcs, () =>
                    {
                        WriteStreamTCSExternal(tcs, stream, cancellationToken, progress);
                    });
                }
                else
                {
                    WriteStreamTCSExternal(tcs, stream, cancellationToken, progress);
                }
            });
        }

        /// <summary>
        /// Applies the same id rewrite and reload as WriteStreamTCS, with the stream handed to the
        /// external upload and progress passed through.
        /// </summary>
        private void WriteStreamTCSExternal(TaskCompletionSource<ICloudFile> tcs, System.IO.Stream stream, System.Threading.CancellationToken cancellationToken, Action<long> progress)
        {
            CloudMeAPI.UploadFileExternal(_name, ParentId, stream, cancellationToken, progress, _service).ContinueWithTCS(tcs, uploadedFile =>
            {
                int idIndex = _id.LastIndexOf(':');
                if (idIndex >= 0)
                {
                    _id = _id.Substring(0, idIndex) + ":" + uploadedFile.id;
                }
                else
                {
                    _id = uploadedFile.id;
                }
                OnLoad(uploadedFile);
                tcs.TrySetResult(this);
            });

        }
    }
}
