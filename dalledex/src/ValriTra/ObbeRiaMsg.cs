/*
 * Sequential-layout structs describe fingerprint and iris images so they can cross a native
 * interop boundary, with pixel data reached through an IntPtr.
 */
using System;
using System.Runtime.InteropServices;

namespace ValriTra
{
    /// <summary>
    /// The byte backing keeps this field one byte wide inside FingerprintImage, so the struct
    /// layout stays fixed.
    /// </summary>
    public enum Compression : byte
    {
        Uncompressed         = 0,
        UncompressedPacked   = 1,
        Wsq                  = 2,
        Jpeg                 = 3,
        Jpeg2K               = 4,
        Png                  = 5,
    }

    /// <summary>
    /// Sequential layout fixes memory order to declaration order, so reordering or retyping fields
    /// changes what native code reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FingerprintImage
    {
        /// <summary>
        /// A raw pointer only. Nothing in this struct allocates or frees the memory behind it.
        /// </summary>
        public IntPtr pixels;
        public int Width;
        public int Height;
        public int ImageLength;
        public Compression Compression;
        public byte Quality;
        public byte FingerPosition;
    };

    [StructLayout(LayoutKind.Sequential)]
    public struct IrisImage
    {
        public IntPtr pixels;
        public int Width;
        public int Height;
        public int ImageLength;
        public ushort ImageFormat;
        public short Rotation;
        public ushort ExpectedIrisDiameter;
        public byte Eye;
        public byte Quality;
        public byte BppPerColor;
    };
}
