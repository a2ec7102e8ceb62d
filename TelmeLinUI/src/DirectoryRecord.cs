/*
 * Wraps a DirectoryInfo as a lazily built tree node. Files and Directories each query the file
 * system on first access and cache the result in an observable collection, so later reads return
 * that same instance. Directories skips children marked Hidden or System and wraps each remaining
 * child in a new DirectoryRecord, so the tree grows one level per access. The two Refresh methods
 * refill those cached collections in place and expect the matching property to have been read
 * first, since both fields start null.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;

namespace TelmeLin.UI {
    class DirectoryRecord : IFileSystemRecord {
        static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        ObservableCollection<DirectoryRecord> subDirectories;
        ObservableCollection<FileInfo> files;
        string path;

        public DirectoryInfo Info { get; set; }

        public IEnumerable<FileInfo> Files {
            get {
                logger.Trace("Get Files");
                if (files == null) {
                    files = new ObservableCollection<FileInfo>(Info.GetFiles());
                }
                return files;
                
            }

        }

        public ObservableCollection<DirectoryRecord> Directories {
            get {
                logger.Trace("Get Directories");
                if (subDirectories == null) {
                    subDirectories = new ObservableCollection<DirectoryRecord>(Info.GetDirectories("*", SearchOption.TopDirectoryOnly)
                    .Where(di => (di.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                    .Where(di => (di.Attributes & FileAttributes.System) != FileAttributes.System)
                    .Select(di => new DirectoryRecord() { Info = di }));
                }
                return subDirectories;
            }
        }


        public string Path {
            get {
                // Info takes precedence, and the backing field is read only while Info is null.
                if (Info != null) return Info.FullName;
                return path;
            }
            protected set {
                path = value;
            }
        }


        public void RefreshDirectories() {
            logger.Trace("RefreshDirectories");
            // Clearing and re-adding keeps the existing collection instance, so anything observing
            // it sees the change.
            subDirectories.Clear();
            var newDirectories = Info.GetDirectories("*", SearchOption.TopDirectoryOnly)
                    .Where(di => (di.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                    .Where(di => (di.Attributes & FileAttributes.System) != FileAttributes.System)
                    .Select(di => new DirectoryRecord() { Info = di });
            foreach (var d in newDirectories) {
                subDirectories.Add(d);
            }
        }

        public void RefreshFiles() {
            logger.Trace("RefreshFiles");
            // Reloads Info's cached state before listing the files again.
            files.Clear();
            Info.Refresh();
            var newFiles = Info.GetFiles();
            foreach (var f in newFiles) {
                files.Add(f);
            }
        }
    }
}
