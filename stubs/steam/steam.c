/*
 * STAND-IN for the running Steam client: a process named steam that stays up until it is ended.
 */
#include <unistd.h>

int main(void) {
    for (;;) pause();
}
