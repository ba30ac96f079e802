/*
 * Wraps the native minilzo library for LZO1X compression and decompression of byte arrays and
 * array segments. Init must run first: it initialises the library and allocates the single shared
 * work buffer that every Compress call locks and lends to native code. Each public overload
 * funnels into one segment-based method per operation, which pins the source and destination
 * arrays with ArraySegmentPtr, passes the segment lengths separately, and reads the produced
 * length back from a by-reference size. Results come back as MiniLZOError codes; only Init and
 * Test log them.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace minilzo
{
    /// <summary>
    /// Pins a segment's whole backing array for the lifetime of the object so native code can read
    /// or write it; the address starts at the segment's offset, and the length must be passed
    /// separately.
    /// </summary>
    internal class ArraySegmentPtr : IDisposable
    {
        GCHandle handle;

        private byte[] arr;
        private int offset;

        public ArraySegmentPtr(ArraySegment<byte> segment)
        {
            // Pinning keeps the garbage collector from moving the array while native code holds
            // its address; it stays pinned until Dispose.
            handle = GCHandle.Alloc(segment.Array, GCHandleType.Pinned);
            arr = segment.Array;
            offset = segment.Offset;
        }

        /// <summary>
        /// Yields the address of element offset, so a segment starting at 16 points 16 bytes into
        /// the array; the address is only meaningful before Dispose.
        /// </summary>
        public static implicit operator IntPtr(ArraySegmentPtr pinner)
        {
            return Marshal.UnsafeAddrOfPinnedArrayElement(pinner.arr, pinner.offset);
        }

        public void Dispose()
        {
            handle.Free();
        }
    }

    public static class MiniLZO
    {
        const string DllName = "minilzo";

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl,
                EntryPoint = "lzo1x_1_compress")]
        private static extern int lzo1x_1_compress(
            IntPtr src, UIntPtr src_len,
            IntPtr dst, ref UIntPtr dst_len,
            IntPtr wrkmem);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl,
                EntryPoint = "lzo1x_decompress")]
        private static extern int lzo1x_decompress(
            IntPtr src, UIntPtr src_len,
            IntPtr dst, ref UIntPtr dst_len,
            IntPtr wrkmem);

        /// <summary>
        /// Same signature as lzo1x_decompress; in LZO the safe variant checks input and output
        /// bounds against src_len and the capacity passed in dst_len.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl,
                EntryPoint = "lzo1x_decompress_safe")]
        private static extern int lzo1x_decompress_safe(
            IntPtr src, UIntPtr src_len,
            IntPtr dst, ref UIntPtr dst_len,
            IntPtr wrkmem);

        /// <summary>
        /// Return the work memory sizes, in bytes, that the LZO compressor and decompressor need.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl,
                EntryPoint = "lzo1x_mem_compress")]
        private static extern int lzo1x_mem_compress();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl,
            EntryPoint = "lzo1x_mem_decompress")]
        private static extern int lzo1x_mem_decompress();
        
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl,
            EntryPoint = "lzo1x_init")]
        private static extern int lzo1x_init();

        /// <summary>
        /// One work buffer shared by all compressions and also used as their lock object; it stays
        /// null until Init succeeds, so Compress before Init throws when locking.
        /// </summary>
        private static byte[] s_wrkmem;

        public static MiniLZOError Init()
        {
            var err = (MiniLZOError)lzo1x_init();
            // On failure s_wrkmem is left unset and the error code is returned to the caller.
            if (err != MiniLZOError.OK)
            {
                Debug.LogErrorFormat("mini LZO init FAILED!The result is {0}.", err);
                return err;
            }
            // Only w sizes the buffer; r is just logged, since decompression here passes no work
            // memory.
            var w = lzo1x_mem_compress();
            var r = lzo1x_mem_decompress();
            s_wrkmem = new byte[w];
            Debug.LogFormat("mini LZO init success! mem_compress={0}, mem_decompress={1}.", w, r);
            return err;
        }

        /// <summary>
        /// simple compress and decompress test
        /// </summary>
        public static MiniLZOError Test()
        {
            Debug.LogFormat("Start testing minilzo compress and decompress function...");
            var length = 1024 * 128;
            var input = new byte[length];
            // For 131072 input bytes this allocates 131072 + 65536 + 64 + 3 = 196675 bytes.
            var dst = new byte[length + length / 2 + 64 + 3]; /* Worst case memory usage */
            int dstlen = 0;
            MiniLZOError ret = MiniLZOError.OK;
            ret = Compress(input, input.Length, dst, out dstlen);
            if (ret == MiniLZOError.OK)
            {
                Debug.LogFormat("Compress Sucess from {0} bytes to {1} bytes.", input.Length, dstlen);
                // Decompresses back over input and reuses length for the out count, which is
                // logged but not compared with the original size.
                ret = Decompress(dst, dstlen, input, out length);
                if (ret == MiniLZOError.OK)
                {
                    Debug.LogFormat("Decompress Sucess from {0} bytes to {1} bytes.", dstlen, length);
                    Debug.LogFormat("minilzo test pass!!");
                    return ret;
                }
                Debug.LogErrorFormat("Decompress Failed!!!Result is {0}.", ret);
                return ret;
            }
            Debug.LogErrorFormat("Compress Failed!!!Result is {0}.", ret);
            return ret;
        }

        /// <summary>
        /// C# wrapper around the minilzo lzo1x_1_compress function.
        /// </summary>
		public static MiniLZOError Compress(byte[] src, int srcLen, byte[] dst, out int dstLen)
        {
            // Wraps only the first srcLen bytes of src, while the whole of dst is offered as
            // capacity.
            return Compress(new ArraySegment<byte>(src, 0, srcLen), new ArraySegment<byte>(dst), out dstLen);
        }

        /// <summary>
        /// C# wrapper around the minilzo lzo1x_1_compress function.
        /// </summary>
		public static MiniLZOError Compress(ArraySegment<byte> src, byte[] dst, out int dstLen)
        {
            return Compress(src, new ArraySegment<byte>(dst), out dstLen);
        }

        /// <summary>
        /// C# wrapper around the minilzo lzo1x_1_compress function.
        /// </summary>
        public static MiniLZOError Compress(ArraySegment<byte> src, ArraySegment<byte> dst, out int dstLen)
        {
            // Starts at the destination capacity and is passed by reference so native code can
            // replace it with the byte count actually written.
            var dstLenUint = (UIntPtr)(uint)dst.Count;
            var ret = MiniLZOError.OK;
            // Locking serialises compressions because they all share s_wrkmem; two native calls
            // writing it at once would corrupt each other's state.
            lock (s_wrkmem)
            {
                // The using blocks dispose in reverse order after the native call, unpinning all
                // three arrays even if the call throws.
                using (var src_hnd = new ArraySegmentPtr(src))
                using (var dst_hnd = new ArraySegmentPtr(dst))
                using (var wrkmem_hnd = new ArraySegmentPtr(new ArraySegment<byte>(s_wrkmem)))
                {
                    ret = (MiniLZOError)lzo1x_1_compress(
                        src_hnd, (UIntPtr)(uint)src.Count,
                        dst_hnd, ref dstLenUint, wrkmem_hnd);
                }
            }
            // Set whether or not ret is OK, so dstLen means the written length only when ret is
            // OK.
            dstLen = (int)(uint)dstLenUint;
            return ret;
        }

        /// <summary>
        /// C# wrapper around the minilzo lzo1x_decompress function.
        /// </summary>
		public static MiniLZOError Decompress(byte[] src, int srcLen, byte[] dst, out int dstLen)
        {
            // Same slicing as Compress: the first srcLen bytes of src, and the whole of dst as
            // capacity.
            return Decompress(new ArraySegment<byte>(src, 0, srcLen), new ArraySegment<byte>(dst), out dstLen);
        }

        /// <summary>
        /// C# wrapper around the minilzo lzo1x_decompress function.
        /// </summary>
		public static MiniLZOError Decompress(ArraySegment<byte> src, byte[] dst, out int dstLen)
        {
            return Decompress(src, new ArraySegment<byte>(dst), out dstLen);
        }

        /// <summary>
        /// C# wrapper around the minilzo lzo1x_decompress function.
        /// </summary>
        /// <param name="src">Source data and length</param>
        /// <param name="dst">Dest data and length</param>
        /// <param name="dstLen">Decompressed length</param>
        /// <returns>Result</returns>
        public static MiniLZOError Decompress(ArraySegment<byte> src, ArraySegment<byte> dst, out int dstLen)
        {
            var dstLenUint = (UIntPtr)(uint)dst.Count;
            var ret = MiniLZOError.OK;
            // No lock and no work buffer here: decompression receives IntPtr.Zero for wrkmem, so
            // concurrent calls share no state.
            using (var src_hnd = new ArraySegmentPtr(src))
            using (var dst_hnd = new ArraySegmentPtr(dst))
            {
                ret = (MiniLZOError)lzo1x_decompress(
                    src_hnd, (UIntPtr)(uint)src.Count,
                    dst_hnd, ref dstLenUint, IntPtr.Zero);
            }
            dstLen = (int)(uint)dstLenUint;
            return ret;
        }

        /// <summary>
        /// C# wrapper around the minilzo lzo1x_decompress_safe function.
        /// </summary>
		public static MiniLZOError DecompressSafe(byte[] src, int srcLen, byte[] dst, out int dstLen)
        {
            // Same slicing as the other array overloads; only srcLen bytes of src are read.
            return DecompressSafe(new ArraySegment<byte>(src, 0, srcLen), new ArraySegment<byte>(dst), out dstLen);
        }

        /// <summary>
        /// C# wrapper around the minilzo lzo1x_decompress_safe function.
        /// </summary>
		public static MiniLZOError DecompressSafe(ArraySegment<byte> src, byte[] dst, out int dstLen)
        {
            return DecompressSafe(src, new ArraySegment<byte>(dst), out dstLen);
        }

        /// <summary>
        /// C# wrapper around the minilzo lzo1x_decompress_safe function.
        /// </summary>
        public static MiniLZOError DecompressSafe(ArraySegment<byte> src, ArraySegment<byte> dst, out int dstLen)
        {
            var dstLenUint = (UIntPtr)(uint)dst.Count;
            var ret = MiniLZOError.OK;
            using (var src_hnd = new ArraySegmentPtr(src))
            using (var dst_hnd = new ArraySegmentPtr(dst))
            {
                // Unlike Decompress, this native routine checks reads and writes against src.Count
                // and the capacity held in dstLenUint.
                ret = (MiniLZOError)lzo1x_decompress_safe(
                    src_hnd, (UIntPtr)(uint)src.Count,
                    dst_hnd, ref dstLenUint, IntPtr.Zero);
            }
            dstLen = (int)(uint)dstLenUint;
            return ret;
        }
    }
}
