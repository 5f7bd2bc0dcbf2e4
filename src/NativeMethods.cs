/// <summary>
/// The Sunday substring search that the name filter runs over each zero-terminated UTF-8 name.
/// </summary>
internal static unsafe partial class NativeMethods
{
    private static int StringLength(sbyte* text)
    {
        int length = 0;
        while (text[length] != 0)
            length++;
        return length;
    }

    /// <summary>
    /// Builds the shift table: a byte absent from the key shifts by the key length + 1, one in it by
    /// the key length - the position of its last place. The caller frees it with delete(chStep, 4).
    /// </summary>
    public static int* setCharStep(sbyte* key)
    {
        int length = StringLength(key);
        int* chStep = (int*)@new(256 * sizeof(int));
        for (int i = 0; i < 256; i++)
            chStep[i] = length + 1;
        for (int i = 0; i < length; i++)
            chStep[(byte)key[i]] = length - i;
        return chStep;
    }

    /// <summary>
    /// Returns the index of the first match of key in text, or -1 for none.
    /// </summary>
    public static int sundaySearch(sbyte* text, sbyte* key, int* step)
    {
        int textLength = StringLength(text);
        int keyLength = StringLength(key);
        int i = 0;
        while (i + keyLength <= textLength)
        {
            int j = 0;
            while (j < keyLength && text[i + j] == key[j])
                j++;
            if (j == keyLength)
                return i;
            if (i + keyLength == textLength)
                break;
            i += step[(byte)text[i + keyLength]];
        }
        return -1;
    }
}
