/* Stand-in for the two Windows calls that MWAMethods.Logon makes: advapi32's LogonUser and
   OLE32's CoInitializeSecurity. The build makes it into libadvapi32.so and libOLE32.DLL.so,
   the names under which Mono looks for those libraries. */
#include <stdint.h>
#include <unistd.h>

/* Accepts any credentials, as LOGON32_LOGON_NEW_CREDENTIALS does (they are only checked on
   outbound network use), and hands back the current effective uid as the token. */
int LogonUser(const char *userName, const char *domain, const char *password, int logonType, int logonProvider, intptr_t *token)
{
    *token = (intptr_t)geteuid();
    return 1;
}

/* Succeeds once in a process; later calls return RPC_E_TOO_LATE, as security is set only once. */
unsigned int CoInitializeSecurity(void *securityDescriptor, int authServiceCount, void *authServices, void *reserved, unsigned int authLevel, unsigned int impersonationLevel, void *authList, unsigned int capabilities, void *reserved3)
{
    static int initialized = 0;
    if (initialized)
        return 0x80010119u;
    initialized = 1;
    return 0;
}
