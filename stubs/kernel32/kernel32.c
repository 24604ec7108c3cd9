/*
 * Stand-in for the two Windows profile functions that src/IniFile.cs imports from "kernel32",
 * built into libkernel32.so. They read and write real INI files: "[section]" lines and
 * "key=value" lines, names compared without case.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define MAX_LINES 1024
#define MAX_LINE 1024

/* Strips leading and trailing white space in place. */
static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s))
    {
        s++;
    }
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1]))
    {
        *--end = '\0';
    }
    return s;
}

/* Reads the file's lines, without their line ends; returns how many, 0 when it is missing. */
static int read_lines(const char *path, char lines[][MAX_LINE])
{
    int count = 0;
    FILE *f = fopen(path, "r");
    if (f == NULL)
    {
        return 0;
    }
    while (count < MAX_LINES && fgets(lines[count], MAX_LINE, f) != NULL)
    {
        lines[count][strcspn(lines[count], "\r\n")] = '\0';
        count++;
    }
    fclose(f);
    return count;
}

/* Tells whether a line is the header of the named section. */
static int is_section(const char *line, const char *section)
{
    char copy[MAX_LINE];
    char *s;
    size_t n;
    strcpy(copy, line);
    s = trim(copy);
    n = strlen(s);
    if (n < 2 || s[0] != '[' || s[n - 1] != ']')
    {
        return -1;
    }
    s[n - 1] = '\0';
    return strcasecmp(trim(s + 1), section) == 0;
}

/* Returns the value part of a "key=value" line for the named key, or NULL. */
static char *key_value(char *line, const char *key)
{
    char copy[MAX_LINE];
    char *eq = strchr(line, '=');
    if (eq == NULL)
    {
        return NULL;
    }
    strncpy(copy, line, eq - line);
    copy[eq - line] = '\0';
    return strcasecmp(trim(copy), key) == 0 ? eq + 1 : NULL;
}

/* Finds the key's line inside the section; *end gets the index after the section's last line. */
static int find_key(char lines[][MAX_LINE], int count, const char *section, const char *key, int *end)
{
    int i;
    int in_section = 0;
    *end = -1;
    for (i = 0; i < count; i++)
    {
        int header = is_section(lines[i], section);
        if (header >= 0)
        {
            in_section = header;
            if (header)
            {
                *end = i + 1;
            }
            continue;
        }
        if (in_section)
        {
            if (key_value(lines[i], key) != NULL)
            {
                return i;
            }
            if (trim(lines[i])[0] != '\0')
            {
                *end = i + 1;
            }
        }
    }
    return -1;
}

long WritePrivateProfileString(const char *section, const char *key, const char *value,
    const char *path)
{
    static char lines[MAX_LINES + 2][MAX_LINE];
    int count = read_lines(path, lines);
    int end;
    int found = find_key(lines, count, section, key, &end);
    int i;
    FILE *f;

    if (found >= 0)
    {
        snprintf(lines[found], MAX_LINE, "%s=%s", key, value);
    }
    else
    {
        if (end < 0)
        {
            snprintf(lines[count++], MAX_LINE, "[%s]", section);
            end = count;
        }
        memmove(lines[end + 1], lines[end], (size_t)(count - end) * MAX_LINE);
        snprintf(lines[end], MAX_LINE, "%s=%s", key, value);
        count++;
    }

    f = fopen(path, "w");
    if (f == NULL)
    {
        return 0;
    }
    for (i = 0; i < count; i++)
    {
        fprintf(f, "%s\n", lines[i]);
    }
    return fclose(f) == 0;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
    char *result, int size, const char *path)
{
    static char lines[MAX_LINES][MAX_LINE];
    int count = read_lines(path, lines);
    int end;
    int found = find_key(lines, count, section, key, &end);
    const char *value = found >= 0 ? trim(key_value(lines[found], key)) : (def ? def : "");
    int n = (int)strlen(value);

    if (size <= 0)
    {
        return 0;
    }
    if (n > size - 1)
    {
        n = size - 1;
    }
    memcpy(result, value, (size_t)n);
    result[n] = '\0';
    return n;
}
