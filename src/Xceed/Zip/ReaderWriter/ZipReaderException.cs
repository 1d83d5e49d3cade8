/*
 * The exception type that reader failures are raised as, plus two internal enums: the reader's
 * states, listed in the order a zip's records come, and the kinds of record signature.
 */
using System;

namespace Xceed.Zip.ReaderWriter
{
  public class ZipReaderException : Exception
  {
    public ZipReaderException( string message )
      : base( message )
    {
    }
  }

  internal enum ZipReaderState
  {
    INTIALIZE_ZIP_READER,
    READ_LOCAL_HEADER,
    READING_DATA,
    READ_DATA_DESCRIPTOR,
    READ_CENTRAL_HEADER,
    READ_ZIP64_ENDHEADER,
    READ_ZIP64_ENDHEADER_LOCATOR,
    READ_ENDHEADER,
    IDLE
  }

  internal enum ZipSignatureType
  {
    LocalHeader = 0,
    CentralHeader,
    DataDescriptor,
    Zip64EndHeader,
    Zip64EndHeaderLocator,
    EndHeader
  }
}
