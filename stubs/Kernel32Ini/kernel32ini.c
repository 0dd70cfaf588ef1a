/*
 * Stand-in for the two INI functions of Windows' kernel32 that DalmeZo's IniFile imports
 * (GetPrivateProfileStringA / WritePrivateProfileStringA). kernel32 does not exist here; Mono maps
 * "kernel32" to this library for DalmeZo (DalmeZo/DalmeZo.dll.config), and DalmeZo.csproj
 * builds it with cc. Sections and keys match without regard to case, values are trimmed, and a
 * missing file, section or key gives the default.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s)) s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1])) *--end = '\0';
    return s;
}

/* Returns 1 and the section name when the line is "[name]". */
static int section_of(char *line, char **name)
{
    char *s = trim(line), *close;
    if (*s != '[' || (close = strchr(s, ']')) == NULL) return 0;
    *close = '\0';
    *name = trim(s + 1);
    return 1;
}

static void copy_out(const char *value, char *out, int size)
{
    size_t n = strlen(value);
    if (size <= 0) return;
    if (n > (size_t)size - 1) n = (size_t)size - 1;
    memcpy(out, value, n);
    out[n] = '\0';
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *out, int size, const char *path)
{
    char line[4096];
    char *name;
    int in_section = 0;
    FILE *f = path ? fopen(path, "r") : NULL;
    copy_out(def ? def : "", out, size);
    if (f == NULL) return (int)strlen(out);
    while (fgets(line, sizeof line, f)) {
        char *s, *eq;
        line[strcspn(line, "\r\n")] = '\0';
        if (section_of(line, &name)) {
            in_section = strcasecmp(name, section) == 0;
            continue;
        }
        s = trim(line);
        if (!in_section || *s == ';' || (eq = strchr(s, '=')) == NULL) continue;
        *eq = '\0';
        if (strcasecmp(trim(s), key) == 0) {
            copy_out(trim(eq + 1), out, size);
            break;
        }
    }
    fclose(f);
    return (int)strlen(out);
}

/* Sets key=value in section (value NULL removes the key), creating file and section as needed. */
long WritePrivateProfileString(const char *section, const char *key, const char *value, const char *path)
{
    char line[4096], copy[4096];
    char *name, *text = NULL, *eq;
    size_t len = 0;
    int in_section = 0, found_section = 0, done = 0;
    FILE *f;
    if (section == NULL || key == NULL || path == NULL) return 0;
    f = fopen(path, "r");
    /* Rebuild the file in memory line by line. */
#define APPEND(str) do { size_t n_ = strlen(str); char *t_ = realloc(text, len + n_ + 1); \
        if (!t_) { free(text); if (f) fclose(f); return 0; } text = t_; \
        memcpy(text + len, str, n_ + 1); len += n_; } while (0)
    APPEND("");
    while (f && fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = '\0';
        strcpy(copy, line);
        if (section_of(copy, &name)) {
            if (in_section && !done && value) {
                APPEND(key); APPEND("="); APPEND(value); APPEND("\n");
                done = 1;
            }
            in_section = strcasecmp(name, section) == 0;
            found_section |= in_section;
        } else if (in_section && (eq = strchr(copy, '=')) != NULL) {
            *eq = '\0';
            if (strcasecmp(trim(copy), key) == 0) {
                if (value && !done) {
                    APPEND(key); APPEND("="); APPEND(value); APPEND("\n");
                }
                done = 1;
                continue;
            }
        }
        APPEND(line); APPEND("\n");
    }
    if (f) fclose(f);
    if (!done && value) {
        if (!found_section) { APPEND("["); APPEND(section); APPEND("]\n"); }
        APPEND(key); APPEND("="); APPEND(value); APPEND("\n");
    }
#undef APPEND
    f = fopen(path, "w");
    if (f == NULL) { free(text); return 0; }
    fputs(text, f);
    fclose(f);
    free(text);
    return 1;
}
