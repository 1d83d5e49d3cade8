namespace Xceed.Utils.Strings
{
	internal static class Encoding
	{
		/// <summary>
		/// Code page 437, the text encoding of zip names and comments without bit 11.
		/// </summary>
		public static System.Text.Encoding OEMEncoding
		{
			get
			{
				if( m_oemEncoding == null )
				{
					System.Text.Encoding.RegisterProvider( System.Text.CodePagesEncodingProvider.Instance );
					m_oemEncoding = System.Text.Encoding.GetEncoding( 437 );
				}

				return m_oemEncoding;
			}
		}

		private static System.Text.Encoding m_oemEncoding;
	}
}
