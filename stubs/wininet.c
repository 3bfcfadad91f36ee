/*
 * Stand-in for Windows' wininet.dll, which does not exist off Windows. It holds only the one
 * function the library calls, InternetSetCookie: it prints each call on standard error and
 * returns TRUE. Built with gcc into libwininet.so beside the library, where Mono finds it for
 * "wininet.dll". Mono passes the strings as UTF-8.
 */
#include <stdio.h>

int InternetSetCookie(const char *url, const char *name, const char *data)
{
    fprintf(stderr, "InternetSetCookie %s %s=%s\n", url ? url : "", name ? name : "", data ? data : "");
    fflush(stderr);
    return 1;
}
