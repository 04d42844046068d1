/* Stand-in for the native DTL library, which these machines lack: only the two entry points that
   BrowseProvider.InitDtl and UninitDtl call. Init succeeds and returns status 0; uninit undoes it. */
static int initialized;

unsigned int dtl_init(void)
{
    initialized = 1;
    return 0;
}

unsigned int dtl_uninit(void)
{
    initialized = 0;
    return 0;
}
