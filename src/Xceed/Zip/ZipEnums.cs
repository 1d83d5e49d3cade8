using System;

namespace Xceed.Zip
{
    /// <summary>
    /// The compression method field of the local and central headers.
    /// </summary>
    internal enum ZipCompressionMethod : ushort
    {
        Stored = 0,
        Deflated = 8,
        Deflated64 = 9,
        BZip2 = 12,
        LZMA = 14,
        // No published id: a value that no other method uses.
        BWT = 21,
        WinZipAes = 99,
        Unknown = 0xFFFF
    }

    [Flags]
    internal enum ZipGeneralBitFlags : ushort
    {
        NormalCompLevel = 0x0000,
        Encrypted = 0x0001,
        // For LZMA, bit 1 tells that the data ends with an end of stream marker.
        LZMAMarkerUsed = 0x0002,
        LowestCompLevel = 0x0002,
        LowCompLevel = 0x0004,
        // Both level bits: also the mask of bits 1 and 2.
        MaxCompLevel = 0x0006,
        DescriptorHeader = 0x0008,
        LanguageEncoding = 0x0800
    }

    internal enum ZipVersionField : ushort
    {
        VerRecent = 20,
        VerDeflate64 = 21,
        VerZip64 = 45,
        VerBZip2 = 46,
        VerLanguageEncoding = 63
    }

    [Flags]
    internal enum ZipInternalFlags : ushort
    {
        Text = 0x0001
    }

    [Flags]
    internal enum ZipDOSAttributes : uint
    {
        Normal = 0x00,
        ReadOnly = 0x01,
        Hidden = 0x02,
        System = 0x04,
        Directory = 0x10,
        Archive = 0x20,
        Compressed = 0x800
    }

    internal enum EncryptionMethod
    {
        Compatible,
        WinZipAes
    }
}
