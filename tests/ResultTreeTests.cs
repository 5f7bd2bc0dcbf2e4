/*
 * Tests how ResultManagerImpl turns added files into a folder tree as GetFileList takes them in
 * batches. Each file's size and count are added to every folder above it. In path mode, listed
 * folders, lost folders and other drive roots hang directly off the root.
 */
using System.Collections.Generic;
using Xunit;

namespace DataRecoveryDLL.Tests
{
    public class ResultTreeTests
    {
        /// <summary>
        /// Builds a file item whose name is the last part of its path.
        /// </summary>
        private static FileDataInfo File(string path, ulong size, bool lost = false)
        {
            FileDataInfo info = new FileDataInfo();
            info.Name = GlobalFunctions.GetFileName(path);
            info.FullPath = path;
            info.Size = size;
            info.IsLostFile = lost;
            return info;
        }

        [Fact]
        public void BatchesAddSizesAndCountsUpToRoot()
        {
            ResultManagerImpl result = new ResultManagerImpl();
            result.AddFileInfo(File(@"D:\a\x.txt", 10));
            result.AddFileInfo(File(@"D:\a\b\y.txt", 20));
            result.AddFileInfo(File(@"D:\Lost location\z.txt", 5, true));

            // A batch of 2 takes two files and hands out each folder on their path once, before
            // the file.
            Assert.Equal(new[] { @"D:\", @"D:\a", @"D:\a\x.txt", @"D:\a\b", @"D:\a\b\y.txt" }, result.GetFileList(2).ConvertAll(i => i.FullPath));
            FolderDataInfo root = result.GetRootInfo();
            FolderDataInfo drive = Assert.Single(root.ChildFolder);
            // Only the first batch is in the tree yet: 2 files and 10 + 20 = 30 bytes.
            Assert.Equal((@"D:\", 2UL, 30UL), (drive.Name, drive.AllSubFileCount, drive.Size));
            Assert.Equal((1UL, 20UL), (drive.ChildFolder[0].ChildFolder[0].AllSubFileCount, drive.ChildFolder[0].ChildFolder[0].Size));

            Assert.Equal(2, result.GetFileList(2).Count);
            // The second batch adds the lost file, giving 3 files and 35 bytes at the root.
            Assert.Equal((3UL, 35UL), (root.AllSubFileCount, root.Size));
            Assert.True(drive.ChildFolder[1].IsLostFolder);
            Assert.False(drive.ChildFolder[0].IsLostFolder);
        }

        [Fact]
        public void PathModeHangsRootPathsAndLostFoldersOffRoot()
        {
            ResultManagerImpl result = new ResultManagerImpl();
            result.SetAssemblyMode(DataTreeMode.TAG_TREE_MODE_PATH, null);
            result.SetRootSubFolderPath(new List<string> { @"D:\Users\Me" });
            result.AddFileInfo(File(@"D:\users\me\x.txt", 1));
            result.AddFileInfo(File(@"D:\Lost location\z.txt", 1, true));
            result.AddFileInfo(File(@"D:\other\y.txt", 1));
            // The tree is only built as items are taken, so all of them are fetched before it is
            // read.
            result.GetFileList(10);

            // A path outside the listed ones hangs off Root by its drive root.
            List<FolderDataInfo> top = result.GetRootInfo().ChildFolder;
            Assert.Equal(new[] { "me", "Lost location", @"D:\" }, top.ConvertAll(f => f.Name));
            Assert.Equal(1UL, top[2].ChildFolder[0].AllSubFileCount);
            Assert.Equal(new[] { true, false }, new[] { top[1].IsLostFolder, top[0].IsLostFolder });
        }
    }
}
