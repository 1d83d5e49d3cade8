using System;

namespace Xceed.Zip.ReaderWriter
{
  /// <summary>
  /// What ZipReader tells of the item whose local header it has just read.
  /// </summary>
  public class ZipItemLocalHeader
  {
    internal ZipItemLocalHeader( ReaderWriterItemInfo itemInfo )
    {
      m_itemInfo = itemInfo;
    }

    /// <summary>
    /// The name as read, with its leading separator.
    /// </summary>
    public string FileName
    {
      get
      {
        return m_itemInfo.FileName;
      }
    }

    public bool IsFolder
    {
      get
      {
        return m_itemInfo.IsFolder;
      }
    }

    public string EncryptionPassword
    {
      get
      {
        return m_encryptionPassword;
      }
      set
      {
        m_encryptionPassword = value;
      }
    }

    private ReaderWriterItemInfo m_itemInfo;
    private string m_encryptionPassword;
  }
}
