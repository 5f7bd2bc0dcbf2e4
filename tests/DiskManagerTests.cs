/*
 * Checks the disk manager against disk settings written for each test. It covers how refreshed
 * disks split into local and external ones with their partitions, and how partition lookup reloads
 * the settings and notices a removed partition. It also checks that mounting or removing a USB
 * partition raises an event carrying its drive letter.
 */
using System.IO;
using System.Threading;
using Xunit;

namespace DataRecoveryDLL.Tests
{
    public class DiskManagerTests
    {
        [Fact]
        public void RefreshListsDisksWithTheirPartitions()
        {
            using TestDisks disks = new TestDisks(TestDisks.LocalC, TestDisks.LocalD, TestDisks.ExternalE, "1|USB Disk|1|F:|Other|ext4|0|F");
            // The F: line puts a second partition on disk 1 after E:, so F: is numbered 1 within
            // that disk, and its ext4 file system maps to the unknown type.
            disks.AddFile("C/a.txt", "a");
            DiskManager manager = DiskManager.Instance();
            manager.RefreshDiskData();

            // This counts disks, not partitions: C and D share disk 0 and the external partitions
            // share disk 1, giving two.
            Assert.Equal(2, manager.GetDiskCount());
            DiskDataInfo local = manager.GetLocalDiskInfo(0);
            Assert.Equal(1, manager.GetLocalDiskCount());
            Assert.Same(local, manager.GetDiskInfo(0));
            Assert.Equal(new[] { "C:", "D:" }, local.PartitionsInfo.ConvertAll(p => p.DriveLetter));
            PartitionDataInfo c = local.PartitionsInfo[0];
            Assert.Equal(("System", FileSystemType.TAG_FILE_SYSTEM_NTFS, true), (c.Name, c.Type, c.IsSystemPartition));
            Assert.Equal((FileSystemType.TAG_FILE_SYSTEM_FAT32, false), (local.PartitionsInfo[1].Type, local.PartitionsInfo[1].IsSystemPartition));
            // Sizes come from the real drive that holds each partition's folder, so only their
            // bounds are checked, not exact values.
            Assert.True(c.TotoalSize > 0 && c.FreeSize <= c.TotoalSize);
            Assert.Equal(c.TotoalSize, local.TotalSize);
            Assert.Same(local, c.DiskInfo);
            Assert.Equal(0, c.Index);

            Assert.Equal(1, manager.GetExternalDiskCount());
            DiskDataInfo external = manager.GetExternalDiskInfo(0);
            Assert.True(external.IsExternal);
            Assert.Equal(1, external.PartitionsInfo[1].Index);
            Assert.Equal(FileSystemType.TAG_FILE_SYSTEM_EXFAT, external.PartitionsInfo[0].Type);
            Assert.Equal(FileSystemType.TAG_FILE_SYSTEM_UNKNOWN, external.PartitionsInfo[1].Type);
        }

        [Fact]
        public void PartitionLookUpLoadsDisksAndFollowsTheirRemoval()
        {
            using TestDisks disks = new TestDisks();
            DiskManager manager = DiskManager.Instance();
            Assert.Equal(0, manager.GetDiskCount());
            disks.Write(TestDisks.LocalC, TestDisks.LocalD);

            // No refresh is called first: the lookup loads the disks written just above, and it
            // accepts a lower-case letter with a trailing separator.
            PartitionDataInfo d = manager.GetPartitionDataInfo(@"d:\");
            Assert.Equal("D:", d.DriveLetter);
            Assert.Null(manager.GetPartitionDataInfo("Z:"));
            Assert.True(manager.CheckPartitionIsExist(0, 1));
            Assert.True(manager.CheckPartitionIsExist(d));
            Assert.False(manager.CheckPartitionIsExist((PartitionDataInfo)null));

            // Rewriting the settings without D takes that partition away; the checks see it gone
            // both by number and through the PartitionDataInfo fetched earlier, while C stays.
            disks.Write(TestDisks.LocalC);
            Assert.False(manager.CheckPartitionIsExist(0, 1));
            Assert.False(manager.CheckPartitionIsExist(d));
            Assert.True(manager.CheckPartitionIsExist(0, 0));
        }

        [Fact]
        public void UsbDiskMountAndRemovalRaiseEventsWithTheLetter()
        {
            using TestDisks disks = new TestDisks(TestDisks.LocalC);
            DiskManager manager = DiskManager.Instance();
            ManualResetEventSlim mounted = new ManualResetEventSlim();
            ManualResetEventSlim removed = new ManualResetEventSlim();
            // The handlers react only to U:, so events for other letters are ignored. Detection
            // runs apart from these calls, so each event is awaited for up to five seconds.
            USBDetectPartitionMountedEvent onMounted = (sender, letter) => { if (letter == "U:") mounted.Set(); };
            USBDetectPartitionRemovedEvent onRemoved = (sender, letter) => { if (letter == "U:") removed.Set(); };
            manager.USBDetectMountedEvent += onMounted;
            manager.USBDetectRemovedEvent += onRemoved;
            try
            {
                disks.Write(TestDisks.LocalC, "1|USB Disk|1|U:|Stick|FAT32|0|U");
                Assert.True(mounted.Wait(5000));
                Assert.False(removed.IsSet);
                disks.Write(TestDisks.LocalC);
                Assert.True(removed.Wait(5000));
            }
            finally
            {
                // The handlers are removed even when an assertion fails, so they don't stay on the
                // manager for later tests.
                manager.USBDetectMountedEvent -= onMounted;
                manager.USBDetectRemovedEvent -= onRemoved;
            }
        }
    }
}
