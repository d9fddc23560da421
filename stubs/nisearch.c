/* Stand-in for the native palette search engine, which is not on this machine: a small built-in
 * palette table searched by title and keywords, with the engine's session, search and reply calls
 * as the plug-in's imports use them. Built by the project's build with gcc -shared -fPIC. */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef void (*status_fn)(unsigned int session, int status, const uint16_t *result);

struct item { const char *category, *title, *location, *keywords; };

static const struct item palette[] = {
    { "Numeric", "Add", "Functions/Numeric/Add", "plus sum" },
    { "Numeric", "Subtract", "Functions/Numeric/Subtract", "minus difference" },
    { "Numeric", "Multiply", "Functions/Numeric/Multiply", "times product" },
    { "Numeric", "Add Array Elements", "Functions/Numeric/Add Array Elements", "sum total" },
    { "String", "Concatenate Strings", "Functions/String/Concatenate Strings", "join append add" },
    { "String", "String Length", "Functions/String/String Length", "size count characters" },
    { "String", "Search and Replace String", "Functions/String/Search and Replace String", "find match" },
    { "Array", "Index Array", "Functions/Array/Index Array", "element get" },
    { "Array", "Array Size", "Functions/Array/Array Size", "length count dimension" },
    { "Array", "Build Array", "Functions/Array/Build Array", "append add insert" },
    { "Array", "Reshape Array", "Functions/Array/Reshape Array", "resize length" },
    { "Comparison", "Equal?", "Functions/Comparison/Equal?", "same compare" },
    { "Comparison", "Max and Min", "Functions/Comparison/Max and Min", "maximum minimum compare" },
};
#define ITEMS (sizeof palette / sizeof palette[0])
#define SLOTS 64

static unsigned int sessions[SLOTS], last_session;
static struct search { unsigned int session; status_fn callback; int used, aborted; } searches[SLOTS];

static int session_slot(unsigned int id)
{
    for (int i = 0; i < SLOTS; i++)
        if (id != 0 && sessions[i] == id)
            return i;
    return -1;
}

static struct search *valid(void *handle)
{
    struct search *s = handle;
    return s >= searches && s < searches + SLOTS && s->used ? s : NULL;
}

int NISearch_OpenSession(const uint16_t *name, unsigned int *id)
{
    int slot = -1;
    for (int i = 0; i < SLOTS && slot < 0; i++)
        if (sessions[i] == 0)
            slot = i;
    if (slot < 0)
        return -2;
    *id = sessions[slot] = ++last_session;
    return 0;
}

int NISearch_CloseSession(unsigned int id)
{
    int slot = session_slot(id);
    if (slot < 0)
        return -1;
    sessions[slot] = 0;
    return 0;
}

void *InitSearchWithContext(unsigned int id, status_fn callback)
{
    if (session_slot(id) < 0)
        return NULL;
    for (int i = 0; i < SLOTS; i++)
        if (!searches[i].used) {
            searches[i] = (struct search) { id, callback, 1, 0 };
            return &searches[i];
        }
    return NULL;
}

int FinishSearch(void *handle)
{
    struct search *s = valid(handle);
    if (!s)
        return -1;
    s->used = 0;
    return 0;
}

int AbortAsyncSearch(void *handle)
{
    struct search *s = valid(handle);
    if (!s)
        return -1;
    s->aborted = 1;
    return 0;
}

int NISearch_Release(uint16_t *reply)
{
    free(reply);
    return 0;
}

void Sleep(unsigned int ms)
{
    struct timespec t = { ms / 1000, (long) (ms % 1000) * 1000000L };
    nanosleep(&t, NULL);
}

static uint16_t *widen(const char *text)
{
    size_t n = strlen(text);
    uint16_t *wide = malloc((n + 1) * sizeof *wide);
    for (size_t i = 0; i <= n; i++)
        wide[i] = (unsigned char) text[i];
    return wide;
}

/* The query's Text, entities undone and lower-cased; code units outside ASCII match nothing. */
static void query_text(const uint16_t *query, char *text, size_t size)
{
    static const char *entities[][2] = { { "&amp;", "&" }, { "&lt;", "<" }, { "&gt;", ">" }, { "&quot;", "\"" }, { "&apos;", "'" } };
    size_t n = 0;
    while (query[n])
        n++;
    char *xml = malloc(n + 1);
    for (size_t i = 0; i <= n; i++)
        xml[i] = query[i] < 0x80 ? (char) tolower(query[i]) : 0x1a;
    char *start = strstr(xml, "<text>"), *end = start ? strstr(start, "</text>") : NULL;
    size_t length = 0, count = sizeof entities / sizeof entities[0];
    for (char *p = start ? start + 6 : end; p && p < end && length + 1 < size; p++) {
        size_t e = 0;
        while (e < count && strncmp(p, entities[e][0], strlen(entities[e][0])) != 0)
            e++;
        text[length++] = e < count ? entities[e][1][0] : *p;
        p += e < count ? strlen(entities[e][0]) - 1 : 0;
    }
    text[length] = 0;
    free(xml);
}

static int contains(const char *field, const char *text)
{
    char lower[128];
    size_t i = 0;
    for (; field[i] && i + 1 < sizeof lower; i++)
        lower[i] = (char) tolower((unsigned char) field[i]);
    lower[i] = 0;
    return strstr(lower, text) != NULL;
}

/* A title match scores from 0.5 to 1 and a keyword match below 0.5, both higher the more of the
 * field the text covers. */
static double score(const struct item *item, const char *text)
{
    double n = (double) strlen(text);
    if (contains(item->title, text))
        return 0.5 + 0.5 * n / strlen(item->title);
    if (contains(item->keywords, text))
        return 0.5 * n / strlen(item->keywords);
    return 0;
}

/* Answers one Results document a category with matches: the first through reply, the others
 * through the session's callback with status 1; the callback's last call has status 0. */
int SyncSearch(void *handle, const uint16_t *query, uint16_t **reply, unsigned int flags)
{
    struct search *s = valid(handle);
    if (!s)
        return -1;
    s->aborted = 0;
    *reply = NULL;
    char text[256], doc[8192];
    query_text(query, text, sizeof text);
    for (size_t i = 0; i < ITEMS && text[0] && !s->aborted; i++) {
        if (i > 0 && strcmp(palette[i].category, palette[i - 1].category) == 0)
            continue;
        size_t length = (size_t) snprintf(doc, sizeof doc, "<Results>");
        for (size_t j = i; j < ITEMS && strcmp(palette[j].category, palette[i].category) == 0; j++) {
            double value = score(&palette[j], text);
            if (value > 0)
                length += (size_t) snprintf(doc + length, sizeof doc - length,
                    "<Result norm_score=\"%.3f\"><Property name=\"Title\">%s</Property>"
                    "<Property name=\"Location\">%s</Property></Result>", value, palette[j].title, palette[j].location);
        }
        if (length == strlen("<Results>"))
            continue;
        strcat(doc, "</Results>");
        if (*reply == NULL) {
            *reply = widen(doc);
            continue;
        }
        uint16_t *wide = widen(doc);
        s->callback(s->session, 1, wide);
        free(wide);
    }
    if (*reply == NULL)
        *reply = widen("<Results></Results>");
    s->callback(s->session, 0, NULL);
    return 0;
}
