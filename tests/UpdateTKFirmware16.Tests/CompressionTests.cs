/*
 * Unit tests of three parts of the compression library. ManagedDeflateCompressor output is checked
 * with the framework's DeflateStream. SlidingWindowStream is checked seeking back over a source
 * that cannot seek. PatternMatcher.StrictMatchPattern is checked on wildcard names.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xceed.Compression;
using Xceed.FileSystem;
using Xceed.Utils.Streams;
using Xunit;

namespace UpdateTKFirmware16.Tests
{
	public class CompressionTests
	{
		// Job 6: raw deflate; after the sync flush all the input so far can be inflated, and the
		// finish ends the stream.
		[Fact]
		public void CompressWithSyncFlushAndFinishInflatesBack()
		{
			byte[] first = Encoding.ASCII.GetBytes( "first part of the data, first part of the data" );
			byte[] second = Encoding.ASCII.GetBytes( "second part" );
			ManagedDeflateCompressor compressor = new ManagedDeflateCompressor( 6 );
			MemoryStream output = new MemoryStream();

			// Each call's output is appended to one stream, so the test sees the whole raw deflate
			// stream built so far.
			void Compress( byte[] data, bool endOfData )
			{
				byte[] compressed;
				int length = compressor.Compress( data, 0, data.Length, endOfData, out compressed );
				output.Write( compressed, 0, length );
			}

			Compress( first, false );
			// An empty call that does not end the data gives the sync flush. The flush closes on
			// an empty stored block, whose length 0x0000 and its complement 0xFFFF are the four
			// bytes checked next.
			Compress( new byte[ 0 ], false );

			Assert.Equal( new byte[] { 0, 0, 0xFF, 0xFF }, output.ToArray()[ ^4.. ] );
			// Only first.Length bytes are asked for, because no final block has been written yet.
			Assert.Equal( first, Inflate( output.ToArray(), first.Length ) );

			Compress( second, true );

			Assert.Equal( Encoding.ASCII.GetBytes( Encoding.ASCII.GetString( first ) + Encoding.ASCII.GetString( second ) ), Inflate( output.ToArray(), -1 ) );
		}

		[Fact]
		public void SlidingWindowSeeksBackOnlyWithinTheWindow()
		{
			// The marker is taken at 50000 and the data ends at 2 × WindowSize + 100000. That puts
			// the marker 2 × WindowSize + 50000 bytes back, more than a window behind the end.
			byte[] data = new byte[ 2 * SlidingWindowStream.WindowSize + 100000 ];
			new Random( 1 ).NextBytes( data );
			// ForwardOnlyStream gives at most 1000 bytes per read and cannot seek, so any seek
			// back has to be served by the window itself.
			SlidingWindowStream window = new SlidingWindowStream( new ForwardOnlyStream( new MemoryStream( data ) ) );
			object start = window.AddRelativePosition();
			byte[] buffer = new byte[ 50000 ];

			Assert.Equal( buffer.Length, window.Read( buffer, 0, buffer.Length ) );
			object marker = window.AddRelativePosition();
			while( window.Read( buffer, 0, buffer.Length ) > 0 )
			{
			}

			// The start position counts every byte read since it was added, which is all of the
			// data.
			Assert.Equal( data.Length, window.GetRelativePosition( start ) );
			Assert.Throws<ArgumentOutOfRangeException>( () => window.SeekFromCurrentPosition( marker ) );

			// Going 1000 bytes back is inside the window, so it succeeds and reads back the last
			// 1000 bytes of the data.
			window.SeekFromCurrentPosition( -1000 );
			Assert.Equal( 1000, window.Read( buffer, 0, buffer.Length ) );
			Assert.Equal( data[ ^1000.. ], buffer[ ..1000 ] );
		}

		/// <summary>
		/// The whole name must match: an extra suffix or an extra leading character fails. A star
		/// also spans a folder separator, "*.*" needs a dot, "?" stands for one character, and case
		/// counts.
		/// </summary>
		[Theory]
		[InlineData( "UPDATESCRIPTS\\*.*", "UPDATESCRIPTS\\startupdate.cmd", true )]
		[InlineData( "OSIMAGE16\\*.*", "OSIMAGE16\\sub\\nk.bin", true )]
		[InlineData( "OSIMAGE16\\*.*", "OSIMAGE16\\README", false )]
		[InlineData( "0_0\\RemoteAdmin.exe", "0_0\\RemoteAdmin.exe.bak", false )]
		[InlineData( "0_0\\RemoteAdmin.exe", "x0_0\\RemoteAdmin.exe", false )]
		[InlineData( "0_0\\Server?p485.exe", "0_0\\ServerIp485.exe", true )]
		[InlineData( "MANUALUPDATE\\launcher.cfg", "manualupdate\\launcher.cfg", false )]
		public void StrictMatchPatternMatchesTheWholeName( string expression, string name, bool matches )
		{
			Assert.Equal( matches, PatternMatcher.StrictMatchPattern( expression, name ) );
		}

		private static byte[] Inflate( byte[] compressed, int count )
		{
			using( DeflateStream inflater = new DeflateStream( new MemoryStream( compressed ), CompressionMode.Decompress ) )
			{
				MemoryStream output = new MemoryStream();

				// A negative count reads to the end, which needs the final block written by the
				// call that ended the data.
				if( count < 0 )
				{
					inflater.CopyTo( output );
					return output.ToArray();
				}

				byte[] buffer = new byte[ count ];
				inflater.ReadExactly( buffer );
				return buffer;
			}
		}
	}
}
