// Stand-in for the disks that Windows gave the library and the native engine that reads them.
// Each call reads afresh the plain settings file that the environment variable DATARECOVERY_DISKS
// names (no file: no disks). A volume line is
//   disk | caption | external (0/1) | letter | label | file system | system (0/1) | folder
// with the folder relative to the settings file; its files are the volume's files. A known-folder
// line is
//   name (Desktop, Documents, Downloads) | its drive path
using System;
using System.Collections.Generic;
using System.IO;

internal static partial class NativeMethods
{
    internal class Volume
    {
        public int DiskIndex;
        public string DiskCaption;
        public bool IsExternal;
        //在其磁盘内的分区号
        public int PartitionIndex;
        public string Letter;
        public string Label;
        public string FileSystem;
        public bool IsSystem;
        public string Folder;
        public ulong TotalSize;
        public ulong FreeSize;
    }

    private static List<string[]> ReadDiskSettings(int fieldCount, out string directory)
    {
        List<string[]> lines = new List<string[]>();
        string file = Environment.GetEnvironmentVariable("DATARECOVERY_DISKS");
        directory = null;
        if (string.IsNullOrEmpty(file))
            return lines;
        string[] text;
        try
        {
            text = File.ReadAllLines(file);
        }
        catch (IOException)
        {
            return lines;
        }
        directory = Path.GetDirectoryName(Path.GetFullPath(file));
        foreach (string line in text)
        {
            string[] fields = line.Trim().Split('|');
            if (!fields[0].StartsWith("#") && fields.Length == fieldCount)
                lines.Add(fields);
        }
        return lines;
    }

    /// <summary>
    /// The volumes in the settings' order, each numbered within its disk, with the total and free
    /// size of the drive that holds its folder.
    /// </summary>
    public static List<Volume> GetVolumes()
    {
        List<Volume> volumes = new List<Volume>();
        foreach (string[] fields in ReadDiskSettings(8, out string directory))
        {
            Volume volume = new Volume();
            volume.DiskIndex = int.Parse(fields[0]);
            volume.DiskCaption = fields[1];
            volume.IsExternal = fields[2] == "1";
            volume.PartitionIndex = volumes.FindAll(v => v.DiskIndex == volume.DiskIndex).Count;
            volume.Letter = fields[3];
            volume.Label = fields[4];
            volume.FileSystem = fields[5];
            volume.IsSystem = fields[6] == "1";
            volume.Folder = Path.GetFullPath(Path.Combine(directory, fields[7]));
            try
            {
                DriveInfo drive = new DriveInfo(volume.Folder);
                volume.TotalSize = (ulong)drive.TotalSize;
                volume.FreeSize = (ulong)drive.AvailableFreeSpace;
            }
            catch (IOException)
            {
                // The folder is gone: its sizes stay 0.
            }
            volumes.Add(volume);
        }
        return volumes;
    }

    public static Volume GetVolume(int diskIndex, int partIndex)
    {
        return GetVolumes().Find(v => v.DiskIndex == diskIndex && v.PartitionIndex == partIndex);
    }

    /// <summary>
    /// The drive path of a known folder (Desktop, Documents, Downloads), or null when none is set.
    /// </summary>
    public static string GetKnownFolderPath(string name)
    {
        string[] fields = ReadDiskSettings(2, out _).Find(f => string.Equals(f[0], name, StringComparison.OrdinalIgnoreCase));
        return fields?[1];
    }

    /// <summary>
    /// The files of a volume as drive paths such as "C:\docs\a.txt", in ordinal order, or null when
    /// the volume is gone or its folder can't be read.
    /// </summary>
    public static List<(string DrivePath, FileInfo File)> GetVolumeFiles(int diskIndex, int partIndex)
    {
        Volume volume = GetVolume(diskIndex, partIndex);
        if (volume == null || !Directory.Exists(volume.Folder))
            return null;
        EnumerationOptions options = new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 };
        string[] paths = Directory.GetFiles(volume.Folder, "*", options);
        Array.Sort(paths, StringComparer.Ordinal);
        List<(string DrivePath, FileInfo File)> files = new List<(string DrivePath, FileInfo File)>();
        foreach (string path in paths)
        {
            string relative = Path.GetRelativePath(volume.Folder, path).Replace(Path.DirectorySeparatorChar, '\\');
            files.Add((volume.Letter + "\\" + relative, new FileInfo(path)));
        }
        return files;
    }

    /// <summary>
    /// Opens one file of a volume by its drive path, or returns null when it can't be opened.
    /// </summary>
    public static Stream OpenVolumeFile(int diskIndex, int partIndex, string drivePath)
    {
        Volume volume = GetVolume(diskIndex, partIndex);
        if (volume == null || !drivePath.StartsWith(volume.Letter + "\\", StringComparison.OrdinalIgnoreCase))
            return null;
        string relative = drivePath.Substring(volume.Letter.Length + 1).Replace('\\', Path.DirectorySeparatorChar);
        try
        {
            return File.OpenRead(Path.Combine(volume.Folder, relative));
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            return null;
        }
    }
}
