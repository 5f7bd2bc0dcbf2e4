/*
 * Copies a list of scanned files from their source volumes into a folder and reports progress by
 * bytes. RecoveryFiles resets the counters, sums the sizes of all non-null entries into
 * m_totalSize, then calls RecoveryFile for each entry in order. Each file that is copied, or kept
 * because it already exists, adds its Size to m_progressSize and raises RecoveryProgressEvent with
 * the running ratio. Pause, Resume and Stop only set flags, and RecoveryFiles reads those flags
 * between files, never during a copy, so they are meant to be called from another thread while it
 * runs.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

namespace DataRecoveryDLL
{
    public partial class RecoveryManager : RecoveryManagerBase, IDisposable
    {
        // Events
        private RecoveryProgressChangedEvent m_recoveryProgressHandler;
        public event RecoveryProgressChangedEvent RecoveryProgressEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                // The add and remove accessors are Synchronized, so they lock on this instance.
                // Delegate.Combine returns a new delegate, which leaves any copy already taken in
                // raise_RecoveryProgressEvent unchanged.
                this.m_recoveryProgressHandler = (RecoveryProgressChangedEvent)Delegate.Combine(this.m_recoveryProgressHandler, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.m_recoveryProgressHandler = (RecoveryProgressChangedEvent)Delegate.Remove(this.m_recoveryProgressHandler, value);
            }
        }
        protected void raise_RecoveryProgressEvent(object sender, RecoveryProgressMessageEventArgs args)
        {
            // Copying the field first means that a handler removed on another thread between the
            // null check and the call cannot leave a null delegate to invoke.
            RecoveryProgressChangedEvent handler = this.m_recoveryProgressHandler;
            if (handler != null)
            {
                handler(sender, args);
            }
        }

        // Instance Fields
        private bool m_pauseFlag;
        /// <summary>
        /// Set by Stop and cleared by Reset. When it is still set at the end of RecoveryFiles, it
        /// turns any result into -2.
        /// </summary>
        private bool m_stopFlag;
        /// <summary>
        /// Sum of Size over the non-null entries of the current list; it is the denominator of the
        /// progress ratio.
        /// </summary>
        private ulong m_totalSize;
        /// <summary>
        /// Sum of Size over the files copied, or kept as already present, so far. Files that fail
        /// add nothing.
        /// </summary>
        private ulong m_progressSize;
        /// <summary>
        /// The entry RecoveryFiles is handling. It is set before the null check, so it may be null.
        /// </summary>
        private FileDataInfo m_curRecoveryFileInfo;
        private DateTime m_baseDateTime;

        // Static Fields
        private static string s_invalidPath = new string(Path.GetInvalidPathChars());
        private static string s_invalidName = new string(Path.GetInvalidFileNameChars());

        public RecoveryManager()
        {
            this.m_pauseFlag = false;
        }

        /// <summary>
        /// Returns -1 when files or savePath is null and -2 when stopped. Otherwise it returns 0,
        /// or the code of the file that ended the run: 3 or 4 when that file's source partition has
        /// gone, 6 when the partition of the save folder has gone. The cover flag is passed
        /// unchanged to every file.
        /// </summary>
        public int RecoveryFiles([In] List<FileDataInfo> files, [In] string savePath, [In, MarshalAs(UnmanagedType.U1)] bool cover)
        {
            FileDataInfo info = null;
            Reset();
            int result = 0;
            if ((files != null) && (savePath != null))
            {
                int sumIndex = 0;
                if (0 < files.Count)
                {
                    // Summing first lets every progress ratio use the total of the whole list. The
                    // stop flag is checked here too, so a Stop during a long list ends the sum
                    // early, the copy loop below is then skipped and -2 is returned.
                    while (!this.m_stopFlag)
                    {
                        // Null entries are passed over, as the copy loop below skips them.
                        FileDataInfo file = files[sumIndex];
                        if (file != null)
                        {
                            this.m_totalSize += file.Size;
                        }
                        sumIndex++;
                        if (sumIndex >= files.Count)
                        {
                            break;
                        }
                    }
                }
                this.m_baseDateTime = DateTime.Now;
                for (int index = 0; (index < files.Count) && !this.m_stopFlag; index++)
                {
                    info = files[index];
                    this.m_curRecoveryFileInfo = info;
                    if (info == null)
                    {
                        continue;
                    }
                    // info is passed by ref, but RecoveryFile never reassigns it, so afterwards it
                    // still refers to files[index].
                    result = RecoveryFile(info.DiskIndex, info.PartitionIndex, savePath, ref info, cover);
                    // An open or read failure ends the run only if the source partition no longer
                    // exists. Otherwise the file is skipped without adding progress, and the loop
                    // goes on with result 0.
                    if ((3 == result) || (4 == result))
                    {
                        if (!DiskManagerBase.Instance().CheckPartitionIsExist(info.DiskIndex, info.PartitionIndex))
                        {
                            break;
                        }
                        result = 0;
                    }
                    else if (6 == result)
                    {
                        // A write failure is checked against the partition that holds savePath. If
                        // that partition is gone, the loop stops and 6 is returned; otherwise the
                        // file is skipped after a 10 ms pause.
                        string path = GlobalFunctions.GetRootPath(savePath);
                        PartitionDataInfo partitionDataInfo = DiskManagerBase.Instance().GetPartitionDataInfo(path);
                        if (!DiskManagerBase.Instance().CheckPartitionIsExist(partitionDataInfo))
                        {
                            break;
                        }
                        result = 0;
                        Thread.Sleep(10);
                    }
                    // Pause holds the loop here between files, polling every 200 ms until Resume
                    // clears the flag.
                    while (this.m_pauseFlag)
                    {
                        GlobalFunctions.Sleep(200);
                    }
                }
            }
            else
            {
                result = -1;
            }
            // A Stop during the run overrides whatever code the loop left.
            if (this.m_stopFlag)
            {
                result = -2;
            }
            return result;
        }

        public void Pause()
        {
            this.m_pauseFlag = true;
        }

        public void Resume()
        {
            this.m_pauseFlag = false;
        }

        public void Stop()
        {
            this.m_stopFlag = true;
        }

        /// <summary>
        /// Copies one file to its path under the drive root below savePath; with cover false a file
        /// already there is kept. Returns 0, 3 when the source can't be opened, 4 when reading fails
        /// and 6 when writing fails.
        /// </summary>
        private int RecoveryFile(int diskIndex, int partIndex, string savePath, ref FileDataInfo info, [MarshalAs(UnmanagedType.U1)] bool cover)
        {
            // Strips the source drive root so the file lands at the same relative place under
            // savePath. For example, if the root of D:\docs\a.txt is D:\ and savePath is E:\out,
            // the target is E:\out\docs\a.txt.
            string relativePath = info.FullPath.Substring(GlobalFunctions.GetRootPath(info.FullPath).Length);
            string targetPath = InvalidCharsProcessor(Path.Combine(savePath, relativePath.Replace('\\', Path.DirectorySeparatorChar)));
            // With cover false, an existing target is left as it is but still counts toward
            // progress below.
            if (cover || !File.Exists(targetPath))
            {
                // A null stream from the volume reader is reported as 3, which RecoveryFiles
                // checks against the source partition.
                Stream source = NativeMethods.OpenVolumeFile(diskIndex, partIndex, info.FullPath);
                if (source == null)
                {
                    return 3;
                }
                using (source)
                {
                    FileStream target;
                    try
                    {
                        // Creating the folder chain and the file share one handler, so any failure
                        // there returns 6. FileMode.Create truncates an existing file, which is
                        // how cover true overwrites it.
                        Directory.CreateDirectory(GlobalFunctions.GetDirectoryPath(targetPath));
                        target = new FileStream(targetPath, FileMode.Create);
                    }
                    catch (Exception)
                    {
                        return 6;
                    }
                    using (target)
                    {
                        // Copies in 64 KiB blocks until Read returns 0; the final Write of 0 bytes
                        // does nothing. An early return inside the loop still closes both streams
                        // through the using blocks, leaving whatever was already written in the
                        // target.
                        byte[] buffer = new byte[0x10000];
                        int read;
                        do
                        {
                            try
                            {
                                read = source.Read(buffer, 0, buffer.Length);
                            }
                            catch (Exception)
                            {
                                return 4;
                            }
                            try
                            {
                                target.Write(buffer, 0, read);
                            }
                            catch (Exception)
                            {
                                return 6;
                            }
                        }
                        while (read > 0);
                    }
                }
            }
            this.m_progressSize += info.Size;
            RecoveryProgressMessageEventArgs args = new RecoveryProgressMessageEventArgs();
            // An empty total counts as complete, so a list of zero-size files reports 1.0 instead
            // of dividing by zero. For example, 100 of 400 bytes gives 0.25.
            args.ProgressRatio = (this.m_totalSize == 0) ? 1.0 : (double)this.m_progressSize / this.m_totalSize;
            args.CurrentFileInfo = info;
            this.raise_RecoveryProgressEvent(this, args);
            return 0;
        }

        /// <summary>
        /// Runs at the start of every RecoveryFiles call, so a Pause or Stop issued before the call
        /// is discarded.
        /// </summary>
        private void Reset()
        {
            this.m_pauseFlag = false;
            this.m_stopFlag = false;
            this.m_progressSize = 0L;
            this.m_totalSize = 0L;
            this.m_curRecoveryFileInfo = null;
        }

        /// <summary>
        /// Replaces characters that are invalid in a path within the folder part, and characters
        /// that are invalid in a file name within the name part, with '_'. Only the name gets the
        /// stricter file-name set, which includes the separators, so splitting first keeps the
        /// folder separators intact. A null name is returned unchanged.
        /// </summary>
        private string InvalidCharsProcessor(string fullName)
        {
            string result = fullName;
            if (fullName != null)
            {
                string dir = GlobalFunctions.GetDirectoryPath(fullName);
                string file = GlobalFunctions.GetFileName(fullName);
                for (int j = 0; j < s_invalidPath.Length; j++)
                {
                    dir = dir.Replace(s_invalidPath[j], '_');
                }
                for (int i = 0; i < s_invalidName.Length; i++)
                {
                    file = file.Replace(s_invalidName[i], '_');
                }
                result = Path.Combine(dir, file);
            }
            return result;
        }

        /// <summary>
        /// Releases nothing; the method exists so that Dispose follows the standard pattern.
        /// </summary>
        protected virtual void Dispose([In, MarshalAs(UnmanagedType.U1)] bool disposing)
        {
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
