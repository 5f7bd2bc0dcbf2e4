/*
 * Keeps a lower-cased name index of result items and runs filter searches over it through an
 * IFilterMgr from LibSearchFileNameCLR. Items arrive through AddItems as ResultManagerImpl builds
 * the tree. StartSearch sets the key and starts the filter, and matches reported back to
 * FindMeetItem through the callback registered in the constructor are appended to the list that
 * GetResult returns.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using LibSearchFileNameCLR;

namespace DataRecoveryDLL
{
    internal class SearchManagerImpl : ISearchManager, IFilterCallback, IDisposable
    {
        // Instance Fields
        protected bool m_stopFlag;
        protected IFilterMgr m_filterMgr;
        protected List<IItemInfoBase> m_resultList;

        public SearchManagerImpl()
        {
            this.m_stopFlag = false;
            this.m_filterMgr = GlobalFunctions.CreateFilterMgr(tagFilterStrategy.FILTER_STRATEGY_SUNDAY);
            // Registering this object is what routes matches to FindMeetItem and FindDone.
            this.m_filterMgr.setCallback(this);
            this.m_resultList = new List<IItemInfoBase>();
        }

        private void ReleaseResources()
        {
            if (this.m_filterMgr != null)
            {
                this.m_filterMgr.clearFileList();
                GlobalFunctions.ReleaseFilterMgr(this.m_filterMgr);
                this.m_filterMgr = null;
            }
            if (m_resultList != null)
            {
                m_resultList.Clear();
                this.m_resultList = null;
            }
        }

        public void AddItems([In] IItemInfoBase obj)
        {
            if ((this.m_filterMgr != null) && (obj != null))
            {
                // Names are indexed lower-cased and StartSearch lower-cases the key, so matching
                // ignores case as far as ToLower reaches.
                string name = obj.Name.ToLower();
                this.m_filterMgr.addFile(name, obj);
            }
        }

        public void CleanData()
        {
            this.m_stopFlag = false;
            this.m_resultList.Clear();
            if (this.m_filterMgr != null)
            {
                this.m_filterMgr.clearFileList();
            }
        }

        public virtual void StartSearch([In] string key)
        {
            if ((this.m_filterMgr != null) && (key != null))
            {
                this.m_stopFlag = false;
                // Each search starts from an empty result list, and the flag is cleared so that an
                // earlier Stop does not drop new matches.
                this.m_resultList.Clear();
                string filterKey = key.ToLower();
                this.m_filterMgr.setFilterKey(filterKey);
                this.m_filterMgr.startFilter();
            }
        }

        public virtual void Stop()
        {
            if (this.m_filterMgr != null)
            {
                this.m_stopFlag = true;
                this.m_filterMgr.cancelFilter();
            }
        }

        /// <summary>
        /// Returns the live list, which the next StartSearch or CleanData empties.
        /// </summary>
        public virtual List<IItemInfoBase> GetResult()
        {
            return this.m_resultList;
        }


        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool FindMeetItem([In] string name, [In] object fileInfo)
        {
            // After Stop, matches are dropped and false is returned to the filter manager.
            if (this.m_stopFlag)
            {
                return false;
            }
            this.m_resultList.Add((IItemInfoBase)fileInfo);
            return true;
        }



        public virtual void FindDone()
        {
        }

        protected virtual void Dispose([In, MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                this.ReleaseResources();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
