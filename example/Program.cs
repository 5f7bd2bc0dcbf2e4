// Lists the disks, scans the partition given first, prints the folder tree, searches the names for
// the second argument and recovers the hits to the folder given third.
using System;
using System.Collections.Generic;
using DataRecoveryDLL;

// Disk data is refreshed before anything is counted, so the listing shows the disks as they are
// now, and it is printed on every run, even when the arguments are missing.
DiskManager disks = DiskManager.Instance();
disks.RefreshDiskData();
for (int i = 0; i < disks.GetDiskCount(); i++)
{
    DiskDataInfo disk = disks.GetDiskInfo(i);
    Console.WriteLine($"Disk {disk.Index}: {disk.Caption}{(disk.IsExternal ? " (external)" : "")}");
    foreach (PartitionDataInfo part in disk.PartitionsInfo)
        Console.WriteLine($"  {part.DriveLetter} {part.Name} {part.Type}{(part.IsSystemPartition ? " system" : "")}, {part.FreeSize} of {part.TotoalSize} bytes free");
}
if (args.Length < 3)
{
    Console.WriteLine("usage: example <letter> <key> <folder>");
    return 1;
}
PartitionDataInfo partition = disks.GetPartitionDataInfo(args[0]);
if (partition == null)
{
    Console.WriteLine($"No partition {args[0]}");
    return 1;
}

ScanManager scanner = ScanManager.Instance();
scanner.ScanProgressEvent += (sender, e) => Console.WriteLine($"Scan {e.ProgressRatio:P0}");
// The status code is only printed; a failed scan still goes on to read whatever results exist.
int scanResult = scanner.ScanTarget(partition, ScanMode.TAG_SCAN_FORMAT);
Console.WriteLine($"Scan result {scanResult}, {scanner.GetCurrentScanFileCount()} files");
IResultManager result = scanner.GetScanResult();
// Each call hands over up to 100 more items and adds them to the folder tree, so the loop runs
// until a call returns none. The tree printed below holds only fetched items, and the search runs
// after the whole result has been fetched.
while (result.GetFileList(100).Count > 0)
{
}
PrintFolder(result.GetRootInfo(), "");

ISearchManager search = scanner.GetSearchManager();
search.StartSearch(args[1]);
List<FileDataInfo> hits = new List<FileDataInfo>();
foreach (IItemInfoBase item in search.GetResult())
{
    Console.WriteLine($"Hit {item.FullPath}");
    // Hits can be folders too; only files go into the recovery list.
    if (item is FileDataInfo file)
        hits.Add(file);
}

RecoveryManager recovery = RecoveryManager.Instance();
recovery.RecoveryProgressEvent += (sender, e) => Console.WriteLine($"Recovery {e.ProgressRatio:P0} {e.CurrentFileInfo.FullPath}");
// The last argument lets recovery replace files already in the target folder; with false an
// existing file is kept.
Console.WriteLine($"Recovery result {recovery.RecoveryFiles(hits, args[2], true)}");
return 0;

// Prints a folder, then its subfolders depth first, then its own files, indenting two spaces per
// level.
static void PrintFolder(FolderDataInfo folder, string indent)
{
    Console.WriteLine($"{indent}{folder.Name} ({folder.AllSubFileCount} files, {folder.Size} bytes)");
    foreach (FolderDataInfo child in folder.ChildFolder)
        PrintFolder(child, indent + "  ");
    foreach (FileDataInfo file in folder.ChildFiles)
        Console.WriteLine($"{indent}  {file.Name} ({file.Size} bytes)");
}
