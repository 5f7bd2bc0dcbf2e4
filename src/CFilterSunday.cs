/*
 * Keeps a singly linked list of names, each stored as a zero-terminated UTF-8 copy with the
 * caller's object, and matches them against a key using the native sundaySearch and a step table
 * built by setCharStep. addFile appends under the same critical section that startFilter holds for
 * its whole walk, so appends wait until a walk ends. startFilter counts matches, hands each one to
 * the callback, and checks a manual-reset stop event before each item; cancelFilter signals that
 * event. getFilterResultIndex walks the list again to find the n-th match. destroy, run from
 * Dispose, releases the lock, list, key and event.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using LibSearchFileNameCLR;

internal unsafe partial class CFilterSunday : IFilterMgr, IDisposable
{
	public CFilterSunday()
	{
		// A 24-byte block holds the critical section, and destroy frees it with the same size.
		m_cs = (_RTL_CRITICAL_SECTION*)NativeMethods.@new(24);
		NativeMethods.InitializeCriticalSection(m_cs);
		//Manual-reset stop event, not signalled
		m_stopEvent = NativeMethods.CreateEvent(null, 1, 0, null);
	}

	protected virtual void Dispose(bool disposing)
	{
		if (disposing)
		{
			// Only the disposing path releases anything here.
			destroy();
		}
	}

	public void Dispose()
	{
		Dispose(true);
		// Disposal is already done, so no finalizer run is needed.
		GC.SuppressFinalize(this);
	}

	public virtual void clearFileList()
	{
		//Clear data
		if (m_listHeader != null)
		{
			// Each node's next link is saved before the node is disposed, so the walk can move on.
			tagNote pInfo;
			do
			{
				pInfo = m_listHeader.m_next;
				if (m_listHeader != null)
					m_listHeader.Dispose();
				m_listHeader = pInfo;
			} while (pInfo != null);
		}
		// Both ends are cleared so that addFile treats the list as empty and starts a new head.
		m_listHeader = null;
		m_listLast = null;
	}

	public virtual void addFile(string name, object obj)
	{
		tagNote pInfo = new tagNote();
		pInfo.m_name = CopyToUtf8(name);
		pInfo.m_obj = obj;
		NativeMethods.EnterCriticalSection(m_cs);
		// A null tail means the list is empty, so the new node also becomes the head.
		if (m_listLast == null)
			m_listHeader = pInfo;
		else
			m_listLast.m_next = pInfo;
		m_listLast = pInfo;
		NativeMethods.LeaveCriticalSection(m_cs);
	}

	public virtual void setFilterKey(string key)
	{
		//Release old key string
		if (m_subStr != null)
			NativeMethods.free(m_subStr);
		// This instance owns the key copy and frees it on the next call or in destroy.
		m_subStr = CopyToUtf8(key);
	}

	/// <summary>
	/// A zero-terminated UTF-8 copy in memory that NativeMethods.free releases.
	/// </summary>
	private static sbyte* CopyToUtf8(string text)
	{
		// The count excludes the terminator: "é" gives 2, so 3 bytes are allocated and copy[2] is
		// set to 0.
		int length = Encoding.UTF8.GetByteCount(text);
		byte* copy = (byte*)NativeMethods.malloc((ulong)length + 1);
		Encoding.UTF8.GetBytes(text, new Span<byte>(copy, length));
		copy[length] = 0;
		return (sbyte*)copy;
	}

	public virtual void setCallback(IFilterCallback callback)
	{
		m_pCallback = callback;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public virtual bool startFilter()
	{
		// Any walk already in progress sees the signal and stops, releasing the lock; the event is
		// then reset below once this call holds the lock.
		cancelFilter();
		NativeMethods.EnterCriticalSection(m_cs);
		NativeMethods.ResetEvent(m_stopEvent);
		int position;
		tagNote pInfo = m_listHeader;
		// The step table depends only on the key, so it is built once per run and freed in the
		// finally block.
		int* chStep = NativeMethods.setCharStep(m_subStr);
		m_count = 0;
		bool result = true;
		// The step table and the lock are released even when the caller's callback throws.
		try
		{
			while (pInfo != null)
			{
				//Detect cancel, when this event been signaled
				if (NativeMethods.WaitForSingleObject(m_stopEvent, 0) == 0)
				{
					// The event is manual-reset, so it would stay signalled without this reset.
					NativeMethods.ResetEvent(m_stopEvent);
					// Only a cancel makes the result false; a callback that stops the walk still
					// leaves it true.
					result = false;
					break;
				}

				// A non-negative position means the key occurs in the name.
				position = NativeMethods.sundaySearch(pInfo.m_name, m_subStr, chStep);
				if (position >= 0)
				{
					m_count++;
					if (m_pCallback != null)
					{
						// Code page 65001 is UTF-8, matching how the names were stored.
						string name = StringConverter.ToCSharpString(pInfo.m_name, 65001);
						//Callback to caller
						if (!m_pCallback.FindMeetItem(name, pInfo.m_obj))
						{
							break;
						}
					}
				}
				pInfo = pInfo.m_next;
			}
			// FindDone also runs after a cancel or a callback stop, because both only break out of
			// the loop.
			if (m_pCallback != null)
				m_pCallback.FindDone();
		}
		finally
		{
			if (chStep != null)
				NativeMethods.delete(chStep, 4);
			NativeMethods.LeaveCriticalSection(m_cs);
		}
		return result;
	}

	public virtual void cancelFilter()
	{
		NativeMethods.SetEvent(m_stopEvent);
	}

	public virtual uint getFilterResultCount()
	{
		return m_count;
	}

	public virtual object getFilterResultIndex(ulong index)
	{
		int position;
		// The index is zero-based, so a value equal to the count finds no match and also returns
		// null.
		if (index > m_count)
		{
			return null;
		}

		tagNote pInfo = m_listHeader;

		int* chStep = NativeMethods.setCharStep(m_subStr);
		object result = null;
		while (pInfo != null)
		{
			position = NativeMethods.sundaySearch(pInfo.m_name, m_subStr, chStep);
			if (position >= 0)
			{
				// Post-decrement: with index 1, the first match compares 1 and leaves 0, and the
				// second match is returned.
				if (0 == (index--))
				{
					result = pInfo.m_obj;
					break;
				}
			}
			pInfo = pInfo.m_next;
		}
		if (chStep != null)
			NativeMethods.delete(chStep, 4);
		return result;
	}

	/// <summary>
	/// Number of matches counted in the last startFilter, up to the point where it stopped.
	/// </summary>
	protected uint m_count;
	protected sbyte* m_subStr;
	protected tagNote m_listHeader, m_listLast;
	protected IFilterCallback m_pCallback;
	protected void* m_stopEvent;
	protected _RTL_CRITICAL_SECTION* m_cs;

	private void destroy()
	{
		//Release CRITICAL_SECTION
		if (m_cs != null)
		{
			// The lock is removed before the list is cleared, so clearFileList runs without it.
			NativeMethods.DeleteCriticalSection(m_cs);
			NativeMethods.delete(m_cs, 24);
			m_cs = null;
		}

		clearFileList();

		//Release old key string
		if (m_subStr != null)
		{
			NativeMethods.free(m_subStr);
			m_subStr = null;
		}
		if (m_stopEvent != null)
		{
			NativeMethods.CloseHandle(m_stopEvent);
			m_stopEvent = null;
		}
		m_pCallback = null;
	}
}
