using System;

namespace Xceed.Zip.ReaderWriter
{
  /// <summary>
  /// Raised when an item's password is wrong: the handler sets NewPassword to try another, or
  /// Abort to stop the read.
  /// </summary>
  public class ZipReaderInvalidPasswordEventArgs : EventArgs
  {
    public ZipReaderInvalidPasswordEventArgs( ZipItemLocalHeader zipItemLocalHeader )
    {
      m_zipItemLocalHeader = zipItemLocalHeader;
    }

    public ZipItemLocalHeader ZipItemLocalHeader
    {
      get
      {
        return m_zipItemLocalHeader;
      }
    }

    public string NewPassword
    {
      get
      {
        return m_newPassword;
      }
      set
      {
        m_newPassword = value;
      }
    }

    public bool Abort
    {
      get
      {
        return m_abort;
      }
      set
      {
        m_abort = value;
      }
    }

    private ZipItemLocalHeader m_zipItemLocalHeader;
    private string m_newPassword;
    private bool m_abort;
  }
}
