/*
 * Stand-in for Windows' wininet.dll (a Windows system library that Mono cannot find on Linux):
 * only InternetGetConnectedState, which Miravik.License.CloundUrlMethod.isConnected asks before
 * every server call (without it the code pings a fixed outside host, which never answers here).
 * Built by the build as libwininet.so beside each program; Mono maps DllImport("wininet.dll")
 * to it.
 *
 * Like the Windows function, it answers from the machine's own network adapters and sends
 * nothing: TRUE with INTERNET_CONNECTION_LAN in *flags when an adapter other than loopback is
 * up and running and has an IPv4 address or an IPv6 address that is not link-local; otherwise
 * FALSE with *flags 0. The reserved argument is ignored, as Windows requires it to be 0.
 */
#include <ifaddrs.h>
#include <net/if.h>
#include <netinet/in.h>
#include <stddef.h>
#include <sys/socket.h>

#define INTERNET_CONNECTION_LAN 0x02

static int is_usable_address(const struct sockaddr *addr)
{
    if (addr == NULL) return 0;
    if (addr->sa_family == AF_INET) return 1;
    if (addr->sa_family == AF_INET6) {
        const struct in6_addr *a = &((const struct sockaddr_in6 *)addr)->sin6_addr;
        return !IN6_IS_ADDR_LINKLOCAL(a) && !IN6_IS_ADDR_LOOPBACK(a) && !IN6_IS_ADDR_UNSPECIFIED(a);
    }
    return 0;
}

int InternetGetConnectedState(unsigned int *flags, unsigned int reserved)
{
    struct ifaddrs *list = NULL, *it;
    int connected = 0;
    (void)reserved;
    if (getifaddrs(&list) == 0) {
        for (it = list; it != NULL && !connected; it = it->ifa_next) {
            if ((it->ifa_flags & IFF_UP) && (it->ifa_flags & IFF_RUNNING) && !(it->ifa_flags & IFF_LOOPBACK)
                && is_usable_address(it->ifa_addr))
                connected = 1;
        }
        freeifaddrs(list);
    }
    if (flags != NULL) *flags = connected ? INTERNET_CONNECTION_LAN : 0;
    return connected;
}
