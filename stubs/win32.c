/* Stand-in for Windows on Linux: the Win32 calls that class Win in src/programma.cs declares,
 * built as libwin32.so and mapped in by Programma.exe.config. It is not Windows: a handle is a
 * pointer to one of the structs below, a job is the process group of the process assigned to it.
 * Only what the guard calls is done; a failure sets errno to the Win32 error code, which Mono's
 * SetLastError reads. */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <grp.h>
#include <pwd.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <unistd.h>
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>

typedef uint16_t WCHAR;
struct pi { void *hp, *ht; int pid, tid; };
struct job { pid_t gruppo; int flags, n; long codice; pid_t visti[1024]; };
struct proc { pid_t pid; uid_t uid; int finito, stato; long codice; struct job *job; };
int ResumeThread(int *t);

static char *utf8(const WCHAR *w)
{
    if (!w) return NULL;
    size_t n = 0; while (w[n]) n++;
    char *s = malloc(3 * n + 1), *o = s;
    for (size_t i = 0; i < n; i++)
    {
        unsigned c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 63); *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
    }
    *o = 0;
    return s;
}

/* La riga di comando divisa in argv con le regole di Windows: 2n barre rovesciate e una virgoletta
 * danno n barre e aprono o chiudono le virgolette, 2n+1 danno n barre e una virgoletta. */
static char **argv_di(char *s)
{
    char **v = calloc(strlen(s) / 2 + 2, sizeof *v), *o = s;
    int n = 0;
    while (*s)
    {
        if (*s == ' ' || *s == '\t') { s++; continue; }
        v[n++] = o;
        for (int dentro = 0; *s && (dentro || (*s != ' ' && *s != '\t'));)
        {
            int b = 0;
            while (*s == '\\') { b++; s++; }
            if (*s == '"') { for (; b > 1; b -= 2) *o++ = '\\'; if (b) *o++ = '"'; else dentro = !dentro; s++; }
            else if (b) while (b--) *o++ = '\\';
            else *o++ = *s++;
        }
        if (*s) s++;
        *o++ = 0;
    }
    return v;
}

/* Il processo nasce in un gruppo suo e aspetta un byte su t prima di exec: CREATE_SUSPENDED.
 * Con pw gira come quell'account, con il suo HOME, USER e LOGNAME. */
static int crea(const WCHAR *app, WCHAR *cmd, int flags, const WCHAR *cwd, struct passwd *pw, struct pi *pi)
{
    extern char **environ;
    char *a = utf8(app), *c = utf8(cmd), *d = utf8(cwd), **argv = argv_di(c), **env = environ;
    gid_t gr[256]; int ng = 256, n = 0, t[2];
    if (pw)
    {
        getgrouplist(pw->pw_name, pw->pw_gid, gr, &ng);
        while (environ[n]) n++;
        env = calloc(n + 4, sizeof *env); n = 0;
        for (char **v = environ; *v; v++)
            if (strncmp(*v, "HOME=", 5) && strncmp(*v, "USER=", 5) && strncmp(*v, "LOGNAME=", 8)) env[n++] = *v;
        asprintf(&env[n++], "HOME=%s", pw->pw_dir); asprintf(&env[n++], "USER=%s", pw->pw_name); asprintf(&env[n], "LOGNAME=%s", pw->pw_name);
    }
    struct stat st;
    int e = access(a, X_OK) ? 2 : d && (stat(d, &st) || !S_ISDIR(st.st_mode)) ? 267 : pipe2(t, O_CLOEXEC) ? 8 : 0;
    pid_t pid = e ? -1 : fork();
    if (pid == 0)
    {
        char x;
        setpgid(0, 0); close(t[1]);
        if (pw && (setgroups(ng, gr) || setgid(pw->pw_gid) || setuid(pw->pw_uid))) _exit(127);
        if ((d && chdir(d)) || read(t[0], &x, 1) != 1) _exit(127);
        execve(a, argv, env);
        _exit(127);
    }
    free(a); free(c); free(d); free(argv);
    if (pw) { free(env[n - 2]); free(env[n - 1]); free(env[n]); free(env); }
    if (pid < 0) { if (!e) { close(t[0]); close(t[1]); e = 8; } errno = e; return 0; }
    setpgid(pid, pid); close(t[0]);
    struct proc *p = calloc(1, sizeof *p);
    p->pid = pid; p->uid = pw ? pw->pw_uid : getuid(); p->codice = -1;
    int *ht = malloc(sizeof *ht); *ht = t[1];
    pi->hp = p; pi->ht = ht; pi->pid = pi->tid = pid;
    if (!(flags & 4)) ResumeThread(ht);
    return 1;
}

int CreateProcessW(const WCHAR *app, WCHAR *cmd, void *pa, void *ta, int inherit, int flags, void *env, const WCHAR *cwd, void *si, struct pi *pi)
{
    return crea(app, cmd, flags, cwd, NULL, pi);
}

int ResumeThread(int *t)
{
    if (*t < 0) return 0;
    write(*t, "", 1);
    close(*t); *t = -1;
    return 1;
}

int CloseHandle(void *h) { free(h); return 1; }

void *CreateJobObject(void *a, const char *n)
{
    struct job *j = calloc(1, sizeof *j);
    j->codice = -1;
    return j;
}

/* Classe 9: LimitFlags all'offset 16. */
int SetInformationJobObject(struct job *j, int c, char *i, int l) { j->flags = *(int *)(i + 16); return 1; }

/* Il job tiene il gruppo del processo. Con KILL_ON_JOB_CLOSE un guardiano aspetta su una pipe
 * che solo il custode tiene aperta: quando il custode finisce, in qualunque modo, uccide il gruppo. */
int AssignProcessToJobObject(struct job *j, struct proc *p)
{
    int t[2];
    j->gruppo = p->pid; p->job = j; j->visti[j->n++] = p->pid;
    if (!(j->flags & 0x2000)) return 1;
    if (pipe2(t, O_CLOEXEC)) return 0;
    pid_t g = fork();
    if (g == 0)
    {
        char x;
        close(t[1]);
        while (read(t[0], &x, 1) < 0 && errno == EINTR);
        kill(-j->gruppo, SIGKILL);
        _exit(0);
    }
    close(t[0]);
    if (g < 0) { close(t[1]); errno = 8; return 0; }
    return 1;
}

/* I processi vivi del gruppo (uno zombie non lo e'); ognuno entra tra i visti del job. */
static int vivi(struct job *j, pid_t *v, int max)
{
    int n = 0;
    DIR *d = opendir("/proc");
    struct dirent *e;
    while (d && (e = readdir(d)))
    {
        char f[300], b[1024], s; int g, k = 0; pid_t pid = atoi(e->d_name);
        FILE *x;
        if (pid <= 0) continue;
        snprintf(f, sizeof f, "/proc/%s/stat", e->d_name);
        if (!(x = fopen(f, "r"))) continue;
        b[fread(b, 1, sizeof b - 1, x)] = 0; fclose(x);
        char *p = strrchr(b, ')');
        if (!p || sscanf(p + 2, "%c %*d %d", &s, &g) != 2 || g != j->gruppo || s == 'Z') continue;
        if (n < max) v[n] = pid;
        n++;
        while (k < j->n && j->visti[k] != pid) k++;
        if (k == j->n && j->n < 1024) j->visti[j->n++] = pid;
    }
    if (d) closedir(d);
    return n;
}

/* Classe 1: TotalProcesses a 36, ActiveProcesses a 40. Classe 3: i conteggi a 0 e 4, gli id da 8. */
int QueryInformationJobObject(struct job *j, int c, char *i, int l, int *r)
{
    int m = c == 3 ? (l - 8) / 8 : 0;
    pid_t v[m > 0 ? m : 1];
    int n = vivi(j, v, m);
    memset(i, 0, l);
    if (c == 1) { *(int *)(i + 36) = j->n; *(int *)(i + 40) = n; *r = 48; return 1; }
    if (m > n) m = n;
    *(int *)i = n; *(int *)(i + 4) = m;
    for (int k = 0; k < m; k++) *(int64_t *)(i + 8 + 8 * k) = v[k];
    *r = 8 + 8 * m;
    return 1;
}

int TerminateJobObject(struct job *j, unsigned c) { j->codice = c; kill(-j->gruppo, SIGKILL); return 1; }

int TerminateProcess(struct proc *p, unsigned c) { p->codice = c; return kill(p->pid, SIGKILL) == 0; }

/* 259 (STILL_ACTIVE) finche' gira; poi il suo codice, o quello dato a chi l'ha ucciso. */
int GetExitCodeProcess(struct proc *p, unsigned *c)
{
    if (!p->finito)
    {
        pid_t r = waitpid(p->pid, &p->stato, WNOHANG);
        if (r == 0) { *c = 259; return 1; }
        if (r < 0) { errno = 6; return 0; }
        p->finito = 1;
    }
    long k = p->codice >= 0 ? p->codice : p->job ? p->job->codice : -1;
    if (WIFSIGNALED(p->stato) && WTERMSIG(p->stato) == SIGKILL && k >= 0) *c = k;
    else *c = WIFEXITED(p->stato) ? WEXITSTATUS(p->stato) : 128 + WTERMSIG(p->stato);
    return 1;
}

/* advapi32: il logon di Windows non c'e'. L'account e' quello locale con quel nome; la password
 * non si controlla. */
int CreateProcessWithLogonW(const WCHAR *u, const WCHAR *dom, void *pwd, int logon, const WCHAR *app, WCHAR *cmd, int flags, void *env, const WCHAR *cwd, void *si, struct pi *pi)
{
    char *n = utf8(u);
    struct passwd *pw = getpwnam(n);
    free(n);
    if (!pw) { errno = 1326; return 0; }
    return crea(app, cmd, flags, cwd, pw, pi);
}

/* Il token porta l'utente con cui il processo e' stato creato. */
int OpenProcessToken(struct proc *p, unsigned a, uid_t **t)
{
    *t = malloc(sizeof **t); **t = p->uid;
    return 1;
}

/* Classe 1, TOKEN_USER: il puntatore al SID a 0, il SID S-1-22-1-<uid> da 16 nello stesso buffer. */
int GetTokenInformation(uid_t *t, int c, unsigned char *b, int l, int *r)
{
    *r = 32;
    if (l < 32) { errno = 122; return 0; }
    memset(b, 0, 32);
    *(void **)b = b + 16;
    b[16] = 1; b[17] = 2; b[23] = 22; *(uint32_t *)(b + 24) = 1; *(uint32_t *)(b + 28) = *t;
    return 1;
}

int ConvertSidToStringSidW(unsigned char *sid, WCHAR **s)
{
    char t[200];
    unsigned long long a = 0;
    for (int i = 2; i < 8; i++) a = a << 8 | sid[i];
    int k = sprintf(t, "S-%u-%llu", sid[0], a);
    for (int i = 0; i < sid[1]; i++) k += sprintf(t + k, "-%u", *(uint32_t *)(sid + 8 + 4 * i));
    *s = malloc(2 * (k + 1));
    for (int i = 0; i <= k; i++) (*s)[i] = t[i];
    return 1;
}

/* user32: le finestre sono quelle X11 di primo livello (figlie della radice), su $DISPLAY. Un errore
 * X, come una finestra sparita tra due chiamate, non ferma il custode. */
static int ignora(Display *d, XErrorEvent *e) { return 0; }

static Display *schermo(void)
{
    static Display *d;
    static int aperto;
    if (!aperto) { aperto = 1; XSetErrorHandler(ignora); d = XOpenDisplay(NULL); }
    return d;
}

int EnumWindows(int (*f)(void *, void *), void *p)
{
    Display *d = schermo();
    Window r, g, *v = NULL;
    unsigned n = 0;
    if (d && XQueryTree(d, DefaultRootWindow(d), &r, &g, &v, &n))
        for (unsigned i = 0; i < n && f((void *)v[i], p); i++);
    if (v) XFree(v);
    return 1;
}

int IsWindowVisible(void *h)
{
    XWindowAttributes a;
    return schermo() && XGetWindowAttributes(schermo(), (Window)h, &a) && a.map_state == IsViewable;
}

/* GW_OWNER (4): la finestra di WM_TRANSIENT_FOR. */
void *GetWindow(void *h, unsigned c)
{
    Window o = 0;
    if (c != 4 || !schermo() || !XGetTransientForHint(schermo(), (Window)h, &o)) o = 0;
    return (void *)o;
}

unsigned GetWindowThreadProcessId(void *h, unsigned *pid)
{
    Display *d = schermo();
    Atom t; int f; unsigned long n, r; unsigned char *v = NULL;
    *pid = 0;
    if (d && XGetWindowProperty(d, (Window)h, XInternAtom(d, "_NET_WM_PID", False), 0, 1, False, XA_CARDINAL, &t, &f, &n, &r, &v) == Success && v && n) *pid = *(unsigned long *)v;
    if (v) XFree(v);
    return *pid;
}

/* WM_CLOSE (0x10): WM_DELETE_WINDOW, come il pulsante di chiusura di un window manager. */
int PostMessage(void *h, unsigned m, void *w, void *l)
{
    Display *d = schermo();
    XEvent e = { 0 };
    if (!d || m != 0x10) return 0;
    e.xclient.type = ClientMessage; e.xclient.window = (Window)h; e.xclient.format = 32;
    e.xclient.message_type = XInternAtom(d, "WM_PROTOCOLS", False);
    e.xclient.data.l[0] = XInternAtom(d, "WM_DELETE_WINDOW", False); e.xclient.data.l[1] = CurrentTime;
    XSendEvent(d, (Window)h, False, NoEventMask, &e);
    XFlush(d);
    return 1;
}
