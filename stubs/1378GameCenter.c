/* Stand-in for the game, a host program that can't be had here: runs about 30 seconds, then exits 0.
   Built as 1378GameCenter.exe; copies named yqs.exe or lkpy.exe stand in for those programs. */
#include <unistd.h>

int main(void) {
    sleep(30);
    return 0;
}
