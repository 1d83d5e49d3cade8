/*
 * Tests ZipReader on archives made by the zip and 7z tools and on archives built by hand with the
 * Zip helpers. They check item names and bytes, progress events, the invalid password event and
 * the end record's comment. They also check the Zip64 and Unicode path extra fields, CRC checks,
 * data descriptors after deflate and LZMA data, and the methods the reader refuses. The
 * constructor writes a src tree for the tool-made archives. Names read back start with a
 * separator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using SharpCompress.Compressors.LZMA;
using Xceed.Compression;
using Xceed.Zip.ReaderWriter;
using Xunit;

namespace UpdateTKFirmware16.Tests
{
	public class ZipReaderTests : IDisposable
	{
		public ZipReaderTests()
		{
			// Joining 5000 nulls gives 4999 newlines. Each becomes "line of text\n", so the file
			// is 4999 identical, compressible lines.
			m_folder.Write( "src/notes.txt", Encoding.ASCII.GetBytes( string.Join( "\n", new string[ 5000 ] ).Replace( "\n", "line of text\n" ) ) );
			m_folder.Write( "src/sub/random.bin", m_random );
			m_folder.Write( "src/small.txt", "hi\n" );
			m_folder.Write( "src/empty.txt", "" );
		}

		// Job 3: every item, header and data, from a file and from a forward-only stream, with the
		// progress event; the tools choose Stored for the small and random files.
		[Theory]
		[InlineData( "zip", "-q -r", "" )]
		[InlineData( "zip", "-q -r -P secret", "secret" )]
		[InlineData( "zip", "-q -r -Z bzip2", "" )]
		[InlineData( "7z", "a -tzip -mm=LZMA", "" )]
		[InlineData( "7z", "a -tzip -mm=LZMA -psecret", "secret" )]
		public void ReadsEveryItemOfAnArchive( string tool, string options, string password )
		{
			string archive = Path.Combine( m_folder.Path, "test.zip" );
			// The options are split on spaces, then the archive and the item names follow. The
			// tool runs inside src, so stored names are relative to it.
			List<string> arguments = new List<string>( options.Split( ' ' ) );
			arguments.AddRange( new string[] { archive, "notes.txt", "sub", "small.txt", "empty.txt" } );
			TestFolder.Run( Path.Combine( m_folder.Path, "src" ), tool, arguments.ToArray() );

			// The same archive is read twice: once from the seekable file, and once through
			// ForwardOnlyStream, which cannot seek and reads at most 1000 bytes at a time.
			foreach( bool forwardOnly in new bool[] { false, true } )
			{
				using( Stream file = File.OpenRead( archive ) )
				using( ZipReader reader = new ZipReader( forwardOnly ? new ForwardOnlyStream( file ) : file, password ) )
				{
					Dictionary<string, long> progress = new Dictionary<string, long>();
					// The dictionary keeps the last BytesProcessed of each item, keyed by its name
					// as read.
					reader.ByteProgression += ( sender, e ) => progress[ e.ZipItemLocalHeader.FileName ] = e.BytesProcessed;

					Dictionary<string, byte[]> items = Zip.ReadAll( reader );

					Assert.Equal( new string[] { "/empty.txt", "/notes.txt", "/small.txt", "/sub/random.bin" }, new SortedSet<string>( items.Keys ) );
					Assert.Equal( File.ReadAllBytes( Path.Combine( m_folder.Path, "src/notes.txt" ) ), items[ "/notes.txt" ] );
					Assert.Equal( m_random, items[ "/sub/random.bin" ] );
					Assert.Equal( "hi\n", Encoding.ASCII.GetString( items[ "/small.txt" ] ) );
					Assert.Empty( items[ "/empty.txt" ] );
					// Event names keep the platform separator, unlike ReadAll's keys. The last
					// progress for random.bin must equal its 300000 bytes.
					Assert.Equal( m_random.Length, progress[ Path.DirectorySeparatorChar + "sub" + Path.DirectorySeparatorChar + "random.bin" ] );
				}
			}
		}

		// Job 4: the handler gives the right password and the read goes on; or it aborts.
		[Fact]
		public void InvalidPasswordAsksTheHandler()
		{
			string archive = Path.Combine( m_folder.Path, "test.zip" );
			// Both items are encrypted with "right", while the reader starts with "wrong".
			TestFolder.Run( Path.Combine( m_folder.Path, "src" ), "zip", "-q", "-P", "right", archive, "notes.txt", "small.txt" );
			List<string> asked = new List<string>();

			using( ZipReader reader = new ZipReader( File.OpenRead( archive ), "wrong" ) )
			{
				// The handler is called once, for the first item. The reader then keeps the new
				// password for the second item, as EncryptionPassword shows.
				reader.InvalidPassword += ( sender, e ) => { asked.Add( e.ZipItemLocalHeader.FileName ); e.NewPassword = "right"; };

				Assert.Equal( "hi\n", Encoding.ASCII.GetString( Zip.ReadAll( reader )[ "/small.txt" ] ) );
				Assert.Single( asked );
				Assert.Equal( "right", reader.EncryptionPassword );
			}

			using( ZipReader reader = new ZipReader( File.OpenRead( archive ), "wrong" ) )
			{
				// Aborting from the handler makes the first header read throw.
				reader.InvalidPassword += ( sender, e ) => e.Abort = true;

				Assert.Throws<ZipReaderException>( () => reader.ReadItemLocalHeader() );
			}
		}

		// Job 5: the closing records after the items, with the archive comment.
		[Fact]
		public void ReadEndHeaderGivesTheArchiveComment()
		{
			string archive = Path.Combine( m_folder.Path, "test.zip" );
			TestFolder.Run( Path.Combine( m_folder.Path, "src" ), "zip", "-q", archive, "small.txt", "notes.txt" );
			// Adds an archive comment read from standard input.
			TestFolder.Run( m_folder.Path, "/bin/sh", "-c", "echo 'firmware 16' | zip -q -z test.zip" );

			using( ZipReader reader = new ZipReader( File.OpenRead( archive ) ) )
			{
				// The end records can be read only after every item. Once they are read, a further
				// call returns null.
				Assert.Throws<InvalidOperationException>( () => reader.ReadEndHeader() );
				Zip.ReadAll( reader );

				Assert.Equal( "firmware 16", reader.ReadEndHeader().ZipComment );
				Assert.Null( reader.ReadEndHeader() );
			}
		}

		[Fact]
		public void SizesAndNameComeFromTheZip64AndUTF8NameFields()
		{
			byte[] data = Encoding.ASCII.GetBytes( "zip64 data" );
			byte[] rawName = Encoding.ASCII.GetBytes( "caf?.txt" );
			byte[] utf8Name = Encoding.UTF8.GetBytes( "café.txt" );
			MemoryStream extra = new MemoryStream();
			BinaryWriter writer = new BinaryWriter( extra );
			// A Zip64 extra field, id 0x0001, of 16 bytes: the uncompressed and then the
			// compressed size as 8-byte values. These are read because the header sizes are
			// uint.MaxValue.
			writer.Write( ( short )0x0001 );
			writer.Write( ( short )16 );
			writer.Write( ( long )data.Length );
			writer.Write( ( long )data.Length );
			// A Unicode path extra field, id 0x7075. Its size 5 + name length covers a version
			// byte, the CRC-32 of the header's name bytes and the UTF-8 name.
			writer.Write( ( short )0x7075 );
			writer.Write( ( short )( 5 + utf8Name.Length ) );
			writer.Write( ( byte )1 );
			writer.Write( Zip.Crc32( rawName ) );
			writer.Write( utf8Name );

			// The second item's UTF-8 name was written for another name field: it is not used.
			byte[] staleExtra = extra.ToArray();
			byte[] otherName = Encoding.ASCII.GetBytes( "other.txt" );

			MemoryStream archive = Zip.Archive(
				Zip.Entry( rawName, 0, 0, Zip.Crc32( data ), uint.MaxValue, uint.MaxValue, extra.ToArray(), data ),
				Zip.Entry( otherName, 0, 0, Zip.Crc32( data ), uint.MaxValue, uint.MaxValue, staleExtra, data ) );

			Dictionary<string, byte[]> items = Zip.ReadAll( archive, "" );

			Assert.Equal( data, items[ "/café.txt" ] );
			Assert.Equal( data, items[ "/other.txt" ] );
		}

		[Fact]
		public void ACrcThatDoesNotMatchFailsTheRead()
		{
			byte[] data = Encoding.ASCII.GetBytes( "some data" );
			// The sizes are 9, the length of "some data". The CRC is one more than the right one.
			MemoryStream archive = Zip.Archive( Zip.Entry( Encoding.ASCII.GetBytes( "a.txt" ), 0, 0, Zip.Crc32( data ) + 1, 9, 9, new byte[ 0 ], data ) );

			ZipReaderException exception = Assert.Throws<ZipReaderException>( () => Zip.ReadAll( archive, "" ) );
			Assert.Contains( "CRC", exception.Message );
		}

		// A deflated item finds its own end: the reader lands on the descriptor after it.
		[Fact]
		public void DeflatedItemsFollowedByDescriptorsAreRead()
		{
			MemoryStream archive = new MemoryStream();

			// Writing through a stream that cannot seek makes ZipArchive put a data descriptor
			// after each item.
			using( ZipArchive writer = new ZipArchive( new ForwardOnlyWriteStream( archive ), ZipArchiveMode.Create ) )
			{
				foreach( string name in new string[] { "one.bin", "two.bin" } )
				{
					using( Stream entry = writer.CreateEntry( name ).Open() )
						entry.Write( m_random );
				}
			}

			// Offset 6 of the first local header holds its general purpose flags, after the 4-byte
			// signature and the 2-byte version. Bit 3 tells that a descriptor follows.
			Assert.Equal( 0x08, archive.GetBuffer()[ 6 ] & 0x08 );
			archive.Position = 0;
			Dictionary<string, byte[]> items = Zip.ReadAll( archive, "" );

			Assert.Equal( m_random, items[ "/one.bin" ] );
			Assert.Equal( m_random, items[ "/two.bin" ] );
		}

		// Sizes unknown: the LZMA data ends at its end of stream marker, then comes the descriptor.
		[Fact]
		public void LzmaItemWithEndMarkerAndUnknownSizesIsRead()
		{
			MemoryStream compressed = new MemoryStream();
			// The encoder is set to end its stream with a marker, the only way to find the data's
			// end when the header has no sizes.
			LzmaStream encoder = new LzmaStream( new LzmaEncoderProperties( true ), false, compressed );
			encoder.Write( m_random );
			encoder.Dispose();

			MemoryStream data = new MemoryStream();
			// The zip LZMA header comes before the properties: two version bytes, then the
			// properties length 5 as a little-endian ushort.
			data.Write( new byte[] { 9, 20, 5, 0 } );
			data.Write( encoder.Properties );
			data.Write( compressed.ToArray() );

			MemoryStream descriptor = new MemoryStream();
			BinaryWriter writer = new BinaryWriter( descriptor );
			writer.Write( Zip.Crc32( m_random ) );
			// The compressed size in the descriptor counts the 4-byte header and the properties
			// too.
			writer.Write( ( uint )data.Length );
			writer.Write( ( uint )m_random.Length );

			byte[] name = Encoding.ASCII.GetBytes( "image.bin" );
			// Method 14 is LZMA. Flags 0x0A are bit 3, meaning a descriptor follows, plus bit 1,
			// meaning an end marker. CRC and sizes are 0 in the header. The stored b.txt item
			// after it checks that reading goes on at the next header.
			MemoryStream archive = Zip.Archive(
				Zip.Entry( name, 14, 0x0A, 0, 0, 0, new byte[ 0 ], data.ToArray(), descriptor.ToArray() ),
				Zip.Entry( Encoding.ASCII.GetBytes( "b.txt" ), 0, 0, Zip.Crc32( name ), 9, 9, new byte[ 0 ], name ) );

			Dictionary<string, byte[]> items = Zip.ReadAll( archive, "" );

			Assert.Equal( m_random, items[ "/image.bin" ] );
			Assert.Equal( name, items[ "/b.txt" ] );

			// Without the end marker there is no way to find the end of the data.
			archive = Zip.Archive( Zip.Entry( name, 14, 0x08, 0, 0, 0, new byte[ 0 ], data.ToArray(), descriptor.ToArray() ) );
			Assert.Throws<ZipReaderException>( () => Zip.ReadAll( archive, "" ) );
		}

		[Fact]
		public void UnsupportedMethodsAreRefused()
		{
			byte[] data = Encoding.ASCII.GetBytes( "some data" );
			// Method 21 is BWT in ZipCompressionMethod; it is refused with a CompressionException
			// naming it.
			MemoryStream bwt = Zip.Archive( Zip.Entry( Encoding.ASCII.GetBytes( "a.txt" ), 21, 0, Zip.Crc32( data ), 9, 9, new byte[ 0 ], data ) );

			Assert.Contains( "BWT", Assert.Throws<CompressionException>( () => Zip.ReadAll( bwt, "" ) ).Message );

			string archive = Path.Combine( m_folder.Path, "aes.zip" );
			// 7z writes WinZip AES encryption with -mem=AES256. The reader refuses it with a
			// ZipReaderException naming the method.
			TestFolder.Run( Path.Combine( m_folder.Path, "src" ), "7z", "a", "-tzip", "-psecret", "-mem=AES256", archive, "small.txt" );

			Assert.Contains( "WinZipAes", Assert.Throws<ZipReaderException>( () => Zip.ReadAll( File.OpenRead( archive ), "secret" ) ).Message );
		}

		public void Dispose()
		{
			m_folder.Dispose();
		}

		/// <summary>
		/// Makes ZipArchive write as to a pipe: descriptors after the data.
		/// </summary>
		private class ForwardOnlyWriteStream : MemoryStream
		{
			/// <summary>
			/// Writes go to the caller's MemoryStream, so the test reads the archive from there.
			/// This stream only reports that it can neither seek nor read.
			/// </summary>
			public ForwardOnlyWriteStream( MemoryStream inner )
			{
				m_inner = inner;
			}

			public override bool CanSeek => false;
			public override bool CanRead => false;
			public override void Write( byte[] buffer, int offset, int count ) => m_inner.Write( buffer, offset, count );

			private MemoryStream m_inner;
		}

		private TestFolder m_folder = new TestFolder();
		/// <summary>
		/// A fixed seed gives the same 300000 random bytes on every run.
		/// </summary>
		private byte[] m_random = RandomBytes();

		private static byte[] RandomBytes()
		{
			byte[] bytes = new byte[ 300000 ];
			new Random( 16 ).NextBytes( bytes );
			return bytes;
		}
	}
}
