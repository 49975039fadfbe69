/*
 * Stand-in for the Windows message calls (User32.dll, user32, kernel32.dll) under Mono.
 * Built as libUser32.so with links libuser32.so and libkernel32.so. Each message goes to the
 * receiver that a client registered with SetMessageReceiver, and its result comes back;
 * with no receiver the message is written as one line on standard output.
 */
#include <stdint.h>
#include <stdio.h>

typedef intptr_t (*Receiver)(int32_t hWnd, int32_t msg, intptr_t wParam, intptr_t lParam);

/* COPYDATASTRUCT as the agent packs it (Pack=1). */
#pragma pack(push, 1)
typedef struct {
    intptr_t dwData;
    int32_t cbData;
    const uint16_t *lpData;
} CopyData;
#pragma pack(pop)

static Receiver receiver;

void SetMessageReceiver(Receiver r)
{
    receiver = r;
}

static const char *MessageName(int32_t msg)
{
    switch (msg) {
    case 0x004A: return "WM_COPYDATA";
    case 0x0400 + 2001: return "WM_S3UA_NOTIFY_FILE_REMOVED";
    case 0x0400 + 2002: return "WM_S3UA_NOTIFY_FILE_STATUS";
    case 0x0400 + 2003: return "WM_S3UA_NOTIFY_FILE_PROGRESS";
    case 0x0400 + 2004: return "WM_S3UA_NOTIFY_APP_REGISTERED";
    case 0x0400 + 2005: return "WM_S3UA_NOTIFY_FILE_BEGIN_UPDATE";
    case 0x0400 + 2006: return "WM_S3UA_NOTIFY_FILE_END_UPDATE";
    default: return "message";
    }
}

/* Writes UTF-16 text as UTF-8, line breaks as spaces. */
static void PrintText(const uint16_t *text, int32_t bytes)
{
    for (int32_t n = 0; text && n < bytes / 2 && text[n]; n++) {
        uint16_t c = text[n];
        if (c == '\n' || c == '\r') putchar(' ');
        else if (c < 0x80) putchar(c);
        else if (c < 0x800) { putchar(0xC0 | (c >> 6)); putchar(0x80 | (c & 0x3F)); }
        else { putchar(0xE0 | (c >> 12)); putchar(0x80 | ((c >> 6) & 0x3F)); putchar(0x80 | (c & 0x3F)); }
    }
}

int32_t PostMessage(int32_t hWnd, int32_t msg, int32_t wParam, int32_t lParam)
{
    if (receiver) return receiver(hWnd, msg, wParam, lParam) ? 1 : 0;
    printf("PostMessage hWnd=0x%X %s (0x%X) wParam=0x%X lParam=0x%X\n", hWnd, MessageName(msg), msg, wParam, lParam);
    fflush(stdout);
    return 1;
}

int32_t SendMessageTimeout(int32_t hWnd, int32_t msg, int32_t wParam, CopyData *lParam, uint32_t flags, uint32_t timeout, uintptr_t *result)
{
    (void)flags; (void)timeout;
    if (receiver) {
        *result = (uintptr_t)receiver(hWnd, msg, wParam, (intptr_t)lParam);
        return 1;
    }
    printf("SendMessageTimeout hWnd=0x%X %s", hWnd, MessageName(msg));
    if (msg == 0x004A) {
        printf(" %s: ", MessageName((int32_t)lParam->dwData));
        PrintText(lParam->lpData, lParam->cbData);
    }
    putchar('\n');
    fflush(stdout);
    *result = 0;
    return 1;
}

int32_t ChangeWindowMessageFilterEx(intptr_t hWnd, uint32_t msg, uint32_t action, uint32_t *changeInfo)
{
    (void)hWnd; (void)msg; (void)action;
    changeInfo[1] = 0; /* MessageFilterInfo.None */
    return 1;
}

int32_t MoveFileEx(const uint16_t *existing, const uint16_t *newName, int32_t flags)
{
    printf("MoveFileEx ");
    PrintText(existing, 1 << 20);
    printf(" -> ");
    if (newName) PrintText(newName, 1 << 20);
    else printf("(delete)");
    printf("%s\n", (flags & 4) ? " MOVEFILE_DELAY_UNTIL_REBOOT" : "");
    fflush(stdout);
    return 1;
}
