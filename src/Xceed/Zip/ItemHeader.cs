/*
 * Holds the fields of one ZIP entry header and converts them to and from the binary central
 * directory header, local file header and data descriptor. Reading goes through ReadCentralHeader
 * or ReadLocalHeader, which decode the fixed fields, decode the name and comment with
 * GetEffectiveTextEncoding, and hand the extra field to ReadExtraHeaders. Writing goes the other
 * way through WriteCentralHeader, WriteLocalHeader and WriteExtraHeaders, each returning a byte
 * array built in a MemoryStream. A TransientData instance is created per call to carry raw name
 * and comment bytes between the header code and the extra headers. WriteLocalHeader stores
 * recomputed flags and version fields, so a central header written after it carries the same
 * values.
 */
using System;
using System.IO;
using System.Text;
using Xceed.Compression;
using Xceed.Utils.Dates;

namespace Xceed.Zip
{
    internal class ItemHeader
    {
        // Constructors

        public ItemHeader()
            : this( string.Empty )
        {
        }

        /// <summary>
        /// Uses no extra headers from the caller; the chained constructor then creates an empty
        /// list.
        /// </summary>
        public ItemHeader( string filename )
            : this( filename, null )
        {
        }

        /// <summary>
        /// filename must not be null, because EndsWith is called on it. A name ending in the
        /// platform directory separator marks the entry as a folder through the directory bit of
        /// the external attributes.
        /// </summary>
        public ItemHeader( string filename, ExtraHeaderList extraHeaders )
        {
            // Ensures m_extraHeaders is never null, so ExtraHeaders, ReadExtraHeaders and
            // WriteExtraHeaders can use the list without checks.
            if( extraHeaders == null )
            {
                extraHeaders = new ExtraHeaderList();
            }

            m_extraHeaders = extraHeaders;
            m_fileName = filename;
            // Runs after m_fileName is assigned and writes into m_externalFileAttribs. For
            // example, on Windows "docs\" sets the directory bit while "docs\a.txt" leaves it
            // clear.
            this.IsFolder = filename.EndsWith( System.IO.Path.DirectorySeparatorChar.ToString() );
        }

        // Properties

        public ZipVersionField VersionMadeBy
        {
            get
            {
                return m_versionMadeBy;
            }

            set
            {
                m_versionMadeBy = value;
            }
        }

        public ZipVersionField VersionNeeded
        {
            get
            {
                return m_versionNeeded;
            }

            set
            {
                m_versionNeeded = value;
            }
        }

        public ZipGeneralBitFlags GeneralBitFlags
        {
            get
            {
                return m_generalBitFlags;
            }

            set
            {
                m_generalBitFlags = value;
            }
        }

        public ZipCompressionMethod CompressionMethod
        {
            get
            {
                return m_compressionMethod;
            }

            set
            {
                m_compressionMethod = value;
            }
        }

        public CompressionLevel CompressionLevel
        {
            get
            {
                return m_compressionLevel;
            }

            set
            {
                m_compressionLevel = value;
            }
        }

        public ZipInternalFlags InternalFileAttribs
        {
            get
            {
                return m_internalFileAttribs;
            }

            set
            {
                m_internalFileAttribs = value;
            }
        }

        public ZipDOSAttributes ExternalFileAttribs
        {
            get
            {
                return m_externalFileAttribs;
            }

            set
            {
                m_externalFileAttribs = value;
            }
        }

        /// <summary>
        /// The three date setters silently ignore the new value while CanChangeDates is false, so a
        /// caller that clears that flag freezes all three dates.
        /// </summary>
        public DateTime LastModifiedDateTime
        {
            get
            {
                return m_lastModifiedDateTime;
            }

            set
            {
                if( this.CanChangeDates )
                {
                    m_lastModifiedDateTime = value;
                }
            }
        }

        public DateTime LastAccessedDateTime
        {
            get
            {
                return m_lastAccessedDateTime;
            }

            set
            {
                if( this.CanChangeDates )
                {
                    m_lastAccessedDateTime = value;
                }
            }
        }

        public DateTime CreationDateTime
        {
            get
            {
                return m_creationDateTime;
            }

            set
            {
                if( this.CanChangeDates )
                {
                    m_creationDateTime = value;
                }
            }
        }

        /// <summary>
        /// Gates the setters of LastModifiedDateTime, LastAccessedDateTime and CreationDateTime.
        /// ReadExtraHeaders sets it to true before parsing and again when it finishes, whether or
        /// not the parsing throws.
        /// </summary>
        public bool CanChangeDates
        {
            get
            {
                return m_canChangeDates;
            }

            set
            {
                m_canChangeDates = value;
            }
        }

        /// <summary>
        /// When true, ReadLocalHeader stores the local header values instead of comparing them,
        /// ReadExtraHeaders keeps every header it reads, and the local header and descriptor are
        /// written with ZIP64 versions and 64-bit descriptor sizes.
        /// </summary>
        public bool Streaming
        {
            get
            {
                return m_streaming;
            }

            set
            {
                m_streaming = value;
            }
        }

        /// <summary>
        /// Besides its own getter and setter, ReadDescriptorHeader consults this flag to decide
        /// whether the descriptor sizes are 8 bytes each.
        /// </summary>
        public bool HasZip64ExtraHeader
        {
            get
            {
                return m_zip64;
            }

            set
            {
                m_zip64 = value;
            }
        }

        public uint Crc32
        {
            get
            {
                return m_crc32;
            }

            set
            {
                m_crc32 = value;
            }
        }

        /// <summary>
        /// Both sizes are kept as 64-bit values. The writers clamp them to 32 bits with SafeUInt32,
        /// and the descriptor switches to 64-bit fields when either size reaches uint.MaxValue.
        /// </summary>
        public long CompressedSize
        {
            get
            {
                return m_compressedSize;
            }

            set
            {
                m_compressedSize = value;
            }
        }

        public long UncompressedSize
        {
            get
            {
                return m_uncompressedSize;
            }

            set
            {
                m_uncompressedSize = value;
            }
        }

        /// <summary>
        /// Written to the central header through SafeUInt16, so disk numbers above 65535 are stored
        /// as 65535.
        /// </summary>
        public uint LocalHeaderDisk
        {
            get
            {
                return m_diskNumberStart;
            }

            set
            {
                m_diskNumberStart = value;
            }
        }

        public long LocalHeaderOffset
        {
            get
            {
                return m_localHeaderOffset;
            }

            set
            {
                m_localHeaderOffset = value;
            }
        }

        public string FileName
        {
            get
            {
                return m_fileName;
            }

            set
            {
                m_fileName = value;
            }
        }

        /// <summary>
        /// Read-only; the list instance is fixed by the constructor and is only cleared and
        /// refilled by the read methods.
        /// </summary>
        public ExtraHeaderList ExtraHeaders
        {
            get
            {
                return m_extraHeaders;
            }
        }

        public string FileComment
        {
            get
            {
                return m_fileComment;
            }

            set
            {
                m_fileComment = value;
            }
        }

        /// <summary>
        /// Encrypted, HasDescriptorHeader and LanguageEncoding are views over single bits of
        /// GeneralBitFlags, so setting one of them changes only that bit and leaves the others as
        /// they were.
        /// </summary>
        public bool Encrypted
        {
            get
            {
                //check bit 0
                return ( ( m_generalBitFlags & ZipGeneralBitFlags.Encrypted ) != 0 );
            }

            set
            {
                if( value )
                {
                    m_generalBitFlags |= ZipGeneralBitFlags.Encrypted;
                }
                else
                {
                    m_generalBitFlags &= ~ZipGeneralBitFlags.Encrypted;
                }
            }
        }

        public bool HasDescriptorHeader
        {
            get
            {
                // check bit 3
                return ( ( m_generalBitFlags & ZipGeneralBitFlags.DescriptorHeader ) != 0 );
            }

            set
            {
                if( value )
                {
                    m_generalBitFlags |= ZipGeneralBitFlags.DescriptorHeader;
                }
                else
                {
                    m_generalBitFlags &= ~ZipGeneralBitFlags.DescriptorHeader;
                }
            }
        }

        /// <summary>
        /// This bit selects UTF-8 in GetEffectiveTextEncoding; when it is clear, names and comments
        /// use the OEM encoding.
        /// </summary>
        public bool LanguageEncoding
        {
            get
            {
                //check bit 11
                return ( ( m_generalBitFlags & ZipGeneralBitFlags.LanguageEncoding ) != 0 );
            }

            set
            {
                if( value )
                {
                    m_generalBitFlags |= ZipGeneralBitFlags.LanguageEncoding;
                }
                else
                {
                    m_generalBitFlags &= ~ZipGeneralBitFlags.LanguageEncoding;
                }
            }
        }

        /// <summary>
        /// Maps to the text bit of the internal attributes written in the central header.
        /// </summary>
        public bool IsTextFile
        {
            get
            {
                //check bit 0
                return ( ( m_internalFileAttribs & ZipInternalFlags.Text ) != 0 );
            }

            set
            {
                if( value )
                {
                    m_internalFileAttribs |= ZipInternalFlags.Text;
                }
                else
                {
                    m_internalFileAttribs &= ~ZipInternalFlags.Text;
                }
            }
        }

        /// <summary>
        /// Used by the constructor and by both header readers. It only touches the directory bit,
        /// so the other DOS and Unix attribute bits are kept.
        /// </summary>
        public bool IsFolder
        {
            get
            {
                return ( ( m_externalFileAttribs & ZipDOSAttributes.Directory ) != 0 );
            }

            set
            {
                if( value )
                {
                    m_externalFileAttribs = m_externalFileAttribs | ZipDOSAttributes.Directory;
                }
                else
                {
                    m_externalFileAttribs = m_externalFileAttribs & ~ZipDOSAttributes.Directory;
                }
            }
        }

        /// <summary>
        /// Converts between the DOS attribute word of the ZIP entry and System.IO.FileAttributes,
        /// one flag at a time. Only ReadOnly, Hidden, System, Directory, Archive and Compressed are
        /// mapped; other bits on either side are dropped.
        /// </summary>
        public FileAttributes FileAttributes
        {
            get
            {
                // Starts from an empty set and adds each mapped flag whose DOS bit is set.
                FileAttributes result = ( FileAttributes )0;

                if( ( m_externalFileAttribs & ZipDOSAttributes.ReadOnly ) != 0 )
                    result |= System.IO.FileAttributes.ReadOnly;

                if( ( m_externalFileAttribs & ZipDOSAttributes.Hidden ) != 0 )
                    result |= System.IO.FileAttributes.Hidden;

                if( ( m_externalFileAttribs & ZipDOSAttributes.System ) != 0 )
                    result |= System.IO.FileAttributes.System;

                if( ( m_externalFileAttribs & ZipDOSAttributes.Directory ) != 0 )
                    result |= System.IO.FileAttributes.Directory;

                if( ( m_externalFileAttribs & ZipDOSAttributes.Archive ) != 0 )
                    result |= System.IO.FileAttributes.Archive;

                if( ( m_externalFileAttribs & ZipDOSAttributes.Compressed ) != 0 )
                    result |= System.IO.FileAttributes.Compressed;

                // FileAttributes.Normal is only meaningful when no other flag is set, so it is
                // returned alone when none of the mapped bits were found.
                if( ( int )result == 0 )
                    return System.IO.FileAttributes.Normal;

                return result;
            }

            set
            {
                // The new DOS attributes are built in a separate variable so the existing word can
                // be merged with them afterwards.
                ZipDOSAttributes attributes = ZipDOSAttributes.Normal;

                if( ( value & System.IO.FileAttributes.ReadOnly ) != 0 )
                    attributes = attributes | ZipDOSAttributes.ReadOnly;

                if( ( value & System.IO.FileAttributes.Hidden ) != 0 )
                    attributes = attributes | ZipDOSAttributes.Hidden;

                if( ( value & System.IO.FileAttributes.System ) != 0 )
                    attributes = attributes | ZipDOSAttributes.System;

                if( ( value & System.IO.FileAttributes.Directory ) != 0 )
                    attributes = attributes | ZipDOSAttributes.Directory;

                if( ( value & System.IO.FileAttributes.Archive ) != 0 )
                    attributes = attributes | ZipDOSAttributes.Archive;

                if( ( value & System.IO.FileAttributes.Compressed ) != 0 )
                    attributes = attributes | ZipDOSAttributes.Compressed;

                // keep only the high (Unix) word
                m_externalFileAttribs &= ( ZipDOSAttributes )0xFFFF0000u;
                // The mask clears the low 16 bits before the new DOS attributes are ORed in. For
                // example, an existing word with Unix permissions in its high half plus ReadOnly
                // keeps those permissions when the value is set to Hidden, but loses ReadOnly.
                m_externalFileAttribs |= attributes;
            }
        }

        /// <summary>
        /// Computes the DOS time half of LastModifiedDateTime on every call; the date half is
        /// discarded.
        /// </summary>
        public ushort EncryptionKey
        {
            get
            {
                ushort date = 0;
                ushort time = 0;
                Dates.ToDosDateTime( this.m_lastModifiedDateTime, out date, out time );
                return time;
            }
        }

        /// <summary>
        /// Zero stands for "not set". The getter then tries to derive the DOS time from
        /// LastModifiedDateTime and caches it. If conversion throws, 0 is returned and the next
        /// call tries again. A stored DOS time that is really 0 (midnight) also counts as unset.
        /// </summary>
        public ushort OriginalEncryptionKey
        {
            get
            {
                if( m_originalLastModFileTime == 0 )
                {
                    DateTime lastModDateTime = this.LastModifiedDateTime;
                    try
                    {
                        ushort time = 0;
                        ushort date = 0;
                        Dates.ToDosDateTime( lastModDateTime, out date, out time );
                        // Caching here means later changes to LastModifiedDateTime no longer alter
                        // this value, and both header writers use it in place of the real time for
                        // Compatible encryption.
                        m_originalLastModFileTime = time;
                    }
                    catch( Exception )
                    {
                    }
                }
                return m_originalLastModFileTime;
            }

            set
            {
                m_originalLastModFileTime = value;
            }
        }

        public EncryptionMethod EncryptionMethod
        {
            get
            {
                return m_encryptionMethod;
            }

            set
            {
                m_encryptionMethod = value;
            }
        }

        public int EncryptionStrength
        {
            get
            {
                return m_encryptionStrength;
            }

            set
            {
                m_encryptionStrength = value;
            }
        }

        public short EncryptionVendorVersion
        {
            get
            {
                return m_encryptionVendorVersion;
            }

            set
            {
                m_encryptionVendorVersion = value;
            }
        }

        /// <summary>
        /// When true, GetEffectiveTextEncoding picks UTF-8 only for text that contains a character
        /// at or above 128 and falls back to OEM otherwise. The writers only scan for such
        /// characters while this flag is set.
        /// </summary>
        public bool UnicodeOnNonASCIIOnly
        {
            get
            {
                return m_unicodeOnNonASCIIOnly;
            }

            set
            {
                m_unicodeOnNonASCIIOnly = value;
            }
        }

        /// <summary>
        /// The getter tests one bit (bit 1 per the comment). The setter first clears every bit
        /// covered by MaxCompLevel, which are the same bits Deflate uses for the compression level,
        /// so the two meanings cannot coexist.
        /// </summary>
        public bool UsesLZMAEndOfStreamMarker
        {
            get
            {
                //check bit 1
                return ( ( this.m_generalBitFlags & ZipGeneralBitFlags.LZMAMarkerUsed ) != 0 );
            }

            set
            {
                //make sure bits 1 and 2 are unset, then
                //set bit 1 if value is true
                m_generalBitFlags &= ~ZipGeneralBitFlags.MaxCompLevel;
                // When value is false the setter leaves both bits cleared rather than restoring an
                // earlier level.
                if( value )
                {
                    m_generalBitFlags |= ZipGeneralBitFlags.LZMAMarkerUsed;
                }
            }
        }

        // Methods

        public static string FixFilename( string filename )
        {
            // Turns a stored ZIP name into the internal form: separators become the platform
            // separator and one separator is prefixed. On Windows "a/b.txt" becomes "\a\b.txt". A
            // name that is already rooted, such as "/a", gets "\." in front, giving "\.\a", so
            // UnfixFilename can strip one character without making the name relative.
            filename = filename.Replace( '/', System.IO.Path.DirectorySeparatorChar );

            if( filename.StartsWith( System.IO.Path.DirectorySeparatorChar.ToString() ) )
            {
                return ( System.IO.Path.DirectorySeparatorChar.ToString() + "." + filename );
            }
            else
            {
                return ( System.IO.Path.DirectorySeparatorChar.ToString() + filename );
            }
        }

        /// <summary>
        /// Reverses FixFilename: strips one leading separator and turns platform separators into
        /// "/". "\a\b.txt" becomes "a/b.txt" and "\.\a" becomes "./a". A name without a leading
        /// separator is only converted.
        /// </summary>
        public static string UnfixFilename( string filename )
        {
            if( filename.StartsWith( System.IO.Path.DirectorySeparatorChar.ToString() ) )
            {
                return filename.Substring( 1 ).Replace( System.IO.Path.DirectorySeparatorChar, '/' );
            }
            else
            {
                return filename.Replace( System.IO.Path.DirectorySeparatorChar, '/' );
            }
        }

        /// <summary>
        /// The SafeUInt32 and SafeUInt16 overloads clamp instead of wrapping. For example, a size
        /// of 5,000,000,000 becomes 4,294,967,295 (uint.MaxValue), the ZIP64 placeholder that
        /// ReadLocalHeader skips when it compares sizes.
        /// </summary>
        public static uint SafeUInt32( long value )
        {
            if( value > uint.MaxValue )
                return uint.MaxValue;
            return ( uint )value;
        }

        public static uint SafeUInt32( ulong value )
        {
            if( value > uint.MaxValue )
                return uint.MaxValue;
            return ( uint )value;
        }

        public static ushort SafeUInt16( long value )
        {
            if( value > ushort.MaxValue )
                return ushort.MaxValue;
            return ( ushort )value;
        }

        public static ushort SafeUInt16( ulong value )
        {
            if( value > ushort.MaxValue )
                return ushort.MaxValue;
            return ( ushort )value;
        }

        public static ushort SafeUInt16( uint value )
        {
            if( value > ushort.MaxValue )
                return ushort.MaxValue;
            return ( ushort )value;
        }

        /// <summary>
        /// Derives the level from the method and the level bits of the flags. Stored gives None,
        /// and methods other than Deflated and Deflated64 give Normal. For the two Deflate methods,
        /// the masked bits select the level, and any combination without its own case gives Normal.
        /// </summary>
        public static CompressionLevel ToCompressionLevel( ZipCompressionMethod compressionMethod,
            ZipGeneralBitFlags generalBitFlags )
        {
            CompressionLevel result;

            if( compressionMethod == ZipCompressionMethod.Stored )
            {
                result = CompressionLevel.None;
            }
            else
                if( ( compressionMethod == ZipCompressionMethod.Deflated )
                    || ( compressionMethod == ZipCompressionMethod.Deflated64 ) )
                {
                    // Masking with MaxCompLevel isolates the level bits, so the cases compare
                    // against the full set of level bits and not against single flags.
                    switch( generalBitFlags & ZipGeneralBitFlags.MaxCompLevel )
                    {
                        case ZipGeneralBitFlags.LowestCompLevel:
                            result = CompressionLevel.Lowest;
                            break;
                        case ZipGeneralBitFlags.LowCompLevel:
                            result = CompressionLevel.Lowest;
                            break;
                        case ZipGeneralBitFlags.MaxCompLevel:
                            result = CompressionLevel.Highest;
                            break;
                        default:
                            result = CompressionLevel.Normal;
                            break;
                    }
                }
                else
                {
                    result = CompressionLevel.Normal;
                }

            return result;

        }

        /// <summary>
        /// For Deflated or Deflated64, returns only the level bits chosen from the numeric level;
        /// every other flag is dropped from the result. For other methods the input flags come back
        /// unchanged. WriteLocalHeader ORs the result back into the existing flags with the level
        /// bits cleared.
        /// </summary>
        public static ZipGeneralBitFlags ToZipGeneralBitFlags( ZipGeneralBitFlags generalBitFlags,
            CompressionLevel compressionLevel, ZipCompressionMethod compressionMethod )
        {
            if( ( compressionMethod == ZipCompressionMethod.Deflated )
                || ( compressionMethod == ZipCompressionMethod.Deflated64 ) )
            {
                // The cleared value is overwritten by every branch below, so the input flags never
                // reach the result for the Deflate methods.
                generalBitFlags = generalBitFlags & ~( ZipGeneralBitFlags.MaxCompLevel );

                // The numeric level is bucketed: 9 and above gives MaxCompLevel, 6 to 8 gives
                // NormalCompLevel, 2 to 5 gives LowCompLevel, and 1 or less, including 0, gives
                // LowestCompLevel. For example, level 4 yields LowCompLevel.
                if( ( int )compressionLevel >= 9 )
                {
                    generalBitFlags = ZipGeneralBitFlags.MaxCompLevel;
                }
                else if( ( ( int )compressionLevel < 9 ) && ( ( int )compressionLevel >= 6 ) )
                {
                    generalBitFlags = ZipGeneralBitFlags.NormalCompLevel;
                }
                else if( ( ( int )compressionLevel < 6 ) && ( ( int )compressionLevel > 1 ) )
                {
                    generalBitFlags = ZipGeneralBitFlags.LowCompLevel;
                }
                else
                {
                    generalBitFlags = ZipGeneralBitFlags.LowestCompLevel;
                }
            }

            return generalBitFlags;
        }

        /// <summary>
        /// Expects the reader to be positioned just after the central header signature, because the
        /// first field read is the version made by. It fills the properties from the fixed fields,
        /// decodes the name, parses the extra field and resolves the comment. It returns the fixed
        /// size plus the name and extra-field lengths.
        /// </summary>
        public long ReadCentralHeader( BinaryReader reader, ExtraHeaderList availableExtraHeaders )
        {
            if ( reader == null )
            {
                throw new ArgumentNullException( "reader" );
            }

            // 42 counts the fixed fields read below, without the 4-byte signature: six 2-byte
            // fields, three 4-byte fields, five 2-byte fields and two 4-byte fields.
            long headerSize = 42; // size of header without the variable length fields

            this.VersionMadeBy = ( ZipVersionField )reader.ReadUInt16();
            this.VersionNeeded = ( ZipVersionField )reader.ReadUInt16();
            this.GeneralBitFlags = ( ZipGeneralBitFlags )reader.ReadUInt16();
            this.CompressionMethod = ( ZipCompressionMethod )reader.ReadUInt16();
            // The level is derived from the method and flags just read, since the central header
            // has no level field of its own.
            this.CompressionLevel = ItemHeader.ToCompressionLevel( this.m_compressionMethod, this.m_generalBitFlags );

            // read the ZIP dos date time
            ushort time = reader.ReadUInt16();
            ushort date = reader.ReadUInt16();

            // An invalid DOS date makes the conversion throw. The exception is swallowed and
            // LastModifiedDateTime keeps its previous value, so a bad date does not stop the
            // archive from being read.
            try
            {
                this.LastModifiedDateTime = Dates.FromDosDateTime( date, time );
            }
            catch
            {
                // This avoids getting an exception if the date and time are incorrect. We do not care about the value
            }

            this.Crc32 = reader.ReadUInt32();
            this.CompressedSize = reader.ReadUInt32();
            this.UncompressedSize = reader.ReadUInt32();

            // read the remaining header
            ushort fileNameLength = reader.ReadUInt16();
            ushort extraFieldLength = reader.ReadUInt16();
            ushort fileCommentLength = reader.ReadUInt16();
            // For example, a 10-byte name and a 20-byte extra field give 42 + 30 = 72. The comment
            // length is read but not added.
            headerSize += ( fileNameLength + extraFieldLength ); // add the variable length fields

            this.LocalHeaderDisk = reader.ReadUInt16();
            this.InternalFileAttribs = ( ZipInternalFlags )reader.ReadUInt16();
            this.ExternalFileAttribs = ( ZipDOSAttributes )reader.ReadUInt32();
            this.LocalHeaderOffset = reader.ReadUInt32();

            // read the variable size fields

            // read the file name
            TransientData textData = new TransientData();

            // Passing true means that when the language-encoding bit is set, the name and comment
            // are always decoded as UTF-8. Without that bit they are decoded as OEM.
            Encoding textEncoding = this.GetEffectiveTextEncoding( true );

            if( fileNameLength == 0 )
            {
                this.FileName = string.Empty;
            }
            else
            {
                byte[] rawFileName = reader.ReadBytes( fileNameLength );
                textData.RawFileName = rawFileName;

                if( rawFileName.Length != fileNameLength )
                {
                    throw new EndOfStreamException( "Unexpected end of stream while reading a central header from a zip file." );
                }

                string fileName = textEncoding.GetString( rawFileName, 0, rawFileName.Length );

                fileName = fileName.Replace( '/', System.IO.Path.DirectorySeparatorChar );
                // Converts to the internal rooted form. The folder check then looks at the fixed
                // name, so a stored "dir/" marks the entry as a folder.
                fileName = ItemHeader.FixFilename( fileName );

                if( fileName.EndsWith( System.IO.Path.DirectorySeparatorChar.ToString() ) )
                    this.IsFolder = true;

                this.FileName = fileName;
            }

            // The comment is cleared before the extra field is parsed, so the empty check below
            // can tell whether an extra header supplied a comment.
            this.FileComment = string.Empty;

            // Clearing keeps a re-read from piling onto headers kept by an earlier read of this
            // instance.
            this.ExtraHeaders.Clear();

            // read the extra field
            if( extraFieldLength > 0 )
            {
                byte[] extraField = reader.ReadBytes( extraFieldLength );

                if( extraField.Length != extraFieldLength )
                {
                    throw new EndOfStreamException( "Unexpected end of stream while reading a central header from a zip file." );
                }

                // Runs after the name bytes are stored in textData, so extra headers can see the
                // raw name while they are read.
                this.ReadExtraHeaders( availableExtraHeaders, extraField, true, textData );
            }

            if( fileCommentLength != 0 )
            {
                byte[] comment = reader.ReadBytes( fileCommentLength );
                textData.RawFileComment = comment;

                if( comment.Length != fileCommentLength )
                {
                    throw new EndOfStreamException( "Unexpected end of stream while reading a central header from a zip file." );
                }

                // With no comment from an extra header, the raw comment bytes are decoded with the
                // same encoding as the name.
                if( string.IsNullOrEmpty( this.FileComment ) )
                {
                    this.FileComment = textEncoding.GetString( comment, 0, comment.Length );
                }
                else
                {
                    // A CRC of 0 is treated as "no CRC available", and the comment from the extra
                    // header is then kept without checking.
                    if( textData.FileCommentCrc32 != 0 )
                    {
                        uint caculatedCrc32 = ( uint )Xceed.Utils.Streams.ChecksumStream.CalculateCrc32( textData.RawFileComment, 0, textData.RawFileComment.Length, 0 );

                        // check that the raw file comment corresponds to the crc32 stored
                        // if not, that means the fallback mechanism was used, and what
                        // was stored in the FileComment extra header is not valid.
                        if( caculatedCrc32 != textData.FileCommentCrc32 )
                        {
                            this.FileComment = textEncoding.GetString( comment, 0, comment.Length );
                        }
                    }
                }
            }

            // The raw DOS time is stored after the extra headers are read, so
            // OriginalEncryptionKey returns the on-disk time even if an extra header changed
            // LastModifiedDateTime.
            m_originalLastModFileTime = time;

            return headerSize;
        }

        /// <summary>
        /// Builds a complete central header, signature included, from the current properties. The
        /// name and comment are encoded first because the extra headers are written from textData,
        /// and their total length must be known before the fixed length fields are written.
        /// </summary>
        public byte[] WriteCentralHeader( ExtraHeaderList availableExtraHeaders )
        {
            TransientData textData = new TransientData();

            // prepare string to encode
            string fileName = ItemHeader.UnfixFilename( this.FileName );

            // The name is converted back to the stored form first. For example, "\a\b.txt" becomes
            // "a/b.txt" before it is encoded.
            textData.FileNameArray = fileName.ToCharArray();
            textData.FileCommentArray = this.FileComment.ToCharArray();

            // The scan only matters with UnicodeOnNonASCIIOnly set. Without it,
            // GetEffectiveTextEncoding ignores the non-ASCII result and picks UTF-8 whenever the
            // language-encoding bit is set.
            if( this.UnicodeOnNonASCIIOnly )
            {
                // check for non-ASCII characters
                foreach( char ch in textData.FileNameArray )
                {
                    if( ch >= 128 )
                    {
                        textData.FileNameContainsNonASCII = true;
                    }
                }

                foreach( char ch in textData.FileCommentArray )
                {
                    if( ch >= 128 )
                    {
                        textData.FileCommentContainsNonASCII = true;
                    }
                }
            }

            // Encode the strings
            Encoding textEncoding = this.GetEffectiveTextEncoding( textData.ContainsNonASCII() );

            // Name and comment share one encoding, chosen from whether either of them contains a
            // non-ASCII character.
            byte[] encodedFileName = textEncoding.GetBytes( textData.FileNameArray );
            textData.RawFileName = encodedFileName;

            byte[] encodedFileComment = textEncoding.GetBytes( textData.FileCommentArray );
            textData.RawFileComment = encodedFileComment;

            // The raw name and comment bytes are already in textData at this point, so extra
            // headers written here can use them.
            byte[] extraField = this.WriteExtraHeaders( availableExtraHeaders, true, textData );

            textData = null;

            // Write the zip header
            MemoryStream streamHeader = new MemoryStream();
            BinaryWriter binWriterHead = new BinaryWriter( streamHeader );
            try
            {
                binWriterHead.Write( CentralSignature );
                binWriterHead.Write( ( ushort )this.VersionMadeBy );
                binWriterHead.Write( ( ushort )this.VersionNeeded );
                binWriterHead.Write( ( ushort )this.GeneralBitFlags );

                // WinZip AES entries write the WinZipAes method code in place of the real
                // compression method; CompressionMethod itself is not changed.
                if( ( this.Encrypted ) &&
                    ( this.EncryptionMethod == EncryptionMethod.WinZipAes ) )
                {
                    binWriterHead.Write( ( ushort )ZipCompressionMethod.WinZipAes );
                }
                else
                {
                    binWriterHead.Write( ( ushort )this.CompressionMethod );
                }

                // write the ZIP dos date time
                ushort time = 0;
                ushort date = 0;

                Dates.ToDosDateTime( this.LastModifiedDateTime, out date, out time );
                // Only the time half is replaced; the date still comes from LastModifiedDateTime.
                // A cached time of 0 counts as unset and the real time is kept.
                if( ( this.Encrypted ) &&
                    ( this.EncryptionMethod == EncryptionMethod.Compatible ) &&
                    ( m_originalLastModFileTime != 0 ) )
                {
                    // Compatible mode should put the shim value in the
                    // header, not the date/time of the item.
                    time = m_originalLastModFileTime;
                }

                binWriterHead.Write( time );
                binWriterHead.Write( date );

                binWriterHead.Write( this.Crc32 );
                // Sizes and offset are clamped to 32 bits, so values of 4 GiB or more are written
                // as uint.MaxValue.
                binWriterHead.Write( ItemHeader.SafeUInt32( this.CompressedSize ) );
                binWriterHead.Write( ItemHeader.SafeUInt32( this.UncompressedSize ) );

                binWriterHead.Write( ( ushort )encodedFileName.Length );
                binWriterHead.Write( ( ushort )extraField.Length );
                binWriterHead.Write( ( ushort )encodedFileComment.Length );

                // The three lengths above are cast to ushort, so they must match the byte arrays
                // written below for the header to parse back.
                binWriterHead.Write( ItemHeader.SafeUInt16( this.LocalHeaderDisk ) );
                binWriterHead.Write( ( ushort )this.InternalFileAttribs );
                binWriterHead.Write( ( uint )this.ExternalFileAttribs );
                binWriterHead.Write( ItemHeader.SafeUInt32( this.LocalHeaderOffset ) );

                if( encodedFileName.Length > 0 )
                    binWriterHead.Write( encodedFileName );

                if( extraField.Length > 0 )
                    binWriterHead.Write( extraField );

                if( encodedFileComment.Length > 0 )
                    binWriterHead.Write( encodedFileComment );
            }
            finally
            {
                binWriterHead.Close();
            }

            return streamHeader.ToArray();
        }

        /// <summary>
        /// Convenience overload for callers that do not need the header size.
        /// </summary>
        public bool ReadLocalHeader( BinaryReader reader, ExtraHeaderList availableExtraHeaders )
        {
            int ignoredHeaderSize;
            return ReadLocalHeader( reader, availableExtraHeaders, out ignoredHeaderSize );
        }

        /// <summary>
        /// Expects the reader to be positioned just after the local header signature. In streaming
        /// mode the local fields become the properties. Otherwise they are checked against the
        /// values already read from the central header: true means they agree, false means a
        /// mismatch was found.
        /// </summary>
        public bool ReadLocalHeader( BinaryReader reader, ExtraHeaderList availableExtraHeaders, out int headerSize )
        {
            if( reader == null )
            {
                throw new ArgumentNullException( "reader" );
            }

            // In streaming mode the local header is the only source, so its values
            // are stored in the properties. Otherwise they are only compared with
            // the values already read from the central header.
            bool forceRead = this.Streaming;

            // 26 counts the fixed fields read below, without the signature: five 2-byte fields,
            // three 4-byte fields and two 2-byte length fields.
            headerSize = 26; // the size of the header without the variable length fields

            ZipVersionField verNeeded = ( ZipVersionField )reader.ReadUInt16();
            ZipGeneralBitFlags generalBitFlags = ( ZipGeneralBitFlags )reader.ReadUInt16();
            ZipCompressionMethod compressionMethod = ( ZipCompressionMethod )reader.ReadUInt16();

            // read the ZIP dos date time
            ushort time = reader.ReadUInt16();
            ushort date = reader.ReadUInt16();

            DateTime lastModDateTime = DateTime.MinValue;

            try
            {
                lastModDateTime = Dates.FromDosDateTime( date, time );
            }
            catch
            {
                // This avoids getting an exception if the date and time are incorrect. We do not care about the value
            }

            uint crc32 = reader.ReadUInt32();
            // since this function becomes also the function that reads a local header
            // within a ZIP64 entry, we need to be able to handle 64 bit for the compressed
            // and uncompressed sizes.
            long compressedSize = reader.ReadUInt32();
            long uncompressedSize = reader.ReadUInt32();

            // read the remaining header

            ushort fileNameLength = reader.ReadUInt16();
            ushort extraFieldLength = reader.ReadUInt16();
            headerSize += ( fileNameLength + extraFieldLength );

            // Properties are only overwritten in streaming mode. In the other mode the local
            // values are kept in locals for the comparison further down.
            if( forceRead )
            {
                this.VersionNeeded = verNeeded;
                this.GeneralBitFlags = generalBitFlags;
                this.CompressionMethod = compressionMethod;
                this.CompressionLevel = ItemHeader.ToCompressionLevel( compressionMethod, generalBitFlags );
                this.LastModifiedDateTime = lastModDateTime;
                this.Crc32 = crc32;
                this.CompressedSize = compressedSize;
                this.UncompressedSize = uncompressedSize;
            }

            // The name is decoded in both modes, but only stored when streaming. The raw bytes
            // still reach the extra headers through textData.
            TransientData textData = new TransientData();

            // read the file name
            if( fileNameLength > 0 )
            {
                byte[] rawFileName = reader.ReadBytes( fileNameLength );

                if( rawFileName.Length != fileNameLength )
                {
                    throw new EndOfStreamException( "Unexpected end of stream while reading a local header from a zip file." );
                }

                textData.RawFileName = rawFileName;

                Encoding textEncoding = this.GetEffectiveTextEncoding( true );

                string fileName = textEncoding.GetString( rawFileName, 0, rawFileName.Length );

                fileName = fileName.Replace( '/', System.IO.Path.DirectorySeparatorChar );

                // FixFilename and the folder check run only when the name is stored, just as in
                // ReadCentralHeader.
                if( forceRead )
                {
                    fileName = ItemHeader.FixFilename( fileName );

                    if( fileName.EndsWith( System.IO.Path.DirectorySeparatorChar.ToString() ) )
                        this.IsFolder = true;

                    this.FileName = fileName;
                }
            }

            // read the extra field
            if( extraFieldLength > 0 )
            {
                byte[] extraField = reader.ReadBytes( extraFieldLength );

                if( extraField.Length != extraFieldLength )
                {
                    throw new EndOfStreamException( "Unexpected end of stream while reading a local header from a zip file." );
                }

                // With fromCentralHeader false, ReadExtraHeaders first looks for a header already
                // in ExtraHeaders, so a header kept from the central directory is updated instead
                // of duplicated.
                this.ReadExtraHeaders( availableExtraHeaders, extraField, false, textData );
            }

            // This is a non-streaming archive and we are reading the local
            // header the second time, so we need to make sure that the values
            // between central header and local header are matching
            if( !forceRead )
            {
                // If the general flags values are different, keep the local file values
                // and report the mismatch.
                if( ( ( ushort )generalBitFlags & 0x1FFF ) !=
                     ( ( ushort )this.GeneralBitFlags & 0x1FFF ) )
                {
                    // The mask keeps bits 0 to 12. On a mismatch the local flags replace the
                    // central ones before false is returned, and the remaining checks are skipped.
                    this.GeneralBitFlags = generalBitFlags;
                    return false;
                }

                // A method of Unknown from the local header is accepted as matching any central
                // method, but the version needed must match exactly.
                if( ( verNeeded != this.VersionNeeded ) ||
                     ( ( compressionMethod != ZipCompressionMethod.Unknown ) &&
                    ( compressionMethod != this.CompressionMethod ) ) )  // This value could 
                                                                         // be "Unknown" is the central header had a value
                                                                         // higher than 14. (ie bzip2)
                {
                    return false;
                }

                // if there is no descriptor header, make sure that the values of the crc and sizes
                // are identical.
                if( !this.HasDescriptorHeader )
                {
                    // A local size equal to uint.MaxValue is the ZIP64 placeholder, so it is not
                    // compared; the CRC is always compared. For example, a local compressed size
                    // of 4,294,967,295 against a central 6,000,000,000 still passes.
                    if( ( crc32 != this.Crc32 )
                         || ( ( compressedSize != uint.MaxValue )
                        && ( compressedSize != this.CompressedSize ) )
                         || ( ( uncompressedSize != uint.MaxValue )
                        && ( uncompressedSize != this.UncompressedSize ) ) )
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Builds a local header, signature included. Before writing, it updates GeneralBitFlags,
        /// VersionNeeded and sometimes VersionMadeBy on this instance, so those property values
        /// change as a side effect of the call.
        /// </summary>
        public byte[] WriteLocalHeader( ExtraHeaderList availableExtraHeaders )
        {
            // Streaming mode always uses the ZIP64 version, since the final sizes are not known
            // when the local header is written.
            bool forceZip64 = this.Streaming;

            TransientData textData = new TransientData();

            // prepare string to encode
            string fileName = ItemHeader.UnfixFilename( this.FileName );

            // A local header has no comment, so only the name decides the encoding here.
            textData.FileNameArray = fileName.ToCharArray();

            // This scan gives the same name encoding as WriteCentralHeader whenever the comment is
            // ASCII-only. A non-ASCII comment can make the central header choose UTF-8 while the
            // local header stays OEM.
            if( this.UnicodeOnNonASCIIOnly )
            {
                // check for non-ASCII characters
                foreach( char ch in textData.FileNameArray )
                {
                    if( ch >= 128 )
                    {
                        textData.FileNameContainsNonASCII = true;
                    }
                }
            }

            // Encode the string
            Encoding textEncoding = this.GetEffectiveTextEncoding( textData.ContainsNonASCII() );

            byte[] encodedFileName = textEncoding.GetBytes( textData.FileNameArray );
            textData.RawFileName = encodedFileName;

            // Extra headers are written before the flags below are recomputed, so they see the
            // flags as they were on entry.
            byte[] extraField = this.WriteExtraHeaders( availableExtraHeaders, false, textData );

            // Merge in the flags calculated from
            // the compression method and level
            this.GeneralBitFlags = ( this.GeneralBitFlags & ~ZipGeneralBitFlags.MaxCompLevel ) | ItemHeader.ToZipGeneralBitFlags( this.GeneralBitFlags, this.CompressionLevel,
             this.CompressionMethod );

            // Later assignments override earlier ones. Deflated64 with sizes under 4 GiB ends as
            // VerDeflate64, while the same entry at 5 GB or in streaming mode ends as VerZip64.
            this.VersionNeeded = ZipVersionField.VerRecent;

            // but if deflate64 is used, we have to compensate for it
            if( this.CompressionMethod == ZipCompressionMethod.Deflated64 )
            {
                this.VersionNeeded = ZipVersionField.VerDeflate64;
            }

            //if it uses zip64 extra headers...
            if( ( this.CompressedSize >= UInt32.MaxValue ) || ( this.UncompressedSize >= UInt32.MaxValue ) || forceZip64 )
            {
                // The check uses >= so a size of exactly uint.MaxValue also takes ZIP64, because
                // that value is the placeholder written by SafeUInt32.
                this.VersionNeeded = ZipVersionField.VerZip64;
            }

            // BZip2, BWT and LZMA override any ZIP64 version set above, and also change
            // VersionMadeBy, which a later WriteCentralHeader writes.
            if( this.CompressionMethod == ZipCompressionMethod.BZip2 )
            {
                this.VersionNeeded = ZipVersionField.VerBZip2;
                this.VersionMadeBy = ZipVersionField.VerBZip2;
            }
            else if( this.CompressionMethod == ZipCompressionMethod.BWT )
            {
                this.VersionNeeded = ZipVersionField.VerRecent;
                this.VersionMadeBy = ZipVersionField.VerDeflate64;
            }

            if( this.CompressionMethod == ZipCompressionMethod.LZMA )
            {
                this.VersionNeeded = ZipVersionField.VerLanguageEncoding;
                this.VersionMadeBy = ZipVersionField.VerLanguageEncoding;
            }

            // Write the zip header
            MemoryStream streamHeader = new MemoryStream();
            BinaryWriter binWriterHead = new BinaryWriter( streamHeader );

            try
            {
                // The field order matches ReadLocalHeader, which expects the signature to be
                // consumed by the caller.
                binWriterHead.Write( LocalSignature );
                binWriterHead.Write( ( ushort )this.VersionNeeded );
                binWriterHead.Write( ( ushort )this.GeneralBitFlags );

                if( ( this.Encrypted ) &&
                    ( this.EncryptionMethod == EncryptionMethod.WinZipAes ) )
                {
                    binWriterHead.Write( ( ushort )ZipCompressionMethod.WinZipAes );
                }
                else
                {
                    binWriterHead.Write( ( ushort )this.CompressionMethod );
                }

                // write the ZIP dos date time

                ushort time = 0;
                ushort date = 0;

                // An unset date of DateTime.MinValue is written as DOS date and time 0 instead of
                // being converted.
                if( this.LastModifiedDateTime != DateTime.MinValue )
                {
                    Dates.ToDosDateTime( this.LastModifiedDateTime, out date, out time );

                    if( ( this.Encrypted ) &&
                        ( this.EncryptionMethod == EncryptionMethod.Compatible ) &&
                        ( m_originalLastModFileTime != 0 ) )
                    {
                        // Compatible mode should put the shim value in the
                        // header, not the date/time of the item.
                        time = m_originalLastModFileTime;
                    }
                }

                binWriterHead.Write( time );
                binWriterHead.Write( date );

                binWriterHead.Write( Crc32 );

                // Sizes of 4 GiB or more are written as uint.MaxValue here, which ReadLocalHeader
                // accepts without comparing.
                binWriterHead.Write( ItemHeader.SafeUInt32( CompressedSize ) );
                binWriterHead.Write( ItemHeader.SafeUInt32( UncompressedSize ) );

                binWriterHead.Write( ( ushort )encodedFileName.Length );
                binWriterHead.Write( ( ushort )extraField.Length );

                if( encodedFileName.Length > 0 )
                    binWriterHead.Write( encodedFileName );

                if( extraField.Length > 0 )
                    binWriterHead.Write( extraField );
            }
            finally
            {
                binWriterHead.Close();
            }

            return streamHeader.ToArray();
        }

        /// <summary>
        /// Expects the reader to be positioned at the CRC field, after any descriptor signature. It
        /// returns false only outside streaming mode when the descriptor disagrees with the header.
        /// </summary>
        public bool ReadDescriptorHeader( BinaryReader reader )
        {
            if( reader == null )
            {
                throw new ArgumentNullException( "reader" );
            }

            // The CRC is always 4 bytes; only the two size fields change width.
            uint crc32 = reader.ReadUInt32();

            long compressedSize;
            long uncompressedSize;

            // The width rule reads 8-byte sizes for large entries or ZIP64 entries.
            // WriteDescriptorHeader uses Streaming in place of HasZip64ExtraHeader, so the reading
            // instance needs the ZIP64 flag set for a streamed entry.
            if( ( this.CompressedSize >= UInt32.MaxValue ) || ( this.UncompressedSize >= UInt32.MaxValue )
                 || this.HasZip64ExtraHeader )
            {
                compressedSize = ( long )reader.ReadUInt64();
                uncompressedSize = ( long )reader.ReadUInt64();
            }
            else
            {
                compressedSize = reader.ReadUInt32();
                uncompressedSize = reader.ReadUInt32();
            }

            // Any one differing value counts as a mismatch. For example, a descriptor compressed
            // size of 1200 against a local value of 0 in streaming mode is accepted and stored.
            if( ( crc32 != this.Crc32 ) ||
                 ( compressedSize != this.CompressedSize ) ||
                 ( uncompressedSize != this.UncompressedSize ) )
            {
                // The descriptor values didn't match the
                // ones read from the zip file!
                bool descriptorAccepted;

                // In streaming mode the local header could not hold the final values, so a
                // descriptor that disagrees is accepted and true is returned; otherwise false is
                // returned. Either way the descriptor values overwrite the header values.
                if( this.Streaming )
                {
                    descriptorAccepted = true;
                }
                else
                {
                    descriptorAccepted = false;
                }

                // The descriptor values are stored in both modes, so after the call the properties
                // always hold the descriptor values.
                this.Crc32 = crc32;
                this.CompressedSize = compressedSize;
                this.UncompressedSize = uncompressedSize;

                return descriptorAccepted;
            }

            return true;
        }

        /// <summary>
        /// Writes the signature, the CRC and the two sizes. The sizes are 8 bytes each when either
        /// size reaches uint.MaxValue or in streaming mode, and 4 bytes each otherwise.
        /// </summary>
        public byte[] WriteDescriptorHeader()
        {
            MemoryStream streamHeader = new MemoryStream();
            BinaryWriter writer = new BinaryWriter( streamHeader );

            try
            {
                writer.Write( DescriptorSignature );
                writer.Write( this.Crc32 );

                // Streaming forces 64-bit sizes because WriteLocalHeader also declared ZIP64 for
                // streamed entries.
                if( ( this.CompressedSize >= UInt32.MaxValue )
                     || ( this.UncompressedSize >= UInt32.MaxValue )
                      || this.Streaming )
                {
                    writer.Write( ( ulong )this.CompressedSize );
                    writer.Write( ( ulong )this.UncompressedSize );
                }
                else
                {
                    writer.Write( ( uint )this.CompressedSize );
                    writer.Write( ( uint )this.UncompressedSize );
                }
            }
            finally
            {

                writer.Close();
            }

            return streamHeader.ToArray();
        }

        /// <summary>
        /// Walks the extra field as a chain of records: a 2-byte id, a 2-byte size, then the data.
        /// Each record is handed to a matching ExtraHeader, which reads it into this instance.
        /// Parsing stops at the first truncated, oversized or invalid record, and any records
        /// already read remain in effect.
        /// </summary>
        private void ReadExtraHeaders( ExtraHeaderList availableExtraHeaders, byte[] extraField, bool fromCentralHeader, TransientData textData )
        {
            // read the extra header
            if( extraField == null )
            {
                throw new ArgumentNullException( "extraField" );
            }

            // start and stop are offsets into extraField; start always points at the next record
            // id.
            int start = 0;
            int stop = extraField.Length;

            try
            {
                this.CanChangeDates = true;

                // loop through the extra fields...
                while( start < stop )
                {
                    // Fewer than 4 bytes cannot hold an id and a size, so trailing bytes are
                    // ignored.
                    if( ( stop - start ) < 4 )
                        break;  // invalid entry has a minimum size of 4 bytes

                    // The id and size are read as signed 16-bit values. A size above 32767 comes
                    // out negative and ends the loop at the next check.
                    short headerID = System.BitConverter.ToInt16( extraField, start + 0 );
                    short size = System.BitConverter.ToInt16( extraField, start + 2 );

                    start += 4; // skip the header id and size

                    // For example, with 12 bytes total and a record size of 8, start becomes 4 and
                    // 8 bytes remain, so the record is read and start moves to 12. A size of 10
                    // would stop the loop.
                    if( ( size < 0 ) || ( ( stop - start ) < size ) )
                        break;

                    bool keepAfterRead = false;

                    // check if it's already in the list - where it might override any current definition already found
                    ExtraHeader header = null;

                    // Only local-header parsing reuses an existing header, which lets it update a
                    // header kept from the central header.
                    if( !fromCentralHeader )
                    {
                        header = this.ExtraHeaders.Find( headerID );
                    }

                    if( header == null )
                    {
                        // check if it's a registered extra header - if so, it'll take the place of the unknown header
                        header = availableExtraHeaders.Find( headerID );

                        if( header != null )
                        {
                            // Each registered header acts as a prototype. A fresh instance bound
                            // to this item is created, and volatile ones are read but not kept.
                            header = header.CreateInstance( this );
                            keepAfterRead = !header.Volatile; // if it's volatile, we don't want it in the list, otherwise we want it...
                        }
                    }

                    // Ids that are not registered are still read into an UnknownExtraHeader, so
                    // WriteExtraHeaders can write their data back.
                    if( header == null )
                    {
                        header = new UnknownExtraHeader( headerID );
                        keepAfterRead = true; // unknown headers are kept so they are written back as they were
                    }

                    // Only InvalidZipStructureException is caught, and it ends parsing; other
                    // exceptions propagate after the finally block runs.
                    try
                    {
                        header.Read( this, textData, extraField, start, size, fromCentralHeader );
                    }
                    catch( InvalidZipStructureException )
                    {
                        break;
                    }

                    // && binds tighter than ||, so a header is added when it should be kept and
                    // the field came from the central header, or whenever the entry is streaming.
                    // That includes volatile and reused headers.
                    start += size;

                    // If keepAfterRead is true, make sure it's added to the extra header list
                    if( keepAfterRead && fromCentralHeader || this.Streaming )
                    {
                        // add it to the list - replaces existing one if it already exists...
                        this.ExtraHeaders.Add( header );
                    }
                }
            }
            finally
            {
                this.CanChangeDates = true;
            }
        }

        /// <summary>
        /// Concatenates the stored extra headers and fresh instances of every volatile registered
        /// header into one byte array. Each is told whether it is going into a central or a local
        /// header and gets the same textData.
        /// </summary>
        private byte[] WriteExtraHeaders( ExtraHeaderList availableExtraHeaders, bool forCentralHeader, TransientData textData )
        {
            byte[] extraField;

            using( MemoryStream stream = new MemoryStream() )
            {
                BinaryWriter writer = new BinaryWriter( stream );

                try
                {
                    // write out all the extra headers we currently have..
                    foreach( ExtraHeader header in this.ExtraHeaders )
                    {
                        // Each header writes its own record into the shared writer, so records
                        // appear in list order.
                        header.Write( this, textData, writer, forCentralHeader );
                    }

                    // write out all volatiles extra headers from the container
                    foreach( ExtraHeader eh in availableExtraHeaders )
                    {
                        // Volatile headers are never kept in ExtraHeaders by central-header reads.
                        // They are recreated from the registry on every write so their data
                        // reflects the current state of this item.
                        if( eh.Volatile )
                        {
                            ExtraHeader header = eh.CreateInstance( this );
                            header.Write( this, textData, writer, forCentralHeader );
                        }
                    }
                }
                finally
                {
                    writer.Close();
                }

                extraField = stream.ToArray();
            }
            return extraField;
        }

        /// <summary>
        /// Uses the current flags and UnicodeOnNonASCIIOnly; only the non-ASCII result comes from
        /// the caller.
        /// </summary>
        public Encoding GetEffectiveTextEncoding( bool containsNonASCII )
        {
            return this.GetEffectiveTextEncoding( m_generalBitFlags, m_unicodeOnNonASCIIOnly, containsNonASCII );
        }

        /// <summary>
        /// Without the language-encoding bit the result is OEM. With it the result is UTF-8, unless
        /// UnicodeOnNonASCIIOnly is set and the text is all ASCII, in which case it is OEM again.
        /// For example, bit set, flag set and name "a.txt" gives OEM, while "é.txt" gives UTF-8.
        /// </summary>
        public Encoding GetEffectiveTextEncoding( ZipGeneralBitFlags generalBitFlags,
            bool unicodeOnNonASCIIOnly, bool containsNonASCII )
        {
            Encoding result;

            if( ( generalBitFlags & ZipGeneralBitFlags.LanguageEncoding ) == 0 )
            {
                result = Xceed.Utils.Strings.Encoding.OEMEncoding; // OEM code page 437
            }
            else if( ( !unicodeOnNonASCIIOnly ) || ( ( unicodeOnNonASCIIOnly ) && ( containsNonASCII ) ) )
            {
                result = Encoding.UTF8;
            }
            else
            {
                result = Xceed.Utils.Strings.Encoding.OEMEncoding; // OEM code page 437
            }

            return result;
        }

        /// <summary>
        /// Per-call scratch state shared between the header methods and the extra headers they read
        /// or write. Each Read or Write method creates its own instance, so nothing carries over
        /// between calls.
        /// </summary>
        public class TransientData
        {
            // Fields

            public byte[] RawFileName;
            /// <summary>
            /// Set only when a comment is present: ReadCentralHeader stores the raw bytes and
            /// WriteCentralHeader stores the encoded bytes.
            /// </summary>
            public byte[] RawFileComment;
            /// <summary>
            /// Both non-ASCII flags are set only by the writers' scans, and only when
            /// UnicodeOnNonASCIIOnly is on.
            /// </summary>
            public bool FileNameContainsNonASCII;
            public bool FileCommentContainsNonASCII;
            public char[] FileNameArray;
            public char[] FileCommentArray;
            /// <summary>
            /// ReadCentralHeader compares this value with the CRC-32 of RawFileComment, and 0 means
            /// no CRC is available.
            /// </summary>
            public uint FileCommentCrc32;

            // Methods
            public bool ContainsNonASCII()
            {
                // True if either the name or the comment needs UTF-8 under UnicodeOnNonASCIIOnly.
                return ( this.FileNameContainsNonASCII || this.FileCommentContainsNonASCII );
            }
        }

        /// <summary>
        /// Written as the first field by the three Write methods. The Read methods do not read
        /// them, so the caller must consume the signature before calling them.
        /// </summary>
        public const uint CentralSignature = 0x02014b50;  // PK12
        public const uint LocalSignature = 0x04034b50;  // PK34
        public const uint DescriptorSignature = 0x08074B50; // PK78

        // Fields
        private ZipVersionField m_versionMadeBy = ZipVersionField.VerZip64;
        private ZipVersionField m_versionNeeded = ZipVersionField.VerRecent;
        /// <summary>
        /// New headers start with the descriptor bit set, so HasDescriptorHeader is true until a
        /// read or a setter changes it.
        /// </summary>
        private ZipGeneralBitFlags m_generalBitFlags =
            ZipGeneralBitFlags.DescriptorHeader;
        private ZipCompressionMethod m_compressionMethod = 0;
        private CompressionLevel m_compressionLevel = CompressionLevel.Normal;
        private ZipInternalFlags m_internalFileAttribs = 0;
        private ZipDOSAttributes m_externalFileAttribs = 0;

        private DateTime m_lastModifiedDateTime = DateTime.MinValue;
        private DateTime m_lastAccessedDateTime = DateTime.MinValue;
        private DateTime m_creationDateTime = DateTime.MinValue;

        private uint m_crc32;
        private long m_compressedSize;
        private long m_uncompressedSize;
        private uint m_diskNumberStart;
        private long m_localHeaderOffset;

        private string m_fileName = string.Empty;
        private string m_fileComment = string.Empty;

        private bool m_canChangeDates = true;
        private bool m_streaming = false; // ZIP streaming...
        private bool m_zip64;

        private ExtraHeaderList m_extraHeaders = null;
        /// <summary>
        /// Raw DOS time from the last central header read, or a value cached by
        /// OriginalEncryptionKey. 0 means unset.
        /// </summary>
        private ushort m_originalLastModFileTime;
        /// <summary>
        /// Compatible is the default, so the time substitution in both header writers applies to
        /// any encrypted entry unless another method is chosen.
        /// </summary>
        private EncryptionMethod m_encryptionMethod = EncryptionMethod.Compatible;
        private int m_encryptionStrength = 256;
        private short m_encryptionVendorVersion = 2;

        private bool m_unicodeOnNonASCIIOnly = false;
    }
}
