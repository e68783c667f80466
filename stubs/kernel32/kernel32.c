/* 替身（stand-in）：Mono 把 kernel32.dll 映射到自己的运行时，那里没有 _lopen。
 * 这里只实现 JxptDown 调用的两个函数，由 JxptDown.csproj 在非 Windows 下用 gcc 编为 libkernel32.so。
 * 与 Windows 一样接受反斜杠路径。 */
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

intptr_t _lopen(const char *lpPathName, int iReadWrite)
{
    char *path = strdup(lpPathName);
    for (char *c = path; *c; c++)
        if (*c == '\\')
            *c = '/';
    int fd = open(path, O_RDWR);
    free(path);
    return fd;
}

int CloseHandle(intptr_t hObject)
{
    return close((int)hObject) == 0;
}
