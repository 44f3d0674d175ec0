/*
 * Maps integer keys to strings: a cached string is returned when found, otherwise the result of
 * Decrypt(num, true). The cache is an open-addressing table keyed by the integer itself. Its size
 * is a power of two, a key's first slot is key & (size - 1), and collisions probe forward one slot
 * at a time with wraparound. GetString locks the shared cache for the whole lookup, so calls from
 * different threads run one at a time.
 */
using System.Runtime.CompilerServices;

internal static partial class StringLookup
{
    private static StringCache cache = new StringCache(110);

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static string GetString(int num)
    {
        string result;
        string str;
        lock (cache)
        {
            if ((str = cache.FindString(num)) == null)
            {
                result = Decrypt(num, true);
            }
            else
            {
                result = str;
            }
        }
        return result;
    }

    internal sealed class StringCache
    {
        internal struct CacheEntry
        {
            public int hash;

            public string text;
        }

        private CacheEntry[] entries;

        private int count;

        public StringCache()
        {
            entries = new CacheEntry[16];
        }

        public StringCache(int capacity)
        {
            // The requested capacity is doubled, and the size doubles from 16 until it reaches
            // that value. For 110 the target is 220 and the size goes 16, 32, 64, 128, 256. If
            // doubling overflows to a negative value, the size falls back to 16.
            int num = 16;
            capacity <<= 1;
            while (num < capacity && num > 0)
            {
                num <<= 1;
            }
            if (num < 0)
            {
                num = 16;
            }
            entries = new CacheEntry[num];
        }

        public int GetCount()
        {
            return count;
        }

        private void Grow()
        {
            CacheEntry[] array = entries;
            int oldSize = array.Length;
            int newSize = oldSize * 2;
            if (newSize <= 0)
            {
                return;
            }
            CacheEntry[] array2 = new CacheEntry[newSize];
            int newCount = 0;
            for (int index = 0; index < oldSize; index++)
            {
                string text = array[index].text;
                if (text != null)
                {
                    int hash = array[index].hash;
                    // Slots depend on table size, so each entry is re-placed at hash & (newSize -
                    // 1).
                    int slot = hash & (newSize - 1);
                    while (array2[slot].text != null)
                    {
                        slot++;
                        if (slot >= newSize)
                        {
                            slot = 0;
                        }
                    }
                    array2[slot].text = text;
                    array2[slot].hash = hash;
                    newCount++;
                }
            }
            entries = array2;
            count = newCount;
        }

        public string FindString(int num)
        {
            CacheEntry[] array = entries;
            int size = array.Length;
            int slot;
            // Probing ends at the slot holding the key, or at an empty slot, which means the key
            // is absent.
            for (slot = num & (size - 1); array[slot].hash != num; )
            {
                if (array[slot].text == null)
                {
                    return null;
                }
                slot++;
                if (slot >= size)
                {
                    slot = 0;
                }
            }
            return array[slot].text;
        }

        public void AddString(int num, string text)
        {
            CacheEntry[] array = entries;
            int size = array.Length;
            int limit = size >> 1;
            int slot = num & (size - 1);
            bool empty;
            while (true)
            {
                int hash = array[slot].hash;
                empty = array[slot].text == null;
                if (hash == num || empty)
                {
                    break;
                }
                slot++;
                if (slot >= size)
                {
                    slot = 0;
                }
            }
            array[slot].text = text;
            if (empty)
            {
                array[slot].hash = num;
                count++;
                // With 256 slots the limit is 128, so the 129th distinct key doubles the table to
                // 512. Replacing the text of an existing key leaves count unchanged.
                if (count > limit)
                {
                    Grow();
                }
            }
        }
    }
}
