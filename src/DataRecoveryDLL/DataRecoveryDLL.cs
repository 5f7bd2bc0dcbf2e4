/*
 * Holds the disk, partition, file and folder records that describe storage, and a single shared
 * DiskManager that fills and serves them. RefreshDiskData walks NativeMethods.GetVolumes, groups
 * volumes by disk index into DiskDataInfo objects, and attaches one PartitionDataInfo per volume.
 * It also files each disk in either a local or an external list, which the count and lookup
 * methods then read. Constructing the manager starts two background threads that poll once a
 * second: one compares each drive's file-system string with the last poll, the other compares
 * external volume letters, and each raises its events on a change. File and folder records form a
 * tree through ParentFolder, ChildFiles and ChildFolder.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DataRecoveryDLL
{

    /// <summary>
    /// One volume as RefreshDiskData records it; Index holds the owning disk's index rather than a
    /// partition number, and DiskInfo points back to that disk, whose PartitionsInfo position
    /// serves as the partition number in CheckPartitionIsExist(PartitionDataInfo).
    /// </summary>
    public class PartitionDataInfo
    {
        //所在磁盘index
        private int _index;
        //分区名
        private string _name;
        //文件系统
        private FileSystemType _type;
        //是否为系统分区
        private bool _isSysPartition;
        //分区盘符
        private string _driveLetter;
        //总大小
        private ulong _totalSize;
        //可用大小
        private ulong _freeSize;

        private DiskDataInfo _diskInfo;

        private bool _is_lost_volume;

        //get set
        public int Index { get { return _index; } set { _index = value; } }
        public string Name { get { return _name; } set { _name = value; } }
        public FileSystemType Type { get { return _type; } set { _type = value; } }

        /// <summary>
        /// MarshalAs U1 makes this bool cross into native code as a single byte; the other bool
        /// properties here do the same.
        /// </summary>
        public bool IsSystemPartition { [return: MarshalAs(UnmanagedType.U1)] get { return _isSysPartition; } [param: MarshalAs(UnmanagedType.U1)] set { _isSysPartition = value; } }
        public string DriveLetter { get { return _driveLetter; } set { _driveLetter = value; } }
        /// <summary>
        /// Copied from the volume's TotalSize; the owning disk's TotalSize is the sum of these
        /// values.
        /// </summary>
        public ulong TotoalSize { get { return _totalSize; } set { _totalSize = value; } }
        public ulong FreeSize { get { return _freeSize; } set { _freeSize = value; } }
        public DiskDataInfo DiskInfo { get { return _diskInfo; } set { _diskInfo = value; } }
        public bool is_lost_volume { [return: MarshalAs(UnmanagedType.U1)] get { return _is_lost_volume; } [param: MarshalAs(UnmanagedType.U1)] set { _is_lost_volume = value; } }
    }

    /// <summary>
    /// One disk as grouped by RefreshDiskData: it is created for the first volume seen with a given
    /// index, and Caption and IsExternal come from that first volume.
    /// </summary>
    public class DiskDataInfo
    {
        //名称
        private string _caption;
        //index
        private int _index;
        //是否为外接磁盘
        private bool _isExternal;
        //总大小
        private ulong _totalSize;
        //分区
        private System.Collections.Generic.List<PartitionDataInfo> _partitionsInfo;

        //get set
        public string Caption { get { return _caption; } set { _caption = value; } }
        public int Index { get { return _index; } set { _index = value; } }

        public bool IsExternal { [return: MarshalAs(UnmanagedType.U1)] get { return _isExternal; } [param: MarshalAs(UnmanagedType.U1)] set { _isExternal = value; } }
        /// <summary>
        /// Not read from the device; RefreshDiskData starts it at zero and adds the TotalSize of
        /// each volume it attaches, so it covers only volumes the scan returned.
        /// </summary>
        public ulong TotalSize { get { return _totalSize; } set { _totalSize = value; } }
        /// <summary>
        /// The same PartitionDataInfo objects that point back here through DiskInfo, kept in the
        /// order GetVolumes returned them.
        /// </summary>
        public System.Collections.Generic.List<PartitionDataInfo> PartitionsInfo { get { return _partitionsInfo; } set { _partitionsInfo = value; } }
    }

    /// <summary>
    /// Concrete serializable base for file and folder nodes; since ParentFolder links a node upward
    /// and folders link downward, serializing one node carries the whole connected tree with it.
    /// </summary>
    [Serializable]
    public class IItemInfoBase
    {
        private string _name;
        private ulong _size;
        private ItemType _type;
        private FolderDataInfo _parentFolder;
        private string _fullPath;

        public string Name { get { return _name; } set { _name = value; } }
        public ulong Size { get { return _size; } set { _size = value; } }
        public ItemType Type { get { return _type; } set { _type = value; } }
        public FolderDataInfo ParentFolder { get { return _parentFolder; } set { _parentFolder = value; } }
        public string FullPath { get { return _fullPath; } set { _fullPath = value; } }
    }

    /// <summary>
    /// A file found on a partition, with the disk and partition numbers it came from and a flag for
    /// whether it is lost.
    /// </summary>
    [Serializable]
    public class FileDataInfo : IItemInfoBase
    {
        //文件原路径
        private string _sourcePath;
        //文件MD5
        private string _fileMd5;
        //文件创建时间
        private DateTime _createTime;
        //文件修改时间
        private DateTime _modifyTime;
        //文件簇数据
        private string _storages;
        //判断文件是否已丢失
        private bool _isLostFile;
        //文件的磁盘号
        private int _diskIndex;
        //文件的分区号
        private int _partIndex;

        public string SourcePath { get { return _sourcePath; } set { _sourcePath = value; } }
        public string FileMD5 { get { return _fileMd5; } set { _fileMd5 = value; } }
        public DateTime CreateTime { get { return _createTime; } set { _createTime = value; } }
        public DateTime ModifyTime { get { return _modifyTime; } set { _modifyTime = value; } }
        public string FileStoragesData { get { return _storages; } set { _storages = value; } }
        public bool IsLostFile { [return: MarshalAs(UnmanagedType.U1)] get { return _isLostFile; } [param: MarshalAs(UnmanagedType.U1)] set { _isLostFile = value; } }
        public int DiskIndex { get { return _diskIndex; } set { _diskIndex = value; } }
        public int PartitionIndex { get { return _partIndex; } set { _partIndex = value; } }
    }

    /// <summary>
    /// Folder node whose child lists hold only the next level down; AllSubFileCount is a stored
    /// value that nothing here derives from the lists, so whoever builds the tree must keep it in
    /// step.
    /// </summary>
    [Serializable]
    public class FolderDataInfo : IItemInfoBase
    {
        private System.Collections.Generic.List<FileDataInfo> _filesInfo;
        private System.Collections.Generic.List<FolderDataInfo> _foldersInfo;
        private ulong _allSubFilesCount;
        //判断文件夹是否已经丢失
        private bool _isLostFolder;
        //判断该文件夹是否为分区的根目录
        private bool _isPartRoot;

        public System.Collections.Generic.List<FileDataInfo> ChildFiles { get { return _filesInfo; } set { _filesInfo = value; } }
        public System.Collections.Generic.List<FolderDataInfo> ChildFolder { get { return _foldersInfo; } set { _foldersInfo = value; } }
        public ulong AllSubFileCount { get { return _allSubFilesCount; } set { _allSubFilesCount = value; } }
        public bool IsLostFolder { [return: MarshalAs(UnmanagedType.U1)] get { return _isLostFolder; } [param: MarshalAs(UnmanagedType.U1)] set { _isLostFolder = value; } }
        public bool IsPartitionRoot { [return: MarshalAs(UnmanagedType.U1)] get { return _isPartRoot; } [param: MarshalAs(UnmanagedType.U1)] set { _isPartRoot = value; } }
    }

    /// <summary>
    /// Lazily creates the one DiskManager shared through Instance; the constructor here is
    /// protected, but DiskManager's own constructor is public.
    /// </summary>
    public class DiskManagerBase
    {
        protected static DiskManager _instance;

        protected DiskManagerBase() { }

        /// <summary>
        /// Unnamed mutex, static so that every caller of Instance shares it while the manager is
        /// first created.
        /// </summary>
        protected static System.Threading.Mutex mutex = new System.Threading.Mutex();

        /*程序常用的单例方式*/
        public static DiskManager Instance()
        {
            // Double-checked creation: the unlocked test skips the mutex once the instance exists,
            // and the second test inside the lock keeps two threads that both saw null from each
            // building a manager, each of which would start two more polling threads.
            if (_instance == null)
            {
                mutex.WaitOne();
                try
                {
                    if (_instance == null)
                        _instance = new DiskManager();
                }
                finally
                {
                    // Released in finally so that a throwing constructor does not leave other
                    // threads waiting on the mutex.
                    mutex.ReleaseMutex();
                }
            }
            return _instance;
        }
    }

    //磁盘管理类
    public partial class DiskManager : DiskManagerBase, IDisposable
    {
        //监测分区事件

        private USBDetectPartitionRemovedEvent _usbDetectRemovedEvent; //usb分区卸载事件的委托.
        private USBDetectPartitionMountedEvent _usbDetectMountedEvent;//usb分区挂载事件的委托
        private DetectPartitionFormatChangedEvent _detectPartitionFormatEvent;//监测分区格式修改事件的委托.

        /// <summary>
        /// Every disk from the last refresh; the two lists below hold the same objects split by
        /// IsExternal, so each disk sits in exactly one of them.
        /// </summary>
        private readonly System.Collections.Generic.List<DiskDataInfo> m_disks;
        private readonly System.Collections.Generic.List<DiskDataInfo> m_localDisks;
        private readonly System.Collections.Generic.List<DiskDataInfo> m_externalDisks;

        /// <summary>
        /// Starts the polling threads but reads no disks; the lists stay empty until
        /// RefreshDiskData runs, which GetPartitionDataInfo triggers itself when no disks are held.
        /// </summary>
        public DiskManager()
        {
            m_disks = new System.Collections.Generic.List<DiskDataInfo>();
            m_localDisks = new System.Collections.Generic.List<DiskDataInfo>();
            m_externalDisks = new System.Collections.Generic.List<DiskDataInfo>();
            InitManager();
        }

        /// <summary>
        /// Starts the format-change check and the USB check, each on its own background thread.
        /// </summary>
        private void InitManager()
        {
            // IsBackground lets the process exit while these endless loops still run; no reference
            // to either thread is kept.
            new System.Threading.Thread(PartitionFormatChangeCheck) { IsBackground = true }.Start();
            new System.Threading.Thread(USBDetectCheck) { IsBackground = true }.Start();
        }

        // 重新读取磁盘信息
        public void RefreshDiskData()
        {
            // The lists are rebuilt from scratch, not updated in place, so records obtained before
            // a refresh are no longer the ones these lists hold.
            m_disks.Clear();
            m_localDisks.Clear();
            m_externalDisks.Clear();
            foreach (NativeMethods.Volume volume in NativeMethods.GetVolumes())
            {
                // Groups volumes by DiskIndex: the first volume with a new index creates the disk,
                // and later ones only add a partition. E.g. volumes C and D both on disk 0 give
                // one disk holding two partitions.
                DiskDataInfo disk = m_disks.Find(d => d.Index == volume.DiskIndex);
                if (disk == null)
                {
                    disk = new DiskDataInfo();
                    disk.Caption = volume.DiskCaption;
                    disk.Index = volume.DiskIndex;
                    disk.IsExternal = volume.IsExternal;
                    disk.PartitionsInfo = new System.Collections.Generic.List<PartitionDataInfo>();
                    // A disk is filed into the local or external list once, going by the
                    // IsExternal of its first volume.
                    m_disks.Add(disk);
                    (disk.IsExternal ? m_externalDisks : m_localDisks).Add(disk);
                }
                PartitionDataInfo partition = new PartitionDataInfo();
                // Stores the disk's index, so every partition of one disk carries the same Index.
                partition.Index = disk.Index;
                partition.Name = volume.Label;
                FileSystemType type;
                // Builds an enum name from the file-system string, matched ignoring case; e.g. a
                // volume reporting NTFS tries TAG_FILE_SYSTEM_NTFS. If no member matches, type
                // keeps its default value 0 and the failure is not reported.
                System.Enum.TryParse("TAG_FILE_SYSTEM_" + volume.FileSystem, true, out type);
                partition.Type = type;
                partition.IsSystemPartition = volume.IsSystem;
                partition.DriveLetter = volume.Letter;
                partition.TotoalSize = volume.TotalSize;
                partition.FreeSize = volume.FreeSize;
                partition.DiskInfo = disk;
                disk.PartitionsInfo.Add(partition);
                disk.TotalSize += volume.TotalSize;
            }
        }

        // 取得磁盘总数
        public int GetDiskCount() { return m_disks.Count; }
        // 获取磁盘信息
        public DiskDataInfo GetDiskInfo(int index) { return m_disks[index]; }
        // 取得本地磁盘总数

        public int GetLocalDiskCount()
        {
            return m_localDisks.Count;
        }
        // 获取本地磁盘信息

        public DiskDataInfo GetLocalDiskInfo(int index) { return m_localDisks[index]; }


        // 取得外部磁盘总数

        public int GetExternalDiskCount() { return m_externalDisks.Count; }

        // 获取外部磁盘信息
        public DiskDataInfo GetExternalDiskInfo(int index) { return m_externalDisks[index]; }

        /// <summary>
        /// Uses only the first character of partitionLetter, so "C:\" and "c" both test drive C; an
        /// empty or null argument makes Substring throw.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool CheckPartitionIsExist(string partitionLetter)
        {
            System.IO.DriveInfo[] allDrives = System.IO.DriveInfo.GetDrives();

            if (allDrives == null)
            {
                return false;
            }
            //分离出盘符；例如：{c://}->{c}
            string key = partitionLetter.Substring(0, 1);

            for (int drive_index = 0; drive_index < allDrives.Length; ++drive_index)
            {
                var drive = allDrives[drive_index];
                // A drive counts only when its root name contains the letter, ignoring case, and
                // IsReady is true, so a drive with no media gives false.
                if (drive != null && drive.Name != null)
                    if (drive.Name.IndexOf(key, StringComparison.InvariantCultureIgnoreCase) != -1 && drive.IsReady)
                    {
                        return true;
                    }
            }

            return false;
        }

        /// <summary>
        /// Whether the partition with this number on this disk exists now.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool CheckPartitionIsExist(int diskIndex, int partIndex)
        {
            // Asks the native layer directly rather than the cached lists, so the answer reflects
            // the current state even when the lists are stale.
            return NativeMethods.GetVolume(diskIndex, partIndex) != null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool CheckPartitionIsExist(PartitionDataInfo partition)
        {
            // A partition not attached to a disk cannot be located, so the answer is false.
            if (partition == null || partition.DiskInfo == null)
            {
                return false;
            }
            // The partition number is the object's position in its disk's PartitionsInfo; e.g. the
            // second volume added to disk 1 checks (1, 1). If the object is not in that list,
            // IndexOf gives -1 and that value is passed on.
            return CheckPartitionIsExist(partition.Index, partition.DiskInfo.PartitionsInfo.IndexOf(partition));
        }

        // 获取分区数据信息

        public PartitionDataInfo GetPartitionDataInfo(string partitionLetter)
        {
            // Loads disks on first use; if a refresh finds no volumes the list stays empty, and
            // the next call refreshes again.
            if (m_disks.Count == 0)
            {
                RefreshDiskData();
            }
            // Same first-character rule as CheckPartitionIsExist(string); returns the first
            // partition, searching disk by disk, whose DriveLetter contains that character
            // ignoring case, or null when none does.
            string key = partitionLetter.Substring(0, 1);

            for (int disk_index = 0; disk_index < m_disks.Count; ++disk_index)
            {
                DiskDataInfo disk_element = m_disks[disk_index];
                if (disk_element != null)
                {
                    for (int part_index = 0; part_index < disk_element.PartitionsInfo.Count; ++part_index)
                    {
                        PartitionDataInfo part_element = disk_element.PartitionsInfo[part_index];

                        if ((part_element != null) && (part_element.DriveLetter.IndexOf(key, StringComparison.InvariantCultureIgnoreCase) != -1))
                        {
                            return part_element;
                        }

                    }
                }
            }
            return null;
        }


        /// <summary>
        /// Custom accessors combine or remove handlers on the backing field; Synchronized locks the
        /// instance during each one, so subscribers added at the same time do not overwrite one
        /// another.
        /// </summary>
        public event USBDetectPartitionRemovedEvent USBDetectRemovedEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                _usbDetectRemovedEvent = (USBDetectPartitionRemovedEvent)System.Delegate.Combine(_usbDetectRemovedEvent, value);
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                _usbDetectRemovedEvent = (USBDetectPartitionRemovedEvent)System.Delegate.Remove(_usbDetectRemovedEvent, value);
            }
        }

        /// <summary>
        /// Copies the field to a local first, so a handler removed on another thread between the
        /// null test and the call cannot cause a null invoke; handlers run on the polling thread.
        /// </summary>
        [SpecialName]
        protected void raise_USBDetectRemovedEvent(object sender, string et)
        {
            //usb分区卸载事件的委托
            var handler = _usbDetectRemovedEvent;
            if (handler != null)
            {
                handler.Invoke(sender, et);
            }
        }

        //usb分区挂载事件的委托
        public event USBDetectPartitionMountedEvent USBDetectMountedEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                _usbDetectMountedEvent = (USBDetectPartitionMountedEvent)System.Delegate.Combine(_usbDetectMountedEvent, value);
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                _usbDetectMountedEvent = (USBDetectPartitionMountedEvent)System.Delegate.Remove(_usbDetectMountedEvent, value);
            }
        }

        /// <summary>
        /// Same copy-then-invoke pattern as the removed event, called from the USB polling thread.
        /// </summary>
        [SpecialName]
        protected void raise_USBDetectMountedEvent(object sender, string et)
        {
            //usb分区挂载事件的委托
            var handler = _usbDetectMountedEvent;
            if (handler != null)
            {
                handler.Invoke(sender, et);
            }
        }

        public event DetectPartitionFormatChangedEvent DetectPartitionFormatEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                _detectPartitionFormatEvent = (DetectPartitionFormatChangedEvent)System.Delegate.Combine(_detectPartitionFormatEvent, value);
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                _detectPartitionFormatEvent = (DetectPartitionFormatChangedEvent)System.Delegate.Remove(_detectPartitionFormatEvent, value);
            }
        }

        /// <summary>
        /// Same pattern; PartitionFormatChangeCheck raises it with a null string argument.
        /// </summary>
        [SpecialName]
        protected void raise_DetectPartitionFormatEvent(object sender, string et)
        {
            //监测分区格式化改变事件的委托
            var handler = _detectPartitionFormatEvent;
            if (handler != null)
            {
                handler.Invoke(sender, et);
            }
        }

        /// <summary>
        /// Keeps one DriveFormat string per drive, by its position in GetDrives, and compares
        /// position by position; a drive whose format cannot be read is recorded as "Exception", so
        /// a drive turning readable or unreadable also counts as a change.
        /// </summary>
        private void PartitionFormatChangeCheck()
        {
            System.Collections.Generic.List<string> last_drive_info = new System.Collections.Generic.List<string>();

            System.IO.DriveInfo[] last_drive_list = System.IO.DriveInfo.GetDrives();
            for (int index = 0; index < last_drive_list.Length; ++index)
            {
                try
                {
                    last_drive_info.Add(last_drive_list[index].DriveFormat);
                }
                catch (Exception)
                {
                    last_drive_info.Add("Exception");
                }
            }
            // Never returns; the thread lives as long as the process.
            while (true)
            {
                // Starts true so that a change in drive count skips the comparison and only
                // retakes the snapshot; a drive appearing or vanishing raises no event here.
                bool need_refresh = true;
                var curr_drive_list = System.IO.DriveInfo.GetDrives();

                //盘符数量不变时逐个比较文件系统格式
                if (curr_drive_list.Length == last_drive_info.Count)
                {
                    System.Collections.Generic.List<string> curr_drive_info = new System.Collections.Generic.List<string>();
                    for (int i = 0; i < curr_drive_list.Length; ++i)
                    {
                        try
                        {
                            curr_drive_info.Add(curr_drive_list[i].DriveFormat);
                        }
                        catch (Exception)
                        {
                            curr_drive_info.Add("Exception");
                        }
                    }

                    need_refresh = false;
                    for (int i = 0; i < curr_drive_info.Count; ++i)
                    {
                        // Stops at the first difference and raises at most one event per poll;
                        // e.g. the third drive going from FAT32 to NTFS fires once, then the
                        // snapshot is retaken.
                        if (last_drive_info[i] != curr_drive_info[i])
                        {
                            raise_DetectPartitionFormatEvent(this, null);
                            need_refresh = true;
                            break;
                        }
                    }
                }

                // The snapshot is replaced only after a count change or a detected difference;
                // with no change the old list stays.
                if (need_refresh)
                {
                    last_drive_info.Clear();
                    for (int i = 0; i < curr_drive_list.Length; ++i)
                    {
                        try
                        {
                            last_drive_info.Add(curr_drive_list[i].DriveFormat);
                        }
                        catch (Exception)
                        {
                            last_drive_info.Add("Exception");
                        }
                    }
                }

                // With a one-second interval, a change that is reversed before the next poll goes
                // unseen.
                System.Threading.Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Polls the external volumes once a second forever and raises USBDetectMountedEvent with
        /// the letter of one that appears and USBDetectRemovedEvent with the letter of one that
        /// goes; what is there when it starts raises nothing.
        /// </summary>
        private void USBDetectCheck()
        {
            // Only letters are compared, so one device swapped for another on the same letter
            // within one poll raises nothing.
            System.Func<System.Collections.Generic.List<string>> get_external_letters = () =>
                NativeMethods.GetVolumes().FindAll(v => v.IsExternal).ConvertAll(v => v.Letter);
            System.Collections.Generic.List<string> last_letters = get_external_letters();
            while (true)
            {
                // Sleeps before the first comparison, so no event can come sooner than a second
                // after start.
                System.Threading.Thread.Sleep(1000);
                var curr_letters = get_external_letters();
                // Within one poll, mounted events are raised before removed ones.
                foreach (string letter in curr_letters)
                {
                    if (!last_letters.Contains(letter))
                        raise_USBDetectMountedEvent(this, letter);
                }
                foreach (string letter in last_letters)
                {
                    if (!curr_letters.Contains(letter))
                        raise_USBDetectRemovedEvent(this, letter);
                }
                // The current list replaces the old one, so each change is reported once.
                last_letters = curr_letters;
            }
        }

        /// <summary>
        /// Empty body: disposing releases nothing here, and the polling threads keep running.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Plain public fields filled by whoever reports scan progress; no range is enforced on
    /// ProgressRatio here.
    /// </summary>
    public class ScanProgressMessageEventArgs : System.EventArgs
    {

        public ScanMode CurrentScanMode;
        public double ProgressRatio;

    };

    /// <summary>
    /// Pairs the progress ratio with the file being recovered at that moment.
    /// </summary>
    public class RecoveryProgressMessageEventArgs : System.EventArgs
    {

        public double ProgressRatio;
        public FileDataInfo CurrentFileInfo;

    }

    //单例
    public class RecoveryManagerBase
    {
        /// <summary>
        /// Same double-checked creation as DiskManagerBase, with its own separate static mutex, so
        /// creating one manager never waits on the other.
        /// </summary>
        protected static RecoveryManager _instance;

        public static RecoveryManager Instance()
        {
            if (_instance == null)
            {
                mutex.WaitOne();
                try
                {
                    if (_instance == null)
                        _instance = new RecoveryManager();
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
            return _instance;
        }

        protected RecoveryManagerBase() { }

        protected static System.Threading.Mutex mutex = new System.Threading.Mutex();
    }
}
