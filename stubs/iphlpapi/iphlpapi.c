/*
 * Stand-in for Windows' iphlpapi.dll (IP Helper API) on Linux: only GetExtendedTcpTable,
 * the one function Proxy's IpHelper calls. It answers for AF_INET with the owner-PID table
 * classes (MIB_TCPTABLE_OWNER_PID layout), built from /proc/net/tcp; each socket's owner
 * process is found by its inode under /proc/<pid>/fd. Mono maps "iphlpapi.dll" to this
 * library (libiphlpapi.so) through Proxy.dll.config. Built by gcc from Proxy.csproj.
 */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define NO_ERROR 0
#define ERROR_NOT_SUPPORTED 50
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define AF_INET_WIN 2
#define TCP_TABLE_OWNER_PID_LISTENER 3
#define TCP_TABLE_OWNER_PID_CONNECTIONS 4
#define TCP_TABLE_OWNER_PID_ALL 5
#define MIB_TCP_STATE_LISTEN 2

/* MIB_TCPROW_OWNER_PID: addresses and ports in network byte order, port in the low 16 bits. */
typedef struct
{
    uint32_t dwState;
    uint32_t dwLocalAddr;
    uint32_t dwLocalPort;
    uint32_t dwRemoteAddr;
    uint32_t dwRemotePort;
    uint32_t dwOwningPid;
} MIB_TCPROW_OWNER_PID;

typedef struct
{
    MIB_TCPROW_OWNER_PID row;
    unsigned long inode;
} Entry;

/* Linux tcp_states.h order (1..11) mapped to MIB_TCP_STATE. */
static const uint32_t STATE_MAP[] = { 0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9 };

static uint32_t PortToNetwork(unsigned int port)
{
    unsigned char bytes[4] = { (unsigned char)(port >> 8), (unsigned char)(port & 0xFF), 0, 0 };
    uint32_t value;
    memcpy(&value, bytes, 4);
    return value;
}

static unsigned int NetworkToPort(uint32_t value)
{
    unsigned char bytes[4];
    memcpy(bytes, &value, 4);
    return (bytes[0] << 8) | bytes[1];
}

static uint32_t AddrToHost(uint32_t value)
{
    unsigned char b[4];
    memcpy(b, &value, 4);
    return ((uint32_t)b[0] << 24) | ((uint32_t)b[1] << 16) | ((uint32_t)b[2] << 8) | b[3];
}

/* Reads /proc/net/tcp into a growing array; returns the number of rows kept for the class. */
static int ReadTcp(Entry **entries, int tableClass)
{
    FILE *file = fopen("/proc/net/tcp", "r");
    char line[512];
    int count = 0, capacity = 0;
    *entries = NULL;
    if (file == NULL)
    {
        return 0;
    }

    if (fgets(line, sizeof(line), file) == NULL)
    {
        fclose(file);
        return 0;
    }

    while (fgets(line, sizeof(line), file) != NULL)
    {
        unsigned int localAddr, localPort, remoteAddr, remotePort, state;
        unsigned long inode;
        if (sscanf(line, " %*d: %8X:%4X %8X:%4X %2X %*X:%*X %*X:%*X %*X %*u %*u %lu",
                   &localAddr, &localPort, &remoteAddr, &remotePort, &state, &inode) != 6 || state > 11)
        {
            continue;
        }

        uint32_t mibState = STATE_MAP[state];
        if ((tableClass == TCP_TABLE_OWNER_PID_LISTENER && mibState != MIB_TCP_STATE_LISTEN)
            || (tableClass == TCP_TABLE_OWNER_PID_CONNECTIONS && mibState == MIB_TCP_STATE_LISTEN))
        {
            continue;
        }

        if (count == capacity)
        {
            capacity = capacity ? capacity * 2 : 64;
            *entries = realloc(*entries, capacity * sizeof(Entry));
        }

        Entry *entry = &(*entries)[count++];
        /* The kernel prints the address as the raw 32-bit value, which already is network order in memory. */
        entry->row.dwState = mibState;
        entry->row.dwLocalAddr = localAddr;
        entry->row.dwLocalPort = PortToNetwork(localPort);
        entry->row.dwRemoteAddr = remoteAddr;
        entry->row.dwRemotePort = PortToNetwork(remotePort);
        entry->row.dwOwningPid = 0;
        entry->inode = inode;
    }

    fclose(file);
    return count;
}

/* Finds each socket inode's owner process under /proc/<pid>/fd. */
static void FindOwners(Entry *entries, int count)
{
    DIR *proc = opendir("/proc");
    struct dirent *pidEntry;
    if (proc == NULL)
    {
        return;
    }

    while ((pidEntry = readdir(proc)) != NULL)
    {
        char path[300], link[64];
        char *end;
        long pid = strtol(pidEntry->d_name, &end, 10);
        if (*end != '\0' || pid <= 0)
        {
            continue;
        }

        snprintf(path, sizeof(path), "/proc/%ld/fd", pid);
        DIR *fds = opendir(path);
        if (fds == NULL)
        {
            continue;
        }

        struct dirent *fdEntry;
        while ((fdEntry = readdir(fds)) != NULL)
        {
            unsigned long inode;
            snprintf(path, sizeof(path), "/proc/%ld/fd/%s", pid, fdEntry->d_name);
            ssize_t length = readlink(path, link, sizeof(link) - 1);
            if (length <= 0)
            {
                continue;
            }

            link[length] = '\0';
            if (sscanf(link, "socket:[%lu]", &inode) != 1)
            {
                continue;
            }

            for (int i = 0; i < count; i++)
            {
                if (entries[i].inode == inode && inode != 0 && entries[i].row.dwOwningPid == 0)
                {
                    entries[i].row.dwOwningPid = (uint32_t)pid;
                }
            }
        }

        closedir(fds);
    }

    closedir(proc);
}

static int CompareRows(const void *a, const void *b)
{
    const MIB_TCPROW_OWNER_PID *x = &((const Entry *)a)->row, *y = &((const Entry *)b)->row;
    uint32_t keysX[4] = { AddrToHost(x->dwLocalAddr), NetworkToPort(x->dwLocalPort), AddrToHost(x->dwRemoteAddr), NetworkToPort(x->dwRemotePort) };
    uint32_t keysY[4] = { AddrToHost(y->dwLocalAddr), NetworkToPort(y->dwLocalPort), AddrToHost(y->dwRemoteAddr), NetworkToPort(y->dwRemotePort) };
    for (int i = 0; i < 4; i++)
    {
        if (keysX[i] != keysY[i])
        {
            return keysX[i] < keysY[i] ? -1 : 1;
        }
    }

    return 0;
}

/*
 * DWORD GetExtendedTcpTable(PVOID pTcpTable, PDWORD pdwSize, BOOL bOrder, ULONG ulAf,
 *                           TCP_TABLE_CLASS TableClass, ULONG Reserved)
 * Writes MIB_TCPTABLE_OWNER_PID { DWORD dwNumEntries; MIB_TCPROW_OWNER_PID table[]; }, or
 * answers ERROR_INSUFFICIENT_BUFFER with the size needed in *pdwSize.
 */
uint32_t GetExtendedTcpTable(void *pTcpTable, uint32_t *pdwSize, int bOrder, uint32_t ulAf, int tableClass, uint32_t reserved)
{
    Entry *entries;
    if (pdwSize == NULL || reserved != 0)
    {
        return ERROR_INVALID_PARAMETER;
    }

    if (ulAf != AF_INET_WIN || tableClass < TCP_TABLE_OWNER_PID_LISTENER || tableClass > TCP_TABLE_OWNER_PID_ALL)
    {
        return ERROR_NOT_SUPPORTED;
    }

    int count = ReadTcp(&entries, tableClass);
    uint32_t needed = sizeof(uint32_t) + count * sizeof(MIB_TCPROW_OWNER_PID);
    if (pTcpTable == NULL || *pdwSize < needed)
    {
        *pdwSize = needed;
        free(entries);
        return ERROR_INSUFFICIENT_BUFFER;
    }

    FindOwners(entries, count);
    if (bOrder)
    {
        qsort(entries, count, sizeof(Entry), CompareRows);
    }

    uint32_t number = (uint32_t)count;
    memcpy(pTcpTable, &number, sizeof(number));
    for (int i = 0; i < count; i++)
    {
        memcpy((char *)pTcpTable + sizeof(uint32_t) + i * sizeof(MIB_TCPROW_OWNER_PID), &entries[i].row, sizeof(MIB_TCPROW_OWNER_PID));
    }

    *pdwSize = needed;
    free(entries);
    return NO_ERROR;
}
