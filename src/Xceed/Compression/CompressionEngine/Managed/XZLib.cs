using System;
using System.IO;
using System.IO.Compression;

namespace Xceed.Compression.CompressionEngine.Managed
{
	internal enum ReturnCode
	{
		Z_OK = 0,
		Z_STREAM_END = 1
	}

	internal enum FlushValue
	{
		Z_NO_FLUSH = 0,
		Z_SYNC_FLUSH = 2,
		Z_FINISH = 4
	}

	internal enum CompressionStrategy
	{
		Z_DEFAULT_STRATEGY = 0
	}

	/// <summary>
	/// The state of a deflate stream, as zlib lays it out: the caller sets the input and output
	/// buffers, and XZLib.Deflate moves the indexes and counts on.
	/// </summary>
	internal class z_stream_s
	{
		public byte[] next_in;
		public uint next_in_index;
		public uint avail_in;
		public byte[] next_out;
		public uint next_out_index;
		public uint avail_out;
		public ulong total_out;

		// The engine writes into pending; what did not fit into next_out waits there.
		internal Stream engine;
		internal MemoryStream pending;
		internal int pending_index;
		internal bool finished;
	}

	/// <summary>
	/// zlib's deflate calls over the runtime's deflate engine.
	/// </summary>
	internal static class XZLib
	{
		/// <summary>
		/// windowBits below 0: raw deflate, without the zlib header and checksum.
		/// </summary>
		public static ReturnCode DeflateInit2( z_stream_s strm, int level, int method, int windowBits, int memLevel, CompressionStrategy strategy )
		{
			ZLibCompressionOptions options = new ZLibCompressionOptions();
			options.CompressionLevel = level;
			options.CompressionStrategy = ( ZLibCompressionStrategy )strategy;

			strm.pending = new MemoryStream();
			strm.pending_index = 0;
			strm.finished = false;

			if( windowBits < 0 )
			{
				strm.engine = new DeflateStream( strm.pending, options, true );
			}
			else
			{
				strm.engine = new ZLibStream( strm.pending, options, true );
			}

			return ReturnCode.Z_OK;
		}

		/// <summary>
		/// Takes all of the input, then gives as much output as next_out has room for.
		/// Z_STREAM_END once Z_FINISH was asked and all of the output was given, else Z_OK.
		/// </summary>
		public static ReturnCode Deflate( z_stream_s strm, FlushValue flush )
		{
			if( strm.avail_in > 0 )
			{
				strm.engine.Write( strm.next_in, ( int )strm.next_in_index, ( int )strm.avail_in );
				strm.next_in_index += strm.avail_in;
				strm.avail_in = 0;
			}

			if( flush == FlushValue.Z_SYNC_FLUSH )
			{
				strm.engine.Flush();
			}
			else if( ( flush == FlushValue.Z_FINISH ) && !strm.finished )
			{
				strm.engine.Dispose();
				strm.finished = true;
			}

			int pendingCount = ( int )strm.pending.Length - strm.pending_index;
			int count = Math.Min( pendingCount, ( int )strm.avail_out );

			Array.Copy( strm.pending.GetBuffer(), strm.pending_index, strm.next_out, strm.next_out_index, count );
			strm.pending_index += count;
			strm.next_out_index += ( uint )count;
			strm.avail_out -= ( uint )count;
			strm.total_out += ( ulong )count;

			if( strm.pending_index == strm.pending.Length )
			{
				strm.pending.SetLength( 0 );
				strm.pending_index = 0;
			}

			return ( strm.finished && ( count == pendingCount ) ) ? ReturnCode.Z_STREAM_END : ReturnCode.Z_OK;
		}
	}
}
