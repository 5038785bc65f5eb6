/* Stand-in for the Windows kernel32 job-object functions that PortalSshProcess (src/GymServer.14.cs)
 * P/Invokes, so they resolve under Mono on Linux; BraranixTime.exe.config maps kernel32.dll to this
 * library. Build: gcc -shared -fPIC -o libkernel32.so kernel32.c
 * A job here only holds the limits it was given and the process assigned to it. There are no
 * Windows jobs, so closing one ends no process: PortalSshProcess.Dispose ends ssh with its own Kill.
 * BOOL results are 32-bit ints. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct { unsigned char limits[144]; void *process; } job_t;

void *CreateJobObject(void *attributes, const uint16_t *name) {
    (void)attributes; (void)name;
    return calloc(1, sizeof(job_t));
}

int SetInformationJobObject(void *job, int kind, const void *limits, uint32_t size) {
    if (job == NULL || kind != 9 || size > sizeof(((job_t *)job)->limits)) return 0;
    memcpy(((job_t *)job)->limits, limits, size);
    return 1;
}

int AssignProcessToJobObject(void *job, void *process) {
    if (job == NULL || process == NULL) return 0;
    ((job_t *)job)->process = process;
    return 1;
}

int CloseHandle(void *handle) {
    free(handle);
    return handle != NULL;
}
