/*
 * Defines the filter manager contract and the callback it reports to. Both boolean results are
 * marshalled as a single byte, and a false return from FindMeetItem ends the walk over the list.
 */
namespace LibSearchFileNameCLR
{
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Runtime.Remoting;
    using System.Security.Permissions;

    public interface IFilterCallback
    {
        void FindDone();

        [return: MarshalAs(UnmanagedType.U1)]
        bool FindMeetItem(string name, object fileInfo);
    }

    public interface IFilterMgr
    {
        void addFile(string name, object fileInfo);

        void cancelFilter();

        void clearFileList();

        uint getFilterResultCount();

        object getFilterResultIndex(ulong index);

        void setCallback(IFilterCallback callback);

        void setFilterKey(string key);

        [return: MarshalAs(UnmanagedType.U1)]
        bool startFilter();
    }

    public enum tagFilterStrategy
    {
        FILTER_STRATEGY_NONE = -1,
        /// <summary>
        /// SUNDAY follows -1, so it is 0 and COUNT is 1.
        /// </summary>
        FILTER_STRATEGY_SUNDAY,
        FILTER_STRATEGY_COUNT
    }
}
