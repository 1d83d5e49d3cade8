namespace Xceed.Utils.Streams
{
	using System;
	using System.IO;

	/// <summary>
	/// A forward-only read stream over another stream: the base of the streams that the zip
	/// reader stacks between its sliding window and the caller.
	/// </summary>
	internal abstract class WrapperStream : Stream
	{
		protected WrapperStream( Stream innerStream )
		{
			if( innerStream == null )
				throw new ArgumentNullException( "innerStream" );

			m_innerStream = innerStream;
		}

		/// <summary>
		/// True: Close leaves the inner stream open.
		/// </summary>
		public bool Transient
		{
			get
			{
				return m_transient;
			}
			set
			{
				m_transient = value;
			}
		}

		public override bool CanRead
		{
			get
			{
				return true;
			}
		}

		public override bool CanSeek
		{
			get
			{
				return false;
			}
		}

		public override bool CanWrite
		{
			get
			{
				return false;
			}
		}

		public override long Length
		{
			get
			{
				throw new NotSupportedException();
			}
		}

		public override long Position
		{
			get
			{
				throw new NotSupportedException();
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		public override void Flush()
		{
		}

		public override long Seek( long offset, SeekOrigin origin )
		{
			throw new NotSupportedException();
		}

		public override void SetLength( long value )
		{
			throw new NotSupportedException();
		}

		public override void Write( byte[] buffer, int offset, int count )
		{
			throw new NotSupportedException();
		}

		protected override void Dispose( bool disposing )
		{
			try
			{
				if( disposing && !m_transient && m_innerStream != null )
					m_innerStream.Close();
			}
			finally
			{
				m_innerStream = null;
				base.Dispose( disposing );
			}
		}

		protected Stream m_innerStream;
		private bool m_transient;
	}
}
