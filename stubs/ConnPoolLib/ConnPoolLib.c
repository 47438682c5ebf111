/* Stand-in for ConnPoolLib.dll, the native connection pool: a bridge that hands each call to the
 * managed pool stand-in ConnPool.dll lying beside this library, through mono's embedding API (the
 * mono executable exports it), so that the pool keeps its state in the process as the native one does. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <libgen.h>
#include <limits.h>
#include <stdio.h>
#include <string.h>

typedef struct _MonoDomain MonoDomain;
typedef struct _MonoAssembly MonoAssembly;
typedef struct _MonoImage MonoImage;
typedef struct _MonoClass MonoClass;
typedef struct _MonoMethod MonoMethod;
typedef struct _MonoObject MonoObject;

extern MonoDomain *mono_domain_get(void);
extern MonoAssembly *mono_domain_assembly_open(MonoDomain *domain, const char *name);
extern MonoImage *mono_assembly_get_image(MonoAssembly *assembly);
extern MonoClass *mono_class_from_name(MonoImage *image, const char *name_space, const char *name);
extern MonoMethod *mono_class_get_method_from_name(MonoClass *klass, const char *name, int param_count);
extern MonoObject *mono_runtime_invoke(MonoMethod *method, void *obj, void **params, MonoObject **exc);
extern void *mono_object_unbox(MonoObject *obj);

static MonoClass *FPoolClass = NULL;

static MonoClass *PoolClass(void)
{
    Dl_info tmpInfo;
    char tmpDir[PATH_MAX];
    char tmpPath[PATH_MAX];
    MonoAssembly *tmpAssembly;
    if (FPoolClass != NULL || !dladdr((void *)PoolClass, &tmpInfo))
        return FPoolClass;
    snprintf(tmpDir, sizeof(tmpDir), "%s", tmpInfo.dli_fname);
    snprintf(tmpPath, sizeof(tmpPath), "%s/ConnPool.dll", dirname(tmpDir));
    tmpAssembly = mono_domain_assembly_open(mono_domain_get(), tmpPath);
    if (tmpAssembly == NULL)
    {
        fprintf(stderr, "ConnPoolLib: cannot open %s\n", tmpPath);
        return NULL;
    }
    FPoolClass = mono_class_from_name(mono_assembly_get_image(tmpAssembly), "ConnPoolLib", "ConnPool");
    return FPoolClass;
}

static int CallPool(const char *aMethod, int aValue)
{
    MonoClass *tmpClass = PoolClass();
    MonoObject *tmpException = NULL;
    MonoObject *tmpResult;
    void *tmpArgs[1];
    if (tmpClass == NULL)
        return 0;
    tmpArgs[0] = &aValue;
    tmpResult = mono_runtime_invoke(mono_class_get_method_from_name(tmpClass, aMethod, 1), NULL, tmpArgs, &tmpException);
    if (tmpException != NULL || tmpResult == NULL)
        return 0;
    return *(int *)mono_object_unbox(tmpResult);
}

int Execute(int aFileNumber)
{
    return CallPool("Execute", aFileNumber);
}

void SetMainHandle(int aHandle)
{
    CallPool("SetMainHandle", aHandle);
}
