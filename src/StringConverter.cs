/*
 * Turns native strings into .NET strings by reading their memory directly: either a C++ string
 * object with its length at byte offset 16 and its capacity at offset 20, or a zero-terminated
 * byte string. Short text sits inline in the object and longer text sits behind a pointer at
 * offset 0, which the capacity decides. Decode supports only code pages 0, 65000 and 65001.
 */
using System;
using System.Text;

using System.Runtime.InteropServices;
using std;
using System.ComponentModel;

using DataRecoveryDLL;


using System.Runtime.ExceptionServices;
using System.Security;
using System.Security.Permissions;

internal class StringConverter
{
    public unsafe static string ToCSharpString(CppWideString* src)
    {
        char* chars = (char*)src;
        // A capacity of 8 or more means the text is behind the pointer; e.g. capacity 7 is read
        // inline. Copying stops at the first zero character, not at a stored length.
        bool onHeap = 8u <= *(uint*)((nint)src + 20);
        if (onHeap)
            chars = *(char**)src;
        return new string(chars);
    }

    public unsafe static string ToCSharpString(CppNarrowString* src, uint codePage)
    {
        uint* capacity = (uint*)((nint)src + 20);
        uint length = *(uint*)((nint)src + 16);
        if (length == 0)
        {
            return "";
        }
        byte[] bytes = new byte[length];
        for (uint index = 0; index < length; index++)
        {
            byte* data = (byte*)src;
            // Inline up to capacity 15, behind the pointer from 16 up; exactly length bytes are
            // copied, so embedded zero bytes are kept.
            if (16u <= *capacity)
                data = *(byte**)src;
            bytes[index] = data[index];
        }
        return Decode(bytes, codePage);
    }

    /// <summary>
    /// A zero-terminated narrow string, with the same code pages as the overload above.
    /// </summary>
    public unsafe static string ToCSharpString(sbyte* src, uint codePage)
    {
        return Decode(MemoryMarshal.CreateReadOnlySpanFromNullTerminated((byte*)src).ToArray(), codePage);
    }

    private static string Decode(byte[] bytes, uint codePage)
    {
        // Code page 0 means Encoding.Default; any other unlisted code page throws.
        return codePage switch
        {
            0u => Encoding.Default.GetString(bytes),
            65000u => Encoding.UTF7.GetString(bytes),
            65001u => Encoding.UTF8.GetString(bytes),
            _ => throw new Exception("\u7f16\u7801\u8f6c\u6362\u672a\u5b9e\u73b0"),
        };
    }
}
