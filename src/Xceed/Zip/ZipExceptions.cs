using System;
using System.IO;

namespace Xceed.Zip
{
    /// <summary>
    /// Thrown when a header of the zip file does not follow the zip format.
    /// </summary>
    public class InvalidZipStructureException : Exception
    {
        public InvalidZipStructureException( string message )
            : base( message )
        {
        }
    }

    /// <summary>
    /// Thrown when the zip file cannot be read or written.
    /// </summary>
    public class ZipIOException : IOException
    {
        public ZipIOException( string message )
            : base( message )
        {
        }
    }
}
