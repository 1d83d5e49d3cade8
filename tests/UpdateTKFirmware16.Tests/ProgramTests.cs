/*
 * End-to-end tests of the update program under Wine. The constructor builds a firmware tree and
 * zips it with a password into the device's NANDFLASH folder as tkosimage16.rom, next to an old
 * launcher.cfg. Each test then runs the program on the device folder, without arguments or with
 * "update", and checks what it printed and the files it left. xUnit makes a new instance for each
 * test, so each test gets its own folder and Wine prefix.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace UpdateTKFirmware16.Tests
{
	/// <summary>
	/// Runs the published program under Wine through the start command (run.sh), on a device
	/// folder made here, with a Wine prefix of its own.
	/// </summary>
	[Trait( "Category", "Wine" )]
	public class ProgramTests : IDisposable
	{
		public ProgramTests()
		{
			foreach( string file in m_0_0Files )
				m_folder.Write( "firmware/0_0/" + file, "content of " + file );

			m_folder.Write( "firmware/MANUALUPDATE/launcher.cfg", "firmware launcher\r\n" );
			m_folder.Write( "firmware/UPDATESCRIPTS/startupdate.cmd", "echo started> \\startupdate.trace\r\n" );
			m_folder.Write( "firmware/UPDATESCRIPTS/finishupdate.cmd", "echo finished> \\finishupdate.trace\r\n" );
			m_folder.Write( "firmware/OSIMAGE16/nk.bin", m_image );
			m_folder.Write( "firmware/OSIMAGE16/sub/reg.xml", "<registry/>" );
			Directory.CreateDirectory( Path.Combine( m_folder.Path, "device/NANDFLASH" ) );

			// Zipping from inside the firmware folder with "." keeps names relative to it, such as
			// 0_0/RemoteAdmin.exe and OSIMAGE16/sub/reg.xml.
			TestFolder.Run( Path.Combine( m_folder.Path, "firmware" ), "zip", "-q", "-r", "-P", "FIRMWARE_ARCHIVE_PASSWORD",
				Path.Combine( m_folder.Path, "device/NANDFLASH/tkosimage16.rom" ), "." );
			m_folder.Write( "device/NANDFLASH/launcher.cfg", "old launcher" );
		}

		// Job 1
		[Fact]
		public void ManualModeInstallsTheManualLauncherThenWaitsForTheWatchdogReset()
		{
			// The watchdog line is printed only when its countdown runs out and the process is
			// ended. More than 40 seconds shows the program waited for that line instead of ending
			// on its own.
			Stopwatch time = Stopwatch.StartNew();
			string output = RunProgram();

			Assert.Contains( "Manual Mode Finished", output );
			Assert.Contains( "the device resets", output );
			Assert.True( time.Elapsed.TotalSeconds > 40, output );
			// The old launcher.cfg is kept as launcher.bkp and replaced by the archive's
			// MANUALUPDATE/launcher.cfg.
			Assert.Equal( "old launcher", m_folder.Read( "device/NANDFLASH/launcher.bkp" ) );
			Assert.Equal( "firmware launcher\r\n", m_folder.Read( "device/NANDFLASH/launcher.cfg" ) );
			foreach( string file in m_0_0Files )
				Assert.Equal( "content of " + file, m_folder.Read( "device/NANDFLASH/0_0/" + file ) );
			Assert.True( File.Exists( Path.Combine( m_folder.Path, "device/NANDFLASH/updatefirmware16.log" ) ) );
		}

		[Fact]
		public void WithoutFirmwareTheProgramFailsAtOnce()
		{
			// With no archive, the run must fail in under 30 seconds and leave launcher.cfg
			// untouched.
			File.Delete( Path.Combine( m_folder.Path, "device/NANDFLASH/tkosimage16.rom" ) );
			Stopwatch time = Stopwatch.StartNew();

			Assert.Contains( "FAILED !", RunProgram() );
			Assert.True( time.Elapsed.TotalSeconds < 30 );
			Assert.Equal( "old launcher", m_folder.Read( "device/NANDFLASH/launcher.cfg" ) );
		}

		// Job 2
		[Fact]
		public void AutomaticUpdateRunsTheScriptsAndInstallsTheImage()
		{
			// Before an update, launcher.bkp holds the launcher to restore and launcher.cmd is
			// present. Afterwards launcher.cmd must be gone and launcher.cfg must equal the old
			// launcher.bkp.
			m_folder.Write( "device/NANDFLASH/launcher.bkp", "launcher before the update" );
			m_folder.Write( "device/NANDFLASH/launcher.cmd", "update launcher" );

			string output = RunProgram( "update" );

			Assert.Contains( "Reboot", output );
			// The scripts write to "\…trace", which lands in the device folder, so that folder
			// stands as the drive's root. The OSIMAGE16 files, nk.bin and sub/reg.xml, both end up
			// flat in that root.
			Assert.Equal( "started", m_folder.Read( "device/startupdate.trace" ).Trim() );
			Assert.Equal( "finished", m_folder.Read( "device/finishupdate.trace" ).Trim() );
			Assert.Equal( "echo started> \\startupdate.trace\r\n", m_folder.Read( "device/UPDATESCRIPTS/startupdate.cmd" ) );
			Assert.True( File.Exists( Path.Combine( m_folder.Path, "device/UPDATESCRIPTS/finishupdate.cmd" ) ) );
			Assert.Equal( m_image, File.ReadAllBytes( Path.Combine( m_folder.Path, "device/nk.bin" ) ) );
			Assert.Equal( "<registry/>", m_folder.Read( "device/reg.xml" ) );
			Assert.False( File.Exists( Path.Combine( m_folder.Path, "device/NANDFLASH/launcher.cmd" ) ) );
			Assert.Equal( "launcher before the update", m_folder.Read( "device/NANDFLASH/launcher.cfg" ) );
		}

		private string RunProgram( params string[] arguments )
		{
			// Walks up from the test binaries' folder to the first folder that holds run.sh.
			string repository = AppContext.BaseDirectory;
			while( !File.Exists( Path.Combine( repository, "run.sh" ) ) )
				repository = Path.GetDirectoryName( repository );

			// /usr/bin/env takes the WINEPREFIX assignment into run.sh's environment. Then come
			// run.sh, the device folder and the program's own arguments. RunProgram("update")
			// gives four entries.
			string[] command = new string[ arguments.Length + 3 ];
			command[ 0 ] = "WINEPREFIX=" + Path.Combine( m_folder.Path, "wineprefix" );
			command[ 1 ] = Path.Combine( repository, "run.sh" );
			command[ 2 ] = Path.Combine( m_folder.Path, "device" );
			arguments.CopyTo( command, 3 );

			return TestFolder.Run( m_folder.Path, "/usr/bin/env", command );
		}

		public void Dispose()
		{
			try
			{
				// Stops the Wine server of this test's prefix before the folder is deleted. Run
				// throws when wineserver exits with nonzero status, which is caught just below.
				TestFolder.Run( m_folder.Path, "/usr/bin/env", "WINEPREFIX=" + Path.Combine( m_folder.Path, "wineprefix" ), "/usr/lib/wine/wineserver", "-k" );
			}
			catch( InvalidOperationException )
			{
				// No Wine server was left running.
			}

			m_folder.Dispose();
		}

		private TestFolder m_folder = new TestFolder();
		private string[] m_0_0Files = { "RemoteAdmin.exe", "RemoteAdmin.Public.dll", "Quarerio.Public.dll", "ServerIp485.exe" };
		private byte[] m_image = Image();

		/// <summary>
		/// A fixed seed gives the same 200000 bytes on every run.
		/// </summary>
		private static byte[] Image()
		{
			byte[] image = new byte[ 200000 ];
			new Random( 16 ).NextBytes( image );
			return image;
		}
	}
}
