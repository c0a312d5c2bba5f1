/*
 * Represents the top of a user's Dropbox as a folder with an empty id, the name "Dropbox" and a
 * path given by the caller. Its Id property reports "Dropbox". Rename, move, copy and delete throw
 * NotSupportedException synchronously instead of returning faulted tasks.
 */
using CloudStorageService.OAuth2;
using System;
using System.Threading;
using System.Threading.Tasks;
namespace CloudStorageService.Dropbox
{
    internal class DropboxRootFolder : DropboxFolder
    {
        /// <summary>
        /// The DropboxService is passed to the base as its OAuth2Service.
        /// </summary>
        public DropboxRootFolder(string folderPath, DropboxFolder parentFolder, DropboxService oauth) :
            base(string.Empty, "Dropbox", parentFolder, oauth)
        {
            _path = folderPath;
        }


        public override string Id
        {
            get
            {
                return "Dropbox";
            }
        }
        public override Task<ICloudEntry> Rename(string name)
        {
            throw new NotSupportedException("Can not rename root folder");
        }

        public override Task<ICloudEntry> Move(ICloudFolder folder)
        {
            throw new NotSupportedException("Can not move root folder");
        }

        public override Task<ICloudEntry> Copy(ICloudFolder folder)
        {
            throw new NotSupportedException("Can not copy root folder");
        }

        public override Task Delete(CancellationToken cancellationToken = default(CancellationToken))
        {
            throw new NotSupportedException("Can not delete root folder");
        }

        /// <summary>
        /// Any id without a colon counts as root, the empty string included. For example, "" is
        /// root and "id:abc" is not.
        /// </summary>
        public static bool IsRootFolder(string id)
        {
            return id.IndexOf(':') == -1;
        }
    }
}
