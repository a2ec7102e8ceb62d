using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

namespace TelmeLin.UI
{
    /// <summary>
    /// A drive or folder in the folder browser tree.
    /// </summary>
    interface IFileSystemRecord
    {
        string Path { get; }

        IEnumerable<FileInfo> Files { get; }

        ObservableCollection<DirectoryRecord> Directories { get; }

        void RefreshDirectories();

        void RefreshFiles();
    }
}
