/*
 * Compresses data in chunks through the managed zlib port: the constructor sets up a deflate
 * stream, and each Compress call feeds one chunk and returns output in an internal buffer that
 * grows by 65536 bytes whenever it fills. Passing endOfData finishes the stream, and an empty
 * non-final call forces a sync flush. Only the first returned-count bytes of the shared buffer are
 * valid until the next call overwrites them. Compression errors pass through, public exceptions
 * are rethrown and others are wrapped in CompressionInternalException.
 */
using System;
using Xceed.Compression.CompressionEngine.Managed;
using Xceed.Utils.Exceptions;

namespace Xceed.Compression
{
	/// <summary>
	/// Compresses data with the managed deflate engine.
	/// </summary>
	internal class ManagedDeflateCompressor : Compressor
	{
		public ManagedDeflateCompressor( int compressionLevel )
			: this( compressionLevel, false )
		{
		}

		public ManagedDeflateCompressor( int compressionLevel, bool useZlibHeaders )
		{
			try
			{
				m_zstream = new z_stream_s();
				// Negative windowBits makes zlib write raw deflate without its header and trailer;
				// 8 is the memLevel argument.
				int windowBits = ( useZlibHeaders ? this.MaxWindowBits : -this.MaxWindowBits );

				if( XZLib.DeflateInit2( m_zstream, compressionLevel, this.Method, windowBits, 8, CompressionStrategy.Z_DEFAULT_STRATEGY ) != ReturnCode.Z_OK )
					throw new CompressionException( "Unable to initialize the managed deflate compression engine." );
			}
			catch( CompressionException )
			{
				throw;
			}
			catch( Exception exception )
			{
				if ( Utils.Exceptions.ExceptionFilter.IsPublicException( exception ) )
					throw;
				throw new CompressionInternalException( exception );
			}
		}

		/// <summary>
		/// Virtual like MaxWindowBits and read by the constructor, so an override changes how the
		/// stream is initialized.
		/// </summary>
		public virtual int Method
		{
			get
			{
				return (int)CompressionMethod.Deflated;
			}
		}

		public virtual int MaxWindowBits
		{
			get
			{
				// 15 bits gives a window of 2^15 = 32768 bytes.
				return 15;
			}
		}

		public override int Compress( byte[] buffer, int offset, int count, bool endOfData, out byte[] compressed )
		{
			if( buffer == null )
				throw new ArgumentNullException( "buffer", "The buffer parameter cannot be null." );

			if( offset < 0 )
				Xceed.Utils.Exceptions.ThrowException.ThrowArgumentOutOfRangeException( "offset", offset, "The offset parameter must be zero." );

			if( count < 0 )
				Xceed.Utils.Exceptions.ThrowException.ThrowArgumentOutOfRangeException( "count", count, "The count parameter cannot be less than zero." );

			if( count > ( buffer.Length - offset ) )
				Xceed.Utils.Exceptions.ThrowException.ThrowArgumentOutOfRangeException( "count", count, "The count parameter exceeds the buffer's remaining length after offset." );

			try
			{
				int compressedLength = 0;

				// A repeated empty non-final call after a sync flush returns a zero-length array
				// without calling Deflate; with endOfData it falls through to finish the stream.
				if( ( count == 0 ) && ( m_flushCalled == true ) )
				{
					if( endOfData == false )
					{
						compressed = new byte[ 0 ];
						return 0;
					}
				}

				if( count > 0 )
				{
					// Output estimate for a chunk, e.g. count 900 gives 900 + 100 + 12 = 1012
					// bytes; an empty call reserves 65536 for flush or finish output.
					compressedLength = ( count + ( count / 9 ) + 12 );
					m_zstream.next_in = buffer;
					m_zstream.next_in_index = (uint)offset;
					m_zstream.avail_in = (uint)count;
				}
				else // if( count == 0 )
				{
					compressedLength = 65536;
					m_zstream.next_in = null;
					m_zstream.next_in_index = 0;
					m_zstream.avail_in = 0;
				}

				if( ( m_compressionBuffer == null ) || ( m_compressionBuffer.Length < compressedLength ) )
				{
					m_compressionBuffer = new byte[ compressedLength ];
				}
				else
				{
					// A large enough existing buffer is reused whole, so avail_out becomes its
					// full length.
					compressedLength = m_compressionBuffer.Length;
				}

				m_zstream.next_out = m_compressionBuffer;
				m_zstream.next_out_index = 0;
				m_zstream.avail_out = (uint)compressedLength;

				// Bytes produced by this call are total_out minus this value; the difference also
				// marks where to resume after the buffer grows.
				ulong previousTotalOut = m_zstream.total_out;

				if( endOfData == true )
				{
					ReturnCode returnCode = XZLib.Deflate( m_zstream, FlushValue.Z_FINISH );
					// Z_OK under Z_FINISH means output is still pending: the buffer grows by
					// 65536, keeps what was written and resumes there, e.g. 1012 bytes written
					// into 1012 gives a 66548-byte buffer with index 1012 and 65536 free.
					while( returnCode == ReturnCode.Z_OK )
					{
						compressedLength += 65536;
						byte[] newBuffer = new byte[ compressedLength ];
						m_compressionBuffer.CopyTo( newBuffer, 0 );
						m_compressionBuffer = newBuffer;

						m_zstream.next_out = m_compressionBuffer;
						m_zstream.next_out_index = (uint)( m_zstream.total_out - previousTotalOut );
						m_zstream.avail_out = (uint)compressedLength - (uint)( m_zstream.total_out - previousTotalOut );

						returnCode = XZLib.Deflate( m_zstream, FlushValue.Z_FINISH );
					}

					if( returnCode == ReturnCode.Z_STREAM_END )
					{
						compressedLength = (int)( m_zstream.total_out - previousTotalOut );
					}
					else
					{
						throw new CompressionException( "Expected end of stream not found" );
					}
				}
				else
				{
					FlushValue flushValue = FlushValue.Z_NO_FLUSH;
					m_flushCalled = false;
					if( count == 0 )
					{
						m_flushCalled = true;
						flushValue = FlushValue.Z_SYNC_FLUSH;
					}

					ReturnCode returnCode = XZLib.Deflate( m_zstream, flushValue );
					// Grows only while output is full and input remains; after the loop, anything
					// but Z_OK is treated as an error.
					while( ( m_zstream.avail_out == 0 ) && ( m_zstream.avail_in != 0 ) )
					{
						compressedLength += 65536;
						byte[] newBuffer = new byte[ compressedLength ];
						m_compressionBuffer.CopyTo( newBuffer, 0 );
						m_compressionBuffer = newBuffer;

						m_zstream.next_out = m_compressionBuffer;
						m_zstream.next_out_index = (uint)( m_zstream.total_out - previousTotalOut );
						m_zstream.avail_out = (uint)compressedLength - (uint)( m_zstream.total_out - previousTotalOut );
						returnCode = XZLib.Deflate( m_zstream, flushValue );
					}

					if( returnCode == ReturnCode.Z_OK )
					{
						compressedLength = (int)( m_zstream.total_out - previousTotalOut );
					}
					else
					{
						throw new CompressionException( "Expected end of stream not found" );
					}
				}

				// The internal buffer itself is returned, not a copy.
				compressed = m_compressionBuffer;
				return compressedLength;
			}
			catch( CompressionException )
			{
				throw;
			}
			catch( Exception exception )
			{
				if ( Utils.Exceptions.ExceptionFilter.IsPublicException( exception ) )
					throw;
				throw new CompressionInternalException( exception );
			}
		}

		private z_stream_s m_zstream;
		private byte[] m_compressionBuffer;
		/// <summary>
		/// True after an empty non-final call; cleared by the next non-final call.
		/// </summary>
		private bool m_flushCalled;
	}
}
