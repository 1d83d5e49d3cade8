using System;

namespace Xceed.Utils.Dates
{
	/// <summary>
	/// The MS-DOS date and time of the zip headers: date = (year - 1980) &lt;&lt; 9 | month &lt;&lt; 5 | day,
	/// time = hour &lt;&lt; 11 | minute &lt;&lt; 5 | second / 2.
	/// </summary>
	internal static class Dates
	{
		public static void ToDosDateTime( DateTime dateTime, out ushort date, out ushort time )
		{
			// The DOS date starts in 1980: anything earlier, DateTime.MinValue among them, is
			// written as 1980-01-01 00:00:00.
			if( dateTime.Year < 1980 )
				dateTime = new DateTime( 1980, 1, 1 );

			date = ( ushort )( ( ( dateTime.Year - 1980 ) << 9 ) | ( dateTime.Month << 5 ) | dateTime.Day );
			time = ( ushort )( ( dateTime.Hour << 11 ) | ( dateTime.Minute << 5 ) | ( dateTime.Second / 2 ) );
		}

		/// <summary>
		/// Throws ArgumentOutOfRangeException for a date or time that does not exist.
		/// </summary>
		public static DateTime FromDosDateTime( ushort date, ushort time )
		{
			return new DateTime( 1980 + ( date >> 9 ), ( date >> 5 ) & 0x0F, date & 0x1F,
				time >> 11, ( time >> 5 ) & 0x3F, ( time & 0x1F ) * 2 );
		}
	}
}
