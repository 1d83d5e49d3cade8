using System;
using System.IO;
using SharpCompress.Compressors.LZMA;

namespace Xceed.Compression
{
	/// <summary>
	/// Decompresses LZMA data as the zip format stores it. With sizes of -1, the data must end
	/// with the end of stream marker.
	/// </summary>
	internal class ManagedLZMADecompressor
	{
		public ManagedLZMADecompressor( long compressedSize, long uncompressedSize, LZMAHeaderType headerType )
		{
			m_compressedSize = compressedSize;
			m_uncompressedSize = uncompressedSize;
		}

		/// <summary>
		/// Reads the header from compressedStream and gives the stream of the decompressed data.
		/// Its range decoder reads one byte at a time, so it takes no byte past the end of the
		/// data.
		/// </summary>
		internal Stream GetDecompressedStream( Stream compressedStream )
		{
			// version (2 bytes), properties size (2 bytes), properties
			byte[] header = new byte[ 4 ];
			compressedStream.ReadExactly( header, 0, 4 );

			byte[] properties = new byte[ BitConverter.ToUInt16( header, 2 ) ];
			compressedStream.ReadExactly( properties, 0, properties.Length );

			long dataSize = ( m_compressedSize < 0 ) ? -1 : m_compressedSize - header.Length - properties.Length;

			return new LzmaStream( properties, compressedStream, dataSize, m_uncompressedSize );
		}

		private long m_compressedSize;
		private long m_uncompressedSize;
	}
}
