/* Stand-in for the Windows shell32.dll call that an engine run reaches (built as libshell32.so,
 * where Mono looks for shell32.dll): SHChangeNotify, which tells the shell that files changed.
 * There is no shell here, so it does nothing. */

void SHChangeNotify(int eventId, unsigned int flags, const void *item1, const void *item2)
{
    (void)eventId;
    (void)flags;
    (void)item1;
    (void)item2;
}
