/*
 * Stand-in for the imaging program together with its DDE library vqdde32.dll: a shared library
 * under the DLL's name that exports VISI_INITI, VISI_INIT, VISI_COMMAND, VISI_GETERRORSTRBUF and
 * VISI_EXIT. It keeps its images as files under <vqworkingdir>/Images/<PatientID>/<ImageID>.<ext>
 * and answers the %VQCMD% commands of VisiQuickCommandBuilder from them; getimage sends the
 * image's bytes as WM_COPYDATA through the user32 stand-in's SendMessage.
 */
#include <ctype.h>
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>

#define WM_COPYDATA 0x004A
#define MAX_IMAGES 1024

extern intptr_t SendMessage(void *hwnd, int msg, void *wparam, void *lparam);

typedef struct {
    intptr_t dwData;
    int cbData;
    void *lpData;
} COPYDATASTRUCT;

static int initialized;
static char workdir[4096];
static char patient[256];
static char answer[8192];
/* Kept until the next getimage: the receiver window reads it after SendMessage has returned. */
static COPYDATASTRUCT sent;

static int fail(const char *text)
{
    snprintf(answer, sizeof answer, "%s", text);
    return -1;
}

static int ok(const char *text)
{
    snprintf(answer, sizeof answer, "%s", text);
    return 0;
}

static void trim(char *text)
{
    size_t length = strlen(text);
    while (length > 0 && isspace((unsigned char)text[length - 1]))
        text[--length] = '\0';
    size_t start = strspn(text, " \t");
    memmove(text, text + start, length - start + 1);
}

/* Reads vqworkingdir from [VisiQuickDDE] of vqdde32.ini in the current directory. */
static int read_ini(void)
{
    char line[4096];
    int in_section = 0;
    FILE *ini = fopen("vqdde32.ini", "r");
    workdir[0] = '\0';
    if (ini == NULL)
        return fail("vqdde32.ini not found in the current directory");
    while (fgets(line, sizeof line, ini) != NULL) {
        trim(line);
        if (line[0] == '[') {
            in_section = strcasecmp(line, "[VisiQuickDDE]") == 0;
        } else if (in_section && strncasecmp(line, "vqworkingdir=", 13) == 0) {
            snprintf(workdir, sizeof workdir, "%s", line + 13);
            trim(workdir);
        }
    }
    fclose(ini);
    if (workdir[0] == '\0')
        return fail("vqdde32.ini names no vqworkingdir in [VisiQuickDDE]");
    initialized = 1;
    return ok("");
}

int VISI_INITI(const char *ini_path, void *callback, void *previous_window)
{
    (void)ini_path;
    (void)callback;
    (void)previous_window;
    return read_ini();
}

int VISI_INIT(void *callback)
{
    (void)callback;
    return read_ini();
}

int VISI_EXIT(void)
{
    initialized = 0;
    patient[0] = '\0';
    free(sent.lpData);
    memset(&sent, 0, sizeof sent);
    return 0;
}

int VISI_GETERRORSTRBUF(char *buffer, int length)
{
    if (buffer == NULL || length <= 0)
        return -1;
    snprintf(buffer, (size_t)length, "%s", answer);
    return (int)strlen(buffer);
}

/* Copies the value of field |code~ of the command into value; "" when absent. */
static void field(const char *command, const char *code, char *value, size_t size)
{
    char key[32];
    const char *start;
    snprintf(key, sizeof key, "|%s~", code);
    value[0] = '\0';
    start = strstr(command, key);
    if (start == NULL)
        return;
    start += strlen(key);
    size_t length = strcspn(start, "|");
    if (length >= size)
        length = size - 1;
    memcpy(value, start, length);
    value[length] = '\0';
}

static void patient_dir(const char *id, char *path, size_t size)
{
    snprintf(path, size, "%s/Images/%s", workdir, id);
}

static int image_number(const char *id)
{
    return (int)strtol(id + 1, NULL, 10);
}

static int compare_ids(const void *left, const void *right)
{
    return image_number(*(char *const *)left) - image_number(*(char *const *)right);
}

/* Fills ids with the patient's image ids (V<n>, from V<n>.bmp|jpg|png), sorted by number. */
static int list_images(const char *id, char **ids)
{
    char path[4600];
    struct dirent *entry;
    int count = 0;
    patient_dir(id, path, sizeof path);
    DIR *dir = opendir(path);
    if (dir == NULL)
        return 0;
    while ((entry = readdir(dir)) != NULL && count < MAX_IMAGES) {
        char *dot = strrchr(entry->d_name, '.');
        if ((entry->d_name[0] != 'V' && entry->d_name[0] != 'v') || dot == NULL || dot == entry->d_name + 1)
            continue;
        if (strcasecmp(dot, ".bmp") != 0 && strcasecmp(dot, ".jpg") != 0 && strcasecmp(dot, ".png") != 0)
            continue;
        ids[count] = strndup(entry->d_name, (size_t)(dot - entry->d_name));
        count++;
    }
    closedir(dir);
    qsort(ids, (size_t)count, sizeof ids[0], compare_ids);
    return count;
}

static void free_ids(char **ids, int count)
{
    for (int i = 0; i < count; i++)
        free(ids[i]);
}

static int image_count(const char *id)
{
    char *ids[MAX_IMAGES];
    int count = list_images(id, ids);
    free_ids(ids, count);
    return count;
}

static int search_photo_ids(const char *id, const char *search)
{
    char *ids[MAX_IMAGES];
    char list[sizeof answer] = "";
    int count = list_images(id, ids);
    for (int i = 0; i < count; i++) {
        if (search[0] != '\0' && strcasestr(ids[i], search) == NULL)
            continue;
        if (list[0] != '\0')
            strncat(list, ",", sizeof list - strlen(list) - 1);
        strncat(list, ids[i], sizeof list - strlen(list) - 1);
    }
    free_ids(ids, count);
    return ok(list);
}

/* A blank 8x8 white 24-bit BMP, so that the new image can be opened like any other. */
static int write_blank_bmp(const char *path)
{
    unsigned char header[54] = { 'B', 'M' };
    unsigned char pixels[8 * 8 * 3];
    uint32_t values[][2] = { { 2, sizeof header + sizeof pixels }, { 10, 54 }, { 14, 40 }, { 18, 8 }, { 22, 8 }, { 34, sizeof pixels } };
    FILE *file = fopen(path, "wb");
    if (file == NULL)
        return -1;
    for (size_t i = 0; i < sizeof values / sizeof values[0]; i++)
        memcpy(header + values[i][0], &values[i][1], 4);
    header[26] = 1;
    header[28] = 24;
    memset(pixels, 0xFF, sizeof pixels);
    fwrite(header, 1, sizeof header, file);
    fwrite(pixels, 1, sizeof pixels, file);
    fclose(file);
    return 0;
}

static int new_photo(const char *id)
{
    char *ids[MAX_IMAGES];
    char path[4600];
    char image[32];
    int next = 1;
    int count = list_images(id, ids);
    for (int i = 0; i < count; i++)
        if (image_number(ids[i]) >= next)
            next = image_number(ids[i]) + 1;
    free_ids(ids, count);
    snprintf(path, sizeof path, "%s/Images", workdir);
    mkdir(path, 0755);
    patient_dir(id, path, sizeof path);
    mkdir(path, 0755);
    snprintf(image, sizeof image, "V%d", next);
    snprintf(path + strlen(path), sizeof path - strlen(path), "/%s.bmp", image);
    if (write_blank_bmp(path) != 0)
        return fail("The new image could not be written");
    return ok(image);
}

/* Reads the image file whose id matches (by_id) or contains search into a new buffer. */
static unsigned char *read_image(const char *id, const char *search, int by_id, int *size)
{
    char *ids[MAX_IMAGES];
    char path[4600];
    const char *extensions[] = { "bmp", "jpg", "png" };
    unsigned char *data = NULL;
    int count = list_images(id, ids);
    for (int i = 0; i < count && data == NULL; i++) {
        if (by_id ? strcasecmp(ids[i], search) != 0 : strcasestr(ids[i], search) == NULL)
            continue;
        for (int e = 0; e < 3 && data == NULL; e++) {
            patient_dir(id, path, sizeof path);
            snprintf(path + strlen(path), sizeof path - strlen(path), "/%s.%s", ids[i], extensions[e]);
            FILE *file = fopen(path, "rb");
            if (file == NULL)
                continue;
            fseek(file, 0, SEEK_END);
            *size = (int)ftell(file);
            rewind(file);
            data = malloc((size_t)*size);
            if (data != NULL && fread(data, 1, (size_t)*size, file) != (size_t)*size) {
                free(data);
                data = NULL;
            }
            fclose(file);
        }
    }
    free_ids(ids, count);
    return data;
}

/* An accepted getimage whose image is not found sends nothing, as the imaging program does. */
static int get_image(const char *command, const char *id, const char *search)
{
    char value[256];
    int size = 0;
    field(command, "10", value, sizeof value);
    int flags = atoi(value);
    unsigned char *data = read_image(id, search, (flags & 0x02) != 0, &size);
    if (data == NULL)
        return ok("");
    free(sent.lpData);
    field(command, "11", value, sizeof value);
    sent.dwData = (intptr_t)atoll(value);
    sent.cbData = size;
    sent.lpData = data;
    field(command, "12", value, sizeof value);
    SendMessage((void *)(intptr_t)atoll(value), WM_COPYDATA, NULL, &sent);
    return ok("");
}

int VISI_COMMAND(const char *command)
{
    char name[64];
    char id[256];
    char search[256];
    char text[512];

    if (!initialized)
        return fail("VQDDE is not initialized");
    if (command == NULL || strncmp(command, "%VQCMD%=", 8) != 0)
        return fail("Not a %VQCMD% command");
    size_t length = strcspn(command + 8, "|");
    snprintf(name, sizeof name, "%.*s", (int)(length < sizeof name ? length : sizeof name - 1), command + 8);
    field(command, "100", id, sizeof id);
    field(command, "201", search, sizeof search);

    if (strcasecmp(name, "closepat") == 0 || strcasecmp(name, "quit") == 0) {
        patient[0] = '\0';
        return ok("");
    }
    if (strcasecmp(name, "getxrayinfo") == 0) {
        if (patient[0] == '\0')
            return fail("No patient is selected");
        snprintf(text, sizeof text, "PatientID=%s;ImageCount=%d", patient, image_count(patient));
        return ok(text);
    }
    if (strcasecmp(name, "newpat") != 0 && strcasecmp(name, "newphoto") != 0 && strcasecmp(name, "searchphotoids") != 0
        && strcasecmp(name, "searchtstatus") != 0 && strcasecmp(name, "openpat") != 0 && strcasecmp(name, "getimage") != 0)
        return fail("Unknown command");
    if (id[0] == '\0' || strchr(id, '/') != NULL || strcmp(id, "..") == 0)
        return fail("A valid PatientID (|100~) is required");

    if (strcasecmp(name, "newpat") == 0 || strcasecmp(name, "openpat") == 0) {
        snprintf(patient, sizeof patient, "%s", id);
        return ok("");
    }
    if (strcasecmp(name, "newphoto") == 0)
        return new_photo(id);
    if (strcasecmp(name, "searchphotoids") == 0)
        return search_photo_ids(id, search);
    if (strcasecmp(name, "searchtstatus") == 0) {
        snprintf(text, sizeof text, "%d", image_count(id));
        return ok(text);
    }
    return get_image(command, id, search);
}
