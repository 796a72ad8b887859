/* Stand-in for Windows' iphlpapi.dll SendARP, built into libiphlpapi.so beside the assemblies so
 * that Mono finds it for [DllImport("iphlpapi.dll")]. It fills the MAC address of an IPv4 address
 * from the kernel's ARP table (/proc/net/arp) and leaves zeros where there is none. */
#include <stdio.h>
#include <string.h>
#include <arpa/inet.h>

int SendARP(unsigned int destIp, unsigned int srcIp, unsigned char *macAddr, int *phyAddrLen)
{
    char line[256], ip[64], hw[64];
    unsigned int mac[6];
    struct in_addr addr;
    FILE *arp;
    int i, found = 0;

    (void)srcIp;
    addr.s_addr = destIp;
    arp = fopen("/proc/net/arp", "r");
    if (arp == NULL)
        return 1;
    while (!found && fgets(line, sizeof line, arp) != NULL)
    {
        if (sscanf(line, "%63s %*s %*s %63s", ip, hw) == 2 && strcmp(ip, inet_ntoa(addr)) == 0
            && sscanf(hw, "%x:%x:%x:%x:%x:%x", &mac[0], &mac[1], &mac[2], &mac[3], &mac[4], &mac[5]) == 6)
        {
            for (i = 0; i < 6 && i < *phyAddrLen; i++)
                macAddr[i] = (unsigned char)mac[i];
            found = 1;
        }
    }
    fclose(arp);
    return found ? 0 : 67; /* ERROR_BAD_NET_NAME when there is no entry */
}
