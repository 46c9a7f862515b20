/*
 * Shares fixed-size memory between processes through named memory-mapped files, each guarded by a
 * named mutex called "MUTEX@" plus the map name. OneWayMemoryMapFile writes and reads one block at
 * offset 0. SharedMemoryMapFile is a cursor reader and writer. Every Read or Write acts at myIndex
 * and advances it, so callers Lock, SetOffset, read or write in sequence, then Unlock.
 * SharedMemoryMapRecord builds a record table on top of it: an int count at offset 0, then records
 * of an 8-byte key plus ValueSize bytes from offset 4. It also keeps a per-process cache of key
 * offsets.
 */
using System;
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;
using System.Threading;

namespace LansaLin
{
    internal class OneWayMemoryMapFile : DisposableClass
    {
        private MemoryMappedFile myFile;
        private Mutex myFileMutex;
        private MemoryMappedViewAccessor myAccessor;
        private int mySize;

        public OneWayMemoryMapFile(String MemoryMappedFilename, int Size)
        {
            mySize = Size;
            myFileMutex = new Mutex(false, "MUTEX@" + MemoryMappedFilename);
            // The first opener creates the map with Size bytes, and later openers attach to the
            // existing map. Read still returns mySize bytes, taken from this instance's own Size.
            myFile = MemoryMappedFile.CreateOrOpen(MemoryMappedFilename, Size);
            myAccessor = myFile.CreateViewAccessor();
        }

        protected override void FreeRessources()
        {
            Utils.SafeDispose(ref myFile);
            Utils.SafeDispose(ref myFileMutex);
            Utils.SafeDispose(ref myAccessor);
        }

        public void Write(byte[] bytes)
        {
            myFileMutex.WaitOne();
            // Bytes are always written from offset 0. A shorter array leaves the earlier contents
            // beyond its length in place, and Read returns those bytes too.
            try { myAccessor.WriteArray(0, bytes, 0, bytes.Length); }
            finally { myFileMutex.ReleaseMutex(); }
        }

        public byte[] Read()
        {
            var bytes = new byte[mySize];

            myFileMutex.WaitOne();
            myAccessor.ReadArray(0, bytes, 0, bytes.Length);
            myFileMutex.ReleaseMutex();

            return bytes;
        }
    }

    internal class SharedMemoryMapFile : DisposableClass
    {
        private MemoryMappedFile myFile;
        private Mutex myFileMutex;
        private Boolean myCreateNew;
        private MemoryMappedViewAccessor myAccessor;
        private int myIndex;

        public Boolean CreateNew => myCreateNew;

        public SharedMemoryMapFile(String MemoryMappedFilename, int MemoryMappedFileSize)
        {
            myCreateNew = false;
            // Initial ownership is granted only if this call creates the mutex. The creator
            // therefore holds the lock until Unlock, and another process cannot touch the map
            // while it is being set up. A process that opens an existing mutex does not own it.
            myFileMutex = new Mutex(true, "MUTEX@" + MemoryMappedFilename, out myCreateNew);
            if (myCreateNew == true)
            {
                // Only the process that created the mutex creates the map. Every other process
                // opens the map by name, and OpenExisting throws if no such map exists.
                myFile = MemoryMappedFile.CreateNew(MemoryMappedFilename, MemoryMappedFileSize);
            }
            else
            {
                myFile = MemoryMappedFile.OpenExisting(MemoryMappedFilename);
            }
            myAccessor = myFile.CreateViewAccessor();
            myIndex = 0;
        }


        /// <summary>
        /// ファイルミューテックスとアクセッサーを削除する。
        /// </summary>
        protected override void FreeRessources()
        {
            myFile.Dispose();
            myFileMutex.Dispose();
            myAccessor.Dispose();
        }

        /// <summary>
        /// 排他制御
        /// </summary>
        public void Lock()
        {
            try
            {
                myFileMutex.WaitOne();
            }
            catch (AbandonedMutexException)
            {
                myFileMutex.ReleaseMutex();
                myFileMutex.WaitOne();
            }
        }

        public void Unlock()
        {
            myFileMutex.ReleaseMutex();
        }

        /// <summary>
        /// Each read takes the value at the cursor and advances by its size: 8, 4 or 2 bytes.
        /// Consecutive calls therefore walk the buffer in order.
        /// </summary>
        public UInt64 Read64u()
        {
            myAccessor.Read(myIndex, out UInt64 v);
            myIndex += 8;
            return v;
        }

        public int Read32()
        {
            myAccessor.Read(myIndex, out int v);
            myIndex += 4;
            return v;
        }

        public UInt32 Read32u()
        {
            // The bits are reinterpreted, so a stored 0xFFFFFFFF comes back as 4294967295 rather
            // than -1.
            return (uint)Read32();
        }

        /// <summary>
        /// The Int16 is sign-extended. A stored length of 40000 reads back as -25536, which
        /// ReadStr16 turns back into 40000 with its ushort cast.
        /// </summary>
        public int Read16()
        {
            myAccessor.Read(myIndex, out Int16 v);
            myIndex += 2;
            return v;
        }

        public byte[] ReadBytes(int len)
        {
            byte[] data = new byte[len];
            myAccessor.ReadArray(myIndex, data, 0, data.Length);
            myIndex += len;
            return data;
        }

        public String ReadStr16()
        {
            // The length prefix is unsigned, as WriteStr16 writes it.
            int u16 = (ushort)Read16();
            byte[] bytes = ReadBytes(u16);
            return StringLib.BytesToStr(bytes);
        }

        public void WriteStr16(String str)
        {
            // The length prefix counts bytes after StringLib.StrToBytes, not characters.
            byte[] bytes = StringLib.StrToBytes(str);
            Write16((ushort)bytes.Length);
            WriteBytes(bytes);
        }

        public void Write16(ushort v)
        {
            myAccessor.Write(myIndex, v);
            myIndex += 2;
        }

        public void Write32(int v)
        {
            myAccessor.Write(myIndex, v);
            myIndex += 4;
        }

        public void Write32(UInt32 v)
        {
            // The value is written as its 32-bit pattern, so 4294967295 is stored as the same
            // bytes as -1.
            Write32((int)v);
        }

        public void Write64(UInt64 v)
        {
            myAccessor.Write(myIndex, v);
            myIndex += 8;
        }

        public void WriteBytes(byte[] bytes)
        {
            myAccessor.WriteArray(myIndex, bytes, 0, bytes.Length);
            myIndex += bytes.Length;
        }

        public void Skip(int n)
        {
            // This moves the cursor without reading or writing any bytes.
            myIndex += n;
        }

        public int GetOffset()
        {
            return myIndex;
        }

        public void SetOffset(int offset)
        {
            myIndex = offset;
        }
    }

    internal class SharedMemoryMapRecord
    {
        private const int COUNT_OFFSET = 0;
        private const int RECORD_OFFSET = 4;

        private const int KEY_SIZE = 8;

        private SharedMemoryMapFile mySharedFile;

        private readonly int myValueSize;
        /// <summary>
        /// Each instance has its own cache, which other processes cannot see. Since any process may
        /// move a record, Key2Offset checks every cached offset against the stored key before using
        /// it.
        /// </summary>
        private Dictionary<UInt64, int> myOffsetCache;

        /// <summary>
        /// This is used only to log when the shared count changes between ReadAll calls.
        /// </summary>
        private int myOldCount;

        public SharedMemoryMapRecord(String MemoryMappedFilename, int MemoryMappedFileSize, int ValueSize)
        {
            mySharedFile = new SharedMemoryMapFile(MemoryMappedFilename, MemoryMappedFileSize);
            myValueSize = ValueSize;
            myOffsetCache = new Dictionary<ulong, int>();

            // Only the creator holds the mutex at this point, from the SharedMemoryMapFile
            // constructor. It writes the initial count of 0 and releases the lock. Other instances
            // never acquired it here.
            if (mySharedFile.CreateNew == true)
            {
                SetCount(0);
                mySharedFile.Unlock();
            }
        }

        public KeyValuePair[] ReadAll()
        {
            try
            {
                mySharedFile.Lock();
            }
            catch (Exception e)
            {
                D.Dump(D.LEVEL.ALERT, e);
                // A failure to lock is logged and returns null, which is also the result for an
                // empty table.
                return null;
            }

            try
            {
                int count = GetCount();

                if (myOldCount != count)
                {
                    D.Write(D.LEVEL.DEBUG, "SharedServerRecord...Count is changed " + myOldCount + " -> " + count);
                    myOldCount = count;
                }
                if (count == 0)
                {
                    return null;
                }
                KeyValuePair[] pairs = new KeyValuePair[count];
                for (int i = 0; i < count; ++i)
                {
                    // Records are read fresh under the lock, and each Value is its own new array.
                    int offset = Index2Offset(i);
                    mySharedFile.SetOffset(offset);
                    UInt64 key = mySharedFile.Read64u();
                    byte[] value = mySharedFile.ReadBytes(myValueSize);

                    pairs[i] = new KeyValuePair(key, value);
                }
                return pairs;
            }
            finally
            {
                mySharedFile.Unlock();
            }
        }

        public void WriteRecord(UInt64 Key, byte[] Value)
        {
            mySharedFile.Lock();
            try
            {
                // If the key exists, its record is overwritten in place. Otherwise a slot is
                // appended at index oldCount. For example, with ValueSize 16 and a count of 2, the
                // new record goes at 4 + 2*24 = 52 and the count becomes 3.
                int offset = Key2Offset(Key);
                if (offset < 0)
                {
                    int oldCount = GetCount();
                    int count = oldCount + 1;
                    SetCount(count);
                    offset = Index2Offset(oldCount);
                    myOffsetCache[Key] = offset;
                    D.Write(D.LEVEL.DEBUG, "SharedServerRecord...NewObject's Offset = " + offset + " Count = " + count);
                }

                // The offset is set again after the lookup, because Key2Offset and GetCount move
                // the cursor.
                mySharedFile.SetOffset(offset);
                mySharedFile.Write64(Key);
                mySharedFile.WriteBytes(Value);
            }
            finally
            {
                mySharedFile.Unlock();
            }
        }

        public void Remove(UInt64 Key)
        {
            mySharedFile.Lock();
            try
            {
                int offset = Key2Offset(Key);
                if (0 <= offset)
                {
                    int oldCount = GetCount();
                    // Removal swaps in the last record. The tail record is copied over the removed
                    // slot, the tail slot is zeroed and the count drops by one. For example, with
                    // 3 records, removing index 0 moves record 2 to index 0. Order is not
                    // preserved, and the moved key's cached offset goes stale until Key2Offset
                    // detects it. A key that is not present leaves the table unchanged.
                    int offsetTail = Index2Offset(oldCount - 1);
                    byte[] tailRecord;
                    if (offsetTail != offset)
                    {
                        mySharedFile.SetOffset(offsetTail);
                        tailRecord = mySharedFile.ReadBytes(KEY_SIZE + myValueSize);
                        mySharedFile.SetOffset(offset);
                        mySharedFile.WriteBytes(tailRecord);
                    }

                    byte[] zero = new byte[KEY_SIZE + myValueSize];
                    Utils.ArrayClear(zero);
                    mySharedFile.SetOffset(offsetTail);
                    mySharedFile.WriteBytes(zero);

                    SetCount(oldCount - 1);

                    myOffsetCache.Remove(Key);
                }
            }
            finally
            {
                mySharedFile.Unlock();
            }
        }

        private int Key2Offset(UInt64 Key)
        {
            // A cached offset is trusted only if the key stored there still matches, since a
            // Remove elsewhere may have moved records. A mismatch drops the entry and falls back
            // to a linear scan of count records. The result is -1 if the key is not found.
            if (myOffsetCache.TryGetValue(Key, out int offset) == true)
            {
                mySharedFile.SetOffset(offset);
                UInt64 loadKey = mySharedFile.Read64u();
                if (Key == loadKey)
                {
                    return offset;
                }
                myOffsetCache.Remove(Key);
            }

            int count = GetCount();
            for (int i = 0; i < count; ++i)
            {
                int cacheOffset = Index2Offset(i);
                mySharedFile.SetOffset(cacheOffset);
                UInt64 loadKey = mySharedFile.Read64u();
                if (Key == loadKey)
                {
                    myOffsetCache[Key] = cacheOffset;
                    return cacheOffset;
                }
            }
            return -1;
        }

        private int Index2Offset(int index)
        {
            // For example, with ValueSize 16, index 3 is at 4 + 3*(8+16) = 76.
            int offset = RECORD_OFFSET + (index * (KEY_SIZE + myValueSize));
            return offset;
        }

        private int GetCount()
        {
            // Reading the count moves the cursor to 4, so callers set the offset again before any
            // record access.
            mySharedFile.SetOffset(COUNT_OFFSET);
            int count = mySharedFile.Read32();
            return count;
        }

        private void SetCount(int count)
        {
            mySharedFile.SetOffset(COUNT_OFFSET);
            mySharedFile.Write32(count);
        }


        /// <summary>
        /// A detached copy of one record as read by ReadAll. Changing Value does not write back to
        /// the shared map.
        /// </summary>
        public class KeyValuePair
        {
            public readonly UInt64 Key;
            public readonly byte[] Value;

            public KeyValuePair(UInt64 Key, byte[] Value)
            {
                this.Key = Key;
                this.Value = Value;
            }
        }
    }
}
