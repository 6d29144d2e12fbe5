/*
 * Stand-in for fklftgls.dll, the Forklift debug-log library, for Mono on Linux: only the entry
 * points that the code and its tests call (App.config maps their decorated names to these). It
 * writes a trace of function entries, exit messages and messages to forklift.log in the working
 * folder, each line indented by its thread's nesting. DLL_LOG_NOTHING silences it, and an entry made with
 * Log=0 is not written, nor is its exit.
 */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <sys/syscall.h>

#define DLL_LOG_NOTHING 1
#define TS_ELLIPSES 4
#define MAX_DEPTH 256

static FILE *log_file;
static pthread_mutex_t log_lock = PTHREAD_MUTEX_INITIALIZER;
static int level, paranoia, auto_censor;

static __thread int depth;
static __thread char *frames[MAX_DEPTH];
static __thread int logged[MAX_DEPTH];
static __thread char exit_message[1024];
static __thread char indent[2 * MAX_DEPTH + 1];
static __thread char truncated[1024];

static void write_line(int indent, const char *prefix, const char *text)
{
    pthread_mutex_lock(&log_lock);
    if (log_file != NULL && level != DLL_LOG_NOTHING) {
        fprintf(log_file, "%6ld %*s%s%s\n", (long)syscall(SYS_gettid), indent * 2, "", prefix, text == NULL ? "" : text);
        fflush(log_file);
    }
    pthread_mutex_unlock(&log_lock);
}

void start_debug_log(const char *registry_root, const char *ini_file, const char *files_file)
{
    pthread_mutex_lock(&log_lock);
    if (log_file == NULL) log_file = fopen("forklift.log", "a");
    pthread_mutex_unlock(&log_lock);
}

int enter_function(const char *file_name, int line, int log, const char *text)
{
    if (depth < MAX_DEPTH) {
        frames[depth] = strdup(text == NULL ? "" : text);
        logged[depth] = log;
    }
    if (log) write_line(depth, "Enter ", text);
    depth++;
    return depth;
}

void set_exit_message(int handle, const char *message)
{
    snprintf(exit_message, sizeof(exit_message), "%s", message == NULL ? "" : message);
}

void exit_function(int handle)
{
    if (depth == 0) return;
    depth--;
    if (depth < MAX_DEPTH) {
        if (logged[depth]) write_line(depth, "Exit ", exit_message);
        free(frames[depth]);
        frames[depth] = NULL;
    }
    exit_message[0] = 0;
}

void log_message(const char *text)
{
    write_line(depth, "", text);
}

void dump_call_stack(int show_all)
{
    int i;
    write_line(depth, "Call stack:", "");
    for (i = depth - 1; i >= 0; i--)
        if (i < MAX_DEPTH && (show_all || logged[i])) write_line(depth + 1, "", frames[i]);
}

/* The thread's frames, innermost first and less the omit_top innermost, one a line. */
void generate_call_stack(char *buffer, int length, int omit_top, int show_all)
{
    int i;
    size_t used = 0;
    if (length <= 0) return;
    buffer[0] = 0;
    for (i = depth - 1 - omit_top; i >= 0; i--)
        if (i < MAX_DEPTH && (show_all || logged[i]) && used < (size_t)length)
            used += snprintf(buffer + used, length - used, "%s\n", frames[i]);
}

/* Two spaces for each frame the thread is in. */
const char *function_indent(void)
{
    int n = depth < MAX_DEPTH ? depth : MAX_DEPTH;
    memset(indent, ' ', 2 * n);
    indent[2 * n] = 0;
    return indent;
}

/* Text cut to length; with TS_ELLIPSES a cut text ends with "...". */
const char *truncate_string(const char *text, int length, int options)
{
    size_t n = strlen(text == NULL ? "" : text);
    snprintf(truncated, sizeof(truncated), "%s", text == NULL ? "" : text);
    if (length >= 0 && (size_t)length < n && (size_t)length < sizeof(truncated)) {
        truncated[length] = 0;
        if ((options & TS_ELLIPSES) && length >= 3) memcpy(truncated + length - 3, "...", 3);
    }
    return truncated;
}

void debug_log_set_level(int value) { level = value; }
int debug_log_get_level(void) { return level; }
void debug_log_set_paranoia(int value) { paranoia = value; }
void debug_log_set_auto_censor(int value) { auto_censor = value; }
int debug_log_get_auto_censor(void) { return auto_censor; }
