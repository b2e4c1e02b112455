/*
 * Maps keys to arrays of structs kept outside the managed heap. Each array is marshaled into one
 * AllocHGlobal block, and only the pointer is stored in a Dictionary. Reads copy the block into a
 * fresh managed array, so editing a returned or previously added array never changes the stored
 * data. Every public operation takes one lock and checks the disposed flag. The instance owns each
 * block it holds and frees it on Remove, overwrite, Clear and Dispose, with the finalizer calling
 * Dispose as a fallback.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace LongTermArchiveService.Archive.Util;

public partial class UnmanagedArrayDictionary<TKey, TArrayItem> : IDisposable where TArrayItem: struct
{

    private static readonly Type StructureType = typeof(TArrayItem);
    private static readonly int IntMarshalLength = Marshal.SizeOf(typeof(int));
    /// <summary>
    /// These sizes are the unmanaged marshaled sizes, which serve as the header size and the
    /// element stride of every block.
    /// </summary>
    private static readonly int StructureMarshalLength = Marshal.SizeOf(StructureType);

    private readonly object _objLocker = new();
    private readonly Dictionary<TKey, IntPtr> _map = new();
    private bool _disposed;

    ~UnmanagedArrayDictionary()
    {
        Dispose();
    }

    public void Add(TKey key, TArrayItem[] arrayOfStructures)
    {
        // Null is rejected, but an empty array is allowed and is stored as a block holding only a
        // count of 0.
        if (arrayOfStructures == null)
            throw new ArgumentNullException("arrayOfStructures");

        // Marshaling happens before the lock is taken. If the instance is disposed or the key
        // already exists, the catch below frees the new block before rethrowing.
        var pointer = ConvertArrayOfStructuresToIntPtr(arrayOfStructures);

        lock (_objLocker)
        {
            try
            {
                CheckDisposedFlag();
                _map.Add(key, pointer);
            }
            catch (Exception)
            {
                Marshal.FreeHGlobal(pointer);
                throw;
            }
        }
    }

    public bool TryGetValue(TKey key, out TArrayItem[] arrayOfStructures)
    {
        lock (_objLocker)
        {
            CheckDisposedFlag();

            IntPtr pointer;
            if (!_map.TryGetValue(key, out pointer))
            {
                arrayOfStructures = null;
                return false;
            }

            // Returns a newly built copy on each call, so repeated reads allocate new arrays.
            ConvertIntPtrToArrayOfStructures(pointer, out arrayOfStructures);

            return true;
        }
    }

    public bool Contains(TKey key)
    {
        lock (_objLocker)
        {
            CheckDisposedFlag();
            return _map.ContainsKey(key);
        }
    }

    public bool Remove(TKey key)
    {
        lock (_objLocker)
        {
            CheckDisposedFlag();

            IntPtr pointer;
            if (!_map.TryGetValue(key, out pointer))
                return false;
            // The block is freed before the key is dropped, so no entry is left pointing at memory
            // the instance no longer owns.
            Marshal.FreeHGlobal(pointer);
            return _map.Remove(key);
        }
    }

    public TArrayItem[] this[TKey key]
    {
        get
        {
            lock (_objLocker)
            {
                CheckDisposedFlag();

                IntPtr pointer;
                if (!_map.TryGetValue(key, out pointer))
                    throw new KeyNotFoundException("UnmanagedArrayDictionary");

                TArrayItem[] rts;
                ConvertIntPtrToArrayOfStructures(pointer, out rts);

                return rts;
            }
        }
        // Replaces an existing entry, freeing its old block, or adds a new one. A null value is
        // rejected before any memory is allocated.
        set
        {
            if (value == null)
                throw new ArgumentNullException("value");

            var newPointer = ConvertArrayOfStructuresToIntPtr(value);

            lock (_objLocker)
            {
                try
                {
                    CheckDisposedFlag();
                }
                catch (ObjectDisposedException)
                {
                    Marshal.FreeHGlobal(newPointer);
                    throw;
                }

                IntPtr prevPointer;
                if (_map.TryGetValue(key, out prevPointer))
                {
                    Marshal.FreeHGlobal(prevPointer);
                    _map.Remove(key);
                }

                try
                {
                    _map.Add(key, newPointer);
                }
                catch (Exception)
                {
                    Marshal.FreeHGlobal(newPointer);
                    throw;
                }
            }
        }
    }

    public void Clear()
    {
        lock (_objLocker)
        {
            CheckDisposedFlag();
            foreach (var ptr in _map.Values)
                Marshal.FreeHGlobal(ptr);
            _map.Clear();
        }
    }

    public void Dispose()
    {
        lock (_objLocker)
        {
            if (_disposed)
                return;
            // Clear checks the disposed flag, so it must run before _disposed is set. Re-entering
            // the lock here works because Monitor locks are reentrant.
            Clear();
            _disposed = true;
            // Once the blocks are freed, the finalizer has nothing left to release, so it is
            // suppressed.
            GC.SuppressFinalize(this);
        }
    }

    private void CheckDisposedFlag()
    {
        if (_disposed)
            throw new ObjectDisposedException("UnmanagedArrayDictionary");
    }

    private static IntPtr ConvertArrayOfStructuresToIntPtr(TArrayItem[] arrayOfStructures)
    {
        // The layout is a 4-byte element count followed by the elements back to back. For example,
        // 3 structs of 12 marshaled bytes take 4 + 3 * 12 = 40 bytes, with element i at offset 4 +
        // i * 12.
        var pointer = Marshal.AllocHGlobal(IntMarshalLength + arrayOfStructures.Length * StructureMarshalLength);
        Marshal.WriteInt32(pointer, arrayOfStructures.Length);
        for (var i = 0; i < arrayOfStructures.Length; i++)
            Marshal.StructureToPtr(arrayOfStructures[i], pointer + IntMarshalLength + i * StructureMarshalLength, false);
        return pointer;
    }

    private static void ConvertIntPtrToArrayOfStructures(IntPtr pointer, out TArrayItem[] arrayOfStructures)
    {
        // The element count is read from the block header, and the elements are then copied out at
        // the same offsets used when writing.
        arrayOfStructures = new TArrayItem[Marshal.ReadInt32(pointer)];
        for (var i = 0; i < arrayOfStructures.Length; i++)
            arrayOfStructures[i] = Marshal.PtrToStructure<TArrayItem>(pointer + IntMarshalLength + i * StructureMarshalLength);
    }
}
