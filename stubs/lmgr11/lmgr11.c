/*
 * Stand-in for FlexNet's client library lmgr11.dll, which can't be had here. It exports only the
 * entry points that FLEX_Communicator reaches. It reads licence text from a licence file, from a
 * folder of *.lic files, or from a licence server given as @port@host or @host (port 27000),
 * reading over TCP until the server closes, and answers feature lists, user lists and counts from
 * the FEATURE, INCREMENT and USER lines of that text. It has no vendor keys: it grants no licence,
 * and every checkout is refused.
 */
#include <dirent.h>
#include <netdb.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <unistd.h>

/* Error codes, as FlexInterface describes them. */
#define CANT_FIND_LICENSE_FILE -1
#define NO_SUCH_FEATURE -5
#define BAD_LICENCE_SIGNATURE -8
#define CANT_CONNECT_TO_SERVER -15
#define VERSION_NOT_SUPPORTED -21

/* A node of a user list; the first node of each list is a summary entry with no user. */
typedef struct user {
    char *name;
    char *host;
    struct user *next;
} user_t;

/* A user@host whose licences of a feature check_in_all_features_on_host removed. */
typedef struct removal {
    char *feature;
    char *user;
    char *host;
    struct removal *next;
} removal_t;

/* What a job holds: its path, and what it handed out last, which the listed strings point into. */
typedef struct job {
    char *path;
    char *feature_text;
    char **feature_list;
    char *user_text;
    user_t *user_list;
    removal_t *removals;
} job_t;

typedef struct {
    char *data;
    size_t length;
} text_t;

static void append(text_t *text, const char *bytes, size_t count)
{
    text->data = realloc(text->data, text->length + count + 1);
    memcpy(text->data + text->length, bytes, count);
    text->length += count;
    text->data[text->length] = '\0';
}

/* Appends a whole file; 0 when it could be read. */
static int read_file(const char *path, text_t *text)
{
    char chunk[4096];
    size_t count;
    FILE *file = fopen(path, "r");
    if (!file)
        return -1;
    while ((count = fread(chunk, 1, sizeof chunk, file)) > 0)
        append(text, chunk, count);
    append(text, "\n", 1);
    fclose(file);
    return 0;
}

static int is_licence_file(const struct dirent *entry)
{
    size_t length = strlen(entry->d_name);
    return length > 4 && strcmp(entry->d_name + length - 4, ".lic") == 0;
}

/* Appends a licence file, or every *.lic file of a folder; 0 when at least one could be read. */
static int read_path(const char *path, text_t *text)
{
    struct stat info;
    struct dirent **entries;
    int count, i, result = -1;
    if (stat(path, &info) != 0)
        return -1;
    if (!S_ISDIR(info.st_mode))
        return read_file(path, text);
    count = scandir(path, &entries, is_licence_file, alphasort);
    for (i = 0; i < count; i++) {
        char *file = malloc(strlen(path) + strlen(entries[i]->d_name) + 2);
        strcat(strcat(strcpy(file, path), "/"), entries[i]->d_name);
        if (read_file(file, text) == 0)
            result = 0;
        free(file);
        free(entries[i]);
    }
    if (count >= 0)
        free(entries);
    return result;
}

/* Appends what the server at port@host or host sends until it closes; 0 when it could be read. */
static int read_server(const char *server, text_t *text)
{
    char port[16] = "27000", chunk[4096];
    const char *host = server, *at = strchr(server, '@');
    struct addrinfo hints, *addresses, *address;
    ssize_t count;
    int socket_fd = -1;
    if (at) {
        snprintf(port, sizeof port, "%.*s", (int)(at - server), server);
        host = at + 1;
    }
    memset(&hints, 0, sizeof hints);
    hints.ai_socktype = SOCK_STREAM;
    if (getaddrinfo(host, port, &hints, &addresses) != 0)
        return -1;
    for (address = addresses; address && socket_fd < 0; address = address->ai_next) {
        socket_fd = socket(address->ai_family, address->ai_socktype, address->ai_protocol);
        if (socket_fd >= 0 && connect(socket_fd, address->ai_addr, address->ai_addrlen) != 0) {
            close(socket_fd);
            socket_fd = -1;
        }
    }
    freeaddrinfo(addresses);
    if (socket_fd < 0)
        return -1;
    while ((count = recv(socket_fd, chunk, sizeof chunk, 0)) > 0)
        append(text, chunk, count);
    close(socket_fd);
    return count < 0 ? -1 : 0;
}

/* The licence text of the job's source, to be freed by the caller; NULL with the error code in
 * *code when the source can't be read. */
static char *read_source(job_t *job, int *code)
{
    text_t text = { NULL, 0 };
    int server = job->path[0] == '@';
    append(&text, "", 0);
    if ((server ? read_server(job->path + 1, &text) : read_path(job->path, &text)) == 0)
        return text.data;
    free(text.data);
    *code = server ? CANT_CONNECT_TO_SERVER : CANT_FIND_LICENSE_FILE;
    return NULL;
}

/* Splits the line at *cursor into at most max words in place and moves *cursor to the next line;
 * returns the number of words, or -1 past the last line. */
static int next_line(char **cursor, char *words[], int max)
{
    char *line = *cursor, *end, *rest, *word;
    int count = 0;
    if (*line == '\0')
        return -1;
    end = line + strcspn(line, "\r\n");
    *cursor = *end ? end + 1 : end;
    *end = '\0';
    for (word = strtok_r(line, " \t", &rest); word && count < max; word = strtok_r(NULL, " \t", &rest))
        words[count++] = word;
    return count;
}

/* FEATURE|INCREMENT <name> <vendor> <version> <expiry> <count> ... */
static int is_licence_line(char *words[], int count)
{
    return count >= 6 && (strcmp(words[0], "FEATURE") == 0 || strcmp(words[0], "INCREMENT") == 0);
}

/* USER <feature> <user> <host>, unless check_in_all_features_on_host removed it. */
static int is_user_line(job_t *job, char *words[], int count, const char *feature)
{
    removal_t *removal;
    if (count < 4 || strcmp(words[0], "USER") != 0 || strcmp(words[1], feature) != 0)
        return 0;
    for (removal = job->removals; removal; removal = removal->next)
        if (strcmp(removal->feature, feature) == 0 && strcmp(removal->user, words[2]) == 0 &&
            strcmp(removal->host, words[3]) == 0)
            return 0;
    return 1;
}

/* Looks the feature up in the job's source: 0 with the total of the lines of at least that version
 * (-1 when one of them is uncounted) and the number of its users, else the error code. */
static int look_up(job_t *job, const char *feature, const char *version, int *total, int *in_use)
{
    int code, count, named = 0, matched = 0, sum = 0, users = 0;
    char *text = read_source(job, &code), *cursor = text, *words[6];
    if (!text)
        return code;
    while ((count = next_line(&cursor, words, 6)) >= 0) {
        if (is_licence_line(words, count) && strcmp(words[1], feature) == 0) {
            named = 1;
            if (strtod(words[3], NULL) >= strtod(version ? version : "0", NULL)) {
                matched = 1;
                /* A count of 0 or "uncounted" reads as 0: the feature is uncounted. */
                sum = (sum < 0 || atoi(words[5]) == 0) ? -1 : sum + atoi(words[5]);
            }
        } else if (is_user_line(job, words, count, feature))
            users++;
    }
    free(text);
    if (!named)
        return NO_SUCH_FEATURE;
    if (!matched)
        return VERSION_NOT_SUPPORTED;
    *total = sum;
    *in_use = users;
    return 0;
}

static void free_users(user_t *user)
{
    while (user) {
        user_t *next = user->next;
        free(user);
        user = next;
    }
}

static user_t *new_user(char *name, char *host)
{
    user_t *user = malloc(sizeof *user);
    user->name = name;
    user->host = host;
    user->next = NULL;
    return user;
}

void *new_job(job_t **job, const char *path)
{
    *job = calloc(1, sizeof **job);
    (*job)->path = strdup(path ? path : "");
    return *job;
}

void free_job(job_t *job)
{
    while (job->removals) {
        removal_t *next = job->removals->next;
        free(job->removals->feature);
        free(job->removals->user);
        free(job->removals->host);
        free(job->removals);
        job->removals = next;
    }
    free_users(job->user_list);
    free(job->user_text);
    free(job->feature_list);
    free(job->feature_text);
    free(job->path);
    free(job);
}

char **get_featurelist(job_t *job)
{
    int code, count, found = 0, i;
    char *text = read_source(job, &code), *cursor = text, *words[6], **list;
    if (!text)
        return NULL;
    list = malloc(sizeof *list);
    while ((count = next_line(&cursor, words, 6)) >= 0) {
        if (!is_licence_line(words, count))
            continue;
        for (i = 0; i < found && strcmp(list[i], words[1]) != 0; i++)
            ;
        if (i == found) {
            list = realloc(list, (found + 2) * sizeof *list);
            list[found++] = words[1];
        }
    }
    list[found] = NULL;
    free(job->feature_list);
    free(job->feature_text);
    job->feature_text = text;
    job->feature_list = list;
    return list;
}

char *get_feature(char **list, int index)
{
    int i;
    for (i = 0; i < index; i++)
        if (!list[i])
            return NULL;
    return list[index];
}

user_t *get_userlist(job_t *job, const char *feature)
{
    int code, count, named = 0;
    char *text = read_source(job, &code), *cursor = text, *words[6];
    user_t *list, *last;
    if (!text)
        return NULL;
    list = last = new_user(NULL, NULL);
    while ((count = next_line(&cursor, words, 6)) >= 0) {
        if (is_licence_line(words, count) && strcmp(words[1], feature) == 0)
            named = 1;
        else if (is_user_line(job, words, count, feature))
            last = last->next = new_user(words[2], words[3]);
    }
    if (!named) {
        free_users(list);
        free(text);
        return NULL;
    }
    free_users(job->user_list);
    free(job->user_text);
    job->user_text = text;
    job->user_list = list;
    return list;
}

user_t *get_next_user(user_t *user)
{
    return user->next;
}

char *get_username(user_t *user)
{
    return user->name;
}

char *get_hostname(user_t *user)
{
    return user->host;
}

int checkout(job_t *job, const char *feature, const char *version, int count, int flag)
{
    int total, in_use, code = look_up(job, feature, version, &total, &in_use);
    /* Without vendor keys no licence line verifies, so a licence that is found is never granted. */
    return code ? code : BAD_LICENCE_SIGNATURE;
}

int checkin(job_t *job, const char *feature, int keep)
{
    /* Nothing is ever held by a job, so there is nothing to check in. */
    return 0;
}

int heartbeat(job_t *job, int *reconnects, int minutes)
{
    int code;
    char *text = read_source(job, &code);
    if (!text)
        return CANT_CONNECT_TO_SERVER;
    free(text);
    return 0;
}

int get_feature_info(job_t *job, const char *feature, const char *version, int *total, int *in_use,
                     int *overdraft)
{
    int code = look_up(job, feature, version, total, in_use);
    if (code == 0)
        *overdraft = 0;
    return code;
}

int check_in_all_features_on_host(job_t *job, const char *feature, const char *user,
                                  const char *host, const char *display)
{
    int code;
    removal_t *removal;
    char *text = read_source(job, &code);
    if (!text)
        return code;
    free(text);
    removal = malloc(sizeof *removal);
    removal->feature = strdup(feature);
    removal->user = strdup(user);
    removal->host = strdup(host);
    removal->next = job->removals;
    job->removals = removal;
    return 0;
}
