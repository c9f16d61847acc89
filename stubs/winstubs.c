/* Stand-in for the two Windows entry points that LogiOn calls through P/Invoke, built into
 * libwinstubs.so beside LogiOn.exe and mapped by App.config's dllmap under Mono:
 * kernel32 GetCurrentPackageFullName (this build is never packaged) and user32 SendMessageW
 * (handed to Mono's own window procedure, System.Windows.Forms.XplatUI.SendMessage). */
#include <stdint.h>
#include <mono/metadata/appdomain.h>
#include <mono/metadata/assembly.h>
#include <mono/metadata/class.h>
#include <mono/metadata/image.h>
#include <mono/metadata/object.h>
#include <mono/metadata/threads.h>

#define APPMODEL_ERROR_NO_PACKAGE 15700

int GetCurrentPackageFullName(uint32_t *length, void *name)
{
    (void)name;
    if (length) *length = 0;
    return APPMODEL_ERROR_NO_PACKAGE;
}

intptr_t SendMessageW(intptr_t window, int message, intptr_t wparam, intptr_t lparam)
{
    static MonoMethod *send;
    mono_thread_attach(mono_get_root_domain());
    if (!send)
    {
        MonoImage *image = mono_image_loaded("System.Windows.Forms");
        MonoClass *xplat = image ? mono_class_from_name(image, "System.Windows.Forms", "XplatUI") : NULL;
        send = xplat ? mono_class_get_method_from_name(xplat, "SendMessage", 4) : NULL;
        if (!send) return 0;
    }
    void *args[] = { &window, &message, &wparam, &lparam };
    MonoObject *error = NULL;
    MonoObject *result = mono_runtime_invoke(send, NULL, args, &error);
    if (error || !result) return 0;
    return *(intptr_t *)mono_object_unbox(result);
}
