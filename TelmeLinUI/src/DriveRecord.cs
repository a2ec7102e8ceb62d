using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using NLog;

namespace TelmeLin.UI
{
    /// <summary>
    /// Read-only view of one drive's root for binding. Folders and files are read from disk on
    /// first access and then kept in the same collections.
    /// </summary>
    internal class DriveRecord : IFileSystemRecord
    {
        ObservableCollection<DirectoryRecord> subDirectories;
        ObservableCollection<FileInfo> files;

        private static Logger logger = LogManager.GetCurrentClassLogger();
        private string path;
        public DriveInfo Info { get; set; }

        public System.Collections.Generic.IEnumerable<FileInfo> Files
        {
            get
            {
                logger.Trace("Get Files");
                // Files are listed only once; later reads return the cached collection, so disk
                // changes show only after RefreshFiles.
                if (files ==null)
                {
                    files = new ObservableCollection<FileInfo>(Info.RootDirectory.GetFiles());
                }
                return files;
            }
        }

        public ObservableCollection<DirectoryRecord> Directories
        {
            get
            {
                logger.Trace("Get Directories");
                if (subDirectories == null)
                {
                    // Folders marked Hidden or System are left out, and each remaining folder is
                    // wrapped in a DirectoryRecord.
                    subDirectories = new ObservableCollection<DirectoryRecord>(
                       Info.RootDirectory.GetDirectories("*", SearchOption.TopDirectoryOnly)
                       .Where(di => ((di.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden) && ((di.Attributes & FileAttributes.System) != FileAttributes.System))
                       .Select(di => new DirectoryRecord { Info = di })
                    );

                }
                return subDirectories;
            }
        }

        public string Path
        {
            get
            {
                // When Info is set, the drive's root path is returned and any value stored through
                // the setter is ignored.
                if (Info != null)
                {
                    return Info.RootDirectory.FullName;
                }else
                {
                    return path;
                }
            }

            protected set
            {
                path = value;
            }
        }

        public void RefreshDirectories()
        {
            // The existing collection is cleared and refilled, not replaced, so bound views keep
            // the same instance and get change notifications. Directories must have been read once
            // first, because that is where subDirectories is created.
            subDirectories.Clear();
            var newDirectories = Info.RootDirectory.GetDirectories("*", SearchOption.TopDirectoryOnly)
                       .Where(di => ((di.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden) && ((di.Attributes & FileAttributes.System) != FileAttributes.System))
                       .Select(di => new DirectoryRecord { Info = di });
                       
            foreach(var record in newDirectories)
            {
                subDirectories.Add(record);

            }

        }


        public void RefreshFiles()
        {
            logger.Trace("RefreshFiles");
            files.Clear();
            // Drops cached directory state so the new listing reflects the disk.
            Info.RootDirectory.Refresh();
            var newFiles = Info.RootDirectory.GetFiles();
            foreach (var file in newFiles)
            {

                files.Add(file);
            }

        }

    }
}
