/*
 * Stand-in for the native "minilzo" plug-in: the compress and decompress entry points come
 * from Debian's liblzo2, linked in; these three are the ones liblzo2 has only as macros.
 */
#include <lzo/lzo1x.h>

int lzo1x_init(void)
{
    return lzo_init();
}

int lzo1x_mem_compress(void)
{
    return LZO1X_1_MEM_COMPRESS;
}

int lzo1x_mem_decompress(void)
{
    return LZO1X_MEM_DECOMPRESS;
}
