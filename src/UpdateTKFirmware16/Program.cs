/*
 * Updates the controller from a password-protected zip image in flash storage, in two runs. With
 * no argument containing "update", it checks the image and its own exe, restores missing 0_0
 * files, saves launcher.cfg as launcher.bkp, writes a synthetic launcher.cfg, overlays it with the
 * image's MANUALUPDATE copy and idles forever. With that argument, it waits out a start delay,
 * rewrites the synthetic launcher.cfg, restores 0_0, unpacks and runs startupdate.cmd, unpacks
 * OSIMAGE16 to the root, runs finishupdate.cmd, deletes launcher.cmd and moves the backup back.
 * One watchdog is kept alive between steps, and messages go to the console and a log.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Threading;

using Xceed.Zip;
using Xceed.Zip.ReaderWriter;

using System.Runtime.InteropServices;
using Quarerio.TK_16L.Common;
using Quarerio.TK_16L.Debug;
using Quarerio.Public;
using Xceed.FileSystem;


namespace UpdateTKFirmware16
{

	internal class Program
	{



		/// <summary>
		/// Seconds that automatic mode waits before touching any file; Main loops until 45 × 1000 =
		/// 45000 ms have elapsed, and both modes print this value in messages.
		/// </summary>
		private const int _StartDelay = 45;      
 
		private static string _Version = "1.0";

		private static int  _DebugStartSleep  =  1000;

		/// <summary>
		/// Archive read by every extraction; it and the exe named below must both sit in
		/// _NandFlashPath for either mode to go on.
		/// </summary>
		private static string _FirmwareFileName 	= "tkosimage16.rom";
		private static string _NandFlashPath		= "\\NANDFLASH\\";
		private static string _RootPath                   = "\\";

		private  static string _SelfExeFileName = "UpdateTKFirmware16.exe";

		private static string _CMDParamUpdate		= "update";

		/// <summary>
		/// The cfg is replaced during the update, the bkp holds the pre-update copy between the
		/// manual and automatic runs, and the cmd is deleted at the end of the automatic run.
		/// </summary>
		private  static string _MainLauncherCfgWithPath     = "\\NANDFLASH\\launcher.cfg";
		private  static string _BackUpLauncherCfgWithPath = "\\NANDFLASH\\launcher.bkp";
		private  static string _UpdateLauncherCmdWithPath  = "\\NANDFLASH\\launcher.cmd";

		private static string _FirmwarePassword	= "FIRMWARE_ARCHIVE_PASSWORD";
				
		/// <summary>
		/// Relative archive folder; it is extracted with its directory kept under _NandFlashPath,
		/// which gives the \NANDFLASH\0_0\ paths written into the synthetic launcher.cfg.
		/// </summary>
		private static string _PathTo0_0	= "0_0\\";
		private static string _FileQuarerioPublicDll	= "Quarerio.Public.dll";
		private static string _FileRemoteAdminExe         	= "RemoteAdmin.exe";
		private static string _FileRemoteAdminPublicdll	= "RemoteAdmin.Public.dll";
		private static string _FileServerIp485exe            = "ServerIp485.exe";

		/// <summary>
		/// Archive entry copied in manual mode; it is extracted without its folder, so it lands as
		/// \NANDFLASH\launcher.cfg over the synthetic one.
		/// </summary>
		private static string _FileManualUpdateLauncherCfg		= "MANUALUPDATE\\launcher.cfg";

		private static string _UpdateScriptesFolder		        = "UPDATESCRIPTS\\";
		private static string _FileStartUpdateCmd		= "startupdate.cmd";
		private static string _FileFinishUpdateCmd		= "finishupdate.cmd";

		/// <summary>
		/// Archive folder holding the image itself; its files are unpacked flattened into the root.
		/// </summary>
		private static string _FirmwareMainDir = "OSIMAGE16\\";

		private static string _FileLauncherCfg =  "launcher.cfg";
		private static string _FileRegXml = "reg.xml";

		/// <summary>
		/// Deleted at start by InitLog, then appended to with one timestamped line per message.
		/// </summary>
		private static string _FileLog		= "\\NANDFLASH\\updatefirmware16.log";

		/// <summary>
		/// Single watchdog shared by every method; it is started in Main, then kept alive with
		/// Refresh or ToggleWatchDog between slow steps.
		/// </summary>
		private static TTK16L_WatchDog _mainWD = new TTK16L_WatchDog("_autoupdatesoftware", 45000, 5, TTK16L_WatchDog.enum_Watch_Dog_Default_Actions.WDOG_RESET_DEVICE , 0);

		/// <summary>
		/// Time since the last watchdog refresh during extraction; it is reset per
		/// ExtractFilesFromFirmware call and read by OnByteProgression.
		/// </summary>
		private static Quarerio.Public.Stopwatch _MainWDStopWatch = new Stopwatch();

		/// <summary>
		/// Windows CE process calls from coredll.dll, used by StartScriptAndWaitForComplete to run
		/// a script under cmd.exe and poll its exit.
		/// </summary>
		[DllImport("coredll.dll", EntryPoint = "CreateProcess", SetLastError = true)]
		public static extern bool CreateProcess(string imageName, string cmdLine, IntPtr lpProcessAttributes,
			   IntPtr lpThreadAttributes, bool boolInheritHandles, int dwCreationFlags, IntPtr lpEnvironment,
			   IntPtr lpszCurrentDir, byte[] si, ProcessInfo pi);

		[DllImport("coredll.dll", EntryPoint = "WaitForSingleObject", SetLastError = true)]
		public static extern int WaitForSingleObject(IntPtr hHandle, int dwMilliseconds);

		[DllImport("coredll.dll", EntryPoint = "GetExitCodeProcess", SetLastError = true)]
		public static extern bool GetExitCodeProcess(IntPtr Handle, out int Wait);

		[DllImport("coredll.dll", EntryPoint = "CloseHandle", SetLastError = true)]
		public static extern bool CloseHandle(IntPtr hObject);

		public static int INFINITY = -1;
		public static int WAIT_FAILED = -1;
		public static int WAIT_TIMEOUT = 258;
		/// <summary>
		/// Exit code that GetExitCodeProcess reports while the process is still running; the
		/// polling loop stops on any other value.
		/// </summary>
		public static int STILL_ACTIVE = 259;      

		/// <summary>
		/// Scratch buffer shared by all skipped entries; their data is read into it and thrown
		/// away.
		/// </summary>
		private static byte[] skipBuffer = new byte[102400];

		/// <summary>
		/// Sequential layout lines these fields up with the native process-information block that
		/// CreateProcess fills with handles and ids.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class ProcessInfo
		{
			public IntPtr hProcess;
			public IntPtr hThread;
			public int ProcessId;
			public int ThreadId;
		}

		private static void Main(string[] args)
		{

		

			InitLog();

			WriteToConsoleAndLog(System.DateTime.Now.ToString());
			WriteToConsoleAndLog("NPF QUARERIO 2010");
			WriteToConsoleAndLog("TK16L E422 RCHServer update firmware program 16 MB board");
			WriteToConsoleAndLog("VERSION : "+ _Version);
			WriteToConsoleAndLog(" ");

			_MainWDStopWatch.Reset();
			_MainWDStopWatch.Start();
			_mainWD.Start();

			if (args == null || args.Length == 0)
			{
				
				StartWithoutParams();
				return;

			}

			// ToLower plus IndexOf matches anywhere in the argument: "UPDATE" and "autoupdate"
			// both select automatic mode, while "upd" falls back to manual mode.
			if (args[0].ToLower().IndexOf(_CMDParamUpdate) == -1)
			{

				StartWithoutParams();

				return;

			}
			WriteToConsoleAndLog("Automatic mode started please wait " + _StartDelay.ToString() + " seconds");

			// The result only chooses which message is logged; the run continues either way.
			if (!TTK16L_WatchDog.Register_Main_Application_Start_OK()) 
			{
			 	WriteToConsoleAndLog("Stop launcher watchdog failed !"); 
			}
			else 
			{
			 	WriteToConsoleAndLog("Stop launcher watchdog");
			}


			var startDelayStopwatch = new Quarerio.Public.Stopwatch();
			startDelayStopwatch.Reset();
			startDelayStopwatch.Start();

			// Polls once a second, so the watchdog is toggled roughly 45 times during the wait.
			while (startDelayStopwatch.ElapsedMilliseconds < _StartDelay * 1000)
			{
				Thread.Sleep(1000);
		 
				_mainWD.ToggleWatchDog();
			}

			// Runs before the file check, so launcher.cfg is synthetic even if the update stops
			// right after.
			RollBackSyntetic();

			// Stops without extracting or running scripts when either file is missing;
			// launcher.bkp is left untouched.
			if (!System.IO.File.Exists(_NandFlashPath + _FirmwareFileName) || !System.IO.File.Exists(_NandFlashPath + _SelfExeFileName) )
			{
				WriteToConsoleAndLog("Not Exist : " + _NandFlashPath + _FirmwareFileName);
				WriteToConsoleAndLog("Not Exist : " + _NandFlashPath + _SelfExeFileName);

				// Do Not start any scriptes 
				WriteToConsoleAndLog("Reboot");
				return;

			}


			// Puts back any of the four 0_0 files that is missing, including the two programs the
			// synthetic launcher.cfg starts.
			Restore0_0Folder();
			
		

			// up scriptes
			ExtractFilesFromFirmware(_UpdateScriptesFolder + "*.*" , "\\" , true, "");

			_mainWD.Refresh();
			


			// The scripts were extracted with their folder kept, so they sit under \UPDATESCRIPTS\
			// at the root.
			StartScriptAndWaitForComplete("\\" + _UpdateScriptesFolder + _FileStartUpdateCmd);

			_mainWD.Refresh();

			// A failed image extraction is only logged; finishupdate.cmd and the cleanup still
			// run.
			if (ExtractFilesFromFirmware(_FirmwareMainDir + "*.*" , "\\", false , ""))
			{
				 _mainWD.Refresh();
			
				WriteToConsoleAndLog("Firmware extracted OK");

				WriteToConsoleAndLog(" FINAL OPERATION :"); // for stay few sec on this display

				_mainWD.Refresh();
			}

			StartScriptAndWaitForComplete("\\" + _UpdateScriptesFolder + _FileFinishUpdateCmd);

			_mainWD.Refresh();

			// Cleanup comes after finishupdate.cmd: launcher.cmd is removed, then launcher.bkp is
			// moved back over the synthetic launcher.cfg; if no backup exists, the synthetic file
			// stays.
			DeleteLauncherCmd();
			RestoreOriginalLauncherCfg();


			WriteToConsoleAndLog(" ");

			WriteToConsoleAndLog("Reboot");

		}

		/// <summary>
		/// Manual mode: leaves launcher.bkp holding the original launcher.cfg and a new
		/// launcher.cfg taken from the image, then never returns.
		/// </summary>
		public static void StartWithoutParams()
		{

			if (!System.IO.File.Exists(_NandFlashPath + _FirmwareFileName) || !System.IO.File.Exists(_NandFlashPath + _SelfExeFileName))
			{
				WriteToConsoleAndLog("FAILED ! ");

				WriteToConsoleAndLog("Not Exist : " + _NandFlashPath + _FirmwareFileName);
				WriteToConsoleAndLog("Not Exist : " + _NandFlashPath + _SelfExeFileName);
				
				// Do Not start any scriptes 

				return;
			}

		

			_mainWD.ToggleWatchDog();
			
			Restore0_0Folder();
			
			_mainWD.ToggleWatchDog();
		
			// The backup must come before RollBackSyntetic; afterwards launcher.cfg holds only the
			// synthetic lines, and those would be what got saved.
			if (!BackUpOriginalLauncherCfg())
			{
				WriteToConsoleAndLog("can not backup original " + _MainLauncherCfgWithPath);

				WriteToConsoleAndLog("Exit");
				
				return;
				

			}
			_mainWD.ToggleWatchDog();

			RollBackSyntetic();

			_mainWD.ToggleWatchDog();

			// Overwrites the synthetic launcher.cfg; if this extraction fails, the synthetic one
			// remains.
			ExtractFilesFromFirmware(_FileManualUpdateLauncherCfg, _NandFlashPath, false,"");

			_mainWD.ToggleWatchDog();

			WriteToConsoleAndLog(" ");

			WriteToConsoleAndLog("Manual Mode Finished , Starting Automatic Mode");
			WriteToConsoleAndLog("Controller will reboot 2 times , please wait for about 10 minutes until firmware update complete");
			WriteToConsoleAndLog("Please Wait " + _StartDelay.ToString() + " seconds until reset ");

			// Never exits and makes no watchdog call, printing a star every 4 seconds.
			while (true)
			{

				System.Console.Write("*");
				System.Threading.Thread.Sleep(4000);

			}
		}

		

		/// <summary>
		/// Checks four files under \NANDFLASH\0_0\ one by one and extracts only the missing ones
		/// from the image; existing copies are kept and extraction results are ignored.
		/// </summary>
		public static void Restore0_0Folder()
		{

			WriteToConsoleAndLog("Checking 0_0");

			if (!System.IO.File.Exists(_NandFlashPath + _PathTo0_0 + _FileRemoteAdminPublicdll))
			{
				ExtractFilesFromFirmware(_PathTo0_0 + _FileRemoteAdminPublicdll, _NandFlashPath, true, "");
			}


			if (!System.IO.File.Exists(_NandFlashPath + _PathTo0_0 + _FileRemoteAdminExe))
			{
				ExtractFilesFromFirmware(_PathTo0_0 + _FileRemoteAdminExe, _NandFlashPath, true, "");
			}

			if (!System.IO.File.Exists(_NandFlashPath + _PathTo0_0 + _FileQuarerioPublicDll))
			{
				ExtractFilesFromFirmware(_PathTo0_0 + _FileQuarerioPublicDll, _NandFlashPath, true, "");
			}


			if (!System.IO.File.Exists(_NandFlashPath + _PathTo0_0 + _FileServerIp485exe))
			{
				ExtractFilesFromFirmware(_PathTo0_0 + _FileServerIp485exe, _NandFlashPath, true, "");
			}
		
		}

		/// <summary>
		/// Moves launcher.cfg to launcher.bkp, deleting an older backup first because File.Move
		/// fails when the target exists. Returns true also when there is no launcher.cfg; returns
		/// false only after 10 attempts that each threw, 5 seconds apart, about 50 seconds in all.
		/// </summary>
		public static bool BackUpOriginalLauncherCfg()
		{
			int i = 0;
			WriteToConsoleAndLog("Try backup original " + _MainLauncherCfgWithPath);

			for (i = 0; i < 10; i++)
			{


				try
				{
					_mainWD.Refresh();

					if (System.IO.File.Exists(_BackUpLauncherCfgWithPath))
					{
						System.IO.File.Delete(_BackUpLauncherCfgWithPath);
					}
					if (System.IO.File.Exists(_MainLauncherCfgWithPath))
					{
                        System.IO.File.Move(_MainLauncherCfgWithPath, _BackUpLauncherCfgWithPath); 
						WriteToConsoleAndLog(_MainLauncherCfgWithPath + " backup success to " + _BackUpLauncherCfgWithPath);
					}
					else
					{
						WriteToConsoleAndLog("Original " + _MainLauncherCfgWithPath + " not found ");
					}

					return true;
				}
				catch (Exception e)
				{

					WriteToConsoleAndLog("back up exception " + e.Message);

					System.Threading.Thread.Sleep(5000);
					
					continue ;

				}
			
			}

			return false;
		}

		/// <summary>
		/// Reverse of BackUpOriginalLauncherCfg with the same 10-attempt retry: the current
		/// launcher.cfg is deleted only when a backup exists to replace it, and a missing backup
		/// still counts as success.
		/// </summary>
		public static bool RestoreOriginalLauncherCfg()
		{
			int i = 0;
			WriteToConsoleAndLog("Try restore original " + _MainLauncherCfgWithPath);

			for (i = 0; i < 10; i++)
			{


				try
				{
					_mainWD.Refresh();

					if (System.IO.File.Exists(_BackUpLauncherCfgWithPath))
					{
						if (System.IO.File.Exists(_MainLauncherCfgWithPath))
						{
							System.IO.File.Delete(_MainLauncherCfgWithPath);
						}
						System.IO.File.Move(_BackUpLauncherCfgWithPath, _MainLauncherCfgWithPath);
                         
						WriteToConsoleAndLog(_BackUpLauncherCfgWithPath + " restore success to " + _MainLauncherCfgWithPath);
					}
					else
					{
						WriteToConsoleAndLog("backup "+ _BackUpLauncherCfgWithPath +  " not found ");
					}

					return true;
				}
				catch (Exception e)
				{

					WriteToConsoleAndLog("restore up exception " + e.Message);

					System.Threading.Thread.Sleep(5000);

					continue;

				}

			}

			return false;
		}

		/// <summary>
		/// Same retry pattern; a missing launcher.cmd counts as success, so false means 10 failed
		/// deletions.
		/// </summary>
		public static bool DeleteLauncherCmd()
		{
			int i = 0;
			WriteToConsoleAndLog("Try delete " + _UpdateLauncherCmdWithPath);

			for (i = 0; i < 10; i++)
			{


				try
				{
					_mainWD.Refresh();

					if (System.IO.File.Exists(_UpdateLauncherCmdWithPath))
					{
						System.IO.File.Delete(_UpdateLauncherCmdWithPath);
						WriteToConsoleAndLog(_UpdateLauncherCmdWithPath + " delete success ");
					}
					else
					{
						WriteToConsoleAndLog(_UpdateLauncherCmdWithPath + " not found ");
					}

					return true;
				}
				catch (Exception e)
				{

					WriteToConsoleAndLog("delete up exception " + e.Message);

					System.Threading.Thread.Sleep(5000);

					continue;

				}

			}

			return false;
		}



		



		// Replace launcher.cfg with one that starts RemoteAdmin.exe and ServerIp485.exe
		public static void RollBackSyntetic()
		{
			
			WriteToConsoleAndLog(" ROLL BACK SYNTETIC ");

		

			// Retries without limit until the file is written; each failure waits 1 second and
			// refreshes the watchdog before the next try.
			while (true)
			{

				if (System.IO.File.Exists(_MainLauncherCfgWithPath))
				{


					// The delete is also retried without limit; the attribute reset first clears
					// flags such as read-only that would block File.Delete, and its own failure is
					// ignored.
					while (true)
					{
						try
						{
							WriteToConsoleAndLog(" DELETE " + _MainLauncherCfgWithPath);

							try

							{
								FileInfo fi = new FileInfo(_MainLauncherCfgWithPath);
								fi.Attributes = FileAttributes.Normal;
								fi = null;
							}
							catch { }


							System.IO.File.Delete(_MainLauncherCfgWithPath);

						}
						catch (Exception e)
						{
							Thread.Sleep(1000);
							_mainWD.Refresh();

							

							WriteToConsoleAndLog(e.ToString());

							continue;

						}


						break;


					}


				
				}

				try
				{

					WriteToConsoleAndLog(" Creating file launcher.cfg syntetic");

					// FileMode.Create truncates any file that appeared since the delete; the two
					// lines are written as ASCII.
					FileStream stFLC = new System.IO.FileStream(_MainLauncherCfgWithPath, FileMode.Create, FileAccess.Write, FileShare.Read);
					StreamWriter swFLC = new StreamWriter(stFLC, Encoding.ASCII);

				

					swFLC.WriteLine(@"\NANDFLASH\0_0\RemoteAdmin.exe");
					swFLC.WriteLine(@"\NANDFLASH\0_0\ServerIp485.exe");

					swFLC.Close();
					stFLC.Close();

					



					WriteToConsoleAndLog(" Created launcher.cfg syntetic");

				}
				catch (Exception e)
				{

					Thread.Sleep(1000);
					_mainWD.Refresh();


					WriteToConsoleAndLog(e.ToString());

					continue;

				}

				


				break;

			}

			

		}

		/// <summary>
		/// Each run starts a fresh log; any failure, such as a missing folder, is ignored.
		/// </summary>
		public static void InitLog()
		{
			try
			{
				System.IO.File.Delete(Program._FileLog);

			}
			catch { }
		}

		/// <summary>
		/// Console output always happens; the log is opened for append, written and closed on every
		/// call, so each line, prefixed with the long time, reaches the file before the next step.
		/// Log errors are swallowed.
		/// </summary>
		public static void WriteToConsoleAndLog(string s)
		{

			System.Console.WriteLine(s);

			try
			{

				{

					FileStream stFLC = new System.IO.FileStream(Program._FileLog, FileMode.Append, FileAccess.Write, FileShare.Read);
					StreamWriter swFLC = new StreamWriter(stFLC, Encoding.ASCII);

					swFLC.WriteLine(System.DateTime.Now.ToLongTimeString() + "  " + s );

					swFLC.Close();
					stFLC.Close();
					 

				} 
			
				
			}
			catch
			{
				 
			}
		}



		/// <summary>
		/// Launches cmd.exe /c with the script path and blocks until it ends, polling every 3
		/// seconds and refreshing the watchdog each time. The exit code is not checked; if
		/// CreateProcess fails, only a message is logged and the caller continues.
		/// </summary>
		public static void StartScriptAndWaitForComplete( string ScriptName)
		{

			// Zeroed bytes passed as the startup-info block.
			byte[] si = new byte[128];
			ProcessInfo pi = new ProcessInfo();

			WriteToConsoleAndLog("Start script " + ScriptName );

			bool result = CreateProcess("cmd.exe", "/c " + ScriptName, IntPtr.Zero, IntPtr.Zero,
											false, 0, IntPtr.Zero, IntPtr.Zero, si, pi);
			if (!result)
			{
				WriteToConsoleAndLog("Start script failed");
				return;
			}


			while (true)
			{
				int exitCode;
				if (GetExitCodeProcess(pi.hProcess, out exitCode))
				{
					if (exitCode != STILL_ACTIVE)
					{
						break;
					}


					System.Console.Write("*");
					System.Threading.Thread.Sleep(3000);

					_mainWD.Refresh();
				}
			}

			CloseHandle(pi.hThread);
			CloseHandle(pi.hProcess);

			WriteToConsoleAndLog("exit code process got");

			WriteToConsoleAndLog("Script excuting finish");
			   
		}

        /// <summary>
        /// Reads every entry of the password-protected image in order and writes those whose name,
        /// without a leading backslash, matches the Source pattern into Destination. DoCreateDirs
        /// keeps the entry's relative path; otherwise only its file name is used, so
        /// OSIMAGE16\a.bin lands as \a.bin. Returns false and logs the stack trace when anything
        /// throws, even partway through, so earlier entries may already be written.
        /// </summary>
        public static bool ExtractFilesFromFirmware(string Source, string Destination, bool DoCreateDirs , string ExcludeMask)
        {


            #region Extract from archive
            // Restarted per call so OnByteProgression measures from the start of this extraction.
            _MainWDStopWatch.Reset();
            _MainWDStopWatch.Start();

            try
            {

                WriteToConsoleAndLog("open firmware " + _NandFlashPath + _FirmwareFileName);
                WriteToConsoleAndLog("Extract task source:" + Source + " destination:" + Destination);


                using (FileStream sourceStream = new FileStream(_NandFlashPath + _FirmwareFileName, FileMode.Open, FileAccess.Read))
                {
                    sourceStream.Seek(0, SeekOrigin.Begin);
                    ZipReader reader = new ZipReader(sourceStream, _FirmwarePassword);

                    // Attach a Progression handler to keep the watchdog refreshed
                    // while the data is being read.
                    reader.ByteProgression += new EventHandler<ZipReaderByteProgressionEventArgs>(OnByteProgression);

                    // Attach a InvalidPassword handler to get a notification when a 
                    // a file is encrypted with a password that does not match the one 
                    // declared in the ZipReader's "Password" property.
                    reader.InvalidPassword += new EventHandler<ZipReaderInvalidPasswordEventArgs>(OnInvalidPassword);

                    try
                    {
                        // 0 local header = read to end of firmware !
                        ZipItemLocalHeader zilh = null;

                        while ((zilh = reader.ReadItemLocalHeader()) != null)
                        {
                            // remove root marker from name
                            string CurrentName;

                            if (zilh.FileName.Length > 0 && zilh.FileName[0] == '\\')
                            {
                                CurrentName = zilh.FileName.Remove(0, 1);
                            }
                            else
                            {
                                CurrentName = zilh.FileName;
                            }

                            bool CurrentExtractFile = PatternMatcher.StrictMatchPattern(Source, CurrentName);

                            // The parent-segment check comes first, so such an entry is never
                            // written even when it matches Source; its data is read into
                            // skipBuffer and discarded.
                            if (HasParentSegment(CurrentName))
                            {
                                WriteToConsoleAndLog(" Firmware : skip " + CurrentName + "  outside of:" + Destination);

                                do
                                {
                                } while (reader.ReadItemData(skipBuffer, 0, skipBuffer.Length) > 0);
                            }
                            // Current file not included in mask
                            else if (CurrentExtractFile == false)
                            {
                                if (zilh.IsFolder == true)
                                {
                                    WriteToConsoleAndLog(" Firmware : skip folder " + CurrentName);
                                }
                                else
                                {
                                    WriteToConsoleAndLog(" Firmware : skip " + CurrentName + "  not match:" + Source);

                                }
                                do
                                {
                                } while (reader.ReadItemData(skipBuffer, 0, skipBuffer.Length) > 0);

                            }
                            else if (zilh.IsFolder == true)
                            {
                                // On creer le repertoire s'il n'existe pas deja...

                                Directory.CreateDirectory(Path.GetDirectoryName(Destination + CurrentName));

                            }
                            else
                            {
                                byte[] Buffer = new byte[10240];
                                int Size = 0;
                                string fileNameFinal;

                                if (DoCreateDirs == true) fileNameFinal = CurrentName;
                                else
                                {
                                    fileNameFinal = Path.GetFileName(CurrentName);
                                }

                                WriteToConsoleAndLog(" Firmware : Extracting :" + CurrentName + " to: " + Destination + fileNameFinal);

                                // On creer le repertoire s'il n'existe pas deja...
                                Directory.CreateDirectory(Path.GetDirectoryName(Destination + fileNameFinal));


                                // CreateNew below throws if the file exists, so an existing file
                                // has its attributes cleared and is deleted first.
                                if (File.Exists(Destination + fileNameFinal))
                                {
                                    FileInfo fi = new FileInfo(Destination + fileNameFinal);
                                    fi.Attributes = 0;
                                    File.Delete(Destination + fileNameFinal);

                                }

                                using (FileStream DestinationStream = new FileStream(Destination + fileNameFinal, FileMode.CreateNew, FileAccess.ReadWrite))
                                {

                                    // Position atart
                                    DestinationStream.Seek(0, SeekOrigin.Begin);


                                    // Copies in 10240-byte chunks until ReadItemData returns 0.
                                    while ((Size = reader.ReadItemData(Buffer, 0, Buffer.Length)) > 0)
                                    {
                                        DestinationStream.Write(Buffer, 0, Size);
                                    }
                                }
                            }

                        }
                    }
                    finally
                    {
                        // Clean up the ZipReader.
                        reader.Dispose();
                    }


                }


                return true;
            }
            catch (Exception e)
            {
                WriteToConsoleAndLog("FIRMWARE EXCEPTION:" + e.Message);
                WriteToConsoleAndLog("Extract failed : " + Source + " "+ Destination);


                WriteToConsoleAndLog(e.StackTrace);

                return false;
            }
#endregion
		}

		/// <summary>
		/// True when any segment, split on either slash, contains ".." and holds only dots and
		/// spaces: "..", "..." and " .. " count, while "a..b" and "." do not.
		/// </summary>
		private static bool HasParentSegment(string name)
		{
			foreach (string segment in name.Split('\\', '/'))
			{
				if (segment.IndexOf("..") >= 0 && segment.Trim(' ', '.').Length == 0)
				{
					return true;
				}
			}
			return false;
		}

		#region ZipReader event handler implementation
		// ZipReader event handler implementation

		private static void OnByteProgression(object sender, ZipReaderByteProgressionEventArgs e)
		{
			// Progress events can be frequent; this refreshes the watchdog at most once per 20000
			// ms of the stopwatch.
			if (_MainWDStopWatch.ElapsedMilliseconds > 20000)
			{


				_mainWD.Refresh();
				_MainWDStopWatch.Reset();
				_MainWDStopWatch.Start();
					
			}
				
		}

		/// <summary>
		/// Only logs the entry name; nothing in e is changed.
		/// </summary>
		private static void OnInvalidPassword(object sender, ZipReaderInvalidPasswordEventArgs e)
		{
			WriteToConsoleAndLog(" ");
			WriteToConsoleAndLog("Firmware: Process File password failure :" + e.ZipItemLocalHeader.FileName);
			WriteToConsoleAndLog(" ");
		}
		#endregion


		 

	}


}
