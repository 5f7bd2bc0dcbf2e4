/*
 * A node of a singly linked list that holds a name in unmanaged memory, an attached object and the
 * next node. Disposing it frees the name through GlobalFunctions.FreeMemory and drops both
 * references.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

internal class tagNote : IDisposable
{
    // Instance Fields
    public unsafe sbyte* m_name;
    public object m_obj;
    public tagNote m_next;

    public unsafe tagNote()
    {
        this.m_name = null;
        this.m_obj = null;
        this.m_next = null;
    }

    /// <summary>
    /// Disposing one node does not dispose m_next, so each node in a chain has to be disposed on
    /// its own.
    /// </summary>
    private unsafe void ReleaseResources()
    {
        this.m_obj = null;
        this.m_next = null;
        if (m_name != null)
        {
            GlobalFunctions.FreeMemory(m_name);
            this.m_name = null;
        }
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
