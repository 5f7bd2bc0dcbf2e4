/*
 * Tests ScanManager on disks holding C, D and external E, plus a Desktop known folder. It covers
 * scanning one partition with progress and clearing, the result tree handed out in batches, and
 * name search over the results. It also covers place scans of the desktop, the recycle bins and
 * the whole PC, and stopping a scan from its progress event. Tests that read the tree or search
 * drain the whole result first.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace DataRecoveryDLL.Tests
{
    public class ScanManagerTests
    {
        private static TestDisks MakeDisks()
        {
            // D is listed before C, so the PC scan's C-then-D order is not the settings' order;
            // the last line sets only the Desktop known folder.
            TestDisks disks = new TestDisks(TestDisks.LocalD, TestDisks.LocalC, TestDisks.ExternalE, @"Desktop|C:\Users\user\Desktop");
            disks.AddFile("C/Users/user/Desktop/note.txt", "note");
            disks.AddFile("C/Users/user/todo.txt", "todo");
            disks.AddFile("C/$Recycle.Bin/S-1/old.txt", "old");
            disks.AddFile("D/$Recycle.Bin/S-1/gone.txt", "gone");
            disks.AddFile("D/docs/report.txt", "report");
            disks.AddFile("D/docs/Old Report.txt", "old report");
            disks.AddFile("E/usb.txt", "usb");
            return disks;
        }

        [Fact]
        public void ScanPartitionCountsFilesAndReportsProgress()
        {
            using TestDisks disks = MakeDisks();
            ScanManager scanner = ScanManager.Instance();
            PartitionDataInfo d = DiskManager.Instance().GetPartitionDataInfo("D:");
            List<double> ratios = new List<double>();
            ScanProgressChangedEvent onProgress = (sender, e) => ratios.Add(e.ProgressRatio);
            scanner.ScanProgressEvent += onProgress;
            try
            {
                // A deep scan of D finds its three files: gone.txt, report.txt and Old Report.txt.
                Assert.Equal(0, scanner.ScanTarget(d, ScanMode.TAG_SCAN_DEEP));
            }
            finally
            {
                scanner.ScanProgressEvent -= onProgress;
            }
            Assert.Equal(3UL, scanner.GetCurrentScanFileCount());
            Assert.Equal(new[] { d }, scanner.GetScanningPartitions());
            Assert.Equal(1.0, ratios[^1]);
            Assert.All(ratios, r => Assert.InRange(r, 0.0, 1.0));

            // ClearData resets the file count and the list of scanned partitions.
            scanner.ClearData();
            Assert.Equal(0UL, scanner.GetCurrentScanFileCount());
            Assert.Empty(scanner.GetScanningPartitions());

            Directory.Delete(Path.Combine(disks.Root, "D"), true);
            // With D's folder deleted the partition is still listed, and the scan returns 7.
            Assert.Equal(7, scanner.ScanTarget(d, ScanMode.TAG_SCAN_DEEP));
        }

        [Fact]
        public void ResultTreeComesInBatches()
        {
            using TestDisks disks = MakeDisks();
            ScanManager scanner = ScanManager.Instance();
            scanner.ScanTarget(DiskManager.Instance().GetPartitionDataInfo("D:"), ScanMode.TAG_SCAN_FORMAT);
            IResultManager result = scanner.GetScanResult();

            List<IItemInfoBase> first = result.GetFileList(2);
            // Ordinal order puts $Recycle.Bin before docs, and Old Report.txt before report.txt,
            // since upper case sorts before lower. The first batch of two files also carries every
            // folder on their way.
            Assert.Equal(new[] { @"D:\", @"D:\$Recycle.Bin", @"D:\$Recycle.Bin\S-1", @"D:\$Recycle.Bin\S-1\gone.txt", @"D:\docs", @"D:\docs\Old Report.txt" },
                first.ConvertAll(i => i.FullPath));
            Assert.Equal(new[] { @"D:\docs\report.txt" }, result.GetFileList(2).ConvertAll(i => i.FullPath));
            Assert.Empty(result.GetFileList(2));

            FolderDataInfo root = result.GetRootInfo();
            FolderDataInfo drive = Assert.Single(root.ChildFolder);
            Assert.Equal(("Data", true), (drive.Name, drive.IsPartitionRoot));
            // The sizes add up as 4 + 10 + 6 = 20 bytes for gone.txt, Old Report.txt and
            // report.txt.
            Assert.Equal((3UL, 20UL), (root.AllSubFileCount, root.Size));
        }

        [Fact]
        public void SearchFindsNamesInTheResults()
        {
            using TestDisks disks = MakeDisks();
            ScanManager scanner = ScanManager.Instance();
            scanner.ScanTarget(DiskManager.Instance().GetPartitionDataInfo("D:"), ScanMode.TAG_SCAN_FORMAT);
            // Draining the result first lets the search cover every item.
            TestDisks.GetAllFiles(scanner.GetScanResult());
            ISearchManager search = scanner.GetSearchManager();

            // Matching ignores case, and hits come in result order.
            search.StartSearch("REPORT");
            Assert.Equal(new[] { "Old Report.txt", "report.txt" }, search.GetResult().ConvertAll(i => i.Name));
            search.StartSearch("docs");
            // Only the docs folder matches; folders are returned as hits too.
            Assert.IsType<FolderDataInfo>(Assert.Single(search.GetResult()));
            // After Stop, a new search still runs.
            search.Stop();
            search.StartSearch("zzz");
            Assert.Empty(search.GetResult());
        }

        [Fact]
        public void DesktopScanHangsTheDesktopOffRoot()
        {
            using TestDisks disks = MakeDisks();
            ScanManager scanner = ScanManager.Instance();
            Assert.Equal(0, scanner.ScanTarget(ScanPlaceType.TAG_SCAN_PLACE_TYPE_DESKTOP, ScanMode.TAG_SCAN_FORMAT));
            TestDisks.GetAllFiles(scanner.GetScanResult());

            FolderDataInfo desktop = Assert.Single(scanner.GetScanResult().GetRootInfo().ChildFolder);
            Assert.Equal((@"C:\Users\user\Desktop", "Desktop"), (desktop.FullPath, desktop.Name));
            Assert.Equal("note.txt", Assert.Single(desktop.ChildFiles).Name);
            Assert.Equal(1UL, scanner.GetCurrentScanFileCount());
            // No Downloads line is set, so that place scan fails with -1.
            Assert.Equal(-1, scanner.ScanTarget(ScanPlaceType.TAG_SCAN_PLACE_TYPE_DOWNLOAD, ScanMode.TAG_SCAN_FORMAT));
        }

        [Fact]
        public void RecycleBinScanCoversEveryLocalPartition()
        {
            using TestDisks disks = MakeDisks();
            ScanManager scanner = ScanManager.Instance();
            // Each local partition's $Recycle.Bin becomes its own top folder holding one file.
            Assert.Equal(0, scanner.ScanTarget(ScanPlaceType.TAG_SCAN_PLACE_TYPE_RECYCLE_BIN, ScanMode.TAG_SCAN_FORMAT));
            TestDisks.GetAllFiles(scanner.GetScanResult());

            List<FolderDataInfo> bins = scanner.GetScanResult().GetRootInfo().ChildFolder;
            Assert.Equal(new[] { @"C:\$Recycle.Bin", @"D:\$Recycle.Bin" }, bins.ConvertAll(f => f.FullPath));
            Assert.Equal(new[] { 1UL, 1UL }, bins.ConvertAll(f => f.AllSubFileCount));
        }

        [Fact]
        public void PcScanCoversLocalPartitionsInLetterOrder()
        {
            using TestDisks disks = MakeDisks();
            ScanManager scanner = ScanManager.Instance();
            Assert.Equal(0, scanner.ScanTarget(ScanPlaceType.TAG_SCAN_PLACE_TYPE_PC, ScanMode.TAG_SCAN_FORMAT));
            TestDisks.GetAllFiles(scanner.GetScanResult());

            // Only local partitions are scanned, C before D, so E's file is not counted: 3 files
            // on C plus 3 on D gives 6.
            Assert.Equal(new[] { "C:", "D:" }, scanner.GetScanningPartitions().ConvertAll(p => p.DriveLetter));
            Assert.Equal(new[] { @"C:\", @"D:\" }, scanner.GetScanResult().GetRootInfo().ChildFolder.ConvertAll(f => f.Name));
            Assert.Equal(6UL, scanner.GetScanResult().GetRootInfo().AllSubFileCount);
        }

        [Fact]
        public void StopFromProgressEndsTheScan()
        {
            using TestDisks disks = MakeDisks();
            ScanManager scanner = ScanManager.Instance();
            // Calling Stop from the first progress event ends the PC scan with -3 after one file.
            ScanProgressChangedEvent onProgress = (sender, e) => scanner.Stop();
            scanner.ScanProgressEvent += onProgress;
            try
            {
                Assert.Equal(-3, scanner.ScanTarget(ScanPlaceType.TAG_SCAN_PLACE_TYPE_PC, ScanMode.TAG_SCAN_FORMAT));
            }
            finally
            {
                scanner.ScanProgressEvent -= onProgress;
            }
            Assert.Equal(1UL, scanner.GetCurrentScanFileCount());
        }
    }
}
