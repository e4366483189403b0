/*
 * Stand-in for the user32.dll calls of ImageReceiverWindow and of the vqdde32.dll stand-in:
 * PostMessage, SendMessage and ChangeWindowMessageFilterEx. Messages go into Mono's own
 * WinForms queue through System.Windows.Forms.XplatUI, called with the Mono embedding API that
 * the mono binary exports. Mono maps user32.dll to this library through the Makefile's config.
 */
#include <stddef.h>
#include <stdint.h>

typedef struct _MonoDomain MonoDomain;
typedef struct _MonoImage MonoImage;
typedef struct _MonoClass MonoClass;
typedef struct _MonoMethod MonoMethod;
typedef struct _MonoObject MonoObject;

extern MonoDomain *mono_get_root_domain(void);
extern MonoDomain *mono_domain_get(void);
extern void *mono_thread_attach(MonoDomain *domain);
extern MonoImage *mono_image_loaded(const char *name);
extern MonoClass *mono_class_from_name(MonoImage *image, const char *name_space, const char *name);
extern MonoMethod *mono_class_get_method_from_name(MonoClass *klass, const char *name, int param_count);
extern MonoObject *mono_runtime_invoke(MonoMethod *method, void *obj, void **params, MonoObject **exc);
extern void *mono_object_unbox(MonoObject *obj);

/* Calls XplatUI.<name>(IntPtr hWnd, Msg msg, IntPtr wParam, IntPtr lParam); NULL on failure. */
static MonoObject *invoke_xplatui(const char *name, void *hwnd, int msg, void *wparam, void *lparam)
{
    MonoImage *image;
    MonoClass *klass;
    MonoMethod *method;
    MonoObject *exc = NULL;
    MonoObject *result;
    void *args[4];

    /* A thread that runs managed code stays in its own AppDomain (a test host may use several);
       only a thread that Mono does not know yet is attached, to the root domain. */
    if (mono_domain_get() == NULL)
        mono_thread_attach(mono_get_root_domain());
    image = mono_image_loaded("System.Windows.Forms");
    if (image == NULL)
        return NULL;
    klass = mono_class_from_name(image, "System.Windows.Forms", "XplatUI");
    if (klass == NULL)
        return NULL;
    method = mono_class_get_method_from_name(klass, name, 4);
    if (method == NULL)
        return NULL;
    args[0] = &hwnd;
    args[1] = &msg;
    args[2] = &wparam;
    args[3] = &lparam;
    result = mono_runtime_invoke(method, NULL, args, &exc);
    return exc != NULL ? NULL : result;
}

/*
 * WM_CLOSE is what ImageReceiverWindow posts to end its window thread's loop. Mono's
 * Application.ExitThread, which its WndProc then calls, posts the quit to the thread that first
 * used WinForms instead, which would end the tray's loop, so the quit goes to the window's own
 * thread here, as Windows would do it.
 */
#define WM_CLOSE 0x0010
#define WM_QUIT 0x0012

int PostMessage(void *hwnd, int msg, void *wparam, void *lparam)
{
    MonoObject *result = invoke_xplatui("PostMessage", hwnd, msg == WM_CLOSE ? WM_QUIT : msg, wparam, lparam);
    return result != NULL && *(unsigned char *)mono_object_unbox(result) != 0;
}

/*
 * Mono hands a message for a window of another thread to that thread's queue and returns at
 * once, so the caller must keep lParam's memory until the window has read it.
 */
intptr_t SendMessage(void *hwnd, int msg, void *wparam, void *lparam)
{
    MonoObject *result = invoke_xplatui("SendMessage", hwnd, msg, wparam, lparam);
    return result == NULL ? 0 : *(intptr_t *)mono_object_unbox(result);
}

int ChangeWindowMessageFilterEx(void *hwnd, unsigned int message, unsigned int action, void *change_info)
{
    (void)hwnd;
    (void)message;
    (void)action;
    (void)change_info;
    return 1;
}
