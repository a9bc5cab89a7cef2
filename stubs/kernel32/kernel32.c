/*
 * Stand-in for the two kernel32.dll console calls in Program.cs, for Mono off Windows.
 * There a process started from a terminal already writes to it, so attaching or
 * allocating a console has nothing to do; both report success.
 */
int AttachConsole(int processId)
{
    (void)processId;
    return 1;
}

int AllocConsole(void)
{
    return 1;
}
