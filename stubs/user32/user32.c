/*
 * user32.c - native stand-in for Windows' user32.dll under Mono on Linux/X11.
 *
 * Mono has no user32.dll, so [DllImport("user32.dll")] ends the program with an
 * EntryPointNotFoundException. Built as libuser32.so and placed beside the exe, this
 * library is found instead. It implements only the calls the program makes:
 *
 *   SendMessage(W)      - SearchBox's EM_SETCUEBANNER; nothing to do under Mono, returns 0.
 *                         (Mono looks up "SendMessageW" for CharSet.Unicode.)
 *   BeginPaint/EndPaint - ModernComboBox's WM_PAINT. Under Mono a Control's Handle is its
 *                         X window id. BeginPaint returns a libgdiplus GpGraphics* on that
 *                         window as the HDC (libgdiplus's GdipCreateFromHDC takes an HDC to
 *                         be a GpGraphics*, so Graphics.FromHdc(hdc) works on it), and marks
 *                         the window painted in Mono's WinForms, as the real BeginPaint
 *                         validates the update region: otherwise Mono sends WM_PAINT again
 *                         at once, forever, and timers and input starve. EndPaint deletes the
 *                         GpGraphics and flushes the drawing to the X server.
 *
 * Build: gcc -shared -fPIC -O2 -o libuser32.so user32.c -lX11 -lgdiplus
 */
#include <stdint.h>
#include <string.h>
#include <X11/Xlib.h>

/* From libgdiplus (no public header is installed); GpStatus 0 is Ok. */
int GdipCreateFromXDrawable_linux(Drawable d, Display *dpy, void **graphics);
int GdipDeleteGraphics(void *graphics);

/* Mono's embedding API, exported by the mono executable. Weak, so a missing one is NULL. */
void *mono_image_loaded(const char *name) __attribute__((weak));
void *mono_class_from_name(void *image, const char *name_space, const char *name) __attribute__((weak));
void *mono_class_get_method_from_name(void *klass, const char *name, int param_count) __attribute__((weak));
void *mono_class_get_field_from_name(void *klass, const char *name) __attribute__((weak));
void *mono_runtime_invoke(void *method, void *obj, void **params, void **exc) __attribute__((weak));
void mono_field_set_value(void *obj, void *field, void *value) __attribute__((weak));

/* Layout of Win32 PAINTSTRUCT, as the C# side marshals it. */
typedef struct {
    void *hdc;
    int fErase;
    int left, top, right, bottom;   /* rcPaint */
    int fRestore, fIncUpdate;
    unsigned char rgbReserved[32];
} PAINTSTRUCT;

/* Opened once, on first use, and kept for the life of the process. */
static Display *display;

intptr_t SendMessageW(void *hwnd, unsigned int msg, intptr_t wParam, intptr_t lParam)
{
    (void)hwnd; (void)msg; (void)wParam; (void)lParam;
    return 0;
}

intptr_t SendMessage(void *hwnd, unsigned int msg, intptr_t wParam, intptr_t lParam)
{
    return SendMessageW(hwnd, msg, wParam, lParam);
}

/*
 * Does for the window what Mono's own paint start does for a client paint:
 * Hwnd.ObjectFromHandle(hwnd).expose_pending = false; and .ClearInvalidArea().
 */
static void validate_window(void *hwnd)
{
    static void *from_handle, *clear_invalid, *expose_pending;
    void *exc = NULL, *args[1] = { &hwnd }, *window;
    unsigned char no = 0;

    if (!from_handle) {
        void *image, *klass;
        if (!mono_image_loaded || !mono_class_from_name || !mono_class_get_method_from_name ||
            !mono_class_get_field_from_name || !mono_runtime_invoke || !mono_field_set_value)
            return;
        if (!(image = mono_image_loaded("System.Windows.Forms")) ||
            !(klass = mono_class_from_name(image, "System.Windows.Forms", "Hwnd")))
            return;
        clear_invalid = mono_class_get_method_from_name(klass, "ClearInvalidArea", 0);
        expose_pending = mono_class_get_field_from_name(klass, "expose_pending");
        if (!clear_invalid || !expose_pending)
            return;
        from_handle = mono_class_get_method_from_name(klass, "ObjectFromHandle", 1);
        if (!from_handle)
            return;
    }
    window = mono_runtime_invoke(from_handle, NULL, args, &exc);
    if (exc || !window)
        return;
    mono_field_set_value(window, expose_pending, &no);
    mono_runtime_invoke(clear_invalid, window, NULL, &exc);
}

void *BeginPaint(void *hwnd, PAINTSTRUCT *ps)
{
    XWindowAttributes attributes;
    void *graphics = NULL;

    memset(ps, 0, sizeof *ps);
    validate_window(hwnd);
    if (!display && !(display = XOpenDisplay(NULL)))
        return NULL;
    if (XGetWindowAttributes(display, (Window)(uintptr_t)hwnd, &attributes)) {
        ps->right = attributes.width;
        ps->bottom = attributes.height;
    }
    if (GdipCreateFromXDrawable_linux((Drawable)(uintptr_t)hwnd, display, &graphics) != 0)
        graphics = NULL;
    ps->hdc = graphics;
    return graphics;
}

int EndPaint(void *hwnd, const PAINTSTRUCT *ps)
{
    (void)hwnd;
    if (ps && ps->hdc)
        GdipDeleteGraphics(ps->hdc);
    if (display)
        XFlush(display);
    return 1;
}
