/* Stand-in for the Windows kernel32 calls that SystemUtils declares, for running under Mono on
 * Linux. Built with: gcc -shared -fPIC -o libkernel32.so kernel32.c; Mono finds it through
 * LD_LIBRARY_PATH. Topology comes from /sys, affinity from sched_setaffinity. Windows puts at most
 * 64 logical processors in a group, so CPU n is bit n%64 of group n/64. */
#define _GNU_SOURCE
#include <sched.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/types.h>

#define MAX_CPUS 1024
#define RELATION_PROCESSOR_PACKAGE 3

typedef struct { uint64_t Mask; uint16_t Group; uint16_t Reserved[3]; } GROUP_AFFINITY;

/* Fills online[] from /sys/devices/system/cpu/online ("0-3,6,8-9"); returns the highest CPU + 1. */
static int read_online(char online[MAX_CPUS])
{
    char text[4096], *p = text;
    int end = 0, a, b;
    FILE *f = fopen("/sys/devices/system/cpu/online", "r");
    memset(online, 0, MAX_CPUS);
    if (!f) return 0;
    if (!fgets(text, sizeof text, f)) text[0] = 0;
    fclose(f);
    while (sscanf(p, "%d", &a) == 1) {
        p += strspn(p, "0123456789");
        b = a;
        if (*p == '-') { p++; sscanf(p, "%d", &b); p += strspn(p, "0123456789"); }
        for (int c = a; c <= b && c < MAX_CPUS; c++) { online[c] = 1; end = c + 1; }
        if (*p != ',') break;
        p++;
    }
    return end;
}

static int package_of(int cpu)
{
    char path[128];
    int id = -1;
    snprintf(path, sizeof path, "/sys/devices/system/cpu/cpu%d/topology/physical_package_id", cpu);
    FILE *f = fopen(path, "r");
    if (f) { if (fscanf(f, "%d", &id) != 1) id = -1; fclose(f); }
    return id;
}

/* Only RelationProcessorPackage: one record per package, 32 bytes plus 16 per group.
 * A package id that can't be read (-1) puts those CPUs together in one package. */
int GetLogicalProcessorInformationEx(int relationship, unsigned char *buffer, uint32_t *length)
{
    char online[MAX_CPUS], done[MAX_CPUS] = {0};
    int pkg[MAX_CPUS];
    unsigned char out[48 * MAX_CPUS];   /* each package has a CPU: 32 bytes + 16 per group */
    uint32_t used = 0;
    int end = read_online(online);
    if (relationship != RELATION_PROCESSOR_PACKAGE) { *length = 0; return 0; }
    for (int c = 0; c < end; c++) pkg[c] = online[c] ? package_of(c) : -1;
    for (int first = 0; first < end; first++) {
        if (!online[first] || done[first]) continue;
        uint64_t masks[MAX_CPUS / 64] = {0};
        for (int c = first; c < end; c++)
            if (online[c] && !done[c] && pkg[c] == pkg[first]) { masks[c / 64] |= 1ULL << (c % 64); done[c] = 1; }
        unsigned char *rec = out + used;
        uint16_t groups = 0;
        memset(rec, 0, 32);
        for (uint16_t g = 0; g < MAX_CPUS / 64; g++) {
            if (!masks[g]) continue;
            GROUP_AFFINITY ga = { masks[g], g, {0} };
            memcpy(rec + 32 + groups * 16, &ga, 16);
            groups++;
        }
        uint32_t rel = RELATION_PROCESSOR_PACKAGE, size = 32 + groups * 16;
        memcpy(rec, &rel, 4);
        memcpy(rec + 4, &size, 4);
        memcpy(rec + 30, &groups, 2);
        used += size;
    }
    /* First call without a buffer (or too small a one): FALSE, with the length needed. */
    if (!buffer || *length < used) { *length = used; return 0; }
    memcpy(buffer, out, used);
    *length = used;
    return 1;
}

uint16_t GetActiveProcessorGroupCount(void)
{
    char online[MAX_CPUS];
    int end = read_online(online);
    return end == 0 ? 0 : (uint16_t)((end - 1) / 64 + 1);
}

uint32_t GetActiveProcessorCount(uint16_t group)
{
    char online[MAX_CPUS];
    uint32_t count = 0;
    read_online(online);
    for (int c = group * 64; c < (group + 1) * 64 && c < MAX_CPUS; c++) count += online[c];
    return count;
}

/* The thread id serves as the handle. */
void *OpenThread(uint32_t access, int inherit, uint32_t threadId)
{
    return (void *)(uintptr_t)threadId;
}

static int set_group_mask(void *thread, uint16_t group, uint64_t mask)
{
    cpu_set_t set;
    CPU_ZERO(&set);
    for (int b = 0; b < 64; b++)
        if (mask & (1ULL << b)) CPU_SET(group * 64 + b, &set);
    return sched_setaffinity((pid_t)(uintptr_t)thread, sizeof set, &set) == 0;
}

/* Returns the previous mask of group 0, or 0 on failure. */
uintptr_t SetThreadAffinityMask(void *thread, uintptr_t mask)
{
    cpu_set_t old;
    uint64_t previous = 0;
    if (sched_getaffinity((pid_t)(uintptr_t)thread, sizeof old, &old) != 0) return 0;
    for (int b = 0; b < 64; b++)
        if (CPU_ISSET(b, &old)) previous |= 1ULL << b;
    return set_group_mask(thread, 0, mask) ? (uintptr_t)previous : 0;
}

/* The previous group affinity is not handed back; SystemUtils' callers pass NULL. */
int SetThreadGroupAffinity(void *thread, const GROUP_AFFINITY *affinity, GROUP_AFFINITY *previous)
{
    return set_group_mask(thread, affinity->Group, affinity->Mask);
}

int CloseHandle(void *handle)
{
    return 1;
}
