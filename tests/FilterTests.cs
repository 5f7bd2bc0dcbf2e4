/*
 * Tests the Sunday name filter and its substring search. It checks which added names a key matches
 * and in what order the callback hears of them, and how the callback's return value and
 * cancelFilter end a run. It also checks that a throwing callback leaves the filter usable, and
 * the byte offsets sundaySearch returns for ASCII and UTF-8 text.
 */
using System.Collections.Generic;
using System.Text;
using LibSearchFileNameCLR;
using Xunit;

namespace DataRecoveryDLL.Tests
{
    public class FilterTests
    {
        /// <summary>
        /// Records each matched name and each FindDone call; OnItem decides what FindMeetItem
        /// returns, and by default it returns true to keep going.
        /// </summary>
        private class Callback : IFilterCallback
        {
            public readonly List<string> Names = new List<string>();
            public int DoneCount;
            public System.Func<bool> OnItem = () => true;

            public void FindDone() { DoneCount++; }

            public bool FindMeetItem(string name, object fileInfo)
            {
                Names.Add(name);
                return OnItem();
            }
        }

        /// <summary>
        /// The object passed with each name is what getFilterResultIndex gives back for a match.
        /// </summary>
        private static IFilterMgr MakeFilter(Callback callback)
        {
            IFilterMgr filter = GlobalFunctions.CreateFilterMgr(tagFilterStrategy.FILTER_STRATEGY_SUNDAY);
            filter.setCallback(callback);
            filter.addFile("report.txt", 1);
            filter.addFile("notes.txt", 2);
            filter.addFile("报告-report.doc", 3);
            return filter;
        }

        [Fact]
        public unsafe void FilterFindsNamesHoldingTheKey()
        {
            Callback callback = new Callback();
            IFilterMgr filter = MakeFilter(callback);
            // Only the last key set counts: with report as the key, notes.txt is not matched.
            filter.setFilterKey("notes");
            filter.setFilterKey("report");

            Assert.True(filter.startFilter());
            Assert.Equal(new[] { "report.txt", "报告-report.doc" }, callback.Names);
            Assert.Equal(1, callback.DoneCount);
            Assert.Equal(2U, filter.getFilterResultCount());
            // Past the last result (index 2 of 2), getFilterResultIndex gives null.
            Assert.Equal(new object[] { 1, 3, null }, new[] { filter.getFilterResultIndex(0), filter.getFilterResultIndex(1), filter.getFilterResultIndex(2) });

            // Clearing drops the earlier names, so only old report is filtered and counted.
            filter.clearFileList();
            filter.addFile("old report", 4);
            Assert.True(filter.startFilter());
            Assert.Equal(1U, filter.getFilterResultCount());
            GlobalFunctions.ReleaseFilterMgr(filter);
            Assert.Null(GlobalFunctions.CreateFilterMgr(tagFilterStrategy.FILTER_STRATEGY_COUNT));

            // Code page 0 is this system's narrow code page, UTF-8 here.
            fixed (byte* name = Encoding.UTF8.GetBytes("报告\0"))
                Assert.Equal("报告", StringConverter.ToCSharpString((sbyte*)name, 0));
        }

        [Fact]
        public void FilterStopsEarlyOrOnCancel()
        {
            Callback callback = new Callback();
            IFilterMgr filter = MakeFilter(callback);
            filter.setFilterKey(".");
            callback.OnItem = () => false;
            // Every name holds a dot, but returning false stops the run after the first match; the
            // run still counts as finished and FindDone is still called.
            Assert.True(filter.startFilter());
            Assert.Equal((1, 1U, 1), (callback.Names.Count, filter.getFilterResultCount(), callback.DoneCount));

            // Calling cancelFilter from the callback makes startFilter return false after one more
            // name, and FindDone is still called.
            callback.OnItem = () => { filter.cancelFilter(); return true; };
            Assert.False(filter.startFilter());
            Assert.Equal((2, 2), (callback.Names.Count, callback.DoneCount));

            callback.OnItem = () => true;
            Assert.True(filter.startFilter());
            Assert.Equal(3U, filter.getFilterResultCount());

            // A callback that throws leaves the filter free for the next run on another thread.
            callback.OnItem = () => throw new System.InvalidOperationException();
            Assert.Throws<System.InvalidOperationException>(() => filter.startFilter());
            callback.OnItem = () => true;
            // The rerun goes to another thread because a lock left held would not block the thread
            // that holds it; the run must end within five seconds.
            Assert.True(System.Threading.Tasks.Task.Run(filter.startFilter).Wait(5000));
            GlobalFunctions.ReleaseFilterMgr(filter);
        }

        private static unsafe int Search(string text, string key)
        {
            // The zero terminators end the length scans, and the returned indices are UTF-8 byte
            // offsets.
            fixed (byte* t = Encoding.UTF8.GetBytes(text + "\0"), k = Encoding.UTF8.GetBytes(key + "\0"))
            {
                int* step = NativeMethods.setCharStep((sbyte*)k);
                int index = NativeMethods.sundaySearch((sbyte*)t, (sbyte*)k, step);
                NativeMethods.delete(step, 4);
                return index;
            }
        }

        [Fact]
        public void SundaySearchFindsTheFirstMatch()
        {
            // Worked trace: key abd gives a shift of 3 for a, 2 for b, 1 for d and 4 for any other
            // byte. At 0 the match fails on c, the next byte a shifts by 3, and at 3 abd matches.
            Assert.Equal(3, Search("abcabd abd", "abd"));
            Assert.Equal(1, Search("xabab", "abab"));
            Assert.Equal(8, Search("archive.tar", "tar"));
            Assert.Equal(0, Search("tar", "tar"));
            Assert.Equal(-1, Search("archive.tgz", "tar"));
            Assert.Equal(-1, Search("ta", "tar"));
            // Each of the two leading characters takes three bytes in UTF-8 and the dash takes
            // one, so report starts at byte 7.
            Assert.Equal(7, Search("报告-report", "report"));
            Assert.Equal(6, Search("年度报告", "报告"));
            Assert.Equal(-1, Search("年度报表", "报告"));
        }
    }
}
