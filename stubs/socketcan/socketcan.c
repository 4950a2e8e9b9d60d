/* Stand-in for the kernel's SocketCAN, for machines whose kernel has no CAN support.
 * Built as libc.so beside CanMaster.dll, it takes the program's DllImport("libc") calls. It acts
 * only on the AF_CAN sockets that it made, as a vcan interface with no listener would: every
 * other call and fd goes on to the system's libc. Its interfaces are the comma-separated names
 * in CAN_STUB_IFACES (default can_com3); any other name is unknown. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <linux/can.h>
#include <net/if.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#define REAL(name)  ((__typeof__(&name))dlsym(RTLD_NEXT, #name))
#define FIRST_INDEX 1000
#define MAX_FD      4096
#define UIO_MAXIOV  1024

static int state[MAX_FD]; /* 0: not ours, -1: open, else the bound interface index */

static int ours(int fd) { return fd >= 0 && fd < MAX_FD && state[fd]; }

/* The index of an interface, found by name or by index; 0 when there is none. */
static int find(const char *name, int index) {
    const char *list = getenv("CAN_STUB_IFACES");
    char        buf[1024], *save;
    int         i = FIRST_INDEX;
    snprintf(buf, sizeof buf, "%s", list ? list : "can_com3");
    for (char *n = strtok_r(buf, ",", &save); n; n = strtok_r(NULL, ",", &save), i++)
        if (name ? strcmp(n, name) == 0 : i == index) return i;
    return 0;
}

int socket(int domain, int type, int protocol) {
    if (domain != AF_CAN) return REAL(socket)(domain, type, protocol);
    if (protocol != CAN_RAW) { errno = EPROTONOSUPPORT; return -1; }
    if ((type & 0xf) != SOCK_RAW) { errno = EPROTOTYPE; return -1; }
    /* A local datagram socket holds the fd number. */
    int fd = REAL(socket)(AF_UNIX, SOCK_DGRAM, 0);
    if (fd >= MAX_FD) { REAL(close)(fd); errno = EMFILE; return -1; }
    if (fd >= 0) state[fd] = -1;
    return fd;
}

unsigned int if_nametoindex(const char *name) {
    int index = find(name, 0);
    return index ? (unsigned)index : REAL(if_nametoindex)(name);
}

int bind(int fd, const struct sockaddr *addr, socklen_t len) {
    if (!ours(fd)) return REAL(bind)(fd, addr, len);
    const struct sockaddr_can *can = (const struct sockaddr_can *)addr;
    if (len < 8 || can->can_family != AF_CAN) { errno = EINVAL; return -1; }
    if (!find(NULL, can->can_ifindex)) { errno = ENODEV; return -1; }
    state[fd] = can->can_ifindex;
    return 0;
}

int sendmmsg(int fd, struct mmsghdr *msgs, unsigned int vlen, int flags) {
    if (!ours(fd)) return REAL(sendmmsg)(fd, msgs, vlen, flags);
    unsigned int i;
    if (vlen > UIO_MAXIOV) vlen = UIO_MAXIOV;
    for (i = 0; i < vlen; i++) {
        const struct msghdr *m = &msgs[i].msg_hdr;
        int err = state[fd] < 0 ? ENXIO
                : m->msg_iovlen != 1 || m->msg_iov->iov_len != CAN_MTU ? EINVAL
                : ((struct can_frame *)m->msg_iov->iov_base)->len > CAN_MAX_DLEN ? EINVAL : 0;
        if (err) {
            if (i > 0) break;
            errno = err;
            return -1;
        }
        msgs[i].msg_len = CAN_MTU;
    }
    return (int)i;
}

int close(int fd) {
    if (ours(fd)) state[fd] = 0;
    return REAL(close)(fd);
}
