/*
 * Builds the folder tree of scan results in batches. A scanning thread queues files with
 * AddFileInfo into a buffer that is locked on itself. GetFileList takes up to a given number of
 * those files and creates any missing folders between each file and either an existing node or the
 * synthetic Root. It then attaches the file, adds its size and count to every ancestor, and hands
 * the new nodes to the search manager set by SetSearchObj. m_pathsData maps each folder path,
 * ignoring case, to its node, so later files reuse those folders. SetAssemblyMode and
 * SetRootSubFolderPath decide where a chain of new folders stops and hangs off Root.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

namespace DataRecoveryDLL
{
    internal class ResultManagerImpl : IResultManager, IDisposable
    {
        // Instance Fields
        private Dictionary<string, FolderDataInfo> m_pathsData = new Dictionary<string, FolderDataInfo>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Files queued by AddFileInfo and not yet placed in the tree. The list object also serves
        /// as the lock between the producer and GetFileList.
        /// </summary>
        private List<IItemInfoBase> m_fileListBuffer;
        private FolderDataInfo m_rootFolderInfo;
        /// <summary>
        /// Lower-cased paths that, in path mode, stop the upward climb and hang off Root.
        /// </summary>
        private List<string> m_rootSubFolderPath;
        private DataTreeMode m_treeMode;
        /// <summary>
        /// Partition root nodes that are attached under Root by the first GetFileList call while
        /// Root is still empty.
        /// </summary>
        private List<FolderDataInfo> m_subRootNodes;
        private SearchManagerImpl m_searchMgr;

        public ResultManagerImpl()
        {
            this.m_fileListBuffer = new List<IItemInfoBase>();
            this.m_rootFolderInfo = new FolderDataInfo();
            this.m_rootSubFolderPath = new List<string>();
            this.m_pathsData.Clear();
            this.InitRoot();
        }

        private void ReleaseResources()
        {
            if (m_fileListBuffer != null)
            {
                m_fileListBuffer.Clear();
                this.m_fileListBuffer = null;
            }
            this.m_rootFolderInfo = null;
            this.m_rootSubFolderPath = null;
            this.m_pathsData.Clear();
        }

        public virtual FolderDataInfo GetRootInfo()
        {
            return this.m_rootFolderInfo;
        }

        public virtual List<IItemInfoBase> GetFileList(int fileCount)
        {
            // Only the count is read under the lock. Files added after this point stay in the
            // buffer for the next call, because only the first count entries are removed at the
            // end.
            Monitor.Enter(this.m_fileListBuffer);
            int count = this.m_fileListBuffer.Count;
            Monitor.Exit(this.m_fileListBuffer);
            List<IItemInfoBase> list = new List<IItemInfoBase>();
            // Sub-root nodes are attached only while Root has no children, so once they are in
            // place later calls skip this step. Their paths go into m_pathsData so that files on
            // that partition find them as existing parents.
            if ((this.m_rootFolderInfo.ChildFolder.Count == 0) && (this.m_rootFolderInfo.ChildFiles.Count == 0))
            {
                if (m_subRootNodes != null)
                {
                    int nodeIndex = 0;
                    if (0 < m_subRootNodes.Count)
                    {
                        do
                        {
                            FolderDataInfo item = this.m_subRootNodes[nodeIndex];
                            this.m_rootFolderInfo.ChildFolder.Add(item);
                            item.ParentFolder = this.m_rootFolderInfo;
                            // Dictionary.Add requires each sub-root path to be new to the map.
                            this.m_pathsData.Add(item.FullPath, item);
                            list.Add(item);
                            nodeIndex++;
                        }
                        while (nodeIndex < m_subRootNodes.Count);
                    }
                }
            }
            int index = 0;
            if (0 < count)
            {
                // Processes min(fileCount, count) files. For example, with 500 queued and
                // fileCount 200, entries 0 to 199 are placed and removed and 300 stay queued.
                while (index < fileCount)
                {
                    FolderDataInfo parent;
                    FileDataInfo info = (FileDataInfo)this.m_fileListBuffer[index];
                    // Counted even when the file turns out to have no folder path and is not
                    // placed.
                    GlobalFunctions.ProcessedFileCount++;
                    
                    string folderPath = GlobalFunctions.GetDirectoryPath(info.FullPath);
                    string path;
                    // A file whose folder path is null is neither placed nor returned, but it is
                    // still removed from the buffer.
                    if (folderPath != null)
                    {
                        path = folderPath;
                        Stack<FolderDataInfo> stack = new Stack<FolderDataInfo>();
                        bool joinRoot = false;
                        // Climbs from the file's folder toward the top of the path, creating a
                        // node for each folder not yet mapped; the stack ends with the highest new
                        // folder on top. The climb stops at an already mapped ancestor, at a
                        // folder that CanJoinRoot accepts, or past the top of the path.
                        while (!this.m_pathsData.ContainsKey(path))
                        {
                            FolderDataInfo item = new FolderDataInfo();
                            item.Size = 0L;
                            item.Type = ItemType.TAG_ITEM_TYPE_FOLDER;
                            // A path with no last segment, such as a drive root, uses the whole
                            // path as its name.
                            string fileName = GlobalFunctions.GetFileName(path);
                            string name;
                            if (fileName.Length != 0)
                            {
                                name = fileName;
                            }
                            else
                            {
                                name = path;
                            }
                            item.Name = name;
                            item.FullPath = path;
                            item.ChildFolder = new List<FolderDataInfo>();
                            item.ChildFiles = new List<FileDataInfo>();
                            item.AllSubFileCount = 0L;
                            item.IsPartitionRoot = false;
                            if (this.JudgePathIsLost(path, info.IsLostFile))
                            {
                                item.IsLostFolder = true;
                            }
                            else
                            {
                                item.IsLostFolder = false;
                            }
                            // The node is registered at once, so later files in the same batch
                            // find it.
                            this.m_pathsData.Add(path, item);
                            stack.Push(item);
                            if (!this.CanJoinRoot(path, item.IsLostFolder))
                            {
                                path = GlobalFunctions.GetDirectoryPath(path);
                                if (path == null)
                                {
                                    // The walk passed the drive root, which then hangs off Root.
                                    joinRoot = true;
                                    break;
                                }
                            }
                            else
                            {
                                joinRoot = true;
                                break;
                            }
                        }
                        // When the climb ended at a mapped ancestor, path still names that
                        // ancestor and it becomes the parent; otherwise the top of the stack
                        // becomes a direct child of Root. For example, with only C:\ mapped, a
                        // file in C:\a\b pushes b and then a, stops at C:\, then pops a under C:\
                        // and b under a.
                        if (stack.Count != 0)
                        {
                            if (joinRoot)
                            {
                                parent = stack.Pop();
                                this.m_rootFolderInfo.ChildFolder.Add(parent);
                                parent.ParentFolder = this.m_rootFolderInfo;
                                list.Add(parent);
                            }
                            else
                            {
                                parent = this.m_pathsData[path];
                            }
                            if (stack.Count != 0)
                            {
                                do
                                {
                                    FolderDataInfo child = stack.Pop();
                                    child.ParentFolder = parent;
                                    parent.ChildFolder.Add(child);
                                    parent = child;
                                    list.Add(child);
                                }
                                while (stack.Count != 0);
                            }
                        }
                        // Every ancestor up to and including Root gains one file and the file's
                        // size, so folder totals never need a later recount.
                        if (this.m_pathsData.ContainsKey(folderPath))
                        {
                            FolderDataInfo folder = this.m_pathsData[folderPath];
                            if (folder != null)
                            {
                                folder.ChildFiles.Add(info);
                                info.ParentFolder = folder;
                                FolderDataInfo parentFolder = folder;
                                do
                                {
                                    parentFolder.AllSubFileCount++;
                                    parentFolder.Size += info.Size;
                                    parentFolder = parentFolder.ParentFolder;
                                }
                                while (parentFolder != null);
                            }
                        }
                        // The file is added after any new folders, so callers receive parents
                        // before their children.
                        list.Add(info);
                    }
                    index++;
                    if (index >= count)
                    {
                        break;
                    }
                }
            }
            Monitor.Enter(this.m_fileListBuffer);
            int processedCount = 0;
            if (count >= fileCount)
            {
                processedCount = fileCount;
            }
            else
            {
                processedCount = count;
            }
            // Removes the processed prefix. Items queued in the meantime sit after it and are
            // kept.
            this.m_fileListBuffer.RemoveRange(0, processedCount);
            Monitor.Exit(this.m_fileListBuffer);
            // New folders and files are indexed for name search in the same order they are
            // returned.
            if (this.m_searchMgr != null)
            {
                int itemCount = list.Count;
                int itemIndex = 0;
                if (0 < itemCount)
                {
                    do
                    {
                        IItemInfoBase item = list[itemIndex];
                        this.m_searchMgr.AddItems(item);
                        itemIndex++;
                    }
                    while (itemIndex < itemCount);
                }
            }
            return list;
        }
        /// <summary>
        /// Only queues the file; nothing appears in the tree until GetFileList runs.
        /// </summary>
        public void AddFileInfo([In] FileDataInfo info)
        {
            Monitor.Enter(this.m_fileListBuffer);
            this.m_fileListBuffer.Add(info);
            Monitor.Exit(this.m_fileListBuffer);
        }
        /// <summary>
        /// Empties the queue and the path map and rebuilds an empty Root. The sub-roots and tree
        /// mode return to their defaults, so SetAssemblyMode has to be called again after each
        /// clear.
        /// </summary>
        public void ClearData()
        {
            Monitor.Enter(this.m_fileListBuffer);
            this.m_fileListBuffer.Clear();
            Monitor.Exit(this.m_fileListBuffer);
            this.m_rootSubFolderPath.Clear();
            this.m_pathsData.Clear();
            this.InitRoot();
            this.m_treeMode = DataTreeMode.TAG_TREE_MODE_ALL;
            this.m_subRootNodes = null;
        }

        /// <summary>
        /// A null list keeps the sub-roots set earlier; only ClearData drops them.
        /// </summary>
        public void SetAssemblyMode([In] DataTreeMode mode, [In] List<FolderDataInfo> subRootLists)
        {
            this.m_treeMode = mode;
            if (subRootLists != null)
            {
                this.m_subRootNodes = subRootLists;
            }
        }

        /// <summary>
        /// Paths are stored lower-cased because CanJoinRoot lower-cases the candidate before
        /// looking it up. A null list leaves the current paths in place.
        /// </summary>
        public void SetRootSubFolderPath([In] List<string> paths)
        {
            if (paths != null)
            {
                if (m_rootSubFolderPath != null)
                {
                    m_rootSubFolderPath.Clear();
                    int index = 0;
                    if (0 < paths.Count)
                    {
                        do
                        {
                            this.m_rootSubFolderPath.Add(paths[index].ToLower());
                            index++;
                        }
                        while (index < paths.Count);
                    }
                }
            }
        }


        public void SetSearchObj(SearchManagerImpl searchMgrImpl)
        {
            this.m_searchMgr = searchMgrImpl;
        }

        /// <summary>
        /// Resets Root in place rather than replacing it, so a reference returned earlier by
        /// GetRootInfo shows the cleared tree.
        /// </summary>
        private void InitRoot()
        {
            this.m_rootFolderInfo.Size = 0L;
            this.m_rootFolderInfo.Type = ItemType.TAG_ITEM_TYPE_FOLDER;
            this.m_rootFolderInfo.Name = "Root";
            this.m_rootFolderInfo.ParentFolder = null;
            this.m_rootFolderInfo.FullPath = "";
            if (this.m_rootFolderInfo.ChildFolder == null)
            {
                this.m_rootFolderInfo.ChildFolder = new List<FolderDataInfo>();
            }
            this.m_rootFolderInfo.ChildFolder.Clear();
            if (this.m_rootFolderInfo.ChildFiles == null)
            {
                this.m_rootFolderInfo.ChildFiles = new List<FileDataInfo>();
            }
            this.m_rootFolderInfo.ChildFiles.Clear();
            this.m_rootFolderInfo.AllSubFileCount = 0L;
        }


        [return: MarshalAs(UnmanagedType.U1)]
        private bool CanJoinRoot([In] string path, [In, MarshalAs(UnmanagedType.U1)] bool isLostFolder)
        {
            bool canJoin = false;
            DataTreeMode mode = this.m_treeMode;
            if (mode == DataTreeMode.TAG_TREE_MODE_PATH)
            {
                if (!isLostFolder)
                {
                    if ((m_rootSubFolderPath == null) || ((m_rootSubFolderPath.Count == 0) || (-1 == this.m_rootSubFolderPath.IndexOf(path.ToLower()))))
                    {
                        return false;
                    }
                }
                canJoin = true;
            }
            else if ((mode >= DataTreeMode.TAG_TREE_MODE_ALL) && (mode < DataTreeMode.TAG_TREE_MODE_PATH))
            {
                if (GlobalFunctions.GetDirectoryPath(path) == null)
                {
                    canJoin = true;
                }
            }
            return canJoin;
        }
        [return: MarshalAs(UnmanagedType.U1)]
        private bool JudgePathIsLost([In] string path, [In, MarshalAs(UnmanagedType.U1)] bool fileIsLost)
        {
            bool isLost = false;
            if (path == null)
            {
                return false;
            }
            if (fileIsLost && (-1 != path.IndexOf("Lost location")))
            {
                int lostPathLength = "Lost location".Length + 3;
                if (path.Length == lostPathLength)
                {
                    isLost = true;
                }
            }
            return isLost;
        }

        /// <summary>
        /// Dispose(true) clears the buffer and the map, and sets the buffer, Root and the root
        /// subfolder list to null.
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
