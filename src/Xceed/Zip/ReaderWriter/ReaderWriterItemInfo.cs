/*
 * Holds the header settings for one item in streamed zip reading and writing. A lazily built
 * static catalog of extra-header prototypes is shared by all instances, along with a default
 * subset picked from it by header id. Each constructor passes either that default subset or a
 * caller-supplied list to the base header, then applies the streaming defaults.
 */
using System;

using Xceed.Compression;
using Xceed.Compression.Formats;
using Xceed.Encryption;

namespace Xceed.Zip.ReaderWriter
{
  internal class ReaderWriterItemInfo : ItemHeader
  {
    #region Available and Default ExtraHeaders

    private static ExtraHeaderList m_availableExtraHeaders;
    public static ExtraHeaderList AvailableExtraHeaders
    {
      get
      {
        // The catalog is built on first access and then reused for every later call.
        if( m_availableExtraHeaders == null )
        {
          m_availableExtraHeaders = new ExtraHeaderList();
          m_availableExtraHeaders.Add( new AesExtraHeader() );
          m_availableExtraHeaders.Add( new Zip64ExtraHeader() );
          m_availableExtraHeaders.Add( new UnicodeExtraHeader() );
          m_availableExtraHeaders.Add( new UTF8FilenameExtraHeader() );
          m_availableExtraHeaders.Add( new UTF8CommentExtraHeader() );
        }

        return m_availableExtraHeaders;
      }
    }

    private static ExtraHeaderList m_defaultExtraHeaders;
    public static ExtraHeaderList DefaultExtraHeaders
    {
      get
      {
        if( m_defaultExtraHeaders == null )
        {
          ExtraHeader extraHeader;
          // Going through the property rather than the field makes sure the catalog exists before
          // it is searched.
          ExtraHeaderList availableExtraHeaders = AvailableExtraHeaders;

          m_defaultExtraHeaders = new ExtraHeaderList();
          // The defaults are the catalog's own instances found by id, not new copies.
          extraHeader = availableExtraHeaders.Find( 28789 );
          m_defaultExtraHeaders.Add( extraHeader );
          extraHeader = availableExtraHeaders.Find( 25461 );
          m_defaultExtraHeaders.Add( extraHeader );
        }

        return m_defaultExtraHeaders;
      }
    }
    #endregion

    public ReaderWriterItemInfo() : base( string.Empty, DefaultExtraHeaders )
    {
      Initialize();
    }

    public ReaderWriterItemInfo( ExtraHeaderList extraHeaders )
      : base( string.Empty, extraHeaders )
    {
      Initialize();
    }

    /// <summary>
    /// Only the file name is taken from the local header; every other setting keeps the value
    /// Initialize gives it.
    /// </summary>
    public ReaderWriterItemInfo( ZipItemLocalHeader zipItemlocalHeader ) : base( string.Empty, DefaultExtraHeaders )
    {
      Initialize();
      this.FileName = zipItemlocalHeader.FileName;
    }

    private void Initialize()
    {
      // Marks the item as streamed with a data descriptor, the zip layout where the sizes and CRC
      // follow the data instead of preceding it.
      Streaming = true;
      HasDescriptorHeader = true;

      LanguageEncoding = false;
      UnicodeOnNonASCIIOnly = true;

      // DateTime.Today gives midnight of the current day, so the default timestamp carries no time
      // of day.
      LastModifiedDateTime = DateTime.Today;
      EncryptionStrength = 256;
    }
  }
}
