/*
 * Runs a file scan over one partition, over every local partition, or over the parts of them below
 * a known place. It feeds what it finds into a ResultManagerImpl and, through that, a
 * SearchManagerImpl. Each ScanTarget overload first calls Reset, which clears the counters,
 * filters and duplicate set as well as both managers, then sets how the result tree is assembled
 * and scans partitions one at a time. ScanPartition turns each accepted file into a FileDataInfo
 * queued with AddFileInfo and raises ScanProgressEvent after every file. Stop sets a flag that is
 * checked after each file.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

namespace DataRecoveryDLL
{
    public partial class ScanManager : SingletonBase, IDisposable
    {
        // Events
        private ScanProgressChangedEvent m_scanProgressHandler;
        public event ScanProgressChangedEvent ScanProgressEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                // The Synchronized accessors lock on the instance while they replace the delegate.
                this.m_scanProgressHandler = (ScanProgressChangedEvent)Delegate.Combine(this.m_scanProgressHandler, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.m_scanProgressHandler = (ScanProgressChangedEvent)Delegate.Remove(this.m_scanProgressHandler, value);
            }
        }
        protected void raise_ScanProgressEvent(object sender, ScanProgressMessageEventArgs args)
        {
            // The local copy keeps a handler removed on another thread between the check and the
            // call from leaving a null to invoke.
            ScanProgressChangedEvent handler = this.m_scanProgressHandler;
            if (handler != null)
            {
                handler(sender, args);
            }
        }

        // Instance Fields
        private Comparison<PartitionDataInfo> m_partitionComparison;
        private ScanType m_scanType;
        /// <summary>
        /// Files queued during this scan, counted after filtering and de-duplication.
        /// </summary>
        private ulong m_scanFileCount;
        /// <summary>
        /// Denominator of the progress ratio. Reset sets it to 1, so a single-partition scan
        /// reports progress from 0 to 1.
        /// </summary>
        private int m_willScanPartitionCount;
        /// <summary>
        /// Partitions finished so far; the fraction done of the current partition is added to it.
        /// </summary>
        private int m_curScanPartitionIndex;
        /// <summary>
        /// Paths already queued in this scan, compared case-sensitively by the default comparer, so
        /// a path listed twice, even by two partitions, is queued only once.
        /// </summary>
        private readonly Dictionary<string, bool> m_deDuplication;
        private ResultManagerImpl m_resultImpl;
        /// <summary>
        /// Path prefixes a file must start with; an empty list accepts every path.
        /// </summary>
        private List<string> m_filters;
        private bool m_stopFlag;
        private SearchManagerImpl m_searchMgrImpl;
        /// <summary>
        /// Partitions covered by the current scan. GetScanningPartitions returns this same list.
        /// </summary>
        private List<PartitionDataInfo> m_scanningPartitions;
        private ulong m_unknownFileCount;

        public ScanManager()
        {
            this.m_partitionComparison = null;
            this.m_deDuplication = new Dictionary<string, bool>();
            this.m_resultImpl = new ResultManagerImpl();
            this.m_filters = new List<string>();
            this.m_searchMgrImpl = new SearchManagerImpl();
            this.m_scanningPartitions = new List<PartitionDataInfo>();
            this.m_unknownFileCount = 0L;
            // Links the two managers so that every node GetFileList builds is indexed for search.
            this.m_resultImpl.SetSearchObj(this.m_searchMgrImpl);
        }

        private void ReleaseResources()
        {
            if (m_resultImpl != null)
            {
                m_resultImpl.Dispose();
                this.m_resultImpl = null;
            }
            this.m_filters = null;
            if (m_searchMgrImpl != null)
            {
                m_searchMgrImpl.Dispose();
                this.m_searchMgrImpl = null;
            }
            this.m_scanningPartitions = null;
        }

        /// <summary>
        /// Returns -1 for a null partition, -2 when it has no disk info, and otherwise
        /// ScanPartition's code. The partition's root node is passed as a sub-root in whole-tree
        /// mode, so the climb in GetFileList stops at that node, which is marked IsPartitionRoot.
        /// </summary>
        public int ScanTarget([In] PartitionDataInfo partition, [In] ScanMode scanMode)
        {
            int result;
            if (partition == null)
            {
                result = -1;
            }
            else if (partition.DiskInfo == null)
            {
                result = -2;
            }
            else
            {
                this.Reset();
                List<FolderDataInfo> lists = this.StructureRootNodes(partition);
                this.m_resultImpl.SetAssemblyMode(DataTreeMode.TAG_TREE_MODE_ALL, lists);
                this.m_scanningPartitions.Add(partition);
                result = this.ScanPartition(partition, scanMode);
            }
            return result;
        }

        /// <summary>
        /// Scans a place. PC scans every local partition with the tree in whole-tree mode; the
        /// other places keep only the files below their paths, which hang off Root. Returns -1 when
        /// the place has no path.
        /// </summary>
        public int ScanTarget([In] ScanPlaceType placeType, [In] ScanMode scanMode)
        {
            this.Reset();
            // PC adds no filter and keeps the whole-tree mode left by Reset. Every other place
            // switches to path mode, using its paths both as scan filters and as Root subfolders,
            // but still scans every local partition.
            if (placeType != ScanPlaceType.TAG_SCAN_PLACE_TYPE_PC)
            {
                List<string> paths = new List<string>();
                if (placeType == ScanPlaceType.TAG_SCAN_PLACE_TYPE_RECYCLE_BIN)
                {
                    DiskManager diskManager = DiskManagerBase.Instance();
                    for (int i = 0; i < diskManager.GetLocalDiskCount(); i++)
                    {
                        foreach (PartitionDataInfo partition in diskManager.GetLocalDiskInfo(i).PartitionsInfo)
                        {
                            // Adds one recycle folder per partition of every local disk; for
                            // example, C: gives C:\$Recycle.Bin. Whether the folder exists is not
                            // checked here.
                            paths.Add(partition.DriveLetter + @"\$Recycle.Bin");
                        }
                    }
                }
                else
                {
                    // Any other place passes null to GetKnownFolderPath. If no path comes back,
                    // the method returns -1.
                    string path = NativeMethods.GetKnownFolderPath(placeType switch
                    {
                        ScanPlaceType.TAG_SCAN_PLACE_TYPE_DESKTOP => "Desktop",
                        ScanPlaceType.TAG_SCAN_PLACE_TYPE_DOCUMENT => "Documents",
                        ScanPlaceType.TAG_SCAN_PLACE_TYPE_DOWNLOAD => "Downloads",
                        _ => null,
                    });
                    if (path != null)
                    {
                        paths.Add(path);
                    }
                }
                if (paths.Count == 0)
                {
                    return -1;
                }
                // The same list serves as the prefix filter and, lower-cased, as the folders that
                // hang off Root, so each place appears as a top-level node.
                this.m_filters.AddRange(paths);
                this.m_resultImpl.SetRootSubFolderPath(paths);
                this.m_resultImpl.SetAssemblyMode(DataTreeMode.TAG_TREE_MODE_PATH, null);
            }
            return this.ScanTargetPC(scanMode);
        }

        public void Stop()
        {
            this.m_stopFlag = true;
        }

        public IResultManager GetScanResult()
        {
            return this.m_resultImpl;
        }

        public ulong GetCurrentScanFileCount()
        {
            return this.m_scanFileCount;
        }

        public void ClearData()
        {
            this.Reset();
        }

        public List<PartitionDataInfo> GetScanningPartitions()
        {
            return this.m_scanningPartitions;
        }

        public ISearchManager GetSearchManager()
        {
            return this.m_searchMgrImpl;
        }



        /// <summary>
        /// Also clears the result and search managers, so a new scan discards the previous tree and
        /// search index. The partition count is reset to 1 for the single-partition overload.
        /// </summary>
        private void Reset()
        {
            this.m_scanFileCount = 0L;
            this.m_willScanPartitionCount = 1;
            this.m_curScanPartitionIndex = 0;
            this.m_deDuplication.Clear();
            this.m_resultImpl.ClearData();
            this.m_filters.Clear();
            this.m_stopFlag = false;
            this.m_searchMgrImpl.CleanData();
            this.m_scanningPartitions.Clear();
            this.m_unknownFileCount = 0L;
        }

        /// <summary>
        /// Gathers every partition of every local disk, sorts them by drive letter, records them as
        /// the scanning partitions and scans them in that order.
        /// </summary>
        private int ScanTargetPC([In] ScanMode scanMode)
        {
            int partIndex;
            List<PartitionDataInfo> partitionLists = new List<PartitionDataInfo>();
            int localDiskCount = DiskManagerBase.Instance().GetLocalDiskCount();
            int diskIndex = 0;
            if (0 < localDiskCount)
            {
                do
                {
                    DiskDataInfo localDiskInfo = DiskManagerBase.Instance().GetLocalDiskInfo(diskIndex);
                    int count = localDiskInfo.PartitionsInfo.Count;
                    partIndex = 0;
                    if (0 < count)
                    {
                        do
                        {
                            partitionLists.Add(localDiskInfo.PartitionsInfo[partIndex]);
                            partIndex++;
                        }
                        while (partIndex < count);
                    }
                    diskIndex++;
                }
                while (diskIndex < localDiskCount);
            }
            if (this.m_partitionComparison == null)
            {
                this.m_partitionComparison = new Comparison<PartitionDataInfo>(ComparePartition);
            }
            partitionLists.Sort(this.m_partitionComparison);
            this.m_scanningPartitions.AddRange(partitionLists);
            return this.ScanPartitions(partitionLists, scanMode);
        }

        /// <summary>
        /// Sets the progress denominator to the list size, then scans in order. It stops at the
        /// first partition that can't be read (7) or on Stop (-3). Otherwise it returns 0,
        /// including for an empty list.
        /// </summary>
        private int ScanPartitions([In] List<PartitionDataInfo> partitions, [In] ScanMode scanMode)
        {
            if (partitions == null)
            {
                return -1;
            }
            this.m_willScanPartitionCount = partitions.Count;
            int result = 0;
            int index = 0;
            if (0 < partitions.Count)
            {
                do
                {
                    PartitionDataInfo info = partitions[index];
                    result = this.ScanPartition(info, scanMode);
                    if ((7 == result) || (-3 == result))
                    {
                        break;
                    }
                    index++;
                }
                while (index < partitions.Count);
            }
            return result;
        }


        /// <summary>
        /// Lists the partition's files and hands each that PathFilter accepts and that has not been
        /// seen to the result tree. Returns 0, -3 when stopped and 7 when the partition can't be read.
        /// </summary>
        private int ScanPartition([In] PartitionDataInfo partition, [In] ScanMode scanMode)
        {
            // The partition's position in its disk's list is the second index passed to
            // GetVolumeFiles and is stored as PartitionIndex, while partition.Index is passed
            // first and stored as DiskIndex. RecoveryManager later opens files with the same pair.
            int partIndex = partition.DiskInfo.PartitionsInfo.IndexOf(partition);
            var files = NativeMethods.GetVolumeFiles(partition.Index, partIndex);
            if (files == null)
            {
                return 7;
            }
            for (int i = 0; i < files.Count; i++)
            {
                string path = files[i].DrivePath;
                // Filtered-out and repeated paths are skipped but still advance progress.
                if (this.PathFilter(path) && !this.m_deDuplication.ContainsKey(path))
                {
                    this.m_deDuplication.Add(path, true);
                    FileDataInfo info = new FileDataInfo();
                    info.Name = GlobalFunctions.GetFileName(path);
                    // Size and times come from the File entry of each listed item. DrivePath
                    // serves as both FullPath and SourcePath, and its last segment becomes the
                    // Name.
                    info.Size = (ulong)files[i].File.Length;
                    info.Type = ItemType.TAG_ITEM_TYPE_FILE;
                    info.FullPath = path;
                    info.SourcePath = path;
                    info.CreateTime = files[i].File.CreationTime;
                    info.ModifyTime = files[i].File.LastWriteTime;
                    info.DiskIndex = partition.Index;
                    info.PartitionIndex = partIndex;
                    this.m_resultImpl.AddFileInfo(info);
                    this.m_scanFileCount++;
                }
                // Progress is the number of finished partitions plus this partition's share. For
                // example, on the second of 4 partitions after 50 of 200 files, the ratio is (1 +
                // 0.25) / 4 = 0.3125.
                this.RaiseScanProgress(scanMode, this.m_curScanPartitionIndex + (i + 1.0) / files.Count);
                // Checked after each file, so a Stop returns -3 without advancing the partition
                // index, and the files queued so far are kept.
                if (this.m_stopFlag)
                {
                    return -3;
                }
            }
            // Finishing a partition advances the base, so the next partition's ratios continue
            // from this value.
            this.m_curScanPartitionIndex++;
            this.RaiseScanProgress(scanMode, this.m_curScanPartitionIndex);
            return 0;
        }

        /// <summary>
        /// Raises ScanProgressEvent with the partitions done so far over all partitions of the scan.
        /// </summary>
        private void RaiseScanProgress(ScanMode scanMode, double partitionsDone)
        {
            ScanProgressMessageEventArgs args = new ScanProgressMessageEventArgs();
            args.CurrentScanMode = scanMode;
            args.ProgressRatio = partitionsDone / this.m_willScanPartitionCount;
            this.raise_ScanProgressEvent(this, args);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        private bool PathFilter([In] string path)
        {
            if (0 != this.m_filters.Count)
            {
                if (path == null)
                {
                    return false;
                }
                int index = 0;
                if (0 < this.m_filters.Count)
                {
                    do
                    {
                        string filter = this.m_filters[index];
                        if (0 == path.IndexOf(filter, StringComparison.InvariantCultureIgnoreCase))
                        {
                            return true;
                        }
                        index++;
                    }
                    while (index < this.m_filters.Count);
                }
                return false;
            }
            return true;
        }


        /// <summary>
        /// Builds a single node for the partition's drive root, whose path is the drive letter plus
        /// a backslash. It is named after the partition and marked IsPartitionRoot, and GetFileList
        /// attaches it under Root.
        /// </summary>
        private List<FolderDataInfo> StructureRootNodes([In] PartitionDataInfo info)
        {
            List<FolderDataInfo> list = new List<FolderDataInfo>();
            FolderDataInfo item = new FolderDataInfo();
            item.Size = 0L;
            item.Type = ItemType.TAG_ITEM_TYPE_FOLDER;
            item.Name = info.Name;
            item.FullPath = info.DriveLetter + @"\";
            item.ChildFolder = new List<FolderDataInfo>();
            item.ChildFiles = new List<FileDataInfo>();
            item.AllSubFileCount = 0L;
            item.IsLostFolder = false;
            item.ParentFolder = null;
            item.IsPartitionRoot = true;
            list.Add(item);
            return list;
        }

        /// <summary>
        /// Orders partitions by drive letter, ignoring case; a null on either side compares as
        /// equal.
        /// </summary>
        private static int ComparePartition([In] PartitionDataInfo data1, [In] PartitionDataInfo data2)
        {
            if ((data1 != null) && (data2 != null))
            {
                return String.Compare(data1.DriveLetter, data2.DriveLetter, true);
            }
            return 0;
        }

        /// <summary>
        /// Disposes the owned result and search managers and drops the filter and partition lists.
        /// </summary>
        protected virtual void Dispose([In, MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                this.ReleaseResources();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
