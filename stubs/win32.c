/* Stand-in for the Windows functions that src/LantaRo.cs imports from wtsapi32, userenv, advapi32 and
   kernel32, doing their work on Linux. The session table is the file named by WTS_SESSIONS, one session
   a line: "id state user". A token is the user's uid, a process handle the process's pid. */
#define _GNU_SOURCE
#include <grp.h>
#include <iconv.h>
#include <pwd.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

typedef struct { int id; void *station; int state; } Session;
typedef struct { intptr_t process, thread; uint32_t pid, tid; } ProcessInfo;

static FILE *open_sessions(void) { const char *path = getenv("WTS_SESSIONS"); return path ? fopen(path, "r") : NULL; }

static char *convert(const char *to, const char *from, char *in, size_t size, size_t *written) {
    size_t room = 2 * size + 2;
    char *out = calloc(room, 1), *end = out;
    iconv_t cd = iconv_open(to, from);
    iconv(cd, &in, &size, &end, &room);
    iconv_close(cd);
    if (written) *written = end - out;
    return out;
}

static char *narrow(const uint16_t *text) { size_t n = 0; while (text[n]) n++; return convert("UTF-8", "UTF-16LE", (char *)text, 2 * n, NULL); }

int WTSEnumerateSessions(void *server, int reserved, int version, Session **sessions, int *count) {
    FILE *f = open_sessions();
    Session s = { 0, NULL, 0 };
    char user[64];
    if (!f) return 0;
    *sessions = NULL;
    *count = 0;
    while (fscanf(f, "%d %d %63s", &s.id, &s.state, user) == 3) {
        *sessions = realloc(*sessions, (*count + 1) * sizeof s);
        (*sessions)[(*count)++] = s;
    }
    fclose(f);
    return 1;
}

void WTSFreeMemory(void *memory) { free(memory); }

int WTSQueryUserToken(uint32_t session, intptr_t *token) {
    FILE *f = open_sessions();
    struct passwd *pw = NULL;
    int id, state;
    char user[64];
    if (!f) return 0;
    while (fscanf(f, "%d %d %63s", &id, &state, user) == 3) if (id == (int)session) pw = getpwnam(user);
    fclose(f);
    if (pw) *token = pw->pw_uid;
    return pw != NULL;
}

int CreateEnvironmentBlock(void **environment, intptr_t token, int inherit) {
    struct passwd *pw = getpwuid(token);
    char text[4096];
    if (!pw) return 0;
    int n = snprintf(text, sizeof text, "HOME=%s%cUSERNAME=%s%cPATH=/usr/local/bin:/usr/bin:/bin%c", pw->pw_dir, 0, pw->pw_name, 0, 0);
    *environment = convert("UTF-16LE", "UTF-8", text, n + 1, NULL);
    return 1;
}

int DestroyEnvironmentBlock(void *environment) { free(environment); return 1; }

int CreateProcessAsUser(intptr_t token, const uint16_t *application, const uint16_t *command, void *process_attributes, void *thread_attributes,
                        int inherit, uint32_t flags, const uint16_t *environment, const uint16_t *directory, void *startup, ProcessInfo *info) {
    struct passwd *pw = getpwuid(token);
    char *argv[64], *envp[64], *app = narrow(application), *dir = narrow(directory), *cmd = narrow(command), *r = cmd, *w = cmd;
    int argc = 0, envc = 0, quoted = 0;
    size_t units = 0, size;
    if (!pw) return 0;
    while (*r && argc < 63) {  /* split as Windows does: spaces part arguments outside quotes, quotes are dropped */
        while (*r == ' ') r++;
        if (!*r) break;
        argv[argc++] = w;
        for (; *r && (quoted || *r != ' '); r++) if (*r == '"') quoted = !quoted; else *w++ = *r;
        if (*r) r++;
        *w++ = 0;
    }
    argv[argc] = NULL;
    while (environment[units] || environment[units + 1]) units++;
    char *block = convert("UTF-8", "UTF-16LE", (char *)environment, 2 * units + 2, &size);
    for (char *v = block; v < block + size && envc < 63; v += strlen(v) + 1) envp[envc++] = v;
    envp[envc] = NULL;
    pid_t pid = fork();
    if (pid == 0) {
        sigset_t none;
        sigemptyset(&none);
        sigprocmask(SIG_SETMASK, &none, NULL);
        if (initgroups(pw->pw_name, pw->pw_gid) == 0 && setgid(pw->pw_gid) == 0 && setuid(pw->pw_uid) == 0 && chdir(dir) == 0) execve(app, argv, envp);
        _exit(127);
    }
    free(app); free(dir); free(cmd); free(block);
    if (pid < 0) return 0;
    info->process = info->pid = pid;
    info->thread = info->tid = 0;
    return 1;
}

int GetExitCodeProcess(intptr_t process, uint32_t *code) {
    int status;
    pid_t done = waitpid(process, &status, WNOHANG);
    if (done < 0) return 0;
    *code = done == 0 ? 259 : WIFEXITED(status) ? WEXITSTATUS(status) : 128 + WTERMSIG(status);
    return 1;
}

int TerminateProcess(intptr_t process, uint32_t code) { kill(process, SIGKILL); waitpid(process, NULL, 0); return 1; }

int CloseHandle(intptr_t handle) { return 1; }
