using System;

namespace Xceed.Compression
{
	internal enum CompressionMethod
	{
		Stored = 0,
		Deflated = 8,
		BZip2 = 12,
		LZMA = 14,
		// No published format.
		BWT = 21
	}

	/// <summary>
	/// The deflate levels, as zlib counts them.
	/// </summary>
	internal enum CompressionLevel
	{
		None = 0,
		Lowest = 1,
		Normal = 6,
		Highest = 9
	}

	internal enum LZMAHeaderType
	{
		/// <summary>
		/// Before the LZMA data: version (2 bytes), properties size (2 bytes), properties.
		/// </summary>
		Zip
	}

	public class CompressionException : Exception
	{
		public CompressionException( string message )
			: base( message )
		{
		}

		public CompressionException( string message, Exception innerException )
			: base( message, innerException )
		{
		}
	}

	/// <summary>
	/// A fault inside the compression code, with the exception that told of it.
	/// </summary>
	public class CompressionInternalException : CompressionException
	{
		public CompressionInternalException( Exception innerException )
			: base( "An internal error occurred in the compression code: " + innerException.Message, innerException )
		{
		}
	}
}

namespace Xceed.Compression.Formats
{
}

namespace Xceed.Encryption
{
}
