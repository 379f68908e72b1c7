/* Stand-in for Windows' advapi32/kernel32 logon functions (LogonUser,
 * DuplicateToken, RevertToSelf, CloseHandle), which Security calls through
 * P/Invoke and which Linux does not have. It checks a logon against this
 * machine's accounts and shadow(5) file; a token is the user's uid, which is
 * what Mono's WindowsIdentity takes on Linux. Built as libadvapi32.so by
 * stubs.targets and mapped by Security.dll.config. */
#define _GNU_SOURCE
#include <crypt.h>
#include <errno.h>
#include <iconv.h>
#include <pwd.h>
#include <shadow.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

#define ERROR_LOGON_FAILURE 1326

/* Converts a UTF-16 string from the caller to UTF-8; "" for null. */
static void to_utf8(const uint16_t *text, char *out, size_t size)
{
    size_t length = 0;
    out[0] = '\0';
    if (text == NULL)
        return;
    while (text[length] != 0)
        length++;
    char *in = (char *)text;
    size_t in_left = length * 2, out_left = size - 1;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    iconv(cd, &in, &in_left, &out, &out_left);
    iconv_close(cd);
    *out = '\0';
}

static int password_matches(const char *user, const char *password)
{
    const char *path = getenv("SECURITY_SHADOW");
    FILE *file = fopen(path != NULL ? path : "/etc/shadow", "r");
    struct spwd *entry;
    int matches = 0;
    if (file == NULL)
        return 0;
    while ((entry = fgetspent(file)) != NULL) {
        if (strcmp(entry->sp_namp, user) == 0) {
            const char *hash = crypt(password, entry->sp_pwdp);
            matches = hash != NULL && strcmp(hash, entry->sp_pwdp) == 0;
            break;
        }
    }
    fclose(file);
    return matches;
}

int LogonUser(const uint16_t *user, const uint16_t *domain, const uint16_t *password,
              int type, int provider, intptr_t *token)
{
    char user8[256], domain8[256], password8[256], host[256] = "";
    struct passwd *account;
    to_utf8(user, user8, sizeof user8);
    to_utf8(domain, domain8, sizeof domain8);
    to_utf8(password, password8, sizeof password8);
    gethostname(host, sizeof host - 1);

    int domain_ok = domain8[0] == '\0' || strcmp(domain8, ".") == 0
                    || strcasecmp(domain8, host) == 0;
    account = domain_ok ? getpwnam(user8) : NULL;
    if (account == NULL || !password_matches(user8, password8)) {
        errno = ERROR_LOGON_FAILURE;
        return 0;
    }
    *token = account->pw_uid;
    return 1;
}

int DuplicateToken(intptr_t token, int level, intptr_t *new_token)
{
    *new_token = token;
    return 1;
}

int RevertToSelf(void)
{
    return seteuid(getuid()) == 0;
}

int CloseHandle(intptr_t handle)
{
    return 1;
}
