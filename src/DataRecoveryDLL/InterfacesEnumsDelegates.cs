/*
 * Declares the contracts for result and search managers, the enumerations that describe file
 * systems, items, scan modes, scan places and tree modes, and the delegates for progress and
 * partition events. Most of the enumerations are based on sbyte, so each value fits in one byte.
 */
namespace DataRecoveryDLL
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;

    public interface IResultManager
    {
        List<IItemInfoBase> GetFileList(int fileCount);

        FolderDataInfo GetRootInfo();
    }

    public interface ISearchManager
    {
        List<IItemInfoBase> GetResult();

        void StartSearch(string key);

        void Stop();
    }

    [Serializable]
    public enum FileSystemType : sbyte
    {
        /// <summary>
        /// The negative values mark entries that are not real file systems, and the COUNT value of
        /// 8 equals the number of values from 0 to 7.
        /// </summary>
        TAG_FILE_SYSTEM_HIDE = -2,
        TAG_FILE_SYSTEM_STORAGE = -1,
        TAG_FILE_SYSTEM_UNKNOWN = 0,
        TAG_FILE_SYSTEM_HFS = 1,
        TAG_FILE_SYSTEM_APFS = 2,
        TAG_FILE_SYSTEM_NTFS = 3,
        TAG_FILE_SYSTEM_FAT16 = 4,
        TAG_FILE_SYSTEM_FAT32 = 5,
        TAG_FILE_SYSTEM_EXFAT = 6,
        TAG_FILE_SYSTEM_REFS = 7,
        TAG_FILE_SYSTEM_COUNT = 8
    }

    [Serializable]
    public enum ItemType
    {
        /// <summary>
        /// Only NONE is set explicitly, so FILE is 0, FOLDER is 1 and COUNT is 2.
        /// </summary>
        TAG_ITEM_TYPE_NONE = -1,
        TAG_ITEM_TYPE_FILE,
        TAG_ITEM_TYPE_FOLDER,
        TAG_ITEM_TYPE_COUNT
    }

    [Serializable]
    public enum ScanMode : sbyte
    {
        TAG_SCAN_MODE_NONE = -1,
        TAG_SCAN_FORMAT = 0,
        TAG_SCAN_DEEP = 1,
        TAG_SCAN_MODE_COUNT = 2
    }

    [Serializable]
    public enum ScanPlaceType : sbyte
    {
        TAG_SCAN_PLACE_TYPE_NONE = -1,
        TAG_SCAN_PLACE_TYPE_DESKTOP = 0,
        TAG_SCAN_PLACE_TYPE_DOCUMENT = 1,
        TAG_SCAN_PLACE_TYPE_DOWNLOAD = 2,
        TAG_SCAN_PLACE_TYPE_RECYCLE_BIN = 3,
        TAG_SCAN_PLACE_TYPE_PC = 4,
        TAG_SCAN_PLACE_TYPE_COUNT = 5
    }

    /// <summary>
    /// How found folders join Root: ALL lets a drive root join it, PATH the root sub-folder paths
    /// and lost folders.
    /// </summary>
    [Serializable]
    public enum DataTreeMode : sbyte
    {
        TAG_TREE_MODE_ALL = 0,
        TAG_TREE_MODE_PATH = 1
    }

    [Serializable]
    public enum ScanType : sbyte
    {
    }

    public delegate void DetectPartitionFormatChangedEvent(object sender, string partitionLetter);

    public delegate void RecoveryProgressChangedEvent(object sender, RecoveryProgressMessageEventArgs EventArgs);

    public delegate void ScanProgressChangedEvent(object sender, ScanProgressMessageEventArgs EventArgs);

    public delegate void USBDetectPartitionMountedEvent(object sender, string partitionLetter);

    public delegate void USBDetectPartitionRemovedEvent(object sender, string partitionLetter);
}
