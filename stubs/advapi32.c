/* Stand-in for Windows' logon functions (advapi32.dll, and CloseHandle of kernel32.dll), built
 * into the application folder as advapi32.dll and kernel32.dll, which Mono loads for
 * ImpersonateUserContext's DllImports. There are no Windows accounts here: LogonUser hands out a
 * token for any non-empty user name (a NewCredentials logon on Windows doesn't check the password
 * either), and impersonation changes nothing, as the share is a local folder. */
#include <errno.h>
#include <stdint.h>

#define ERROR_LOGON_FAILURE 1326
#define ERROR_INVALID_HANDLE 6

static intptr_t next_token = 0x100;

int LogonUser(const char *user, const char *domain, const char *password, int type, int provider, intptr_t *token)
{
    (void)domain; (void)password; (void)type; (void)provider;
    if (user == 0 || user[0] == 0) {
        errno = ERROR_LOGON_FAILURE;
        *token = 0;
        return 0;
    }
    *token = next_token++;
    return 1;
}

int ImpersonateLoggedOnUser(intptr_t token)
{
    if (token == 0) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    return 1;
}

int RevertToSelf(void)
{
    return 1;
}

int CloseHandle(intptr_t handle)
{
    return handle != 0;
}
