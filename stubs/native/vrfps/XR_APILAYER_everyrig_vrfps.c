/* Stand-in for the VR frame-rate add-on's OpenXR API layer (vrfps/XR_APILAYER_everyrig_vrfps.dll), which the OpenXR
 * loader inside a running VR game loads: a host this machine lacks. Built under the layer's file name beside its
 * manifest (src/vrfps/XR_APILAYER_everyrig_vrfps.json), so the program finds the add-on's files (XrLayer.Bundled).
 * A plain pass-through layer: the loader's negotiation entry point, with instance creation and function look-ups
 * handed on to the next layer or the runtime. Counting the frames into the shared block that XrLayer.Read reads
 * ("EveryRigVrFps") is the real layer's work and is not done here. */
#include <stddef.h>
#include <stdint.h>
#include <string.h>

#define LAYER_NAME "XR_APILAYER_everyrig_vrfps"
enum { XR_SUCCESS = 0, XR_ERROR_INITIALIZATION_FAILED = -6 };
enum { LOADER_INFO = 1, API_LAYER_REQUEST = 2 };   /* the loader's struct types */

typedef int32_t XrResult;
typedef uint64_t XrVersion;
typedef struct XrInstance_T *XrInstance;
typedef void (*PFN_xrVoidFunction)(void);
typedef XrResult (*PFN_xrGetInstanceProcAddr)(XrInstance, const char *, PFN_xrVoidFunction *);
struct XrApiLayerCreateInfo;
typedef XrResult (*PFN_xrCreateApiLayerInstance)(const void *, const struct XrApiLayerCreateInfo *, XrInstance *);

typedef struct { int structType; uint32_t structVersion; size_t structSize;
    uint32_t minInterfaceVersion, maxInterfaceVersion; XrVersion minApiVersion, maxApiVersion; } XrNegotiateLoaderInfo;
typedef struct { int structType; uint32_t structVersion; size_t structSize; uint32_t layerInterfaceVersion;
    XrVersion layerApiVersion; PFN_xrGetInstanceProcAddr getInstanceProcAddr;
    PFN_xrCreateApiLayerInstance createApiLayerInstance; } XrNegotiateApiLayerRequest;
typedef struct XrApiLayerNextInfo { int structType; uint32_t structVersion; size_t structSize; char layerName[256];
    PFN_xrGetInstanceProcAddr nextGetInstanceProcAddr; PFN_xrCreateApiLayerInstance nextCreateApiLayerInstance;
    struct XrApiLayerNextInfo *next; } XrApiLayerNextInfo;
typedef struct XrApiLayerCreateInfo { int structType; uint32_t structVersion; size_t structSize; void *loaderInstance;
    char settings_file_location[512]; XrApiLayerNextInfo *nextInfo; } XrApiLayerCreateInfo;

static PFN_xrGetInstanceProcAddr next_get_proc;

static XrResult get_proc(XrInstance instance, const char *name, PFN_xrVoidFunction *function)
{
    return next_get_proc ? next_get_proc(instance, name, function) : XR_ERROR_INITIALIZATION_FAILED;
}

static XrResult create_instance(const void *info, const XrApiLayerCreateInfo *layer, XrInstance *instance)
{
    XrApiLayerCreateInfo down;
    if (!layer || !layer->nextInfo || strcmp(layer->nextInfo->layerName, LAYER_NAME) != 0) return XR_ERROR_INITIALIZATION_FAILED;
    next_get_proc = layer->nextInfo->nextGetInstanceProcAddr;
    down = *layer;
    down.nextInfo = layer->nextInfo->next;
    return layer->nextInfo->nextCreateApiLayerInstance(info, &down, instance);
}

/* Interface version 1, OpenXR 1.0. */
XrResult xrNegotiateLoaderApiLayerInterface(const XrNegotiateLoaderInfo *loader, const char *layerName,
                                            XrNegotiateApiLayerRequest *request)
{
    if (!loader || !request || loader->structType != LOADER_INFO || request->structType != API_LAYER_REQUEST
        || loader->minInterfaceVersion > 1 || loader->maxInterfaceVersion < 1 || !layerName || strcmp(layerName, LAYER_NAME) != 0)
        return XR_ERROR_INITIALIZATION_FAILED;
    request->layerInterfaceVersion = 1;
    request->layerApiVersion = (XrVersion)1 << 48;
    request->getInstanceProcAddr = get_proc;
    request->createApiLayerInstance = create_instance;
    return XR_SUCCESS;
}
