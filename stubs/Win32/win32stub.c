/*
 * Stand-in for Windows' user32.dll, kernel32.dll, gdi32.dll and oleacc.dll, and for the host's
 * BotScript.dll, under Mono on Linux: exports each function that UIRobotCore's P/Invoke classes
 * declare and forwards it to the managed implementation that Win32Stub.Desktop.Install registers
 * (win32stub_register). Every argument of these functions is of the integer or pointer class (a
 * POINT by value fits one register), so each export takes twelve pointer-sized integers and hands
 * them on as an array; the return value comes back the same way. Without a registration an export
 * answers 0. FreeLibrary stays here, so that finalizers may call it while the process ends.
 */
#include <dlfcn.h>
#include <stdint.h>
#include <string.h>

/* The module handle that LoadLibrary answers for IEPort.dll and IEPort_x64.dll. */
#define IEPORT_MODULE ((void *)0x1E90)

typedef intptr_t (*implementation)(const intptr_t *args);

#define EXPORTS(X) \
    X(GetDesktopWindow) X(FindWindowEx) X(GetWindow) X(GetParent) X(GetAncestor) X(IsChild) \
    X(IsWindow) X(IsWindowVisible) X(IsIconic) X(IsZoomed) X(ShowWindow) X(GetWindowText) \
    X(GetClassName) X(GetDlgCtrlID) X(GetWindowLongPtr) X(GetWindowRect) X(GetClientRect) X(ScreenToClient) \
    X(SetWindowPos) X(GetForegroundWindow) X(SetActiveWindow) X(WindowFromPhysicalPoint) \
    X(GetWindowThreadProcessId) X(GetGUIThreadInfo) X(SendMessageTimeout) X(PostMessage) \
    X(AttachThreadInput) X(SendInput) X(mouse_event) X(GetKeyboardState) X(SetKeyboardState) \
    X(GetKeyState) X(MapVirtualKey) X(VkKeyScan) X(GetCursorPos) X(GetCursorInfo) \
    X(GetWindowDC) X(ReleaseDC) \
    X(GetCurrentThreadId) X(OpenProcess) X(QueryFullProcessImageName) X(CloseHandle) \
    X(LoadLibrary) X(GetProcAddress) \
    X(BitBlt) X(CreateCompatibleDC) X(CreateCompatibleBitmap) X(SelectObject) X(DeleteDC) \
    X(DeleteObject) \
    X(AccessibleObjectFromWindow) X(WindowFromAccessibleObject) X(AccessibleObjectFromPoint) \
    X(IsStop)

#define EXPORT(name) \
    static implementation impl_##name; \
    __attribute__((visibility("default"))) intptr_t name(intptr_t a0, intptr_t a1, intptr_t a2, \
        intptr_t a3, intptr_t a4, intptr_t a5, intptr_t a6, intptr_t a7, intptr_t a8, intptr_t a9, \
        intptr_t a10, intptr_t a11) \
    { \
        intptr_t args[12] = { a0, a1, a2, a3, a4, a5, a6, a7, a8, a9, a10, a11 }; \
        return impl_##name ? impl_##name(args) : 0; \
    }

EXPORTS(EXPORT)

/* Registers the managed implementation of one export; answers 0 for a name that is not one. */
__attribute__((visibility("default"))) int win32stub_register(const char *name, implementation impl)
{
#define REGISTER(n) if (strcmp(name, #n) == 0) { impl_##n = impl; return 1; }
    EXPORTS(REGISTER)
    return 0;
}

__attribute__((visibility("default"))) int FreeLibrary(void *module)
{
    return module == IEPORT_MODULE || dlclose(module) == 0;
}
