/* Stand-in for psftp.dll (PuTTY's SFTP client built as a library): the entry points
   that SMFTP's SFTPClient calls, done on libssh's SSH and SFTP. */
#include <libssh/libssh.h>
#include <libssh/sftp.h>
#include <dirent.h>
#include <fcntl.h>
#include <fnmatch.h>
#include <glob.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

static ssh_session ssh;
static sftp_session sftp;
static char cwd[4096];
static int recurse;

void dllmain_cleanup(void)
{
    if (sftp)
        sftp_free(sftp);
    if (ssh)
    {
        ssh_disconnect(ssh);
        ssh_free(ssh);
    }
    sftp = NULL;
    ssh = NULL;
}

/* argv: exe -l USER -pw PASSWORD -P PORT -batch -y HOST; 0 when connected */
int dllmain(int argc, char **argv)
{
    const char *user = NULL, *pw = NULL, *port = "22", *host = NULL;
    char *home;
    int i;
    for (i = 1; i < argc; i++)
    {
        if (!strcmp(argv[i], "-l") && i + 1 < argc)
            user = argv[++i];
        else if (!strcmp(argv[i], "-pw") && i + 1 < argc)
            pw = argv[++i];
        else if (!strcmp(argv[i], "-P") && i + 1 < argc)
            port = argv[++i];
        else if (argv[i][0] != '-')
            host = argv[i];
    }
    dllmain_cleanup();
    if (!user || !pw || !host || !(ssh = ssh_new()))
        return 1;
    ssh_options_set(ssh, SSH_OPTIONS_HOST, host);
    ssh_options_set(ssh, SSH_OPTIONS_USER, user);
    ssh_options_set(ssh, SSH_OPTIONS_PORT_STR, port);
    /* -y: the server's host key is taken without asking */
    if (ssh_connect(ssh) != SSH_OK || ssh_userauth_password(ssh, NULL, pw) != SSH_AUTH_SUCCESS
        || !(sftp = sftp_new(ssh)) || sftp_init(sftp) != SSH_OK || !(home = sftp_canonicalize_path(sftp, ".")))
    {
        dllmain_cleanup();
        return 1;
    }
    snprintf(cwd, sizeof cwd, "%s", home);
    ssh_string_free_char(home);
    return 0;
}

/* a remote path taken from the remote current folder */
static void resolve(char *out, const char *path)
{
    if (path[0] == '/')
        snprintf(out, 4096, "%s", path);
    else
        snprintf(out, 4096, "%s/%s", strcmp(cwd, "/") ? cwd : "", path);
}

static int copy_file(const char *from, const char *to, int upload)
{
    char buf[32768];
    ssize_t n = 0;
    int ok;
    sftp_file rf = sftp_open(sftp, upload ? to : from, upload ? O_WRONLY | O_CREAT | O_TRUNC : O_RDONLY, 0644);
    FILE *lf = fopen(upload ? from : to, upload ? "rb" : "wb");
    ok = rf && lf;
    while (ok && (n = upload ? (ssize_t)fread(buf, 1, sizeof buf, lf) : sftp_read(rf, buf, sizeof buf)) > 0)
        ok = (upload ? sftp_write(rf, buf, n) : (ssize_t)fwrite(buf, 1, n, lf)) == n;
    if (rf)
        sftp_close(rf);
    if (lf)
        fclose(lf);
    return ok && n == 0;
}

/* remote file or folder into local path */
static int get(const char *rpath, const char *lpath, int isdir)
{
    char r[4096], l[4096];
    sftp_dir dir;
    sftp_attributes a;
    int ok = 1;
    if (!isdir)
        return copy_file(rpath, lpath, 0);
    if (!recurse || (mkdir(lpath, 0755) && access(lpath, F_OK)) || !(dir = sftp_opendir(sftp, rpath)))
        return 0;
    while ((a = sftp_readdir(sftp, dir)))
    {
        if (strcmp(a->name, ".") && strcmp(a->name, ".."))
        {
            snprintf(r, sizeof r, "%s/%s", rpath, a->name);
            snprintf(l, sizeof l, "%s/%s", lpath, a->name);
            ok &= get(r, l, a->type == SSH_FILEXFER_TYPE_DIRECTORY);
        }
        sftp_attributes_free(a);
    }
    sftp_closedir(dir);
    return ok;
}

/* local file or folder into remote path */
static int put(const char *lpath, const char *rpath)
{
    char r[4096], l[4096];
    struct stat st;
    DIR *dir;
    struct dirent *e;
    int ok = 1;
    if (stat(lpath, &st))
        return 0;
    if (!S_ISDIR(st.st_mode))
        return copy_file(lpath, rpath, 1);
    if (!recurse || !(dir = opendir(lpath)))
        return 0;
    sftp_mkdir(sftp, rpath, 0755);
    while ((e = readdir(dir)))
    {
        if (strcmp(e->d_name, ".") && strcmp(e->d_name, ".."))
        {
            snprintf(l, sizeof l, "%s/%s", lpath, e->d_name);
            snprintf(r, sizeof r, "%s/%s", rpath, e->d_name);
            ok &= put(l, r);
        }
    }
    closedir(dir);
    return ok;
}

/* each remote name or wildcard matched against its folder's listing; 0 when one matches nothing */
static int each_remote(char **names, int n, int del)
{
    char path[4096], full[4096], *base;
    sftp_dir dir;
    sftp_attributes a;
    int ok = 1, found, isdir;
    while (n--)
    {
        resolve(path, *names++);
        base = strrchr(path, '/');
        *base++ = '\0';
        if (!(dir = sftp_opendir(sftp, path[0] ? path : "/")))
            return 0;
        found = 0;
        while ((a = sftp_readdir(sftp, dir)))
        {
            if (strcmp(a->name, ".") && strcmp(a->name, "..") && !fnmatch(base, a->name, 0))
            {
                found = 1;
                isdir = a->type == SSH_FILEXFER_TYPE_DIRECTORY;
                snprintf(full, sizeof full, "%s/%s", path, a->name);
                ok &= del ? !isdir && !sftp_unlink(sftp, full) : get(full, a->name, isdir);
            }
            sftp_attributes_free(a);
        }
        sftp_closedir(dir);
        ok &= found;
    }
    return ok;
}

/* each local name or wildcard by glob, into the remote current folder */
static int each_local(char **names, int n)
{
    char r[4096];
    const char *base;
    glob_t g;
    size_t i;
    int ok = 1;
    while (n--)
    {
        if (glob(*names++, 0, NULL, &g))
            return 0;
        for (i = 0; i < g.gl_pathc; i++)
        {
            base = strrchr(g.gl_pathv[i], '/') ? strrchr(g.gl_pathv[i], '/') + 1 : g.gl_pathv[i];
            resolve(r, base);
            ok &= put(g.gl_pathv[i], r);
        }
        globfree(&g);
    }
    return ok;
}

/* psftp's words: split on spaces, "..." keeps spaces */
static int split(char *s, char **words)
{
    int n = 0, quoted = 0;
    char *out;
    while (n < 64)
    {
        while (*s == ' ')
            s++;
        if (!*s)
            break;
        for (words[n++] = out = s; *s && (quoted || *s != ' '); s++)
        {
            if (*s == '"')
                quoted = !quoted;
            else
                *out++ = *s;
        }
        if (*s)
            s++;
        *out = '\0';
    }
    return n;
}

/* one psftp command: 1 on success, 0 on failure */
int do_sftp2(const char *cmdLine)
{
    char line[4096], path[4096], *w[64], **names, *cmd;
    sftp_attributes a;
    char *real;
    int ok, n;
    if (!sftp)
        return 0;
    snprintf(line, sizeof line, "%s", cmdLine);
    n = split(line, w);
    recurse = n > 2 && !strcmp(w[1], "-r");
    if ((n -= 1 + recurse) < 1)
        return 0;
    cmd = w[0];
    names = w + 1 + recurse;
    if (!strcmp(cmd, "lcd"))
        return !chdir(*names);
    if (!strcmp(cmd, "mget"))
        return each_remote(names, n, 0);
    if (!strcmp(cmd, "del"))
        return each_remote(names, n, 1);
    if (!strcmp(cmd, "mput"))
        return each_local(names, n);
    resolve(path, *names);
    if (!strcmp(cmd, "rmdir"))
        return !sftp_rmdir(sftp, path);
    if (strcmp(cmd, "cd") || !(real = sftp_canonicalize_path(sftp, path)))
        return 0;
    a = sftp_stat(sftp, real);
    ok = a && a->type == SSH_FILEXFER_TYPE_DIRECTORY;
    if (ok)
        snprintf(cwd, sizeof cwd, "%s", real);
    sftp_attributes_free(a);
    ssh_string_free_char(real);
    return ok;
}
