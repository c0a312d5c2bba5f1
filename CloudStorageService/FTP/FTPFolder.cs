/*
 * Treats an FTP path as a directory: it lists children, creates files and subfolders, and deletes,
 * renames, moves and copies itself. Listing turns each FTPFileInfo record into an FTPFolder or
 * FTPFile through FTPEntry.CreateFTPEntry, and the recursive Copy relies on that to cast child
 * folders back to FTPFolder. New files are written by uploading to the joined path, so an empty
 * file is a zero-length upload. Paths are joined with a single slash, except under the root, whose
 * id is the empty string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService.FTP
{
    using System.Linq;
    internal class FTPFolder : FTPEntry, ICloudFolder, ICloudFolderCreateFileWrite
    {
        public FTPFolder(string id, FTPService service) : base(id, service)
        {
            // The root has no path segment, so it gets the fixed display name "FTP" and needs no
            // loading.
            if (id == string.Empty)
            {
                _name = "FTP";
                _loaded = true;
            }

            id = id.TrimEnd('/');
            // A top-level folder (no slash after trimming) is marked loaded without fetching its
            // date, so its ModifiedDate stays default until Load runs.
            if (id.LastIndexOf('/') == -1)
                _loaded = true;
        }

        public FTPFolder(FTPFileInfo info, FTPService service) : base(info, service)
        { }

        public Task<ICloudEntry[]> List(CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task<ICloudEntry[]>.Factory.StartNewTCS(tcs =>
            {
                FTPAPI.ListDetails(_id, _service, cancellationToken)
                    .ContinueWithTCS(tcs, (FTPFileInfo[] records) => {
                    // Entries keep the order of the server's records.
                    var entries = new ICloudEntry[records.Length];
                    for (int i = 0; i < entries.Length; ++i)
                        entries[i] = FTPEntry.CreateFTPEntry(records[i], _service);

                    tcs.TrySetResult(entries);
                });
            });
        }

        public override EntryCapability Capability
        {
            get
            {
                // The root can only be a copy target; it cannot be deleted, renamed or moved, and
                // Create is not offered for it either.
                if (string.IsNullOrEmpty(_id)) // ROOT
                    return EntryCapability.Copy;

                return EntryCapability.Create | EntryCapability.Delete | EntryCapability.Copy | EntryCapability.Move | EntryCapability.Rename;
            }
        }

        public Task<ICloudFile> CreateFile(string name, CancellationToken cancellationToken)
        {
            // Delegates with length 0 and a write action from Utils, which produces an empty file.
            return CreateFileWriteStream(name, 0, Utils.EmptyDownloadUploadAction, cancellationToken);
        }

        public Task<ICloudFolder> CreateFolder(string name, CancellationToken cancellationToken)
        {
            return Task<ICloudFolder>.Factory.StartNewTCS(tcs =>
            {
                // Under the root the new folder's id is just its name, e.g. "new"; elsewhere "a"
                // plus "new" gives "a/new".
                string subId = _id.Length == 0 ? name : _id + "/" + name;
                FTPAPI.CreateFolder(subId, _service).ContinueWithTCS(tcs, () =>
                {
                    ICloudFolder subFolder = new FTPFolder(subId, _service);
                    // Loading the new folder lists its parent to fill the name and date; if that
                    // listing fails, the task faults even though the folder already exists.
                    subFolder.Load().ContinueWithTCS(tcs, () =>
                     {
                         tcs.TrySetResult(subFolder);
                     });
                });
            });
        }

        public override Task Delete(CancellationToken cancellationToken = default(CancellationToken))
        {
            // Uses RemoveDirectory, not DeleteFile.
            return FTPAPI.RemoveDirectory(_id, _service, cancellationToken);
        }

        public override Task<ICloudEntry> Rename(string name)
        {
            if (name.Length > FTP_MAX_NAME_LENGTH)
                return TaskFactoryExtension.FaultedTask<ICloudEntry>(Task<ICloudEntry>.Factory, new CloudNameTooLongException());

            return Task<ICloudEntry>.Factory.StartNewTCS(tcs =>
            {
                FTPAPI.Rename(_id, name, _service).ContinueWithTCS(tcs, () =>
                {
                    var parent = Parent;
                    string destId = name;
                    // Same rebuild as for files: "a/b" renamed to "c" yields the id "a/c", and a
                    // top-level folder yields "c".
                    if (parent != null && parent.Id.Length > 0)
                        destId = parent.Id + "/" + name;
                    FTPFolder ftpFolder = new FTPFolder(destId, _service);
                    //The destId of new object may not be equal to this.Id, so don't use new FTPFolder(_id,_service)
                    ftpFolder._name = name;
                    ftpFolder._modified_date = this._modified_date;
                    ftpFolder._loaded = true;
                    tcs.TrySetResult(ftpFolder);
                });
            });
        }

        public override Task<ICloudEntry> Move(ICloudFolder folder)
        {
            return Task<ICloudEntry>.Factory.StartNewTCS(tcs =>
            {
                // Example: moving "d" into "x" sends "/x/d" to the server and returns an unloaded
                // folder "x/d".
                var destId = folder.Id.Length == 0 ? _name : folder.Id + "/" + _name;
                FTPAPI.Rename(_id, "/" + destId, _service).ContinueWithTCS(tcs, () =>
                {
                    this._loaded = false;
                    tcs.TrySetResult(new FTPFolder(destId, _service));
                });
            });
        }

        public override Task<ICloudEntry> Copy(ICloudFolder folder)
        {
            return Copy(folder.Id);
        }

        public override Task<ICloudEntry> Copy(string destFolderId)
        {
            return Task<ICloudEntry>.Factory.StartNewTCS(tcs =>
            {
                // The destination is looked up by id through the service, and a folder with the
                // same name is created inside it before the contents are copied.
                var destFolder = _service.GetFolderById(destFolderId);
                if (destFolder != null)
                {
                    destFolder.CreateFolder(Name, default(CancellationToken)).ContinueWithTCS(tcs, (dFolder) =>
                    {
                        var copyTasks = new List<Task>();
                        // Children are listed only after the destination folder exists. Subfolders
                        // recurse with the new folder's id, and files are copied to "<new
                        // id>/<child name>".
                        this.List().ContinueWithTCS(tcs, childEntries =>
                        {
                            for (int i = 0; i < childEntries.Length; ++i)
                            {
                                // The cast holds because List builds folders as FTPFolder.
                                if (childEntries[i] is ICloudFolder)
                                    copyTasks.Add(((FTPFolder)childEntries[i]).Copy(dFolder.Id));
                                else
                                    copyTasks.Add(FTPAPI.CopyFile(childEntries[i].Id, dFolder.Id + "/" + childEntries[i].Name, _service));
                            }
                            // An empty source folder completes as soon as its copy has been
                            // created.
                            if (copyTasks.Count > 0)
                            {
                                // All child copies run concurrently and are awaited together; the
                                // results are checked only after every one has finished.
                                Task.Factory.ContinueWhenAllTCSTask(copyTasks.ToArray(), tcs, (tasks) =>
                                {
                                    foreach (Task task in tasks)
                                    {
                                        // The first faulted child copy supplies its inner
                                        // exceptions to this task; any later faults are not
                                        // reported.
                                        if (task.IsFaulted)
                                        {
                                            tcs.TrySetException(task.Exception.InnerExceptions);
                                            return;
                                        }
                                    }
                                    tcs.TrySetResult(new FTPFolder(dFolder.Id, _service));
                                });
                            }
                            else
                                tcs.TrySetResult(new FTPFolder(dFolder.Id, _service));
                        });
                    });
                }
                else
                    tcs.TrySetException(new CloudFileNotFoundException(destFolderId));
            });
        }

        public Task<ICloudFile> CreateFileWriteStream(string name, long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken)
        {
            return Task<ICloudFile>.Factory.StartNewTCS(tcs =>
            {
                // Joins the name onto this folder's path, using just the name under the root.
                string fileID = _id.Length == 0 ? name : _id + "/" + name;
                FTPAPI.Upload(fileID, length, writeAction, _service, cancellationToken)
                    .ContinueWithTCS(tcs, () =>
                {
                    // The returned file is built from its id only, so it is not loaded and its
                    // size reads 0 until Load runs.
                    tcs.TrySetResult(new FTPFile(fileID, _service));
                });
            });
        }
    }
}
