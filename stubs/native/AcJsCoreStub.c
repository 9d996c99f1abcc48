/* Stand-in for the CAD host's page bridge (AcJsCoreStub.crx), written from the plug-in's callers.
 * acjsInvokeAsync(name, jsonArgs) calls the JavaScript function `name` of the host's pages with
 * jsonArgs. No page runs here: each call is appended as "name<TAB>jsonArgs\n" to the file named by
 * the environment variable ACJS_LOG (if set), where the host example and the tests read it.
 * Returns 0 (queued), 1 if the log cannot be written. */
#include <stdio.h>
#include <stdlib.h>

int acjsInvokeAsync(const char *name, const char *jsonArgs)
{
    const char *path = getenv("ACJS_LOG");
    FILE *log;

    if (path == NULL || *path == '\0')
        return 0;
    log = fopen(path, "a");
    if (log == NULL)
        return 1;
    fprintf(log, "%s\t%s\n", name ? name : "", jsonArgs ? jsonArgs : "");
    fclose(log);
    return 0;
}
