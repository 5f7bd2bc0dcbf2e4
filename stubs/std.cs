// Stand-in for the native build's std::wstring and std::string as StringConverter reads them: a
// 16-byte buffer (the text inline, or a pointer to it on the heap), a length at offset 16 and a
// capacity at offset 20.
using System.Runtime.InteropServices;

namespace std
{
    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct CppWideString
    {
        public fixed byte Buffer[16];
        public uint Length;
        public uint Capacity;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct CppNarrowString
    {
        public fixed byte Buffer[16];
        public uint Length;
        public uint Capacity;
    }
}
