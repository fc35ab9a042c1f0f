/*
 * Stands in for a native ("stdc") browser plugin on Windows: exports the plugin functions that
 * UIRobotCore's PluginSTDCModule calls (the window handle, then BSTRs, BOOLs and ints; a BSTR
 * back) and forwards each, by name, to the managed dispatcher that Browser.WebPlugin registers
 * (webplugin_register). On x86-64 stdcall and cdecl are one convention. Every argument is
 * pointer-sized, so each export takes five and hands them on as an array; the dispatcher reads
 * as many as the function has. Without a registration an export answers NULL.
 */
#include <stdint.h>

typedef intptr_t (*dispatcher)(const char *name, const intptr_t *args);

static dispatcher dispatch;

__attribute__((visibility("default"))) void webplugin_register(dispatcher d)
{
    dispatch = d;
}

#define EXPORT(name) \
    __attribute__((visibility("default"))) intptr_t name(intptr_t a0, intptr_t a1, intptr_t a2, \
        intptr_t a3, intptr_t a4) \
    { \
        intptr_t args[5] = { a0, a1, a2, a3, a4 }; \
        return dispatch ? dispatch(#name, args) : 0; \
    }

EXPORT(ElementCacheIdFromSelector)
EXPORT(ElementCacheIdFromPoint)
EXPORT(GetRectangleFromElem)
EXPORT(ScrollIntoView)
EXPORT(ClickElement)
EXPORT(SetElementFocus)
EXPORT(SetElementValue)
EXPORT(GetElementValue)
EXPORT(GetElementTextInfo)
EXPORT(GetElementSelector)
EXPORT(GetElementChildren)
EXPORT(GetElementParentId)
EXPORT(GetElementChecked)
EXPORT(SetElementChecked)
EXPORT(GetElementSelectedItems)
EXPORT(SetElementSelectedItems)
EXPORT(GetElementAttribute)
EXPORT(SetElementAttribute)
EXPORT(GetElementCss)
EXPORT(OnExtractDataByPattern)
