/* A fake helper for the service tests: built as DranonoIntSvcs and DranonoIntSvcs-x64, a native
   process that the service finds by that name; it waits until it is ended. */
#include <unistd.h>

int main(void)
{
    for (;;)
    {
        pause();
    }
}
