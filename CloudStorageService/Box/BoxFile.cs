/*
 * Implements a Box file on top of BoxEntry: metadata load, ranged download, uploads with a version
 * check, rename, move, copy, delete, restore, shared links, thumbnails and transfers to and from
 * caller streams. Each operation wraps a BoxAPI call in a task completion source. On success, any
 * returned File record is fed back into OnLoad so the size and etag stay current. Uploads and
 * deletes send the cached etag and load first if the entry is not loaded. When the server reports
 * a precondition failure, the file is reloaded to get the new etag and the same call is made
 * again. Move and Copy return new BoxFile objects instead of updating this one.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService.Box
{
    // Refer to BoxFile in Box .NET SDK
    internal class BoxFile : BoxEntry, ICloudFile,  ICloudFileReadWrite, ICloudFileDownloadUploadExternal, ICloudFileThumbnail
    {
        /// <summary>
        /// Both fields are set only by OnLoad. _etag is sent with uploads and deletes so the server
        /// can reject a stale version.
        /// </summary>
        private long _fileSize;
        private String _etag;

        /// <summary>
        /// Leaves the entry unloaded with a null etag, so the first upload or delete triggers Load
        /// before contacting the server.
        /// </summary>
        public BoxFile(String id, String filename, BoxFolder parentFolder, BoxService service) : base(id, parentFolder, service)
        {
            // BoxFile can be constructed with filename and id. This is for use by entry cache. Entry cache doesn't requires the
            // filename from server. So we just save the given filename in the instance to save extra network access
            this._name = filename;
        }

        /// <summary>
        /// Loaded at once from the record, including size and etag.
        /// </summary>
        public BoxFile(File file, BoxFolder parentFolder, BoxService service) : base(file.id, parentFolder, service)
        {
            OnLoad(file);
        }

        // Refer to getInfo(): https://github.com/box/box-java-sdk/blob/master/src/main/java/com/box/sdk/BoxFile.java#L161
        public override Task Load()
        {
            // A not-found failure is rewritten by CloudFileNotFoundHandler to carry this file's
            // name; other failures pass through.
            return Task.Factory.StartNewTCS(tcs =>           
                BoxAPI.File(_id, _service).ContinueWithExceptionHandlerTCS(tcs, (file) =>{ OnLoad(file);  tcs.TrySetResult(); }, this.CloudFileNotFoundHandler));
        }

        /// <summary>
        /// Declared with new, not override, so BoxEntry code calling OnLoad reaches only the base
        /// part. Calls made inside BoxFile, including the constructor, run this version and also
        /// refresh size and etag.
        /// </summary>
        new protected void OnLoad(File file)
        {
            base.OnLoad(file);
            _fileSize = file.size;
            _etag = file.etag;
        }

        public Int64 FileSize
        {
            get { return _fileSize; }
        }

        // Use the public thumbnail API as recommended in https://forum.box.com/t/get-thumbnail-getting-count-smaller-than-required/22994/31
        public Task<Bitmap> GetThumbnail(CancellationToken cancellationToken = new CancellationToken())
        {
            return Task<Bitmap>.Factory.StartNewTCS(tcs => 
                 GetThumbnailTCS(tcs, cancellationToken));
        }

        /// <summary>
        /// On a retry response the same completion source is reused after DelaySeconds × 1000 ms,
        /// e.g. 3 seconds gives a 3000 ms wait. The wait uses CancellationToken.None, but the
        /// repeated request gets the caller's token. A not-found response completes with a null
        /// bitmap instead of an error.
        /// </summary>
        void GetThumbnailTCS(TaskCompletionSource<Bitmap> tcs, CancellationToken cancellationToken)
        {
            BoxAPI.Thumbnail(_id, _service, cancellationToken).ContinueWithTCSTask(tcs, delegate(Task<Bitmap> task)
            {
                if (task.IsFaulted)
                {
                    var ex = task.Exception.InnerException;
                    if (ex is CloudThumbnailRetryException)
                    {
                        Utils.DelayExecute((ex as CloudThumbnailRetryException).DelaySeconds * 1000, CancellationToken.None, () => GetThumbnailTCS(tcs, cancellationToken));
                    }
                    else if (ex is CloudThumbnailNotFoundException)
                    {
                        tcs.SetResult(null);
                    }
                    else
                        task.TransferToTCS(tcs);
                }
                else
                    task.TransferToTCS(tcs);
            });
        }

        // Refer to download(stream): https://github.com/box/box-java-sdk/blob/master/src/main/java/com/box/sdk/BoxFile.java#L212
        public Task ReadStream(Func<long, Stream, Task> readAction, long rangeOffset, long rangeSize, CancellationToken cancellationToken)
        {
            // Passes the range and callback straight to the download API; no load is needed
            // because the id alone identifies the file.
            return BoxAPI.Download(_id, readAction, rangeOffset, rangeSize, _service, cancellationToken);
        }

        // Refer to uploadNewVersion(): https://github.com/box/box-java-sdk/blob/master/src/main/java/com/box/sdk/BoxFile.java#L320
        // Refer to UploadInfo(): https://github.com/box/box-java-sdk/blob/master/src/main/java/com/box/sdk/BoxFile.java#L355
        public Task<ICloudFile> WriteStream(Int64 length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken)
        {
            return Task<ICloudFile>.Factory.StartNewTCS(tcs =>
            {
                // The etag is needed for the version check, so an unloaded file loads first and
                // then re-enters this method with the same arguments.
                if (!Loaded)
                {
                    Load().ContinueWithTCS(tcs, () =>
                    {
                        WriteStream(length, writeAction, cancellationToken).CompleteWithTCS(tcs);
                    });
                    return;
                }

                BoxAPI.UpdateFile(_name, this._id, this._etag, length, writeAction, _service, cancellationToken)
                    .ContinueWithExceptionHandlerTCS(tcs, (file) => 
                    {
                        // Update entry information
                        OnLoad(file);
                        tcs.TrySetResult(this);
                    },
                    (tcs1, ex) =>
                    {
                        // A precondition failure reloads to refresh the etag and calls WriteStream
                        // again, which invokes writeAction again. Any other failure forwards all
                        // inner exceptions.
                        if (ex.InnerException is CloudPreconditionFailedException)
                        {
                            // Any precondition failure is due version conflict. Reload the remote modified time
                            Load().ContinueWithTCS(tcs1, () => { WriteStream(length, writeAction, cancellationToken).CompleteWithTCS(tcs1); });
                                return;
                        }
                        tcs1.TrySetException(ex.InnerExceptions);
                    });                                                
              });                
          }

        // Refer to Update(): https://github.com/box/box-windows-sdk-v2/blob/master/Box.V2/Models/BoxItem.cs#L192
        // Refer to UpdateRenameInformation(): https://github.com/box/box-windows-sdk-v2/blob/master/Box.V2/Managers/BoxFilesManager.cs#L547
        // Refer to the rename example in https://developers.box.com/docs/#files
        public override Task<ICloudEntry> Rename(String name)
        {
            // Updates this object from the server's reply and returns it, so callers holding this
            // instance see the new name.
            return Task<ICloudEntry>.Factory.StartNewTCS(tcs => BoxAPI.RenameFile(this._id, name, _service).ContinueWithTCS(tcs, (file) =>
            {
                OnLoad(file);
                tcs.TrySetResult(this);
            }));
        }

        // Refer to Move(): https://github.com/box/box-java-sdk/blob/master/src/main/java/com/box/sdk/BoxFile.java#L260
        // Refer to Update(): https://github.com/box/box-java-sdk/blob/master/src/main/java/com/box/sdk/BoxFile.java#L292
        // Refer to Move file body: https://developers.box.com/docs/#files-move-a-file
        public override Task<ICloudEntry> Move(ICloudFolder folder)
        {
            return Task<ICloudEntry>.Factory.StartNewTCS(tcs =>
                BoxAPI.MoveFile(this._id, folder.Id, _service).ContinueWithTCS(tcs,   (file) =>
                {
                    // The parent stub comes from the reply; it is null when there is none. The new
                    // BoxFile's OnLoad then keeps a stub whose id matches. With no parent and an
                    // id other than "0", it sets parent "0".
                    var parFolder = file.parent == null? null: new BoxFolder(file.parent.id, null, null, _service);
                    tcs.TrySetResult(new BoxFile(file, parFolder, _service));
                }));
        }

        // Refer to moveTo() https://github.com/box/box-java-sdk/blob/master/src/main/java/com/box/sdk/BoxFile.java#L272
        // Refer to copyFile body at https://developers.box.com/docs/#files-copy-a-file
        public override Task<ICloudEntry> Copy(ICloudFolder folder)
        {
            // Returns a new object for the copy's server id; this instance still describes the
            // source file.
            return Task<ICloudEntry>.Factory.StartNewTCS(tcs =>
                BoxAPI.CopyFile(_id, folder.Id, _service).ContinueWithTCS(tcs,(file) =>
                {
                    var parFolder = file.parent == null ? null : new BoxFolder(file.parent.id, null, null, _service);
                    tcs.TrySetResult(new BoxFile(file, parFolder, _service));
                }));
        }

        // Refer to delete(): https://github.com/box/box-java-sdk/blob/master/src/main/java/com/box/sdk/BoxFile.java#L142
        public override Task Delete(CancellationToken cancellationToken = new CancellationToken())
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                if (!Loaded)
                {
                    Load().ContinueWithTCS(tcs, () => Delete(cancellationToken).CompleteWithTCS(tcs));
                    return;
                }
                BoxAPI.DeleteFile(this._id, this._etag, _service, cancellationToken).ContinueWithExceptionHandlerTCS(tcs,
                    () =>
                    {
                        // Clearing the flag means a later upload or delete on this object loads
                        // fresh state first.
                        _loaded = false;
                        tcs.TrySetResult();
                    },
                    (tcs1, ex) =>
                    {
                        if (ex.InnerException is CloudPreconditionFailedException)
                        {
                            // Any precondition failure is due version conflict. Reload the remote modified time
                            Load().ContinueWithTCS(tcs1, () => { Delete(cancellationToken).CompleteWithTCS(tcs1); });
                            return;
                        }
                        tcs1.TrySetException(ex.InnerExceptions);
                    });                              
            });
        }

        // Refer to Restore() https://github.com/box/box-java-sdk/blob/master/src/main/java/com/box/sdk/BoxFile.java#L428
        public override Task<ICloudEntry> Restore()
        {
            return Task<ICloudEntry>.Factory.StartNewTCS(tcs =>
                BoxAPI.RestoreFile(_id, _service).ContinueWithTCS(tcs, () =>
                {
                    // Nothing is read back from the restore reply. The flag is only cleared, so
                    // stale metadata remains until the next call that needs a load.
                    _loaded = false;
                    tcs.TrySetResult(this);
                }));
        }

        // Refer to CreateSharedLink() https://github.com/box/box-java-sdk/blob/master/src/main/java/com/box/sdk/BoxFile.java#L439
        // Refer to https://developers.box.com/docs/#files-shared-links-create-a-shared-link-for-a-file for resquest body
        public override Task<Uri> GetSharedLink()
        {
            // A direct pass-through; no loaded state is required.
            return BoxAPI.GetFileSharedLink(_id, _service);
        }

        public Task DownloadExternal(Stream stream, CancellationToken cancellationToken, Action<Int64> progress)
        {
            // Streams the content into the caller's stream and reports progress through the
            // callback; this object is not changed.
            return BoxAPI.DownloadExternal(_id, stream, cancellationToken, progress, _service);
        }

        public Task<ICloudFile> UploadExternal(Stream stream, CancellationToken cancellationToken, Action<Int64> progress)
        {
            return Task<ICloudFile>.Factory.StartNewTCS(tcs => 
                {
                    if (!Loaded)
                    {
                        Load().ContinueWithTCS(tcs, () =>
                        {
                            UploadExternal(stream, cancellationToken, progress).CompleteWithTCS(tcs);
                        });
                        return;
                    }

                    BoxAPI.UpdateFileExternal(_name, this._id, this._etag, stream, cancellationToken, progress, _service)
                        .ContinueWithExceptionHandlerTCS(tcs, (file) =>
                        {
                            // Update entry information
                            OnLoad(file);
                            tcs.TrySetResult(this);
                        }, (tcs1, ex) =>
                        {
                            // Before the retry the stream is rewound to position 0, because the
                            // failed attempt consumed it. A stream that cannot seek throws at that
                            // point.
                            if (ex.InnerException is CloudPreconditionFailedException)
                            {
                                // Any precondition failure is due version conflict. Reload the remote modified time
                                Load().ContinueWithTCS(tcs1, () => { stream.Position = 0; UploadExternal(stream, cancellationToken, progress).CompleteWithTCS(tcs1); });
                                return;
                            }
                            tcs1.TrySetException(ex.InnerExceptions);
                        });                   
                });
        }
    }
}
