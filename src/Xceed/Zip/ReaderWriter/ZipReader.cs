/*
 * Reads a zip archive front to back from one stream, item by item, without first reading the
 * central directory. A SlidingWindowStream wraps the caller's stream so the reader can place
 * position markers, step back a short distance and search ahead for record signatures. Callers
 * alternate ReadItemLocalHeader and ReadItemData until ReadItemLocalHeader returns null, then call
 * ReadEndHeader. m_zipReaderState records which record is expected next, and out-of-turn calls
 * either return an empty result or throw. Each item's bytes pass through optional decryption and
 * decompression, and usually a CRC32 stream; progress and password prompts go out through events.
 */
using System;
using System.Runtime.CompilerServices;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xceed.Compression;
using Xceed.Utils.Streams;
using Xceed.Utils.Exceptions;

namespace Xceed.Zip.ReaderWriter
{
    /// <summary>
    /// Only one item is open at a time. ReadItemLocalHeader replaces the current header, the item
    /// info and the data streams. ReadItemData clears the stream fields and the start-of-data
    /// marker once the item's data is exhausted.
    /// </summary>
    public class ZipReader : IDisposable
    {
        /// <summary>
        /// Starts with an empty password. An empty password is never tried, so the first encrypted
        /// item raises InvalidPassword straight away.
        /// </summary>
        public ZipReader(Stream innerStream)
            : this(innerStream, string.Empty)
                {
                }
            public ZipReader(Stream innerStream, string encryptionPassword)
                {
                    // A null stream is rejected here, before any wrapper is built, so nothing is
                    // left half-initialised.
                    if (innerStream == null)
                    {
                        throw new ArgumentNullException("innerStream");
                    }

                    // The layer placed directly over the caller's stream is always marked
                    // Transient. For a seekable stream that is the sliding window itself.
                    // Otherwise it is the PositionedStream wrapper, and the sliding window above
                    // that wrapper is not Transient.
                    bool transient = true;

                    // SlidingWindowStream is handed a seekable stream in every case. A
                    // forward-only stream is first wrapped in a PositionedStream, which supplies
                    // the position the window depends on.
                    if (!innerStream.CanSeek)
                    {
                        PositionedStream positionedStream = new PositionedStream(innerStream);
                        positionedStream.Transient = true;
                        innerStream = positionedStream;
                        transient = false;
                    }

                    m_slidingWindowStream = new SlidingWindowStream(innerStream);
                    m_slidingWindowStream.Transient = transient;
                    // This marker sits at offset 0 of the window. It is the origin for
                    // LocalHeaderOffset, for the positions returned by the signature searches and
                    // for ZipEndHeader.m_currentOffset.
                    m_innerStreamPosition = m_slidingWindowStream.AddRelativePosition(0);
                    m_binaryReader = new BinaryReader(m_slidingWindowStream);
                    // The first ReadItemLocalHeader sees this state and starts by reading a 4-byte
                    // signature.
                    m_zipReaderState = ZipReaderState.INTIALIZE_ZIP_READER;

                    // A null and an empty password behave the same, because every later check uses
                    // String.IsNullOrEmpty.
                    m_encryptionPassword = encryptionPassword;
                }

            /// <summary>
            /// On the finalizer path only references are dropped; no stream is closed, because
            /// other objects may already have been finalized.
            /// </summary>
            ~ZipReader()
                {
                    Dispose(false);
                }

            /// <summary>
            /// The password is copied to the header and used for decryption inside
            /// ReadItemLocalHeader. A change therefore takes effect from the next item on. A
            /// password supplied through InvalidPassword is stored back here, so later items try it
            /// first.
            /// </summary>
            public string EncryptionPassword
            {
                get {
                    return m_encryptionPassword;
                }

                set {
                    m_encryptionPassword = value;
                }
            }
            /// <summary>
            /// Returns the next file's header, or null once a central directory or end record
            /// signature is met. Folders are never returned: while the header just read is a
            /// folder, the loop reads the next signature and carries on. The data of a returned
            /// item must then be drained with ReadItemData before the next call.
            /// </summary>
            public ZipItemLocalHeader ReadItemLocalHeader()
                {
                    do
                    {
                        // On the first call m_currentZipItemLocalHeader is still null, but the
                        // state test comes first and short-circuits it. Later, a folder header
                        // makes the method read the next signature here, because a folder has no
                        // data for ReadItemData to drain.
                        if ((m_zipReaderState == ZipReaderState.INTIALIZE_ZIP_READER) || m_currentZipItemLocalHeader.IsFolder)
                        {
                            ZipSignatureType signatureType = ReadSignature();
                            switch (signatureType)
                            {
                                case ZipSignatureType.CentralHeader:
                                    m_zipReaderState = ZipReaderState.READ_CENTRAL_HEADER;
                                    CentralHeaderReached();
                                    // Null tells the caller the items are over. The state chosen
                                    // here tells ReadEndHeader which record to parse first.
                                    return null;

                                case ZipSignatureType.Zip64EndHeader:
                                    m_zipReaderState = ZipReaderState.READ_ZIP64_ENDHEADER;
                                    return null;

                                case ZipSignatureType.Zip64EndHeaderLocator:
                                    m_zipReaderState = ZipReaderState.READ_ZIP64_ENDHEADER_LOCATOR;
                                    return null;

                                case ZipSignatureType.EndHeader:
                                    m_zipReaderState = ZipReaderState.READ_ENDHEADER;
                                    return null;

                                case ZipSignatureType.LocalHeader:
                                    m_zipReaderState = ZipReaderState.READ_LOCAL_HEADER;
                                    break;

                                default:
                                    // A DataDescriptor signature, or an unknown value, also ends
                                    // up here. ReadSignature throws on its own for an unknown
                                    // value.
                                    throw new ZipReaderException("Unable to find file LocalHeader or CentralDirectory signature of zip file.");
                            }
                        }
                        else if ((m_zipReaderState == ZipReaderState.READ_CENTRAL_HEADER) || (m_zipReaderState == ZipReaderState.READ_ZIP64_ENDHEADER) || (m_zipReaderState == ZipReaderState.READ_ZIP64_ENDHEADER_LOCATOR) || (m_zipReaderState == ZipReaderState.READ_ENDHEADER))
                        {
                            // Once the end records have been reached, repeated calls keep
                            // returning null without reading from the stream.
                            CentralHeaderReached();
                            return null;
                        }

                        // A fresh ReaderWriterItemInfo is made for each item. Sizes and flags from
                        // the previous item therefore never carry over, and LocalHeaderOffset
                        // starts at 0, so DoReadItemLocalHeader computes it.
                        ExtraHeaderList extraHeaders = null;
                        m_currentItemInfo = new ReaderWriterItemInfo(extraHeaders);
                        DoReadItemLocalHeader(m_currentItemInfo);
                        m_currentZipItemLocalHeader = new ZipItemLocalHeader(m_currentItemInfo);
                        // The header needs the password before InitializeZipReader runs. That
                        // method may raise InvalidPassword with this header and overwrite its
                        // password.
                        m_currentZipItemLocalHeader.EncryptionPassword = m_encryptionPassword;
                        // Builds the decrypt, decompress and checksum chain for the data. This can
                        // throw for unsupported methods or an aborted password prompt, after the
                        // header has already been parsed.
                        InitializeZipReader(m_currentItemInfo);
                        // The state is set only after the streams exist, because ReadItemData
                        // reads nothing in any other state.
                        m_zipReaderState = ZipReaderState.READING_DATA;

                        // An encrypted folder is expected to be followed directly by its
                        // DataDescriptor. That record is consumed here, and the state is reset so
                        // the next loop pass reads a fresh signature.
                        if (m_currentZipItemLocalHeader.IsFolder && m_currentItemInfo.Encrypted)
                        {
                            ZipSignatureType nextHeaderType = ReadSignature();
                            if (nextHeaderType != ZipSignatureType.DataDescriptor)
                            {
                                throw new ZipReaderException("Unable to read the DataDescriptor for the encrypted folder.");
                            }
                            m_zipReaderState = ZipReaderState.READ_DATA_DESCRIPTOR;
                            ReadItemDataDescriptorHeader(m_currentItemInfo);
                            m_zipReaderState = ZipReaderState.INTIALIZE_ZIP_READER;
                        }
                    } while (m_currentZipItemLocalHeader.IsFolder);

                    return m_currentZipItemLocalHeader;
                }

            /// <summary>
            /// Copies the current item's data to a stream using a 64 KiB buffer.
            /// </summary>
            public long ReadItemData(Stream stream)
                {
                    return ReadItemData(stream, 65536);
                }

            public long ReadItemData(Stream stream, int bufferSize)
                {
                    // A new buffer is allocated on each call; the overload below reuses a
                    // caller-supplied one.
                    byte[] buffer = new byte[bufferSize];
                    return ReadItemData(stream, buffer, 0, buffer.Length);
                }

            /// <summary>
            /// Writes each chunk to the stream until a read returns 0. That final read also runs
            /// the end-of-item work in the overload below: descriptor read and CRC check. The
            /// return value is the total uncompressed byte count, and 0 for an empty item.
            /// </summary>
            public long ReadItemData(Stream stream, byte[] buffer, int offset, int count)
                {
                    long totalBytes = 0;
                    int bytesRead = 0;

                    while ((bytesRead = ReadItemData(buffer, offset, count)) > 0)
                    {
                        stream.Write(buffer, offset, bytesRead);
                        totalBytes += bytesRead;
                    }

                    return totalBytes;
                }

            /// <summary>
            /// Reads up to count uncompressed bytes of the current item. A return of 0 means the
            /// item has ended, and that same call moves the reader to the next header and verifies
            /// the CRC. A CRC mismatch, or a missing expected descriptor, throws.
            /// </summary>
            public int ReadItemData(byte[] buffer, int offset, int count)
                {
                    int bytesRead = 0;

                    // Outside READING_DATA, for example after the item has ended or before any
                    // header has been read, this returns 0 without touching the stream.
                    if (m_zipReaderState != ZipReaderState.READING_DATA)
                    {
                        return bytesRead;
                    }

                    bytesRead = m_readerStream.Read(buffer, offset, count);
                    // Running total used for progress events; it is reset to 0 when the item ends.
                    m_uncompressedSize += bytesRead;

                    if (bytesRead == 0)
                    {
                        OnByteProgression();

                        try
                        {
                            if (m_compressedStream != null)
                            {
                                try
                                {
                                    // The decompressor may have pulled bytes past the end of the
                                    // compressed data into its buffers. RemainingOffset is then
                                    // passed to the window to move the stream back onto the first
                                    // byte after that data. If the window no longer holds those
                                    // bytes, it throws ArgumentOutOfRangeException, which is
                                    // rethrown as a ZipReaderException.
                                    int remainingOffset = m_compressedStream.RemainingOffset;
                                    m_slidingWindowStream.SeekFromCurrentPosition(remainingOffset);
                                }
                                catch (ArgumentOutOfRangeException)
                                {
                                    throw new ZipReaderException("The sliding window is too small to reposition the stream after the compressed data.");
                                }
                            }
                        }
                        catch (ZipIOException ioe)
                        {
                            // Adds the item's file name to low-level I/O errors.
                            throw new ZipReaderException(ioe.Message + " Item " + m_currentItemInfo.FileName + ".");
                        }
                        finally
                        {
                            // The finally block runs even when repositioning fails. The streams
                            // are released and the start-of-data marker is removed from the window
                            // in every case.
                            m_readerStream.Close();
                            m_readerStream = null;
                            m_compressedStream = null;
                            m_slidingWindowStream.RemoveRelativePosition(m_startOfDataPosition);
                            m_startOfDataPosition = null;
                        }

                        // Provisional state. ReadNextHeaderInLastReadBuffer replaces it with the
                        // state matching whichever signature it actually finds.
                        m_zipReaderState = ZipReaderState.READ_DATA_DESCRIPTOR;
                        // Searches from the current position for the next record. It throws if no
                        // known signature is found. When found, the stream is left just past the
                        // signature, ready for the descriptor fields or the next local header.
                        ReadNextHeaderInLastReadBuffer(m_currentItemInfo);
                        if (m_currentItemInfo.HasDescriptorHeader)
                        {
                            // The search can fall back to a central or end signature. For an item
                            // that declared a descriptor, that means the descriptor is absent, and
                            // this test rejects it.
                            if (m_zipReaderState != ZipReaderState.READ_DATA_DESCRIPTOR)
                            {
                                throw new ZipReaderException("DataDescriptorHeader signature was expected but not found.");
                            }

                            ReadItemDataDescriptorHeader(m_currentItemInfo);
                            // The descriptor's 4-byte signature is already consumed, so the next
                            // ReadItemLocalHeader must start by reading a signature again.
                            m_zipReaderState = ZipReaderState.INTIALIZE_ZIP_READER;
                        }

                        // WinZip AES entries get no ChecksumStream (see InitializeZipReader), so
                        // the CRC check is only made for other entries.
                        if (!m_currentItemInfo.Encrypted || (m_currentItemInfo.Encrypted && m_currentItemInfo.EncryptionMethod != EncryptionMethod.WinZipAes))
                        {
                            // Checksum is an int, while Crc32 is cast from an unsigned value, so
                            // the comparison is done on the same 32 bits. For example, a stored
                            // 0xFFFFFFFF and a computed -1 match. The Crc32 used is the one from
                            // the descriptor when one was just read, otherwise the one from the
                            // local header.
                            if (m_checksumStream.Checksum != (int) m_currentItemInfo.Crc32)
                            {
                                throw new ZipReaderException("The calculated CRC does not match the CRC written in the data descriptor header for item " + m_currentItemInfo.FileName + ".");
                            }

                            m_checksumStream = null;
                        }

                        // Resets the counter so the next item's progress starts from 0.
                        m_uncompressedSize = 0;
                    }
                    else
                        {
                            OnByteProgression();
                        }

                    return bytesRead;
                }

            /// <summary>
            /// Parses the central directory and end records after ReadItemLocalHeader has returned
            /// null, and fills a ZipEndHeader. Once a previous call has finished, the state is IDLE
            /// and the result is null. Called while an item is still open, it throws
            /// InvalidOperationException.
            /// </summary>
            public ZipEndHeader ReadEndHeader()
                {
                    if (m_zipReaderState == ZipReaderState.IDLE)
                    {
                        return null;
                    }

                    ZipSignatureType nextHeaderType = ZipSignatureType.CentralHeader;
                    ZipEndHeader endHeader = new ZipEndHeader();
                    
                    ExtraHeaderList centralExtraHeaders = null;
                    // One scratch item info is reused for every central header. Central entries
                    // are only read to move past them; nothing from them is kept.
                    ReaderWriterItemInfo centralItemInfo = new ReaderWriterItemInfo(centralExtraHeaders);

                    // Each pass parses the record for the current state, then reads the next
                    // signature to choose the next state. Reading the classic end record finishes
                    // the loop.
                    while (m_zipReaderState != ZipReaderState.IDLE)
                    {
                        if (m_zipReaderState == ZipReaderState.READ_CENTRAL_HEADER)
                        {
                            // ReadItemLocalHeader already consumed this central header's
                            // signature, so parsing starts at its fields. The next signature is
                            // read right after.
                            centralItemInfo.ReadCentralHeader(m_binaryReader, ReaderWriterItemInfo.AvailableExtraHeaders);

                            nextHeaderType = ReadSignature();
                        }
                        else if (m_zipReaderState == ZipReaderState.READ_ZIP64_ENDHEADER)
                        {
                            ReadZip64EndHeader(endHeader);
                            nextHeaderType = ReadSignature();
                        }
                        else if (m_zipReaderState == ZipReaderState.READ_ZIP64_ENDHEADER_LOCATOR)
                        {
                            ReadZip64EndHeaderLocator(endHeader);
                            nextHeaderType = ReadSignature();
                        }
                        else if (m_zipReaderState == ZipReaderState.READ_ENDHEADER)
                        {
                            // The classic end record comes last. It is read after any ZIP64
                            // records, so values it sets overwrite the same fields set by them.
                            ReadEndHeader(endHeader);
                            EndHeaderReached();
                            m_zipReaderState = ZipReaderState.IDLE;
                        }
                        else
                        {
                            // Reached from states such as READING_DATA or READ_LOCAL_HEADER, which
                            // mean item data or headers remain.
                            throw new InvalidOperationException("The stream has not reached the ending header part of the zip file yet.");
                        }

                        if (m_zipReaderState != ZipReaderState.IDLE)
                        {
                            switch (nextHeaderType)
                            {
                                // Another central header keeps the state at READ_CENTRAL_HEADER,
                                // so the next pass parses it.
                                case ZipSignatureType.CentralHeader:
                                    break;

                                case ZipSignatureType.Zip64EndHeader:
                                    m_zipReaderState = ZipReaderState.READ_ZIP64_ENDHEADER;
                                    break;

                                case ZipSignatureType.Zip64EndHeaderLocator:
                                    m_zipReaderState = ZipReaderState.READ_ZIP64_ENDHEADER_LOCATOR;
                                    break;

                                case ZipSignatureType.EndHeader:
                                    m_zipReaderState = ZipReaderState.READ_ENDHEADER;
                                    break;

                                default:
                                    // Local headers and data descriptors are not allowed once the
                                    // central directory has started.
                                    throw new ZipReaderException("A signature that violates the Zip file format was found.");
                            }
                        }
                    }

                    return endHeader;
                }

            /// <summary>
            /// Closes the reader's streams and suppresses the finalizer. A second call does
            /// nothing, because the first one sets m_slidingWindowStream to null.
            /// </summary>
            public void Dispose()
                {
                    Dispose(true);
                    GC.SuppressFinalize(this);
                }

            /// <summary>
            /// With explicitDispose false (the finalizer path) only references are cleared. Each
            /// Close runs in its own try block, so a failure in one stream does not stop the others
            /// from closing. The order goes from the top of the chain down to the sliding window.
            /// </summary>
            protected virtual void Dispose(bool explicitDispose)
                {
                    if (m_slidingWindowStream != null)
                    {
                        if (explicitDispose)
                        {
                            try
                            {
                                if (m_readerStream != null)
                                {
                                    m_readerStream.Close();
                                }
                            }
                            catch
                            {
                            }

                            try
                            {
                                if (m_checksumStream != null)
                                {
                                    m_checksumStream.Close();
                                }
                            }
                            catch
                            {
                            }

                            try
                            {
                                if (m_compressedStream != null)
                                {
                                    m_compressedStream.Close();
                                }
                            }
                            catch
                            {
                            }

                            try
                            {
                                if (m_slidingWindowStream != null)
                                {
                                    m_slidingWindowStream.Close();
                                }
                            }
                            catch
                            {
                            }
                        }

                        // The password and current header are also released, so a disposed reader
                        // holds no item data.
                        m_readerStream = null;
                        m_checksumStream = null;
                        m_compressedStream = null;
                        m_encryptionPassword = null;
                        m_currentZipItemLocalHeader = null;
                        m_currentItemInfo = null;
                        m_slidingWindowStream = null;
                    }
                }

            /// <summary>
            /// Builds the read chain for an item whose local header has just been parsed. The chain
            /// is window, optional decryption, then a decompressor or an empty window, then usually
            /// a CRC32 stream; the result becomes m_readerStream. On return the stream sits at the
            /// item's data, just after any encryption header, with m_startOfDataPosition marking
            /// that point.
            /// </summary>
            internal void InitializeZipReader(ReaderWriterItemInfo itemInfo)
                {
                    // The first check, with offset 0, runs before any encryption header is
                    // consumed. A second check follows at the data start.
                    bool isEmptyFile = this.IsEmptyFile(itemInfo, 0);

                    // The default is replaced in every case of the switch below; an unsupported
                    // method throws instead.
                    CompressionMethod compressionMethod = CompressionMethod.Deflated;
                
                    switch (itemInfo.CompressionMethod)
                    {
                        case ZipCompressionMethod.Stored:
                        {
                            // A name ending in the directory separator is treated as a folder;
                            // folders may legitimately carry no sizes.
                            bool isFolder = itemInfo.FileName.EndsWith(Path.DirectorySeparatorChar.ToString());

                            // Stored data has no end marker for a decompressor to find. With a
                            // descriptor and a CompressedSize of 0 in the local header, the end of
                            // a non-empty, non-folder item cannot be located, so it is refused.
                            if ((!isFolder) && (itemInfo.HasDescriptorHeader) && (itemInfo.CompressedSize == 0) && (!isEmptyFile))
                            {
                                throw new ZipReaderException("Compression method Stored is not supported by " + this.GetType() + " when LocalHeader does not contains CompressedSize field (item " + itemInfo.FileName + ")");
                            }

                            compressionMethod = CompressionMethod.Stored;
                        }
                        break;

                        case ZipCompressionMethod.Deflated:
                            compressionMethod = CompressionMethod.Deflated;
                            break;

                        case ZipCompressionMethod.BWT:
                            compressionMethod = CompressionMethod.BWT;
                            break;

                        case ZipCompressionMethod.LZMA:
                            compressionMethod = CompressionMethod.LZMA;
                            break;

                        case ZipCompressionMethod.BZip2:
                            compressionMethod = CompressionMethod.BZip2;
                            break;

                        default:
                        {
                            throw new ZipReaderException("CompressionMethod " + itemInfo.CompressionMethod + " not supported by ZipReader.");
                        }
                    }

                    // This stream is bounded by CompressedSize unless a descriptor leaves the size
                    // open; see GetUnzipStream.
                    Stream stream = GetUnzipStream(itemInfo);

                    // Marks the start of the item's data so each password attempt can rewind
                    // there. It is removed once the password check is done.
                    object originalStreamPosition = m_slidingWindowStream.AddRelativePosition();

                    if (itemInfo.Encrypted)
                    {
                        bool updateEncriptionKey = false;
                        // Starts from the reader's current password. A password accepted for an
                        // earlier item is thus tried first.
                        string tryPassword = m_encryptionPassword;

                        do
                        {
                            // An empty candidate is never tried. It goes straight to the
                            // InvalidPassword prompt below.
                            updateEncriptionKey = String.IsNullOrEmpty(tryPassword);

                            if (!updateEncriptionKey)
                            {
                                switch (itemInfo.EncryptionMethod)
                                {
                                    case EncryptionMethod.Compatible:
                                    {
                                        long encryptionKey;
                                        // The key used to check the password comes from the
                                        // header's original key when a descriptor follows.
                                        // Otherwise it is the upper 16 bits of the CRC: for
                                        // example, a Crc32 of 0x12345678 shifted right 16 gives
                                        // 0x1234.
                                        if (itemInfo.HasDescriptorHeader)
                                        {
                                            encryptionKey = itemInfo.OriginalEncryptionKey;
                                        }
                                        else
                                        {
                                            encryptionKey = ((long) itemInfo.Crc32 >> 16);
                                        }

                                        try
                                        {
                                            // ZCryptStream reads and checks the encryption header
                                            // at construction. A wrong password surfaces here as a
                                            // ZCryptException.
                                            stream = new ZCryptStream(stream, tryPassword, encryptionKey, false);
                                        }
                                        catch (ZCryptException)
                                        {
                                            try
                                            {
                                                // Second attempt with the alternative EncryptionKey.
                                                // The failed construction consumed header bytes, so
                                                // the stream is rebuilt from the data start.
                                                encryptionKey = itemInfo.EncryptionKey;
                                                stream.Close();
                                                stream = null;

                                                // The distance travelled since the marker, negated,
                                                // moves the window back exactly to the marker. For
                                                // example, if 12 bytes were read since the marker,
                                                // the window seeks by -12.
                                                long relativePos = m_slidingWindowStream.GetRelativePosition(originalStreamPosition);
                                                m_slidingWindowStream.SeekFromCurrentPosition(-relativePos);
                                                stream = GetUnzipStream(itemInfo);
                                                stream = new ZCryptStream(stream, tryPassword, encryptionKey, false);
                                            }
                                            catch (ZCryptException)
                                            {
                                                // Both keys failed with this password, so the user
                                                // is asked for another one.
                                                updateEncriptionKey = true;
                                            }
                                        }
                                    }
                                    break;
                                    
                                    default:
                                    {
                                        // Only the Compatible method is decrypted here; every
                                        // other encryption method throws for a non-empty password.
                                        throw new ZipReaderException("Encryption method " + itemInfo.EncryptionMethod + " is not supported by ZipReader.");
                                    }
                                }
                            }

                            if (updateEncriptionKey)
                            {
                                string newPassword = string.Empty;
                                bool abort = false;

                                // Without a handler, newPassword stays empty and abort stays
                                // false, so the test below throws.
                                OnInvalidPassword(ref newPassword, ref abort);

                                if ((abort) || (string.IsNullOrEmpty(newPassword)))
                                {
                                    throw new ZipReaderException("Password exception for item " + itemInfo.FileName + ". ZipReader process aborted.");
                                }

                                tryPassword = newPassword;
                                // The new password is kept on the reader and on the current
                                // header, so the next items start with it.
                                m_encryptionPassword = newPassword;
                                this.m_currentZipItemLocalHeader.EncryptionPassword = newPassword;

                                // The rejected or untried chain is discarded and rebuilt from the
                                // data start before the loop tries the new password.
                                stream.Close();
                                stream = null;

                                long relativePos = m_slidingWindowStream.GetRelativePosition(originalStreamPosition);
                                m_slidingWindowStream.SeekFromCurrentPosition(-relativePos);
                                stream = GetUnzipStream(itemInfo);
                            }
                        }
                        while (updateEncriptionKey);
                    }

                    // The password marker is no longer needed. Leaving it in place could hold
                    // window data that is never released.
                    m_slidingWindowStream.RemoveRelativePosition(originalStreamPosition);

                    // Kept until ReadItemData reaches the end of the item, where it is removed in
                    // the finally block.
                    m_startOfDataPosition = m_slidingWindowStream.AddRelativePosition();

                    // Repeats the check now that the stream sits after any encryption header. An
                    // item flagged empty by either check is read as empty.
                    isEmptyFile = isEmptyFile || IsEmptyFile(itemInfo, 0);

                    Stream innerStream;

                    if (isEmptyFile)
                    {
                        // WindowStream needs a seekable stream, so a non-seekable one is wrapped
                        // first.
                        if (!stream.CanSeek)
                        {
                            stream = new PositionedStream(stream);
                        }

                        // A window of length 0 makes the first read return 0, so ReadItemData ends
                        // the item at once. With m_compressedStream null, ReadItemData also skips
                        // the reposition step.
                        stream = new WindowStream(stream, 0L);
                        innerStream = stream;
                        m_compressedStream = null;
                    }
                    else
                    {
                        long compressedSize;
                        long uncompressedSize;

                        if (compressionMethod == CompressionMethod.LZMA)
                        {
                            // When the sizes are unknown, LZMA data must end with an end of stream marker.
                            if (itemInfo.HasDescriptorHeader)
                            {
                                if (!itemInfo.UsesLZMAEndOfStreamMarker)
                                {
                                    throw new ZipReaderException("Item: '" + itemInfo.FileName + "' has no LZMA end of data marker and an unknown compressed size. The operation cannot continue.");
                                }
                                
                                // -1 for both sizes leaves the decompressor to stop at the
                                // end-of-stream marker, which the check above requires.
                                compressedSize = -1;
                                uncompressedSize = -1;
                            }
                            else
                            {
                                // Less the encryption header that ZCryptStream has read.
                                compressedSize = itemInfo.CompressedSize - (itemInfo.Encrypted ? ZCrypt.HeaderLength : 0);
                                // Sizes come from the local header when no descriptor follows.
                                uncompressedSize = itemInfo.UncompressedSize;
                            }
                            m_compressedStream = new CompressedStream(stream, new Xceed.Compression.ManagedLZMADecompressor(compressedSize, uncompressedSize, LZMAHeaderType.Zip));
                        }
                        else
                        {
                            // The compression level from the header is passed on alongside the
                            // method for all non-LZMA methods.
                            m_compressedStream = new CompressedStream(stream, compressionMethod, itemInfo.CompressionLevel);
                        }

                        // CompressedStream is marked non-Transient. It is the only stream
                        // ReadItemData consults for RemainingOffset.
                        m_compressedStream.Transient = false;

                        innerStream = m_compressedStream;
                    }

                    // For the WinZipAes method no CRC32 stream is added. m_checksumStream is null
                    // in that case, and ReadItemData skips the CRC comparison for it.
                    if (itemInfo.Encrypted && (itemInfo.EncryptionMethod == EncryptionMethod.WinZipAes))
                    {
                        m_checksumStream = null;
                        m_readerStream = innerStream;
                    }
                    else
                    {
                        // Every byte handed to the caller passes through this stream. Its Checksum
                        // then covers the whole uncompressed item by the time a read returns 0.
                        m_checksumStream = new ChecksumStream(innerStream, ChecksumType.CRC32);
                        m_readerStream = m_checksumStream;
                    }
                }

            /// <summary>
            /// Decides whether an item has no data. It first uses header fields; for non-Stored
            /// methods it then peeks at the 4 bytes found extraOffset bytes ahead. The stream
            /// position is restored before returning.
            /// </summary>
            internal bool IsEmptyFile(ReaderWriterItemInfo itemInfo, int extraOffset)
                {
                    // Without a descriptor the local header's CompressedSize is authoritative, and
                    // 0 means no data at all.
                    bool isEmpty = ((!itemInfo.HasDescriptorHeader) && (itemInfo.CompressedSize == 0));

                    // A WinZipAes item with vendor version 1 and a CRC of 0 is also counted as
                    // empty.
                    isEmpty = isEmpty || ((itemInfo.Crc32 == 0) && (itemInfo.Encrypted) && (itemInfo.EncryptionMethod == EncryptionMethod.WinZipAes) && (itemInfo.EncryptionVendorVersion == 1));

                    // Stored items are not peeked. Their 4 bytes could be file content that
                    // happens to match a signature.
                    if (!isEmpty && itemInfo.CompressionMethod != ZipCompressionMethod.Stored)
                    {
                        ZipSignatureType signatureType = ZipSignatureType.EndHeader;

                        // The marker records the current position so the peek can be undone.
                        object originalPosition = m_slidingWindowStream.AddRelativePosition();
                        m_slidingWindowStream.SeekFromCurrentPosition(extraOffset);

                        // An unknown 4-byte value leaves isEmpty false. The data is then treated
                        // as real content.
                        if (this.ReadSignature(out signatureType))
                        {
                            if (itemInfo.HasDescriptorHeader)
                            {
                                // With a descriptor, the descriptor signature appearing
                                // immediately means no compressed bytes come before it.
                                isEmpty = (signatureType == ZipSignatureType.DataDescriptor);
                            }
                            else
                            {
                                // Without a descriptor, the data is empty if it is followed by a
                                // closing record or by the next local header.
                                isEmpty = (signatureType == ZipSignatureType.EndHeader || signatureType == ZipSignatureType.CentralHeader || signatureType == ZipSignatureType.LocalHeader);
                            }
                        }

                        // Moves back to the marker before removing it. Later reads therefore start
                        // where they would have without the peek.
                        m_slidingWindowStream.SeekFromCurrentPosition(originalPosition);
                        m_slidingWindowStream.RemoveRelativePosition(originalPosition);
                    }

                    return isEmpty;
                }

            /// <summary>
            /// Raises InvalidPassword for the current header. The handler's NewPassword and Abort
            /// are copied back only when a handler exists; otherwise both ref values stay as
            /// passed.
            /// </summary>
            internal void OnInvalidPassword(ref string newPassword, ref bool abort)
                {
                    EventHandler<ZipReaderInvalidPasswordEventArgs> handler = InvalidPassword;
                    ZipReaderInvalidPasswordEventArgs e = new ZipReaderInvalidPasswordEventArgs(m_currentZipItemLocalHeader);
                    e.NewPassword = newPassword;
                    e.Abort = abort;

                    if (handler != null)
                    {
                        handler(this, e);
                        newPassword = e.NewPassword;
                        abort = e.Abort;
                    }
                }

            /// <summary>
            /// Reads 4 bytes and maps them to a signature type. It returns false for an unknown
            /// value, and signatureType is then LocalHeader only as a placeholder. The 4 bytes stay
            /// consumed either way.
            /// </summary>
            internal bool ReadSignature(out ZipSignatureType signatureType)
                {
                    bool isSignatureValid = true;

                    byte[] uLongBuffer = new byte[4];

                    Read(uLongBuffer, 0, 4);

                    // BitConverter uses the machine's byte order for this conversion, while the
                    // signature constants are compared as plain uint values.
                    uint headerSignature = BitConverter.ToUInt32(uLongBuffer, 0);
                    signatureType = ZipSignatureType.LocalHeader;

                    switch (headerSignature)
                    {
                        case ItemHeader.CentralSignature:
                            signatureType = ZipSignatureType.CentralHeader;
                            break;

                        case ItemHeader.DescriptorSignature:
                            signatureType = ZipSignatureType.DataDescriptor;
                            break;

                        case ItemHeader.LocalSignature:
                            signatureType = ZipSignatureType.LocalHeader;
                            break;

                        case ZipEndHeader.Zip64Signature:
                            signatureType = ZipSignatureType.Zip64EndHeader;
                            break;

                        case ZipEndHeader.Zip64LocatorSignature:
                            signatureType = ZipSignatureType.Zip64EndHeaderLocator;
                            break;

                        case ZipEndHeader.Signature:
                            signatureType = ZipSignatureType.EndHeader;
                            break;

                        default:
                            isSignatureValid = false;
                            break;
                    }

                    return isSignatureValid;
                }

            /// <summary>
            /// Same as the overload above, but an unknown value throws ZipReaderException.
            /// </summary>
            internal ZipSignatureType ReadSignature()
                {
                    ZipSignatureType signatureType;

                    if (!this.ReadSignature(out signatureType))
                    {
                        throw new ZipReaderException("No zip header signature found.");
                    }

                    return signatureType;
                }

            /// <summary>
            /// Fills in LocalHeaderOffset when the header does not supply it, then parses the rest
            /// of the local header. The caller must already have consumed the 4-byte local
            /// signature.
            /// </summary>
            internal void DoReadItemLocalHeader(ReaderWriterItemInfo itemInfo)
                {
                    if (itemInfo.LocalHeaderOffset == 0)
                    {
                        long relativePosition = m_slidingWindowStream.GetRelativePosition(m_innerStreamPosition);

                        if (relativePosition > 0)
                        {
                            // The stream is 4 bytes past the record start because the signature
                            // was just read. For example, a position of 34 from the start marker
                            // gives a LocalHeaderOffset of 30.
                            relativePosition -= 4;
                            itemInfo.LocalHeaderOffset = relativePosition;
                        }
                    }

                    itemInfo.ReadLocalHeader(m_binaryReader, ReaderWriterItemInfo.AvailableExtraHeaders);
                }

            /// <summary>
            /// The descriptor signature must already be consumed; only its fields are read here.
            /// </summary>
            internal void ReadItemDataDescriptorHeader(ReaderWriterItemInfo itemInfo)
                {
                    itemInfo.ReadDescriptorHeader(m_binaryReader);
                }

            /// <summary>
            /// Parses a ZIP64 end record whose signature was already read. m_currentOffset is
            /// therefore taken 4 bytes past the record's start.
            /// </summary>
            internal void ReadZip64EndHeader(ZipEndHeader endHeader)
                {
                    endHeader.m_currentOffset = m_slidingWindowStream.GetRelativePosition(m_innerStreamPosition);
                    
                    // The record size and both version fields are read only to advance the stream;
                    // their values are not stored.
                    ulong endHeaderSize = ReadUInt64(); // 8
                    ushort version = ReadUInt16();
                    ushort minimumVersion = ReadUInt16();
                    endHeader.m_currentDiskNumber = ReadUInt32();
                    endHeader.m_centralDiskNumber = ReadUInt32();
                    endHeader.m_nbCentralOnCurrDisk = ReadUInt64();
                    endHeader.m_nbCentralHeaders = ReadUInt64();
                    endHeader.m_centralDirSize = ReadUInt64();
                    // The 64-bit offset is cast to long, so values above long.MaxValue would
                    // become negative.
                    endHeader.m_centralDirOffset = (long) ReadUInt64();
                }

            /// <summary>
            /// Parses the ZIP64 locator, whose signature was already read. It runs before
            /// ReadEndHeader, which later sets m_currentDiskNumber again.
            /// </summary>
            internal void ReadZip64EndHeaderLocator(ZipEndHeader endHeader)
                {
                    endHeader.m_zip64EndHeaderDisk = ReadUInt32();
                    endHeader.m_zip64EndHeaderOffset = (long)ReadUInt64();
                    endHeader.m_currentDiskNumber = ReadUInt32();

                    // For multi files Zip
                    if (endHeader.m_currentDiskNumber > 0)
                    {
                        // A value above 0 is lowered by one, so 3 becomes 2; 0 stays 0.
                        --endHeader.m_currentDiskNumber;
                    }
                }

            /// <summary>
            /// Parses the classic end record, whose signature was already read. The 16- and 32-bit
            /// fields are widened into the 64-bit fields shared with the ZIP64 record.
            /// </summary>
            internal void ReadEndHeader(ZipEndHeader endHeader)
                {
                    endHeader.m_currentOffset = m_slidingWindowStream.GetRelativePosition(m_innerStreamPosition);

                    endHeader.m_currentDiskNumber = ReadUInt16();
                    endHeader.m_centralDiskNumber = ReadUInt16();
                    endHeader.m_nbCentralOnCurrDisk = ReadUInt16();
                    endHeader.m_nbCentralHeaders = ReadUInt16();
                    endHeader.m_centralDirSize = ReadUInt32();
                    endHeader.m_centralDirOffset = ReadUInt32();
                    endHeader.m_zipCommentLength = ReadUInt16();

                    if (endHeader.m_zipCommentLength > 0)
                    {
                        // ReadBytes returns fewer bytes at end of stream instead of throwing, so
                        // the length is checked explicitly.
                        byte[] bytesComments = ReadBytes(endHeader.m_zipCommentLength);

                        if (bytesComments.Length != endHeader.m_zipCommentLength)
                        {
                            throw new EndOfStreamException("Unexpected end of stream while reading an ending header from a zip file.");
                        }

                        // The comment bytes are decoded with the OEM encoding, not UTF-8.
                        endHeader.m_zipComment = Xceed.Utils.Strings.Encoding.OEMEncoding.GetString(bytesComments, 0, bytesComments.Length);
                    }
                }

            /// <summary>
            /// Raised after every ReadItemData read, including the final 0-byte one. The total is
            /// passed only when the header's UncompressedSize is not 0; otherwise the shorter
            /// constructor is used.
            /// </summary>
            internal void OnByteProgression()
                {
                    if (ByteProgression != null)
                    {
                        ZipReaderByteProgressionEventArgs eventArgs = null;

                        if (m_currentItemInfo.UncompressedSize != 0)
                        {
                            eventArgs = new ZipReaderByteProgressionEventArgs(m_currentZipItemLocalHeader, m_uncompressedSize, m_currentItemInfo.UncompressedSize);
                        }
                        else
                        {
                            eventArgs = new ZipReaderByteProgressionEventArgs(m_currentZipItemLocalHeader, m_uncompressedSize);
                        }

                        ByteProgression(this, eventArgs);
                    }
                }

            /// <summary>
            /// Bypasses m_binaryReader and reads straight from the window. This is used for
            /// signature bytes.
            /// </summary>
            internal int Read(byte[] buffer, int offset, int count)
                {
                    return m_slidingWindowStream.Read(buffer, offset, count);
                }

            internal void CentralHeaderReached()
                {
                }

            internal void EndHeaderReached()
                {
                }

            /// <summary>
            /// Searches ahead for the signature passed in; failing that, it tries the central,
            /// ZIP64 end, ZIP64 locator and end signatures in that order. Every attempt restarts
            /// from the current position, so a farther match of an earlier choice wins over a
            /// nearer later one. On return searchedSignature holds the last signature tried, and
            /// the result is its position from the start marker, or -1.
            /// </summary>
            internal long FindSignatureInBuffer(ref uint searchedSignature)
                {
                    long currentSignaturePosition = -1;

                    // Get the current position in the m_slidingWindowStream.
                    object originalStreamPosition = m_slidingWindowStream.AddRelativePosition();

                    // Reuse the same StreamSearcher for all searches, since they
                    // are all done in the same stream.
                    StreamSearcher searcher = new StreamSearcher(m_slidingWindowStream);
                    // The searcher is passed to every attempt, so all searches run over the same
                    // window.
                    currentSignaturePosition = FindSignatureInBuffer(searchedSignature, originalStreamPosition, searcher);

                    if (currentSignaturePosition <= -1)
                    {
                        // Look for the central file header signature.
                        searchedSignature = ItemHeader.CentralSignature;

                        currentSignaturePosition = FindSignatureInBuffer(searchedSignature, originalStreamPosition, searcher);

                        if (currentSignaturePosition <= -1)
                        {
                            // Look for the Zip64 end of central file header signature.
                            searchedSignature = ZipEndHeader.Zip64Signature;

                            currentSignaturePosition = FindSignatureInBuffer(searchedSignature, originalStreamPosition, searcher);

                            if (currentSignaturePosition <= -1)
                            {
                                // Look for the Zip64 end of central file header locator signature.
                                searchedSignature = ZipEndHeader.Zip64LocatorSignature;

                                currentSignaturePosition = FindSignatureInBuffer(searchedSignature, originalStreamPosition, searcher);

                                if (currentSignaturePosition <= -1)
                                {
                                    // Look for the end of central file header signature.
                                    searchedSignature = ZipEndHeader.Signature;

                                    currentSignaturePosition = FindSignatureInBuffer(searchedSignature, originalStreamPosition, searcher);
                                }
                            }
                        }
                    }

                    // When nothing matched, the window is moved back to where the search began, so
                    // the caller's position is unchanged.
                    if (currentSignaturePosition < 0)
                    {
                        // No signature was found in buffer read. Seek back to original position.

                        long relativePosition = m_slidingWindowStream.GetRelativePosition(originalStreamPosition);
                        m_slidingWindowStream.SeekFromCurrentPosition(-relativePosition);
                    }

                    // The marker is removed on both paths. On success the stream stays where the
                    // search left it.
                    m_slidingWindowStream.RemoveRelativePosition(originalStreamPosition);

                    return currentSignaturePosition;
                }

            /// <summary>
            /// Rewinds the window to startingPosition, then searches forward. The returned position
            /// is measured from the constructor's marker, not from startingPosition.
            /// </summary>
            private long FindSignatureInBuffer(uint signature, object startingPosition, StreamSearcher searcher)
                {
                    long signaturePosition;
                    // Negating the distance since the marker returns exactly to it. For example,
                    // 500 bytes read since then means a seek of -500.
                    long currentPosition = m_slidingWindowStream.GetRelativePosition(startingPosition);
                    m_slidingWindowStream.SeekFromCurrentPosition(-currentPosition);

                    if (searcher.Find(signature))
                    {
                        // The position is measured from the start of the stream (the
                        // constructor's marker).
                        signaturePosition = m_slidingWindowStream.GetRelativePosition(m_innerStreamPosition);
                    }
                    else
                    {
                        signaturePosition = -1;
                    }

                    return signaturePosition;
                }

            /// <summary>
            /// Called after an item's data has been exhausted to find the record that follows. It
            /// sets m_zipReaderState from the signature actually found and returns its position.
            /// The caller then reads that record's fields.
            /// </summary>
            internal long ReadNextHeaderInLastReadBuffer(ReaderWriterItemInfo itemInfo)
                {
                    bool headerFound = false;
                    long signaturePosition = 0;

                    // Search the next signature in the buffer.
                    uint searchedSignature = 0;

                    if (itemInfo.HasDescriptorHeader)
                    {
                        // An item with a descriptor expects the DataDescriptor signature first;
                        // any other item expects the next local header.
                        searchedSignature = ItemHeader.DescriptorSignature;
                    }
                    else
                    {
                        switch (itemInfo.CompressionMethod)
                        {
                            default:
                                searchedSignature = ItemHeader.LocalSignature;
                                break;
                        }
                    }


                    // The ref argument may come back changed to a fallback signature, which
                    // decides the state below.
                    signaturePosition = FindSignatureInBuffer(ref searchedSignature);

                    if (signaturePosition > -1)
                    {
                        headerFound = true;
                    }

                    if (!headerFound)
                    {
                        // On failure the ref argument holds the last signature tried, so the
                        // message shows that one in hex rather than the one first sought.
                        throw new ZipReaderException("Unable to find Zip header: " + searchedSignature.ToString("X") + " (after item " + m_currentItemInfo.FileName + ")");
                    }


                    // Every signature the search can return has a case here.
                    switch (searchedSignature)
                    {
                        case ItemHeader.CentralSignature:
                            m_zipReaderState = ZipReaderState.READ_CENTRAL_HEADER;
                            break;

                        case ZipEndHeader.Zip64Signature:
                            m_zipReaderState = ZipReaderState.READ_ZIP64_ENDHEADER;
                            break;

                        case ZipEndHeader.Zip64LocatorSignature:
                            m_zipReaderState = ZipReaderState.READ_ZIP64_ENDHEADER_LOCATOR;
                            break;

                        case ZipEndHeader.Signature:
                            m_zipReaderState = ZipReaderState.READ_ENDHEADER;
                            break;

                        case ItemHeader.DescriptorSignature:
                            m_zipReaderState = ZipReaderState.READ_DATA_DESCRIPTOR;
                            break;

                        case ItemHeader.LocalSignature:
                            m_zipReaderState = ZipReaderState.READ_LOCAL_HEADER;
                            break;

                        default:
                            throw new ZipReaderException("Unexpected ZipReader state.");
                    }

                    return signaturePosition;
                }

            /// <summary>
            /// Wraps the window in a new TransientStream on each call, so closing the decryption or
            /// decompression stream built on top of it does not close the window.
            /// </summary>
            internal Stream GetRawInnerStream()
                {
                    return new TransientStream(m_slidingWindowStream);
                }

            /// <summary>
            /// Returns the raw data stream for an item, starting at the window's current position.
            /// </summary>
            internal Stream GetUnzipStream(ReaderWriterItemInfo itemInfo)
                {
                    Stream innerStream = GetRawInnerStream();

                    // With no data descriptor, the compressed size from the local header limits
                    // what can be read. With a descriptor, the stream is unbounded and the end is
                    // found by the decompressor; a Stored item has none, so it keeps the size of
                    // its local header (InitializeZipReader refuses it without one).
                    if (!itemInfo.HasDescriptorHeader || itemInfo.CompressionMethod == ZipCompressionMethod.Stored)
                    {
                        // For example, a CompressedSize of 1000 limits reads to 1000 bytes, after
                        // which reads return 0.
                        innerStream = new WindowStream(innerStream, itemInfo.CompressedSize);
                    }

                    return innerStream;
                }

            /// <summary>
            /// BinaryReader always reads little-endian values, which is the byte order the archive
            /// records use.
            /// </summary>
            internal ushort ReadUInt16()
                {
                    return m_binaryReader.ReadUInt16();
                }

            internal uint ReadUInt32()
                {
                    return m_binaryReader.ReadUInt32();
                }

            internal ulong ReadUInt64()
                {
                    return m_binaryReader.ReadUInt64();
                }

            internal byte[] ReadBytes(int byteCount)
                {
                    return m_binaryReader.ReadBytes(byteCount);
                }

            /// <summary>
            /// Header of the item currently being read. Its IsFolder flag drives the skip loop in
            /// ReadItemLocalHeader.
            /// </summary>
            private ZipItemLocalHeader m_currentZipItemLocalHeader;
            private ReaderWriterItemInfo m_currentItemInfo;

            /// <summary>
            /// Top of the current item's read chain, and the only stream ReadItemData reads from.
            /// It is null between items.
            /// </summary>
            private Stream m_readerStream;
            /// <summary>
            /// Kept apart from m_readerStream so that ReadItemData can query RemainingOffset at the
            /// end of the item.
            /// </summary>
            private CompressedStream m_compressedStream;
            /// <summary>
            /// Null for empty chains of the WinZipAes kind and between items; otherwise it wraps
            /// the decompressor or the empty window.
            /// </summary>
            private ChecksumStream m_checksumStream;

            /// <summary>
            /// Shared by all reading paths: headers, signatures, item data and searches. The
            /// markers below all belong to it.
            /// </summary>
            private SlidingWindowStream m_slidingWindowStream;
            private BinaryReader m_binaryReader;

            /// <summary>
            /// Drives both ReadItemLocalHeader and ReadEndHeader, and is changed by ReadItemData
            /// when an item ends.
            /// </summary>
            private ZipReaderState m_zipReaderState;
            private string m_encryptionPassword;

            /// <summary>
            /// Opaque marker objects from AddRelativePosition. The first stays for the reader's
            /// life; the second lives from data start to item end.
            /// </summary>
            private object m_innerStreamPosition;
            private object m_startOfDataPosition;
            /// <summary>
            /// Uncompressed bytes handed out so far for the current item.
            /// </summary>
            private long m_uncompressedSize;
            /// <summary>
            /// The handler runs synchronously inside ReadItemData, once per read.
            /// </summary>
            public event EventHandler<ZipReaderByteProgressionEventArgs> ByteProgression;

            /// <summary>
            /// The handler may set NewPassword to retry or Abort to stop. An empty NewPassword also
            /// ends in a ZipReaderException.
            /// </summary>
            public event EventHandler<ZipReaderInvalidPasswordEventArgs> InvalidPassword;
            }

            /// <summary>
            /// Holds the values from the end records. ReadEndHeader fills them in order: ZIP64 end
            /// record, ZIP64 locator, then classic end record.
            /// </summary>
            public class ZipEndHeader
            {
                public string ZipComment
                {
                    get {
                        return m_zipComment;
                    }
                    set {
                        // The limit is on characters, and the stored length is that character
                        // count cast to ushort; for example, a 70000-character value is rejected.
                        if (value.Length > ushort.MaxValue)
                        {
                            throw new ArgumentException("The zip comment can not exceed 65535 characters.");
                        }

                        m_zipCommentLength = (ushort) value.Length;
                        m_zipComment = value;
                    }
                }

                /// <summary>
                /// Starts at uint.MaxValue; ReadZip64EndHeader, ReadZip64EndHeaderLocator or
                /// ReadEndHeader replace it.
                /// </summary>
                internal uint m_currentDiskNumber = 0xffffffff;
                internal uint m_centralDiskNumber;
                internal ulong m_nbCentralOnCurrDisk;
                internal ulong m_nbCentralHeaders;
                internal ulong m_centralDirSize;
                internal long m_centralDirOffset;
                internal string m_zipComment = String.Empty;
                internal ushort m_zipCommentLength;
                internal uint m_zip64EndHeaderDisk;
                internal long m_zip64EndHeaderOffset;
        /// <summary>
        /// Position just after the signature of the last end record parsed, measured from the
        /// reader's start marker.
        /// </summary>
        internal long m_currentOffset;

        /// <summary>
        /// Compared against the 32-bit value ReadSignature builds from the 4 signature bytes.
        /// </summary>
        internal const uint Zip64Signature  = 0x06064b50;
        internal const uint Zip64LocatorSignature = 0x07064b50;
        internal const uint Signature = 0x06054b50;
            }
}
