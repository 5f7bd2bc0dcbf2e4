using System;
using LibSearchFileNameCLR;

/// <summary>
/// Helpers shared by the library. Paths inside it are drive paths such as "D:\a\b.txt"; '/'
/// separates too, so a save path on this machine splits the same way.
/// </summary>
public static unsafe class GlobalFunctions
{
    private static readonly char[] s_separators = { '\\', '/' };

    //已处理的文件数
    public static ulong ProcessedFileCount;

    public static void FreeMemory(sbyte* memory)
    {
        NativeMethods.free(memory);
    }

    /// <summary>
    /// Length of the root: 3 for "D:\", 2 for "D:", 1 for "/", else 0.
    /// </summary>
    private static int GetRootLength(string path)
    {
        if (path.Length >= 2 && path[1] == ':')
            return (path.Length > 2 && Array.IndexOf(s_separators, path[2]) != -1) ? 3 : 2;
        return (path.Length > 0 && Array.IndexOf(s_separators, path[0]) != -1) ? 1 : 0;
    }

    /// <summary>
    /// "D:\a\b.txt" gives "D:\a", "D:\a" gives "D:\", and a root or a bare name gives null.
    /// </summary>
    public static string GetDirectoryPath(string path)
    {
        int rootLength = GetRootLength(path);
        if (path.Length <= rootLength)
            return null;
        int index = path.LastIndexOfAny(s_separators);
        if (index < rootLength)
            return rootLength > 0 ? path.Substring(0, rootLength) : null;
        return path.Substring(0, index);
    }

    /// <summary>
    /// "D:\a\b.txt" gives "b.txt"; a drive root such as "D:\" gives an empty string.
    /// </summary>
    public static string GetFileName(string path)
    {
        return path.Substring(path.LastIndexOfAny(s_separators) + 1);
    }

    /// <summary>
    /// "E:\out\x" gives "E:\".
    /// </summary>
    public static string GetRootPath(string path)
    {
        string parent;
        while ((parent = GetDirectoryPath(path)) != null)
            path = parent;
        return path;
    }

    public static void Sleep(int milliseconds)
    {
        System.Threading.Thread.Sleep(milliseconds);
    }

    public static IFilterMgr CreateFilterMgr(tagFilterStrategy strategy)
    {
        if (strategy == tagFilterStrategy.FILTER_STRATEGY_SUNDAY)
            return new CFilterSunday();
        return null;
    }

    public static void ReleaseFilterMgr(IFilterMgr filterMgr)
    {
        (filterMgr as IDisposable)?.Dispose();
    }
}
