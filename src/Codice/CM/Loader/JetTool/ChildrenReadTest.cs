/*
 * Times five ways of walking the tree data file and prints, for each, the elapsed milliseconds
 * together with the number of directory revisions and child entries it saw, so both the speed and
 * the counts can be compared. Every method skips the same 10-byte header, a 2-byte version
 * followed by an 8-byte length. It then reads records made of an Int32 child count followed by
 * that many 11-byte child rows. The methods differ only in how the bytes are reached: a pinned
 * byte array, a BinaryReader over a memory or file stream, a memory-mapped view accessor, or a raw
 * pointer into that view.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Tree;

namespace Codice.CM.Loader.JetTool
{
    /// <summary>
    /// Times five ways of walking trees/trees.dat. Each one counts directory revisions and child
    /// entries, so the counts printed for each method can be compared.
    /// </summary>
    static class ChildrenReadTest
    {
        /// <summary>
        /// Runs the five readers one after another on the same file, so each later run may find the
        /// file already in the OS cache.
        /// </summary>
        internal static void ReadChildren(string basePath)
        {
            string treePath = Path.Combine(basePath, "trees", "trees.dat");

            // The elapsed time here includes File.ReadAllBytes. The loop runs to the end of the
            // array and does not look at the stored length.
            ReadBulkMemory(treePath);
            ReadFromMemoryStream(treePath);
            ReadFromFileStream(treePath);
            ReadFromMemoryMapped(treePath);
            ReadFromMemoryMappedViewPointers(treePath);
        }

        static unsafe void ReadBulkMemory(string path)
        {
            int dirRevs = 0;
            int childrenEntries = 0;

            int timestamp = Environment.TickCount;
            byte[] bytes = File.ReadAllBytes(path);
            fixed (byte* pBytes = bytes)
            {
                // Skips the header: 2 bytes of version plus 8 bytes of length, written as 2 + 4 +
                // 4, so the first record starts at offset 10.
                int offset = 2 + 4 + 4;

                while(offset < bytes.Length)
                {
                    int numChildren = Unsafe.Read<Int32>(pBytes + offset);
                    offset += 4;

                    dirRevs++;

                    if(numChildren != 0)
                    {
                        for (int i = 0; i < numChildren; i++)
                        {
                            // Each child row is 11 bytes: an Int32, a byte, a UInt32 and a UInt16,
                            // the same fields ReadFromStream consumes one by one. A record with 3
                            // children therefore spans 4 + 33 = 37 bytes.
                            ChildItemRow item = Unsafe.Read<ChildItemRow>(pBytes + offset);
                            offset += 11;
                            childrenEntries++;
                        }
                    }
                }
            }

            Console.WriteLine("ReadBulkMemory. Time: {0} ms, {1} dir revs, {2} child entries",
                (Environment.TickCount - timestamp), dirRevs, childrenEntries);
        }

        /// <summary>
        /// The timed span includes opening the file. FileMode.Open throws if trees.dat does not
        /// exist.
        /// </summary>
        static void ReadFromFileStream(string path)
        {
            int dirRevs = 0;
            int childrenEntries = 0;

            int timestamp = Environment.TickCount;
            using (FileStream fs = new FileStream(path, FileMode.Open))
            {
                ReadFromStream(fs, out dirRevs, out childrenEntries);
            }

            Console.WriteLine("ReadFromFileStream. Time: {0} ms, {1} dir revs, {2} child entries",
                (Environment.TickCount - timestamp), dirRevs, childrenEntries);
        }

        /// <summary>
        /// The whole file is loaded into memory before timing the stream walk, so the measured time
        /// covers both the load and the parse.
        /// </summary>
        static void ReadFromMemoryStream(string path)
        {
            int dirRevs;
            int childrenEntries;

            int timestamp = Environment.TickCount;
            byte[] bytes = File.ReadAllBytes(path);
            using (MemoryStream ms = new MemoryStream(bytes))
            {
                ReadFromStream(ms, out dirRevs, out childrenEntries);
            }

            Console.WriteLine("ReadFromMemoryStream. Time: {0} ms, {1} dir revs, {2} child entries",
                (Environment.TickCount - timestamp), dirRevs, childrenEntries);
        }

        /// <summary>
        /// Shared by both stream variants. Unlike ReadBulkMemory, it stops at the end offset stored
        /// in the header rather than at the physical end of the stream.
        /// </summary>
        static void ReadFromStream(Stream stream, out int dirRevs, out int childrenEntries)
        {
            dirRevs = 0;
            childrenEntries = 0;
            // The BinaryReader is built without leaveOpen, so disposing it also closes the
            // caller's stream. The caller's own using block then disposes a stream that is already
            // closed.
            using (BinaryReader br = new BinaryReader(stream))
            {
                // Reads and discards the 2-byte version. The 8-byte value read next is compared
                // against Position, so it is treated as an absolute offset.
                br.ReadInt16();
                long endOffset = br.ReadInt64();
                while (br.BaseStream.Position < endOffset)
                {
                    int numChildren = br.ReadInt32();
                    dirRevs++;
                    if (numChildren != 0)
                    {
                        for (int i = 0; i < numChildren; i++)
                        {
                            // A ChildItemRow: revision id, child type, name offset, protection.
                            br.ReadInt32();
                            br.ReadByte();
                            br.ReadUInt32();
                            br.ReadUInt16();
                            childrenEntries++;
                        }
                    }
                }
            }
        }

        static void ReadFromMemoryMapped(string path)
        {
            int dirRevs = 0;
            int childrenEntries = 0;

            int timestamp = Environment.TickCount;

            // Scratch buffer reused for every directory revision. A revision with more than 10000
            // children would not fit, because ReadArray copies numChildren rows into it.
            ChildItemRow[] childItemRows = new ChildItemRow[10000];

            // A null map name and a capacity of 0 map the whole file at its current size. In
            // CreateViewAccessor, a size of 0 likewise makes the view reach to the end of the
            // mapping.
            using (MemoryMappedFile mmf = MemoryMappedFile.CreateFromFile(path, FileMode.Open, null, 0,
                MemoryMappedFileAccess.Read))
            {
                using (MemoryMappedViewAccessor viewAccesor = mmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read))
                {
                    int offset = 0;
                    viewAccesor.ReadInt16(offset);
                    offset += sizeof(Int16);
                    long endOffset = viewAccesor.ReadInt64(offset);
                    offset += sizeof(Int64);

                    while(offset < endOffset)
                    {
                        int numChildren = viewAccesor.ReadInt32(offset);
                        offset += sizeof(Int32);

                        dirRevs++;

                        if(numChildren != 0)
                        {
                            viewAccesor.ReadArray(offset, childItemRows, 0, numChildren);
                            // Children are copied in one bulk call instead of row by row. The
                            // offset still advances by the 11-byte row size, so 3 children move it
                            // 33 bytes.
                            offset += 11 * numChildren;
                            childrenEntries += numChildren;
                        }
                    }
                }
            }

            Console.WriteLine("ReadFromMemoryMapped. Time: {0} ms, {1} dir revs, {2} child entries",
                (Environment.TickCount - timestamp), dirRevs, childrenEntries);
        }

        static unsafe void ReadFromMemoryMappedViewPointers(string path)
        {
            int dirRevs = 0;
            int childrenEntries = 0;

            int timestamp = Environment.TickCount;

            ChildItemRow[] childItemRows = new ChildItemRow[10000];

            Type TChildItemRow = typeof(ChildItemRow);

            using (MemoryMappedFile mmf = MemoryMappedFile.CreateFromFile(path, FileMode.Open, null, 0,
                MemoryMappedFileAccess.Read))
            {
                using (MemoryMappedViewAccessor viewAccesor = mmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read))
                {
                    byte* pointer = default;
                    // Pins the view and returns its base address; the matching ReleasePointer in
                    // the finally block must run even if the walk throws. Because the view starts
                    // at file offset 0, pointer + offset addresses the same byte that the accessor
                    // reads at offset.
                    viewAccesor.SafeMemoryMappedViewHandle.AcquirePointer(ref pointer);
                    try
                    {
                        int offset = 0;
                        viewAccesor.ReadInt16(offset);
                        offset += sizeof(Int16);
                        long endOffset = viewAccesor.ReadInt64(offset);
                        offset += sizeof(Int64);

                        while (offset < endOffset)
                        {
                            // The header and the counts are still read through the accessor, and
                            // only the child rows are read through the raw pointer.
                            int numChildren = viewAccesor.ReadInt32(offset);
                            offset += sizeof(Int32);

                            dirRevs++;

                            if (numChildren != 0)
                            {
                                for (int i = 0; i < numChildren; i++)
                                {
                                    ChildItemRow item = Unsafe.Read<ChildItemRow>(pointer + offset);
                                    offset += 11;
                                    childrenEntries++;
                                }
                            }
                        }
                    }
                    finally
                    {
                        viewAccesor.SafeMemoryMappedViewHandle.ReleasePointer();
                    }
                }
            }

            Console.WriteLine("ReadFromMemoryMappedViewPointers. Time: {0} ms, {1} dir revs, {2} child entries",
                (Environment.TickCount - timestamp), dirRevs, childrenEntries);
        }

        /// <summary>
        /// Gathers three size measures for ChildItemRow: the marshaled size, the aligned size
        /// computed by the private generic Marshal.AlignedSizeOf&lt;T&gt;, and the private
        /// Marshal.SizeOfType, so they can be compared in a debugger.
        /// </summary>
        static void TestSizeOfAndStructAlignment()
        {
            int native = Marshal.SizeOf<ChildItemRow>();
            int aligned = MAlignedSizeOf(typeof(ChildItemRow));
            uint size = SizeOfType(typeof(ChildItemRow));
        }

        /// <summary>
        /// Looks up the private MethodInfo on first use, caches it in MarshalAlignedSizeOf, and
        /// binds it to t for each call.
        /// </summary>
        static int MAlignedSizeOf(Type t)
        {
            if (MarshalAlignedSizeOf == null)
            {
                MarshalAlignedSizeOf = typeof(Marshal).GetMethod("AlignedSizeOf",
                    BindingFlags.Static | BindingFlags.NonPublic);
            }

            // Invoke returns a boxed uint. A boxed value can only be unboxed to its exact type, so
            // it is cast to uint first and then converted to int.
            return (int)(uint)MarshalAlignedSizeOf.MakeGenericMethod(t).Invoke(null, null);
        }

        static MethodInfo MarshalAlignedSizeOf = null;
        /// <summary>
        /// Built during type initialization, before any method of this class runs. It requires the
        /// runtime's Marshal class to have a private static SizeOfType(Type) method that returns
        /// uint.
        /// </summary>
        static readonly Func<Type, uint> SizeOfType = (Func<Type, uint>)typeof(Marshal).GetMethod(
            "SizeOfType", BindingFlags.Static | BindingFlags.NonPublic).CreateDelegate(typeof(Func<Type, uint>));
    }
}
