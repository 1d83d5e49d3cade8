using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xceed.Zip.ReaderWriter;

namespace UpdateTKFirmware16.Tests
{
	/// <summary>
	/// A folder of its own for each test, removed afterwards, and the tools that make archives.
	/// </summary>
	public class TestFolder : IDisposable
	{
		public TestFolder()
		{
			Path = Directory.CreateTempSubdirectory( "tk16l-" ).FullName;
		}

		public string Path { get; }

		public string Write( string relativePath, byte[] content )
		{
			string path = System.IO.Path.Combine( Path, relativePath );
			Directory.CreateDirectory( System.IO.Path.GetDirectoryName( path ) );
			File.WriteAllBytes( path, content );
			return path;
		}

		public string Write( string relativePath, string content )
		{
			return Write( relativePath, Encoding.ASCII.GetBytes( content ) );
		}

		public string Read( string relativePath )
		{
			return File.ReadAllText( System.IO.Path.Combine( Path, relativePath ) );
		}

		/// <summary>
		/// Runs a command to its end and gives what it printed; throws when it fails.
		/// </summary>
		public static string Run( string workingDirectory, string fileName, params string[] arguments )
		{
			ProcessStartInfo startInfo = new ProcessStartInfo( fileName, arguments );
			startInfo.WorkingDirectory = workingDirectory;
			startInfo.RedirectStandardOutput = true;
			startInfo.RedirectStandardError = true;

			using( Process process = Process.Start( startInfo ) )
			{
				var error = process.StandardError.ReadToEndAsync();
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();

				if( process.ExitCode != 0 )
					throw new InvalidOperationException( fileName + " failed: " + output + error.Result );

				return output;
			}
		}

		public void Dispose()
		{
			Directory.Delete( Path, true );
		}
	}

	/// <summary>
	/// Reads a forward-only stream in pieces smaller than asked for, as a network stream may.
	/// </summary>
	public class ForwardOnlyStream : Stream
	{
		public ForwardOnlyStream( Stream inner )
		{
			m_inner = inner;
		}

		public override int Read( byte[] buffer, int offset, int count )
		{
			return m_inner.Read( buffer, offset, Math.Min( count, 1000 ) );
		}

		public override bool CanRead => true;
		public override bool CanSeek => false;
		public override bool CanWrite => false;
		public override long Length => throw new NotSupportedException();
		public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
		public override void Flush() { }
		public override long Seek( long offset, SeekOrigin origin ) => throw new NotSupportedException();
		public override void SetLength( long value ) => throw new NotSupportedException();
		public override void Write( byte[] buffer, int offset, int count ) => throw new NotSupportedException();

		private Stream m_inner;
	}

	public static class Zip
	{
		/// <summary>
		/// Reads every item as the program does: header, then data to its end.
		/// </summary>
		public static Dictionary<string, byte[]> ReadAll( ZipReader reader )
		{
			Dictionary<string, byte[]> items = new Dictionary<string, byte[]>();
			ZipItemLocalHeader header;
			byte[] buffer = new byte[ 10240 ];

			while( ( header = reader.ReadItemLocalHeader() ) != null )
			{
				MemoryStream data = new MemoryStream();
				reader.ReadItemData( data, buffer, 0, buffer.Length );
				items.Add( header.FileName.Replace( System.IO.Path.DirectorySeparatorChar, '/' ), data.ToArray() );
			}

			return items;
		}

		public static Dictionary<string, byte[]> ReadAll( Stream stream, string password )
		{
			using( ZipReader reader = new ZipReader( stream, password ) )
			{
				return ReadAll( reader );
			}
		}

		/// <summary>
		/// A local header, its data and, when given, a data descriptor.
		/// </summary>
		public static byte[] Entry( byte[] name, ushort method, ushort flags, uint crc32, uint compressedSize, uint size, byte[] extra, byte[] data, byte[] descriptor = null )
		{
			MemoryStream entry = new MemoryStream();
			BinaryWriter writer = new BinaryWriter( entry );

			writer.Write( 0x04034b50u );
			writer.Write( ( ushort )20 );
			writer.Write( flags );
			writer.Write( method );
			writer.Write( ( ushort )0 );           // time
			writer.Write( ( ushort )0x21 );        // 1980-01-01
			writer.Write( crc32 );
			writer.Write( compressedSize );
			writer.Write( size );
			writer.Write( ( ushort )name.Length );
			writer.Write( ( ushort )extra.Length );
			writer.Write( name );
			writer.Write( extra );
			writer.Write( data );

			if( descriptor != null )
			{
				writer.Write( 0x08074b50u );
				writer.Write( descriptor );
			}

			return entry.ToArray();
		}

		/// <summary>
		/// The entries, then an end of central directory record with no central directory.
		/// </summary>
		public static MemoryStream Archive( params byte[][] entries )
		{
			MemoryStream archive = new MemoryStream();

			foreach( byte[] entry in entries )
				archive.Write( entry );

			archive.Write( new byte[] { 0x50, 0x4b, 5, 6 } );
			archive.Write( new byte[ 18 ] );
			archive.Position = 0;
			return archive;
		}

		public static uint Crc32( byte[] data )
		{
			return ( uint )Xceed.Utils.Streams.ChecksumStream.CalculateCrc32( data, 0, data.Length, 0 );
		}
	}
}
