/* Stand-in for Windows CE's coredll.dll, the device's system library: only the
 * calls that Lock makes. A message queue is a FIFO of its name in the working
 * directory; whoever plays the device writes POWER_BROADCAST messages into it. */
#include <fcntl.h>
#include <poll.h>
#include <stdint.h>
#include <sys/stat.h>
#include <unistd.h>

static void *cursor;

void *SetCursor(void *h) {
  void *before = cursor;
  cursor = h;
  return before;
}

/* a handle is the queue's descriptor plus one, so that NULL means failure */
void *CreateMsgQueue(const char *name, void *options) {
  mkfifo(name, 0666);
  // read and write, so that opening never blocks and writers come and go freely
  int fd = open(name, O_RDWR);
  return fd < 0 ? NULL : (void *)(intptr_t)(fd + 1);
}

void *RequestPowerNotifications(void *queue, unsigned flags) {
  return queue;
}

static int waiting(void *handle, int ms) {
  struct pollfd p = { (int)(intptr_t)handle - 1, POLLIN, 0 };
  return poll(&p, 1, ms) > 0;
}

unsigned WaitForSingleObject(void *handle, int ms) {
  return waiting(handle, ms) ? 0 : 0x102;
}

int ReadMsgQueue(void *queue, void *buf, unsigned size, unsigned *num_read, int timeout, unsigned *flags) {
  ssize_t n = waiting(queue, timeout) ? read((int)(intptr_t)queue - 1, buf, size) : 0;
  *num_read = n > 0 ? n : 0;
  *flags = 0;
  return n > 0;
}
