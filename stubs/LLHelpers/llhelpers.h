/* Stand-in for the product's native helper library LLHelpers.dll (built as LLHelpers.dll.so). Shared declarations. */
#ifndef LLHELPERS_H
#define LLHELPERS_H

#include <stdint.h>
#include <uchar.h>

#define LLH_EXPORT __attribute__((visibility("default")))
#define INVALID_HANDLE ((void *)(intptr_t)-1)

/* UTF-16 string from .NET (CharSet.Unicode) to a malloc'ed UTF-8 string. */
char *llh_utf16_to_utf8(const char16_t *text);

#endif
