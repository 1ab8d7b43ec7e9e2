/*
 * Stand-in for the two user32 calls that Win32APIs.cs declares, built as libuser32.so, which Mono
 * loads for "user32.dll". There are no windows here: the "main Remind-Me window" is the reminder
 * host stand-in (stubs/ReminderHost), which listens on 127.0.0.1 at the port it puts into the
 * environment variable RMG_HOST_PORT when it launches the program. Each call is one line over TCP,
 * answered by one line holding the result.
 */
#include <arpa/inet.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

/* Sends one request line to the host and returns its numeric answer, or 0 when it can't be reached. */
static intptr_t ask_host(const char *request)
{
    const char *port = getenv("RMG_HOST_PORT");
    if (port == NULL)
        return 0;
    int fd = socket(AF_INET, SOCK_STREAM, 0);
    if (fd < 0)
        return 0;
    struct sockaddr_in addr;
    memset(&addr, 0, sizeof(addr));
    addr.sin_family = AF_INET;
    addr.sin_port = htons((uint16_t)atoi(port));
    addr.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    intptr_t result = 0;
    if (connect(fd, (struct sockaddr *)&addr, sizeof(addr)) == 0 &&
        write(fd, request, strlen(request)) == (ssize_t)strlen(request))
    {
        char answer[64];
        size_t got = 0;
        ssize_t n;
        /* The host answers only once it has written its response file. */
        while (got < sizeof(answer) - 1 && (n = read(fd, answer + got, sizeof(answer) - 1 - got)) > 0)
            got += (size_t)n;
        answer[got] = '\0';
        result = (intptr_t)strtoll(answer, NULL, 10);
    }
    close(fd);
    return result;
}

void *FindWindow(const char *lpClassName, const char *lpWindowName)
{
    char request[512];
    snprintf(request, sizeof(request), "FIND %s\n", lpClassName ? lpClassName : "");
    return (void *)ask_host(request);
}

intptr_t SendMessage(void *hWnd, unsigned int Msg, intptr_t wParam, intptr_t lParam)
{
    char request[128];
    snprintf(request, sizeof(request), "SEND %ld %u %ld %ld\n", (long)(intptr_t)hWnd, Msg, (long)wParam, (long)lParam);
    return ask_host(request);
}
