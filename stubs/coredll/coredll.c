/*
 * Stand-in for coredll.dll, the Windows CE system library, on desktop Windows (Wine here).
 * CE's CreateProcess takes the image name and the argument line apart; the desktop
 * CreateProcessA wants one command line and a real STARTUPINFO. GetExitCodeProcess and
 * CloseHandle are forwarded to kernel32 (coredll.def).
 */
#include <windows.h>
#include <stdlib.h>
#include <string.h>

BOOL WINAPI CeCreateProcess( const char *imageName, const char *cmdLine,
	LPSECURITY_ATTRIBUTES processAttributes, LPSECURITY_ATTRIBUTES threadAttributes,
	BOOL inheritHandles, DWORD creationFlags, LPVOID environment, const char *currentDir,
	void *startupInfo, PROCESS_INFORMATION *processInfo )
{
	STARTUPINFOA startup;
	size_t length = strlen( imageName ) + ( cmdLine ? strlen( cmdLine ) : 0 ) + 2;
	char *line = malloc( length );
	BOOL result;

	/* CE passes no STARTUPINFO of its own (startupInfo is reserved there). */
	(void)startupInfo;

	if( line == NULL )
	{
		SetLastError( ERROR_NOT_ENOUGH_MEMORY );
		return FALSE;
	}

	strcpy( line, imageName );
	if( cmdLine != NULL && cmdLine[ 0 ] != '\0' )
	{
		strcat( line, " " );
		strcat( line, cmdLine );
	}

	ZeroMemory( &startup, sizeof( startup ) );
	startup.cb = sizeof( startup );

	result = CreateProcessA( NULL, line, processAttributes, threadAttributes, inheritHandles,
		creationFlags, environment, currentDir, &startup, processInfo );

	free( line );
	return result;
}
