/*
 * Reports a reader's progress through one zip item: the bytes processed so far, the total size
 * when it is known, and the item's local header. The two-argument constructor stores -1 as the
 * total, and Percent passes that -1 on.
 */
using System;

namespace Xceed.Zip.ReaderWriter
{
  public class ZipReaderByteProgressionEventArgs : EventArgs
  {
    private long m_bytesProcessed;
    private long m_uncompressedSize;
    private ZipItemLocalHeader m_zipItemLocalHeader;

    public ZipReaderByteProgressionEventArgs( ZipItemLocalHeader zipItemLocalHeader, long bytesProcessed )
      : this( zipItemLocalHeader, bytesProcessed, -1 )
    {

    }

    public ZipReaderByteProgressionEventArgs( ZipItemLocalHeader zipItemLocalHeader, long bytesProcessed, long totalBytesCount )
    {
      this.m_bytesProcessed = bytesProcessed;
      this.m_uncompressedSize = totalBytesCount;
      this.m_zipItemLocalHeader = zipItemLocalHeader;
    }

    public long BytesProcessed
    {
      get
      {
        return this.m_bytesProcessed;
      }
    }

    public long UncompressedSize
    {
      get
      {
        return this.m_uncompressedSize;
      }
    }

    public short Percent
    {
      get
      {
        if( this.m_uncompressedSize == -1 )
          return -1;
        else
          return checked( ( byte )( ( this.m_bytesProcessed * 100 ) / this.m_uncompressedSize ) );
      }
    }

    public ZipItemLocalHeader ZipItemLocalHeader
    {
      get
      {
        // A missing header throws here instead of returning null.
        if( m_zipItemLocalHeader == null )
          throw new NullReferenceException( "ZipItemLocalHeader is null." );

        return m_zipItemLocalHeader;
      }
    }
  }
}
