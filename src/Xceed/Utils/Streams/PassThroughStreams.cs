namespace Xceed.Utils.Streams
{
	using System;
	using System.IO;

	/// <summary>
	/// Gives a forward-only stream a position: the count of bytes read so far.
	/// </summary>
	internal class PositionedStream : WrapperStream
	{
		public PositionedStream( Stream innerStream )
			: base( innerStream )
		{
		}

		public override bool CanSeek
		{
			get
			{
				return true;
			}
		}

		public override long Position
		{
			get
			{
				return m_position;
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		public override int Read( byte[] buffer, int offset, int count )
		{
			int read = m_innerStream.Read( buffer, offset, count );

			m_position += read;
			return read;
		}

		protected long m_position;
	}

	/// <summary>
	/// Reads its inner stream as it is, and leaves it open when closed.
	/// </summary>
	internal class TransientStream : WrapperStream
	{
		public TransientStream( Stream innerStream )
			: base( innerStream )
		{
			this.Transient = true;
		}

		public override int Read( byte[] buffer, int offset, int count )
		{
			return m_innerStream.Read( buffer, offset, count );
		}
	}

	/// <summary>
	/// Reads only the next length bytes of its inner stream.
	/// </summary>
	internal class WindowStream : WrapperStream
	{
		public WindowStream( Stream innerStream, long length )
			: base( innerStream )
		{
			m_remaining = length;
		}

		public override int Read( byte[] buffer, int offset, int count )
		{
			int read = m_innerStream.Read( buffer, offset, ( int )Math.Min( count, m_remaining ) );

			m_remaining -= read;
			return read;
		}

		private long m_remaining;
	}

	internal class StreamSearcher
	{
		public StreamSearcher( Stream stream )
		{
			m_stream = stream;
		}

		/// <summary>
		/// Reads forward up to the 4 bytes of signature, in little-endian order, and leaves the
		/// stream just after them. False when the stream ends first.
		/// </summary>
		public bool Find( uint signature )
		{
			uint lastBytes = 0;
			int count = 0;
			int value;

			while( ( value = m_stream.ReadByte() ) >= 0 )
			{
				lastBytes = ( lastBytes >> 8 ) | ( ( uint )value << 24 );

				if( ( ++count >= 4 ) && ( lastBytes == signature ) )
					return true;
			}

			return false;
		}

		private Stream m_stream;
	}

	internal enum ChecksumType
	{
		CRC32
	}

	/// <summary>
	/// Computes the zip CRC-32 of the bytes read through it.
	/// </summary>
	internal class ChecksumStream : WrapperStream
	{
		public ChecksumStream( Stream innerStream, ChecksumType checksumType )
			: base( innerStream )
		{
		}

		/// <summary>
		/// The CRC-32 of what was read, still there after Close.
		/// </summary>
		public int Checksum
		{
			get
			{
				return m_checksum;
			}
		}

		public override int Read( byte[] buffer, int offset, int count )
		{
			int read = m_innerStream.Read( buffer, offset, count );

			m_checksum = ChecksumStream.CalculateCrc32( buffer, offset, read, m_checksum );
			return read;
		}

		/// <summary>
		/// One step of the CRC-32: the register crc with the low byte of value shifted in.
		/// </summary>
		public static uint UniqueCrc32( uint crc, uint value )
		{
			return m_crc32Table[ ( crc ^ value ) & 0xFF ] ^ ( crc >> 8 );
		}

		/// <summary>
		/// The CRC-32 of count bytes of buffer, going on from the CRC initial of the bytes before
		/// them (0 for none).
		/// </summary>
		public static int CalculateCrc32( byte[] buffer, int offset, int count, int initial )
		{
			uint crc = ~( uint )initial;

			for( int i = offset; i < offset + count; i++ )
				crc = ChecksumStream.UniqueCrc32( crc, buffer[ i ] );

			return ( int )~crc;
		}

		private static uint[] CreateCrc32Table()
		{
			uint[] table = new uint[ 256 ];

			for( uint n = 0; n < 256; n++ )
			{
				uint c = n;

				for( int k = 0; k < 8; k++ )
					c = ( ( c & 1 ) != 0 ) ? ( 0xEDB88320 ^ ( c >> 1 ) ) : ( c >> 1 );

				table[ n ] = c;
			}

			return table;
		}

		private static uint[] m_crc32Table = ChecksumStream.CreateCrc32Table();
		private int m_checksum;
	}

	/// <summary>
	/// Decrypts traditional zip encryption. The 12-byte encryption header is read and checked
	/// against the password when the stream is made: ZCryptException when it does not match.
	/// </summary>
	internal class ZCryptStream : WrapperStream
	{
		public ZCryptStream( Stream innerStream, string password, long userSeed, bool transient )
			: base( innerStream )
		{
			this.Transient = transient;
			m_zcrypt = new ZCrypt( innerStream, password, userSeed );
		}

		public override int Read( byte[] buffer, int offset, int count )
		{
			int read = m_innerStream.Read( buffer, offset, count );

			m_zcrypt.Decrypt( buffer, offset, read );
			return read;
		}

		private ZCrypt m_zcrypt;
	}
}
