/*
 * Stand-in for the two Android asset-manager reads that StreamingAssetsReader imports from
 * "zstd": the APK's assets are the files under the folder named by UNITY_STREAMING_ASSETS.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static FILE *open_asset(const char *assetPath)
{
    const char *root = getenv("UNITY_STREAMING_ASSETS");
    char path[4096];
    if (root == NULL || assetPath == NULL)
        return NULL;
    if (snprintf(path, sizeof(path), "%s/%s", root, assetPath) >= (int)sizeof(path))
        return NULL;
    return fopen(path, "rb");
}

/* The asset's length in bytes, or -1 when it cannot be opened. */
int Android_GetAssetLength(const char *assetPath)
{
    FILE *f = open_asset(assetPath);
    long length;
    if (f == NULL)
        return -1;
    if (fseek(f, 0, SEEK_END) != 0 || (length = ftell(f)) < 0) {
        fclose(f);
        return -1;
    }
    fclose(f);
    return (int)length;
}

/* Reads up to length bytes from offset into buf + bufOffset; the count read, or -1. */
int Android_GetAssetStreamData(const char *assetPath, int offset, unsigned char *buf, int bufOffset, int length)
{
    FILE *f = open_asset(assetPath);
    size_t read;
    if (f == NULL || offset < 0 || length < 0)
        return -1;
    if (fseek(f, offset, SEEK_SET) != 0) {
        fclose(f);
        return -1;
    }
    read = fread(buf + bufOffset, 1, (size_t)length, f);
    fclose(f);
    return (int)read;
}
