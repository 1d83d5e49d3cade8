using System;
using System.IO;
using System.Text;

namespace Xceed.Zip
{
    /// <summary>
    /// One record of an item's extra field: a 2-byte id, a 2-byte size and the data. The kinds
    /// below read and write their data as the zip format note (APPNOTE) lays it out.
    /// </summary>
    internal abstract class ExtraHeader
    {
        protected ExtraHeader( short headerId )
        {
            m_headerId = headerId;
        }

        public short HeaderId
        {
            get
            {
                return m_headerId;
            }
        }

        /// <summary>
        /// A volatile header is made anew from the item's properties each time the item is
        /// written, so it is not kept in the item's list after a read.
        /// </summary>
        public virtual bool Volatile
        {
            get
            {
                return true;
            }
        }

        public abstract ExtraHeader CreateInstance( ItemHeader itemHeader );

        /// <summary>
        /// Reads the data of the header: size bytes of buffer from offset, past the id and size.
        /// </summary>
        public abstract void Read( ItemHeader itemHeader, ItemHeader.TransientData textData, byte[] buffer, int offset, short size, bool fromCentralHeader );

        public void Write( ItemHeader itemHeader, ItemHeader.TransientData textData, BinaryWriter writer, bool forCentralHeader )
        {
            byte[] data = this.GetData( itemHeader, textData, forCentralHeader );

            // A header with nothing to say for this item is left out.
            if( data == null )
                return;

            writer.Write( m_headerId );
            writer.Write( ( ushort )data.Length );
            writer.Write( data );
        }

        protected abstract byte[] GetData( ItemHeader itemHeader, ItemHeader.TransientData textData, bool forCentralHeader );

        protected static void CheckSize( short size, int minimumSize )
        {
            if( size < minimumSize )
                throw new InvalidZipStructureException( "The extra header is too short." );
        }

        private short m_headerId;
    }

    /// <summary>
    /// 0x0001: the 8-byte sizes and offset of items that do not fit the 4-byte fields.
    /// </summary>
    internal class Zip64ExtraHeader : ExtraHeader
    {
        public Zip64ExtraHeader()
            : base( 0x0001 )
        {
        }

        public override ExtraHeader CreateInstance( ItemHeader itemHeader )
        {
            return new Zip64ExtraHeader();
        }

        public override void Read( ItemHeader itemHeader, ItemHeader.TransientData textData, byte[] buffer, int offset, short size, bool fromCentralHeader )
        {
            int end = offset + size;
            bool local = !fromCentralHeader;

            // A local header holds both sizes. A central header holds only the fields whose
            // 4-byte value is 0xFFFFFFFF, in this order.
            if( local || itemHeader.UncompressedSize == uint.MaxValue )
                itemHeader.UncompressedSize = Zip64ExtraHeader.ReadValue( buffer, ref offset, end, itemHeader.UncompressedSize );

            if( local || itemHeader.CompressedSize == uint.MaxValue )
                itemHeader.CompressedSize = Zip64ExtraHeader.ReadValue( buffer, ref offset, end, itemHeader.CompressedSize );

            if( !local && itemHeader.LocalHeaderOffset == uint.MaxValue )
                itemHeader.LocalHeaderOffset = Zip64ExtraHeader.ReadValue( buffer, ref offset, end, itemHeader.LocalHeaderOffset );

            itemHeader.HasZip64ExtraHeader = true;
        }

        /// <summary>
        /// The 8-byte value at offset, which replaces the header's value only where that is
        /// 0xFFFFFFFF.
        /// </summary>
        private static long ReadValue( byte[] buffer, ref int offset, int end, long headerValue )
        {
            if( offset + 8 > end )
                return headerValue;

            long value = BitConverter.ToInt64( buffer, offset );
            offset += 8;

            return ( headerValue == uint.MaxValue ) ? value : headerValue;
        }

        protected override byte[] GetData( ItemHeader itemHeader, ItemHeader.TransientData textData, bool forCentralHeader )
        {
            MemoryStream data = new MemoryStream();
            BinaryWriter writer = new BinaryWriter( data );
            bool large = ( itemHeader.UncompressedSize >= uint.MaxValue ) || ( itemHeader.CompressedSize >= uint.MaxValue );

            if( !forCentralHeader )
            {
                // A streamed item does not know its sizes yet and always gets the 8-byte form.
                if( !large && !itemHeader.Streaming )
                    return null;

                writer.Write( itemHeader.UncompressedSize );
                writer.Write( itemHeader.CompressedSize );
            }
            else
            {
                if( itemHeader.UncompressedSize >= uint.MaxValue )
                    writer.Write( itemHeader.UncompressedSize );

                if( itemHeader.CompressedSize >= uint.MaxValue )
                    writer.Write( itemHeader.CompressedSize );

                if( itemHeader.LocalHeaderOffset >= uint.MaxValue )
                    writer.Write( itemHeader.LocalHeaderOffset );
            }

            return ( data.Length == 0 ) ? null : data.ToArray();
        }
    }

    /// <summary>
    /// 0x9901: WinZip AES encryption, with the real compression method of the item.
    /// </summary>
    internal class AesExtraHeader : ExtraHeader
    {
        public AesExtraHeader()
            : base( unchecked( ( short )0x9901 ) )
        {
        }

        public override ExtraHeader CreateInstance( ItemHeader itemHeader )
        {
            return new AesExtraHeader();
        }

        public override void Read( ItemHeader itemHeader, ItemHeader.TransientData textData, byte[] buffer, int offset, short size, bool fromCentralHeader )
        {
            // vendor version (2), vendor id "AE" (2), strength (1), compression method (2)
            ExtraHeader.CheckSize( size, 7 );

            itemHeader.EncryptionMethod = EncryptionMethod.WinZipAes;
            itemHeader.EncryptionVendorVersion = BitConverter.ToInt16( buffer, offset );
            itemHeader.EncryptionStrength = 64 + ( 64 * buffer[ offset + 4 ] );
            itemHeader.CompressionMethod = ( ZipCompressionMethod )BitConverter.ToUInt16( buffer, offset + 5 );
        }

        protected override byte[] GetData( ItemHeader itemHeader, ItemHeader.TransientData textData, bool forCentralHeader )
        {
            if( !itemHeader.Encrypted || itemHeader.EncryptionMethod != EncryptionMethod.WinZipAes )
                return null;

            MemoryStream data = new MemoryStream();
            BinaryWriter writer = new BinaryWriter( data );

            writer.Write( itemHeader.EncryptionVendorVersion );
            writer.Write( ( byte )'A' );
            writer.Write( ( byte )'E' );
            writer.Write( ( byte )( ( itemHeader.EncryptionStrength - 64 ) / 64 ) );
            writer.Write( ( ushort )itemHeader.CompressionMethod );

            return data.ToArray();
        }
    }

    /// <summary>
    /// 0x7075: the UTF-8 name of an item whose name field is not UTF-8, with the CRC of that name
    /// field. The UTF-8 name is used only while the CRC still matches the name field.
    /// </summary>
    internal class UTF8FilenameExtraHeader : ExtraHeader
    {
        public UTF8FilenameExtraHeader()
            : base( 0x7075 )
        {
        }

        public override ExtraHeader CreateInstance( ItemHeader itemHeader )
        {
            return new UTF8FilenameExtraHeader();
        }

        public override void Read( ItemHeader itemHeader, ItemHeader.TransientData textData, byte[] buffer, int offset, short size, bool fromCentralHeader )
        {
            // version (1), CRC of the name field (4), UTF-8 name
            ExtraHeader.CheckSize( size, 5 );

            if( buffer[ offset ] != 1 || textData.RawFileName == null )
                return;

            uint crc32 = BitConverter.ToUInt32( buffer, offset + 1 );

            if( crc32 != ( uint )Xceed.Utils.Streams.ChecksumStream.CalculateCrc32( textData.RawFileName, 0, textData.RawFileName.Length, 0 ) )
                return;

            itemHeader.FileName = ItemHeader.FixFilename( Encoding.UTF8.GetString( buffer, offset + 5, size - 5 ) );
        }

        protected override byte[] GetData( ItemHeader itemHeader, ItemHeader.TransientData textData, bool forCentralHeader )
        {
            if( itemHeader.LanguageEncoding || !textData.FileNameContainsNonASCII )
                return null;

            return UTF8FilenameExtraHeader.GetTextData( textData.RawFileName, textData.FileNameArray );
        }

        internal static byte[] GetTextData( byte[] rawText, char[] text )
        {
            MemoryStream data = new MemoryStream();
            BinaryWriter writer = new BinaryWriter( data );

            writer.Write( ( byte )1 );
            writer.Write( Xceed.Utils.Streams.ChecksumStream.CalculateCrc32( rawText, 0, rawText.Length, 0 ) );
            writer.Write( Encoding.UTF8.GetBytes( text ) );

            return data.ToArray();
        }
    }

    /// <summary>
    /// 0x6375: the UTF-8 comment of an item, with the CRC of the comment field.
    /// </summary>
    internal class UTF8CommentExtraHeader : ExtraHeader
    {
        public UTF8CommentExtraHeader()
            : base( 0x6375 )
        {
        }

        public override ExtraHeader CreateInstance( ItemHeader itemHeader )
        {
            return new UTF8CommentExtraHeader();
        }

        public override void Read( ItemHeader itemHeader, ItemHeader.TransientData textData, byte[] buffer, int offset, short size, bool fromCentralHeader )
        {
            // version (1), CRC of the comment field (4), UTF-8 comment. The comment field comes
            // after the extra field, so the central header reader compares the CRC.
            ExtraHeader.CheckSize( size, 5 );

            if( buffer[ offset ] != 1 )
                return;

            textData.FileCommentCrc32 = BitConverter.ToUInt32( buffer, offset + 1 );
            itemHeader.FileComment = Encoding.UTF8.GetString( buffer, offset + 5, size - 5 );
        }

        protected override byte[] GetData( ItemHeader itemHeader, ItemHeader.TransientData textData, bool forCentralHeader )
        {
            if( !forCentralHeader || itemHeader.LanguageEncoding || !textData.FileCommentContainsNonASCII )
                return null;

            return UTF8FilenameExtraHeader.GetTextData( textData.RawFileComment, textData.FileCommentArray );
        }
    }

    /// <summary>
    /// A header that is not interpreted: its data is kept as read and written back unchanged.
    /// </summary>
    internal class UnknownExtraHeader : ExtraHeader
    {
        public UnknownExtraHeader( short headerId )
            : base( headerId )
        {
        }

        public override bool Volatile
        {
            get
            {
                return false;
            }
        }

        public override ExtraHeader CreateInstance( ItemHeader itemHeader )
        {
            return new UnknownExtraHeader( this.HeaderId );
        }

        public override void Read( ItemHeader itemHeader, ItemHeader.TransientData textData, byte[] buffer, int offset, short size, bool fromCentralHeader )
        {
            m_data = new byte[ size ];
            Array.Copy( buffer, offset, m_data, 0, size );
        }

        protected override byte[] GetData( ItemHeader itemHeader, ItemHeader.TransientData textData, bool forCentralHeader )
        {
            return m_data;
        }

        private byte[] m_data;
    }

    /// <summary>
    /// 0x554E: registered so that it is known, but the zip format note gives no layout for its
    /// data, so it is kept as read and written back unchanged.
    /// </summary>
    internal class UnicodeExtraHeader : UnknownExtraHeader
    {
        public UnicodeExtraHeader()
            : base( 0x554E )
        {
        }

        public override ExtraHeader CreateInstance( ItemHeader itemHeader )
        {
            return new UnicodeExtraHeader();
        }
    }
}
