/*
 * Implements the traditional zip password cipher: three 32-bit keys are seeded from the password
 * and advanced by each plaintext byte, and each data byte is XORed with a byte derived from the
 * third key. One constructor reads and checks the 12-byte header from a stream for decryption; the
 * other builds a random header for encryption and hands it back. Key state carries on from the
 * header into the data, so Crypt or Decrypt must see the bytes in stream order on one instance.
 */
namespace Xceed.Utils.Streams
{
	using System.IO;
	using System.Security.Cryptography;

    using Xceed.Utils.Exceptions;

	internal class ZCrypt 
	{
		public ZCrypt( Stream stream, string password, long userSeed )
		{
			m_zcrypt.Password = password;
			m_zcrypt.UserSeed = userSeed;
			m_zcrypt.Header = new byte[ HeaderLength ];
			this.ReadHeader( stream );
		}

		public ZCrypt( string password, long userSeed, out byte[] header )
		{
			m_zcrypt.Password = password;
			m_zcrypt.UserSeed = userSeed;
			m_zcrypt.Header = new byte[ HeaderLength ];
			this.WriteHeader();
			header = m_zcrypt.Header;
		}

		/// <summary>
		/// Encrypts in place: the keystream byte is taken before the keys are updated with the
		/// plaintext byte, matching Decrypt, which updates with the recovered plaintext.
		/// </summary>
		public void Crypt( byte[] buffer, int offset, int count )
		{
			int i;
			byte temp;
			for( i = offset; i < ( count + offset ); i++ )
			{
				temp = this.DecryptByte();
				UpdateKeys( buffer[ i ] );
				buffer[ i ] = ( byte )( temp ^ buffer[ i ] );
			}
		}

		public void Decrypt( byte[] buffer, int offset, int count )
		{
			int i;
			for( i = offset; i < ( count + offset ); i++ )
			{
				buffer[ i ] = ( byte )( buffer[ i ] ^ this.DecryptByte() );
                this.UpdateKeys( buffer[ i ] );
			}
		}

		/// <summary>
		/// Repeats Read until 12 bytes arrive or the stream returns 0, then decrypts the header;
		/// byte 11 must equal bits 8 to 15 of UserSeed, otherwise the password is rejected.
		/// </summary>
		private void ReadHeader( Stream stream )
		{
			int temp;

			int bytesRead = 0;
			int remainingHeader = HeaderLength;
			do
			{
				temp = stream.Read( m_zcrypt.Header, bytesRead, remainingHeader );
				bytesRead += temp;
				remainingHeader -= temp;
			} while( temp > 0 && remainingHeader > 0);

			this.InitializeKeys();
			this.Decrypt( m_zcrypt.Header, 0, HeaderLength );
			if( m_zcrypt.Header[ 11 ] != ( ( m_zcrypt.UserSeed >> 8 ) & 0xff ) )
			{
				throw new ZCryptException( "Invalid decryption Password" );
			}
		}

		private void WriteHeader()
		{
			this.RandomizeHeader();
			this.InitializeKeys();
			this.Crypt( m_zcrypt.Header, 0, HeaderLength );
		}

		private byte DecryptByte()
		{
			// Uses the low 16 bits of Keys[2] with bit 1 forced on; if those bits are 0, temp is
			// 2, 2 × 3 = 6, and 6 >> 8 gives 0.
			ushort temp	= ( ushort )( m_zcrypt.Keys[ 2 ] | 2 );
			return ( byte )( ( ushort )( temp * ( temp ^ 1 ) ) >> 8 );
		}

		private void RandomizeHeader()
		{
			byte[] randomBytes = new byte[ 10 ];
			using( RandomNumberGenerator rng = RandomNumberGenerator.Create() )
			{
				rng.GetBytes( randomBytes );
			}
			int i;
			for( i = 0; i < 10; i ++ )
			{
				m_zcrypt.Header[ i ] = randomBytes[ i ];
			}
			// Bytes 10 and 11 hold the low two bytes of UserSeed; ReadHeader checks only byte 11.
			m_zcrypt.Header[ 10 ] = ( byte )( m_zcrypt.UserSeed & 0xff );
			m_zcrypt.Header[ 11 ] = ( byte )( ( m_zcrypt.UserSeed >> 8 ) & 0xff );
		}

		/// <summary>
		/// Resets the keys to fixed start values and feeds each ASCII password byte through
		/// UpdateKeys; characters outside ASCII encode as '?'.
		/// </summary>
		private void InitializeKeys()
		{
			// keys are initialized to strange default value :) 
			byte[] passByte = System.Text.Encoding.ASCII.GetBytes( m_zcrypt.Password );
			int i;
			m_zcrypt.Keys = new uint[ 3 ];
			m_zcrypt.Keys[ 0 ] = 0x12345678;
			m_zcrypt.Keys[ 1 ] = 0x23456789;
			m_zcrypt.Keys[ 2 ] = 0x34567890;
			if( m_zcryptFast[ m_zcrypt.Keys[ 1 ] % 16 ] == 0 )
			{
				throw new ZCryptException( "Cannot initialize random encryption header" );
			}
			for( i = 0; i < passByte.Length; i ++ )
			{
				this.UpdateKeys( passByte[ i ] );
			}
		}

		private void UpdateKeys( byte b )
		{
			// n'utiliser que UniqueCrc32 : normal...
			m_zcrypt.Keys[ 0 ] = ChecksumStream.UniqueCrc32( m_zcrypt.Keys[ 0 ], b );

			m_zcrypt.Keys[ 1 ] += m_zcrypt.Keys[ 0 ] & 0xff;

			// The uint arithmetic wraps modulo 2^32.
			m_zcrypt.Keys[ 1 ] = ( m_zcrypt.Keys[ 1 ] * 134775813 ) + 1;

			m_zcrypt.Keys[ 2 ] = ChecksumStream.UniqueCrc32( m_zcrypt.Keys[ 2 ] , m_zcrypt.Keys[ 1 ] >> 24 ) ;
		}
		
		private struct zcryptStructure
		{
			public uint[] Keys;											// 3 keys based on user password
			public byte[] Header;										// crypt header
			public string Password;										// user password
			public long UserSeed;
		}
		private zcryptStructure m_zcrypt;

		private static byte[] m_zcryptFast	= new byte[]
		{
		201, 247, 24, 143, 138, 30, 93, 42, 246, 12, 105, 25, 62, 11, 47, 219, 
		218, 143, 42, 248, 141, 29, 106, 41, 225, 11, 96, 32, 71, 78, 42, 231, 
		230, 250, 95, 230, 188, 27, 92, 44, 224, 12, 105, 35, 62, 53, 43, 159, 
		237, 204, 45, 251, 255, 30, 93, 94, 235, 55, 92, 94, 118, 11, 25, 216, 
		217, 143, 21, 244, 143, 111, 101, 29, 224, 8, 110, 46, 125, 11, 25, 161, 
		157, 212, 43, 143, 132, 26, 27, 123, 238, 63, 112, 44, 69, 55, 38, 235, 
		157, 183, 26, 180, 255, 93, 43, 110, 172, 79, 36, 94, 118, 11, 25, 216, 
		217, 143, 10, 254, 185, 27, 114, 29, 237, 8, 27, 5, 64, 11, 96
		};
		
		internal const ushort HeaderLength		= 12;
	}
}
