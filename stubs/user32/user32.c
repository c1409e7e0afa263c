/*
 * Stand-in for Windows' user32 touch injection (Windows itself is not rebuilt here).
 * It exports InitializeTouchInjection and InjectTouchInput with Windows' struct layout and
 * appends each injected contact as a line "pointerId x y flags" to touch-injection.log in the
 * working folder. The tests' build compiles it with cc as libuser32.dll.so, a name that .NET
 * probes for "user32.dll".
 */
#include <stdint.h>
#include <stdio.h>

typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t left, top, right, bottom; } RECT;

typedef struct {
    uint32_t pointerType, pointerId, frameId, pointerFlags;
    void *sourceDevice, *hwndTarget;
    POINT ptPixelLocation, ptHimetricLocation, ptPixelLocationRaw, ptHimetricLocationRaw;
    uint32_t dwTime, historyCount;
    int32_t InputData;
    uint32_t dwKeyStates;
    uint64_t PerformanceCount;
    int32_t ButtonChangeType;
} POINTER_INFO;

typedef struct {
    POINTER_INFO pointerInfo;
    uint32_t touchFlags, touchMask;
    RECT rcContact, rcContactRaw;
    uint32_t orientation, pressure;
} POINTER_TOUCH_INFO;

static uint32_t max_contacts;

int InitializeTouchInjection(uint32_t maxCount, uint32_t dwMode)
{
    (void)dwMode;
    if (maxCount == 0 || maxCount > 256) return 0;
    max_contacts = maxCount;
    return 1;
}

int InjectTouchInput(uint32_t count, const POINTER_TOUCH_INFO *contacts)
{
    if (max_contacts == 0 || count == 0 || count > max_contacts) return 0;
    FILE *log = fopen("touch-injection.log", "a");
    if (!log) return 0;
    for (uint32_t i = 0; i < count; i++) {
        const POINTER_INFO *p = &contacts[i].pointerInfo;
        fprintf(log, "%u %d %d 0x%x\n", p->pointerId, p->ptPixelLocation.x, p->ptPixelLocation.y, p->pointerFlags);
    }
    fclose(log);
    return 1;
}
