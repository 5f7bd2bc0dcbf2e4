/*
 * Tests file recovery from a scanned partition D into a folder. Recovered files keep their bytes
 * and their paths below the drive root, and progress can be paused and resumed. RecoveryFiles
 * returns 0 on success, -1 for a null list or folder, -2 when stopped and 3 once the partition is
 * gone.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace DataRecoveryDLL.Tests
{
    public class RecoveryManagerTests
    {
        /// <summary>
        /// Adds two files of 5 and 6 bytes below docs, scans D, and keeps only the file items of
        /// the drained result.
        /// </summary>
        private static List<FileDataInfo> ScanD(TestDisks disks)
        {
            disks.AddFile("D/docs/a.txt", "alpha");
            disks.AddFile("D/docs/deep/b.txt", "bravo!");
            ScanManager scanner = ScanManager.Instance();
            scanner.ScanTarget(DiskManager.Instance().GetPartitionDataInfo("D:"), ScanMode.TAG_SCAN_FORMAT);
            return TestDisks.GetAllFiles(scanner.GetScanResult()).FindAll(i => i is FileDataInfo).ConvertAll(i => (FileDataInfo)i);
        }

        [Fact]
        public void RecoveredFilesKeepTheirBytesAndPathsAndCanPause()
        {
            using TestDisks disks = new TestDisks(TestDisks.LocalC, TestDisks.LocalD);
            List<FileDataInfo> files = ScanD(disks);
            string savePath = Path.Combine(disks.Root, "out");
            RecoveryManager recovery = RecoveryManager.Instance();
            List<double> ratios = new List<double>();
            bool resumed = false;
            RecoveryProgressChangedEvent onProgress = (sender, e) =>
            {
                ratios.Add(e.ProgressRatio);
                // The first progress event pauses recovery and resumes it 300 ms later from
                // another task; each later event must come after that resume.
                if (ratios.Count == 1)
                {
                    recovery.Pause();
                    Task.Run(() => { Thread.Sleep(300); resumed = true; recovery.Resume(); });
                }
                else
                {
                    Assert.True(resumed);
                }
            };
            recovery.RecoveryProgressEvent += onProgress;
            try
            {
                Assert.Equal(0, recovery.RecoveryFiles(files, savePath, true));
            }
            finally
            {
                recovery.RecoveryProgressEvent -= onProgress;
            }
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(savePath, "docs", "a.txt")));
            Assert.Equal("bravo!", File.ReadAllText(Path.Combine(savePath, "docs", "deep", "b.txt")));
            // Progress goes by bytes: after alpha, 5 of the 11 bytes in all, the ratio is 5/11,
            // and it reaches 1 after bravo!.
            Assert.Equal(new[] { 5.0 / 11, 1.0 }, ratios);
        }

        [Fact]
        public void RecoveryRulesForArgumentsCoverAndLostSources()
        {
            using TestDisks disks = new TestDisks(TestDisks.LocalC, TestDisks.LocalD);
            List<FileDataInfo> files = ScanD(disks);
            string savePath = Path.Combine(disks.Root, "out");
            RecoveryManager recovery = RecoveryManager.Instance();
            Assert.Equal(-1, recovery.RecoveryFiles(null, savePath, true));
            Assert.Equal(-1, recovery.RecoveryFiles(files, null, true));
            // A null entry is passed over, and the file after it is still recovered.
            Assert.Equal(0, recovery.RecoveryFiles(new List<FileDataInfo> { null, files[0] }, savePath, true));
            Assert.True(File.Exists(Path.Combine(savePath, "docs", files[0].Name)));

            // With false, a.txt, overwritten here with kept, keeps that content while b.txt is
            // still written.
            string kept = disks.AddFile("out/docs/a.txt", "kept");
            Assert.Equal(0, recovery.RecoveryFiles(files, savePath, false));
            Assert.Equal("kept", File.ReadAllText(kept));
            Assert.Equal("bravo!", File.ReadAllText(Path.Combine(savePath, "docs", "deep", "b.txt")));

            // A source that can't be opened is passed over while its partition is there.
            File.Delete(Path.Combine(disks.Root, "D", "docs", "a.txt"));
            // The source of a.txt is gone but D is still listed, so that file is passed over and
            // the result stays 0; once D is dropped from the settings the result becomes 3.
            Assert.Equal(0, recovery.RecoveryFiles(files, savePath, true));
            disks.Write(TestDisks.LocalC);
            Assert.Equal(3, recovery.RecoveryFiles(files, savePath, true));
        }

        [Fact]
        public void StopFromProgressEndsTheRecovery()
        {
            using TestDisks disks = new TestDisks(TestDisks.LocalC, TestDisks.LocalD);
            List<FileDataInfo> files = ScanD(disks);
            string savePath = Path.Combine(disks.Root, "out");
            RecoveryManager recovery = RecoveryManager.Instance();
            // Calling Stop from the first progress event ends recovery with -2: a.txt is already
            // written, but b.txt never is.
            RecoveryProgressChangedEvent onProgress = (sender, e) => recovery.Stop();
            recovery.RecoveryProgressEvent += onProgress;
            try
            {
                Assert.Equal(-2, recovery.RecoveryFiles(files, savePath, true));
            }
            finally
            {
                recovery.RecoveryProgressEvent -= onProgress;
            }
            Assert.True(File.Exists(Path.Combine(savePath, "docs", "a.txt")));
            Assert.False(File.Exists(Path.Combine(savePath, "docs", "deep", "b.txt")));
        }
    }
}
