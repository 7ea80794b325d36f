/* Stand-in for Windows' IP Helper API (iphlpapi.dll) off Windows: GetTcpTable and GetUdpTable, read from this
 * machine's /proc/net/tcp and /proc/net/udp (IPv4, as the MIB tables are). Built by NetworkInfo.csproj into
 * libiphlpapi.dll.so beside the program, where .NET finds it for DllImport("iphlpapi.dll").
 * A table is a 4-byte entry count, then per row 5 four-byte fields for TCP (state, local address, local port,
 * remote address, remote port) or 2 for UDP (local address, local port); addresses in network byte order, a port
 * in network byte order in its field's first two bytes. */
#include <arpa/inet.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define NO_ERROR 0
#define ERROR_NOT_SUPPORTED 50
#define ERROR_INSUFFICIENT_BUFFER 122

struct row { unsigned state, laddr, lport, raddr, rport; };

/* MIB_TCP_STATE_* by the kernel's TCP state (ESTABLISHED 1 ... CLOSING 11, NEW_SYN_RECV 12) */
static const unsigned mib_state[] = { 0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9, 4 };

/* as Windows sorts them: local address, local port, remote address, remote port */
static int compare(const void *a, const void *b)
{
    const struct row *x = a, *y = b;
    unsigned kx[] = { ntohl(x->laddr), x->lport, ntohl(x->raddr), x->rport };
    unsigned ky[] = { ntohl(y->laddr), y->lport, ntohl(y->raddr), y->rport };
    for (int i = 0; i < 4; i++)
        if (kx[i] != ky[i]) return kx[i] < ky[i] ? -1 : 1;
    return 0;
}

static void put_port(unsigned char *field, unsigned port)
{
    field[0] = port >> 8;
    field[1] = port & 0xff;
    field[2] = field[3] = 0;
}

static int get_table(const char *file, int tcp, unsigned char *table, int *size, int order)
{
    FILE *f = fopen(file, "r");
    if (!f) return ERROR_NOT_SUPPORTED;
    struct row *rows = NULL;
    unsigned n = 0;
    char line[512];
    fgets(line, sizeof line, f); /* the header */
    while (fgets(line, sizeof line, f)) {
        struct row r;
        if (sscanf(line, "%*d: %x:%x %x:%x %x", &r.laddr, &r.lport, &r.raddr, &r.rport, &r.state) != 5) continue;
        r.state = r.state < sizeof mib_state / sizeof *mib_state ? mib_state[r.state] : 0;
        rows = realloc(rows, (n + 1) * sizeof *rows);
        rows[n++] = r;
    }
    fclose(f);

    int fields = tcp ? 5 : 2;
    int need = 4 + n * fields * 4;
    if (*size < need) {
        *size = need;
        free(rows);
        return ERROR_INSUFFICIENT_BUFFER;
    }
    if (order) qsort(rows, n, sizeof *rows, compare);
    memcpy(table, &n, 4);
    unsigned char *p = table + 4;
    /* the kernel prints an address as the 32-bit word that holds it in network byte order */
    for (unsigned i = 0; i < n; i++) {
        if (tcp) {
            memcpy(p, &rows[i].state, 4);
            p += 4;
        }
        memcpy(p, &rows[i].laddr, 4);
        put_port(p + 4, rows[i].lport);
        p += 8;
        if (tcp) {
            memcpy(p, &rows[i].raddr, 4);
            put_port(p + 4, rows[i].rport);
            p += 8;
        }
    }
    free(rows);
    return NO_ERROR;
}

int GetTcpTable(unsigned char *table, int *size, int order)
{
    return get_table("/proc/net/tcp", 1, table, size, order);
}

int GetUdpTable(unsigned char *table, int *size, int order)
{
    return get_table("/proc/net/udp", 0, table, size, order);
}
