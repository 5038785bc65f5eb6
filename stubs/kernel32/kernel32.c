/* Stand-in for the Windows kernel32 job-object functions that PortalSshProcess (src/GymServer.TypesAndVendors.cs)
 * P/Invokes, so they resolve under Mono on Linux; BraranixTime.exe.config maps kernel32.dll to this
 * library. Build: gcc -shared -fPIC -o libkernel32.so kernel32.c
 * There are no Windows jobs: a job here is only a handle, its limits and process are accepted and
 * not kept, and closing it ends no process. PortalSshProcess.Dispose ends ssh with its own Kill.
 * BOOL results are 32-bit ints. */
#include <stdint.h>
#include <stdlib.h>

void *CreateJobObject(void *attributes, const uint16_t *name) {
    (void)attributes; (void)name;
    return malloc(1);
}

int SetInformationJobObject(void *job, int kind, const void *limits, uint32_t size) {
    (void)limits; (void)size;
    return job != NULL && kind == 9;
}

int AssignProcessToJobObject(void *job, void *process) {
    return job != NULL && process != NULL;
}

int CloseHandle(void *handle) {
    free(handle);
    return handle != NULL;
}
