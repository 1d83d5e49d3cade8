using System;
using System.IO;
using ICSharpCode.SharpZipLib.BZip2;
using ICSharpCode.SharpZipLib.Zip.Compression;
using Xceed.Utils.Streams;

namespace Xceed.Compression
{
	/// <summary>
	/// Reads the decompressed data of the compressed stream below it.
	/// </summary>
	internal class CompressedStream : WrapperStream
	{
		public CompressedStream( Stream innerStream, CompressionMethod method, CompressionLevel level )
			: base( innerStream )
		{
			switch( method )
			{
				case CompressionMethod.Stored:
					m_decompressedStream = innerStream;
					break;

				case CompressionMethod.Deflated:
					// Raw deflate, fed from m_input by hand so that the bytes it did not use can be
					// told (RemainingOffset).
					m_inflater = new Inflater( true );
					m_input = new byte[ 4096 ];
					break;

				case CompressionMethod.BZip2:
					// Reads its input one byte at a time, so it takes no byte past its end.
					BZip2InputStream bzip2Stream = new BZip2InputStream( innerStream );
					bzip2Stream.IsStreamOwner = false;
					m_decompressedStream = bzip2Stream;
					break;

				default:
					throw new CompressionException( "The " + method + " compression method is not supported." );
			}
		}

		public CompressedStream( Stream innerStream, ManagedLZMADecompressor decompressor )
			: base( innerStream )
		{
			m_decompressedStream = decompressor.GetDecompressedStream( innerStream );
		}

		/// <summary>
		/// Once Read has returned 0: minus the count of bytes read from the inner stream that the
		/// decompressor did not use.
		/// </summary>
		public int RemainingOffset
		{
			get
			{
				return ( m_inflater == null ) ? 0 : -m_inflater.RemainingInput;
			}
		}

		public override int Read( byte[] buffer, int offset, int count )
		{
			if( m_inflater == null )
				return m_decompressedStream.Read( buffer, offset, count );

			int read;

			while( ( ( read = m_inflater.Inflate( buffer, offset, count ) ) == 0 ) && ( count > 0 ) && !m_inflater.IsFinished )
			{
				if( m_inflater.IsNeedingInput )
				{
					int inputRead = m_innerStream.Read( m_input, 0, m_input.Length );

					if( inputRead <= 0 )
						throw new CompressionException( "The compressed data ends before its end of stream." );

					m_inflater.SetInput( m_input, 0, inputRead );
				}
			}

			return read;
		}

		private Stream m_decompressedStream;
		private Inflater m_inflater;
		private byte[] m_input;
	}
}
