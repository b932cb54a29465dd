/* Stand-in for iphlpapi.dll's GetIpNetTable, which Linux does not have. It fills a
 * MIB_IPNETTABLE (a 4-byte count, then 24-byte MIB_IPNETROW rows) from this machine's neighbour
 * table in /proc/net/arp: complete entries are dynamic (3), permanent ones static (4), the rest
 * invalid (2). */
#include <arpa/inet.h>
#include <net/if.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define MAX_ROWS 1024
#define ERROR_INSUFFICIENT_BUFFER 122
#define ATF_COM 0x2
#define ATF_PERM 0x4

struct ip_net_row { uint32_t index, phys_len; uint8_t phys[8]; uint32_t addr, type; };

uint32_t GetIpNetTable(void *table, uint32_t *size, int order)
{
    (void)order; /* rows keep the kernel's order */
    struct ip_net_row rows[MAX_ROWS];
    uint32_t n = 0;
    char line[256], ip[64], hw[64], mask[64], dev[64];
    unsigned type, flags;
    FILE *f = fopen("/proc/net/arp", "r");
    if (f) {
        if (!fgets(line, sizeof line, f)) line[0] = 0; /* the header */
        while (n < MAX_ROWS && fgets(line, sizeof line, f)) {
            if (sscanf(line, "%63s 0x%x 0x%x %63s %63s %63s", ip, &type, &flags, hw, mask, dev) != 6) continue;
            struct ip_net_row r;
            memset(&r, 0, sizeof r);
            if (inet_pton(AF_INET, ip, &r.addr) != 1) continue;
            r.index = if_nametoindex(dev);
            if (sscanf(hw, "%hhx:%hhx:%hhx:%hhx:%hhx:%hhx", &r.phys[0], &r.phys[1], &r.phys[2],
                       &r.phys[3], &r.phys[4], &r.phys[5]) == 6) r.phys_len = 6;
            r.type = (flags & ATF_PERM) ? 4 : (flags & ATF_COM) ? 3 : 2;
            rows[n++] = r;
        }
        fclose(f);
    }
    uint32_t need = 4 + n * (uint32_t)sizeof(struct ip_net_row);
    if (!table || *size < need) { *size = need; return ERROR_INSUFFICIENT_BUFFER; }
    memcpy(table, &n, 4);
    memcpy((char *)table + 4, rows, n * sizeof(struct ip_net_row));
    *size = need;
    return 0;
}
