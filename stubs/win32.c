/* Stand-in for user32.dll and rpcrt4.dll, which only Windows has: Directory.Build.targets builds
   it into libuser32.so and librpcrt4.so beside Installer.exe, where Mono finds them. */
#include <stdio.h>

int SetProcessDPIAware(void)
{
    return 1;
}

/* Fills a random version-4 UUID and returns RPC_S_OK. */
int UuidCreate(unsigned char *uuid)
{
    FILE *urandom = fopen("/dev/urandom", "rb");
    fread(uuid, 1, 16, urandom);
    fclose(urandom);
    uuid[7] = (uuid[7] & 0x0f) | 0x40; /* version, in Data3's high byte (stored little-endian) */
    uuid[8] = (uuid[8] & 0x3f) | 0x80; /* variant */
    return 0;
}
