// Stand-in for the TK16L board's watchdog, which is not here. Start arms a countdown of the
// timeout; Refresh and ToggleWatchDog start it again. When it runs out, the board resets the
// device: this stand-in prints one line and ends the process, as that reset ends the program.
using System;
using System.Threading;

namespace Quarerio.TK_16L.Common
{
	public class TTK16L_WatchDog
	{
		public enum enum_Watch_Dog_Default_Actions
		{
			WDOG_RESET_DEVICE
		}

		// The third and fifth arguments set the board's own watchdog options; the stand-in has no
		// use for them.
		public TTK16L_WatchDog( string name, int timeoutMilliseconds, int boardOption, enum_Watch_Dog_Default_Actions defaultAction, int boardFlags )
		{
			m_name = name;
			m_timeoutMilliseconds = timeoutMilliseconds;
			m_timer = new Timer( this.OnTimeout );
		}

		public void Start()
		{
			m_started = true;
			this.Refresh();
		}

		public void Refresh()
		{
			if( m_started )
				m_timer.Change( m_timeoutMilliseconds, Timeout.Infinite );
		}

		public void ToggleWatchDog()
		{
			this.Refresh();
		}

		/// <summary>
		/// On the device, tells the launcher's watchdog that the application started. There is no
		/// launcher here.
		/// </summary>
		public static bool Register_Main_Application_Start_OK()
		{
			return true;
		}

		private void OnTimeout( object state )
		{
			Console.WriteLine();
			Console.WriteLine( "Watchdog " + m_name + ": no refresh for " + m_timeoutMilliseconds + " ms, the device resets" );
			Environment.Exit( 0 );
		}

		private string m_name;
		private int m_timeoutMilliseconds;
		private bool m_started;
		private Timer m_timer;
	}
}

// The program imports this namespace of the device's library and uses nothing of it; a
// namespace is only seen from another assembly through a type in it.
namespace Quarerio.TK_16L.Debug
{
	internal static class NamespaceMarker
	{
	}
}
