namespace Xceed.Utils.Streams
{
	using System;
	using System.IO;

	/// <summary>
	/// Reads its inner stream forward only, seekable or not, and keeps at least the last
	/// WindowSize bytes it read, so that its reader can seek back within them. Its Position is
	/// the read position, from the start of the inner stream. Markers are positions of the
	/// stream: they hold no bytes, so what the window keeps stays bounded whatever markers are
	/// left.
	/// </summary>
	internal class SlidingWindowStream : PositionedStream
	{
		public SlidingWindowStream( Stream innerStream )
			: base( innerStream )
		{
		}

		/// <summary>
		/// A marker at offset bytes from the read position.
		/// </summary>
		public object AddRelativePosition( long offset )
		{
			return m_position + offset;
		}

		public object AddRelativePosition()
		{
			return this.AddRelativePosition( 0 );
		}

		/// <summary>
		/// How far the read position is past the marker.
		/// </summary>
		public long GetRelativePosition( object marker )
		{
			return m_position - ( long )marker;
		}

		public void RemoveRelativePosition( object marker )
		{
			// A marker holds no bytes: nothing to release.
		}

		public void SeekFromCurrentPosition( object marker )
		{
			this.SeekFromCurrentPosition( -this.GetRelativePosition( marker ) );
		}

		/// <summary>
		/// Throws ArgumentOutOfRangeException when the target is no longer, or not yet, in the
		/// window.
		/// </summary>
		public void SeekFromCurrentPosition( long offset )
		{
			long target = m_position + offset;

			if( ( target < m_bufferStart ) || ( target > m_bufferEnd ) )
				throw new ArgumentOutOfRangeException( "offset", offset, "The position is outside the sliding window." );

			m_position = target;
		}

		public override int Read( byte[] buffer, int offset, int count )
		{
			int totalRead = 0;

			while( ( count > 0 ) && ( ( m_position < m_bufferEnd ) || this.FillBuffer() ) )
			{
				int available = ( int )Math.Min( count, m_bufferEnd - m_position );

				Buffer.BlockCopy( m_buffer, ( int )( m_position - m_bufferStart ), buffer, offset, available );
				m_position += available;
				offset += available;
				count -= available;
				totalRead += available;
			}

			return totalRead;
		}

		public override int ReadByte()
		{
			if( ( m_position == m_bufferEnd ) && !this.FillBuffer() )
				return -1;

			return m_buffer[ m_position++ - m_bufferStart ];
		}

		private bool FillBuffer()
		{
			int used = ( int )( m_bufferEnd - m_bufferStart );

			// The buffer holds two windows: once it is full, the last window moves to its start.
			if( used == m_buffer.Length )
			{
				Buffer.BlockCopy( m_buffer, used - WindowSize, m_buffer, 0, WindowSize );
				m_bufferStart = m_bufferEnd - WindowSize;
				used = WindowSize;
			}

			int read = m_innerStream.Read( m_buffer, used, m_buffer.Length - used );

			if( read <= 0 )
				return false;

			m_bufferEnd += read;
			return true;
		}

		public const int WindowSize = 1024 * 1024;

		private byte[] m_buffer = new byte[ 2 * WindowSize ];
		// Positions in the inner stream of the first byte held and of the byte after the last one.
		private long m_bufferStart;
		private long m_bufferEnd;
	}
}
