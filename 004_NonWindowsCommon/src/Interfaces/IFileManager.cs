/*
 * Declares the contract for a file manager that tracks open and recently used files, filters them,
 * caps their count, opens files as handles and persists itself to settings.
 */
namespace NonWindowsCommon.Interfaces
{
    using Common.Interfaces;
    using System.Collections.ObjectModel;
    using System.IO;

    public interface IFileManager
    {
        int Count { get; }

        ObservableCollection<string> OpenFiles { get; }

        ObservableCollection<string> RecentFiles { get; }

        string Filter { get; set; }

        ObservableCollection<string> FilteredFiles { get; }

        int MaxCount { get; set; }

        IFileHandle Open(string item, FileMode mode);

        void SaveToSettings();
    }
}
