/* Stand-in for mpr.dll's WNetAddConnection3: nobody can type credentials on this machine, so every
   interactive sign-in is cancelled (ERROR_CANCELLED). Built into libmpr.dll.so beside each program. */
#define ERROR_CANCELLED 1223u

unsigned int WNetAddConnection3(void *owner, void *netResource, const void *password, const void *username, unsigned int flags)
{
    (void)owner; (void)netResource; (void)password; (void)username; (void)flags;
    return ERROR_CANCELLED;
}
