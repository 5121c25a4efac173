/* Stand-in for the two user32.dll calls that NativeHelper imports, built as libuser32.so
 * for Linux, which has no window messages. RegisterWindowMessageW gives one id per name,
 * ignoring case, counting from 0xC000 as Windows does (ids are kept per process here).
 * SendNotifyMessageW has no windows to reach: it writes the message id to standard error
 * and returns true. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <wctype.h>

#define MAX_NAMES 256

static uint16_t *names[MAX_NAMES];
static int count;
static pthread_mutex_t names_lock = PTHREAD_MUTEX_INITIALIZER;

static int same_name(const uint16_t *a, const uint16_t *b)
{
    for (; *a && *b; a++, b++)
        if (towlower(*a) != towlower(*b))
            return 0;
    return *a == *b;
}

int RegisterWindowMessageW(const uint16_t *name)
{
    int i, length, id = 0;
    if (name == NULL || *name == 0)
        return 0;
    pthread_mutex_lock(&names_lock);
    for (i = 0; i < count && !same_name(names[i], name); i++)
        ;
    if (i == count && count < MAX_NAMES) {
        for (length = 0; name[length]; length++)
            ;
        names[i] = calloc(length + 1, sizeof(uint16_t));
        if (names[i] != NULL) {
            for (length = 0; name[length]; length++)
                names[i][length] = name[length];
            count++;
        }
    }
    if (i < count)
        id = 0xC000 + i;
    pthread_mutex_unlock(&names_lock);
    return id;
}

int SendNotifyMessageW(void *window, unsigned int message, intptr_t wparam, intptr_t lparam)
{
    fprintf(stderr, "SendNotifyMessage: window %p, message 0x%X\n", window, message);
    return 1;
}
