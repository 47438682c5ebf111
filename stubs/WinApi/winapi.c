/* Stand-in for the two Windows API calls that the wrapper makes: GetVersionEx (kernel32) and
 * GetUserName (advapi32). Mono reaches both through the <dllmap>s in ConnectionPoolWrapper.dll.config. */
#include <pwd.h>
#include <stdio.h>
#include <string.h>
#include <sys/utsname.h>
#include <unistd.h>

typedef struct
{
    int dwOSVersionInfoSize;
    int dwMajorVersion;
    int dwMinorVersion;
    int dwBuildNumber;
    int dwPlatformId;
    char szCSDVersion[128];
    short wServicePackMajor;
    short wServicePackMinor;
    short wSuiteMask;
    unsigned char wProductType;
    unsigned char wReserved;
} OSVERSIONINFOEX;

/* A machine that is not Windows answers its kernel's version; it has no Windows product type. */
int GetVersionEx(OSVERSIONINFOEX *aVersionInfo)
{
    struct utsname tmpName;
    if (aVersionInfo->dwOSVersionInfoSize != (int)sizeof(OSVERSIONINFOEX) || uname(&tmpName) != 0)
        return 0;
    memset(&aVersionInfo->dwMajorVersion, 0, sizeof(OSVERSIONINFOEX) - sizeof(int));
    sscanf(tmpName.release, "%d.%d.%d", &aVersionInfo->dwMajorVersion, &aVersionInfo->dwMinorVersion,
        &aVersionInfo->dwBuildNumber);
    return 1;
}

/* Writes this machine's login name, NUL-terminated; aSize holds the buffer's length in and the
 * length written, NUL included, out (the length needed when the buffer is too small). */
int GetUserName(char *aBuffer, int *aSize)
{
    struct passwd *tmpUser = getpwuid(geteuid());
    int tmpLength;
    if (tmpUser == NULL)
        return 0;
    tmpLength = (int)strlen(tmpUser->pw_name) + 1;
    if (tmpLength > *aSize)
    {
        *aSize = tmpLength;
        return 0;
    }
    memcpy(aBuffer, tmpUser->pw_name, tmpLength);
    *aSize = tmpLength;
    return 1;
}
