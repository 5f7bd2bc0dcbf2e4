using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

// The managers are singletons and the disks stand-in reads one environment variable.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DataRecoveryDLL.Tests
{
    /// <summary>
    /// A settings file for the disks stand-in and its volumes' folders in a temporary folder, named
    /// by DATARECOVERY_DISKS; the disk manager is refreshed from it.
    /// </summary>
    internal sealed class TestDisks : IDisposable
    {
        public const string LocalC = "0|Local Disk|0|C:|System|NTFS|1|C";
        public const string LocalD = "0|Local Disk|0|D:|Data|FAT32|0|D";
        public const string ExternalE = "1|USB Disk|1|E:|Stick|EXFAT|0|E";

        public readonly string Root = Directory.CreateTempSubdirectory("datarecovery-").FullName;

        public TestDisks(params string[] lines)
        {
            Environment.SetEnvironmentVariable("DATARECOVERY_DISKS", Path.Combine(Root, "disks.txt"));
            Write(lines);
            DiskManager.Instance().RefreshDiskData();
        }

        /// <summary>
        /// Replaces the settings in one move, so the stand-in never reads half a file.
        /// </summary>
        public void Write(params string[] lines)
        {
            string temp = Path.Combine(Root, "disks.tmp");
            File.WriteAllLines(temp, lines);
            File.Move(temp, Path.Combine(Root, "disks.txt"), true);
        }

        /// <summary>
        /// Writes a file below Root, at a path such as "C/docs/a.txt".
        /// </summary>
        public string AddFile(string path, string text)
        {
            string file = Path.Combine(Root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
            return file;
        }

        public static List<IItemInfoBase> GetAllFiles(IResultManager result)
        {
            List<IItemInfoBase> items = new List<IItemInfoBase>();
            List<IItemInfoBase> batch;
            while ((batch = result.GetFileList(100)).Count > 0)
                items.AddRange(batch);
            return items;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("DATARECOVERY_DISKS", null);
            Directory.Delete(Root, true);
        }
    }
}
