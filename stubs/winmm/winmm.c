/* Stand-in for the Windows audio device library winmm.dll: it keeps one wave-out volume, so that
   the plug-in can mute and restore it under Mono, where it is found as libwinmm.so. */
#include <stdint.h>

static uint32_t volume = 0xFFFFFFFF;

int waveOutGetVolume(void *device, uint32_t *level)
{
    *level = volume;
    return 0;
}

int waveOutSetVolume(void *device, uint32_t level)
{
    volume = level;
    return 0;
}
