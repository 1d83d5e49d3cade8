using System;
using System.IO;

namespace Xceed.Utils.Exceptions
{
	internal static class ExceptionFilter
	{
		/// <summary>
		/// True for the exceptions that a caller of the public methods is told of as they are:
		/// bad arguments or state, unsupported calls, I/O and memory. Any other exception tells
		/// of a fault inside the library.
		/// </summary>
		public static bool IsPublicException( Exception exception )
		{
			return ( exception is ArgumentException )
				|| ( exception is InvalidOperationException )
				|| ( exception is NotSupportedException )
				|| ( exception is IOException )
				|| ( exception is OutOfMemoryException );
		}
	}

	internal static class ThrowException
	{
		public static void ThrowArgumentOutOfRangeException( string paramName, object actualValue, string message )
		{
			throw new ArgumentOutOfRangeException( paramName, actualValue, message );
		}
	}

	/// <summary>
	/// Thrown by ZCrypt when the encryption header does not match the password.
	/// </summary>
	public class ZCryptException : Exception
	{
		public ZCryptException( string message )
			: base( message )
		{
		}
	}
}
