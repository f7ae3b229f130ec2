/*
 * Stand-in for three Windows libraries that the service calls, built into one .so and mapped by
 * <dllmap> in App.config:
 * - ServerNetworkInterface.dll (shell icons and thumbnails): a bitmap filled with a colour taken
 *   from a hash of the file type (icons) or of the path (thumbnails of image files).
 * - gdi32 GetObject/DeleteObject for those bitmaps, laid out as the Win32 BITMAP.
 * - wininet InternetGetConnectedState: LAN when a non-loopback interface is up.
 */
#include <ctype.h>
#include <ifaddrs.h>
#include <net/if.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>

typedef struct {
    int bmType, bmWidth, bmHeight, bmWidthBytes;
    unsigned short bmPlanes, bmBitsPixel;
    void *bmBits;
} BITMAP;

typedef struct {
    int width, height;
} IconHelperObject;

static unsigned int hash(const char *text)
{
    unsigned int h = 2166136261u;
    for (; *text; text++)
        h = (h ^ (unsigned char)tolower((unsigned char)*text)) * 16777619u;
    return h;
}

static BITMAP *make_bitmap(IconHelperObject *obj, unsigned int colour)
{
    size_t count = (size_t)obj->width * obj->height;
    BITMAP *bm = malloc(sizeof(BITMAP) + count * 4);
    unsigned int *pixels = (unsigned int *)(bm + 1);
    bm->bmType = 0;
    bm->bmWidth = obj->width;
    bm->bmHeight = obj->height;
    bm->bmWidthBytes = obj->width * 4;
    bm->bmPlanes = 1;
    bm->bmBitsPixel = 32;
    bm->bmBits = pixels;
    for (size_t i = 0; i < count; i++)
        pixels[i] = 0xFF000000u | (colour & 0xFFFFFFu);
    return bm;
}

/* The name arrives as UTF-8 bytes without a terminating zero. */
static char *copy_name(const char *name, int length)
{
    char *path = malloc(length + 1);
    memcpy(path, name, length);
    path[length] = 0;
    return path;
}

static const char *extension(const char *path)
{
    const char *dot = strrchr(path, '.');
    const char *slash = strrchr(path, '/');
    return (dot && (!slash || dot > slash)) ? dot : "";
}

void *CreateIconHelperObject(int width, int height)
{
    IconHelperObject *obj = malloc(sizeof(IconHelperObject));
    obj->width = width;
    obj->height = height;
    return obj;
}

void DestroyIconHelper(void *obj)
{
    free(obj);
}

void *GetIcon(void *obj, const char *name, int length)
{
    char *path = copy_name(name, length);
    struct stat st;
    void *bm = NULL;
    if (stat(path, &st) == 0)
        bm = make_bitmap(obj, hash(S_ISDIR(st.st_mode) ? "folder" : extension(path)));
    free(path);
    return bm;
}

void *GetThumbnail(void *obj, const char *name, int length)
{
    static const char *images[] = { ".jpg", ".jpeg", ".png", ".bmp", ".gif" };
    char *path = copy_name(name, length);
    struct stat st;
    void *bm = NULL;
    if (stat(path, &st) == 0 && S_ISREG(st.st_mode)) {
        for (int i = 0; i < 5; i++)
            if (strcasecmp(extension(path), images[i]) == 0)
                bm = make_bitmap(obj, hash(path));
    }
    free(path);
    return bm;
}

int GetObject(void *handle, int size, void *object)
{
    int length = size < (int)sizeof(BITMAP) ? size : (int)sizeof(BITMAP);
    memcpy(object, handle, length);
    return length;
}

int DeleteObject(void *handle)
{
    free(handle);
    return 1;
}

int InternetGetConnectedState(int *flags, int reserved)
{
    struct ifaddrs *list, *item;
    int connected = 0;
    if (getifaddrs(&list) == 0) {
        for (item = list; item; item = item->ifa_next)
            if ((item->ifa_flags & IFF_UP) && !(item->ifa_flags & IFF_LOOPBACK))
                connected = 1;
        freeifaddrs(list);
    }
    *flags = connected ? 2 : 0; /* INTERNET_CONNECTION_LAN */
    return connected;
}
