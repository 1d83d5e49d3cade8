namespace Xceed.Compression
{
	/// <summary>
	/// Defines a basic API for a compressor.
	/// </summary>
	public abstract class Compressor
	{
		/// <summary>
		/// Should compress the given stream and return the output. The amount of data in the
		/// returned array should be able to fit exactly inside the buffer.
		/// </summary>
		public abstract int Compress( byte[] buffer, int offset, int count, bool endOfData, out byte[] compressed );

	} // Compressor class
}
