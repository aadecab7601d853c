/*
 * Stand-in for the real native kernel wincore-kernel, which can't be had here. It keeps the
 * connection and the event backlog in the process and answers each call of the C ABI declared in
 * src/Internal/NativeMethods.cs with a newly allocated JSON string that wincore_free releases.
 */
#include <ctype.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

static int connected;
static struct timespec connected_at;
static char **events;
static size_t event_count;

static char *format(const char *fmt, ...)
{
    va_list args;
    va_start(args, fmt);
    int size = vsnprintf(NULL, 0, fmt, args) + 1;
    va_end(args);
    char *text = malloc(size);
    va_start(args, fmt);
    vsnprintf(text, size, fmt, args);
    va_end(args);
    return text;
}

/* The text as the body of a JSON string. */
static char *escape(const char *text, size_t length)
{
    char *escaped = malloc(length * 6 + 1), *out = escaped;
    for (size_t i = 0; i < length; i++) {
        unsigned char c = text[i];
        if (c == '"' || c == '\\') {
            *out++ = '\\';
            *out++ = c;
        } else if (c < 0x20) {
            out += sprintf(out, "\\u%04x", c);
        } else {
            *out++ = c;
        }
    }
    *out = '\0';
    return escaped;
}

static char *error(const char *code, const char *message)
{
    return format("{\"success\":false,\"error\":{\"code\":\"%s\",\"message\":\"%s\"}}", code, message);
}

static long long uptime(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (long long)(now.tv_sec - connected_at.tv_sec) - (now.tv_nsec < connected_at.tv_nsec);
}

static void queue(const char *type, const char *data, size_t length)
{
    struct timespec now;
    clock_gettime(CLOCK_REALTIME, &now);
    events = realloc(events, (event_count + 1) * sizeof *events);
    events[event_count++] = format("{\"type\":\"%s\",\"timestamp\":%lld,\"data\":%.*s}", type,
                                   (long long)now.tv_sec * 1000 + now.tv_nsec / 1000000, (int)length, data);
}

char *wincore_status(void)
{
    if (!connected)
        return format("{\"success\":true,\"data\":{\"status\":\"disconnected\"}}");
    return format("{\"success\":true,\"data\":{\"status\":\"connected\",\"uptime\":%lld}}", uptime());
}

char *wincore_connect(const char *config)
{
    const char *start = config ? config : "";
    size_t length = strlen(start);
    while (length && isspace((unsigned char)*start)) {
        start++;
        length--;
    }
    while (length && isspace((unsigned char)start[length - 1]))
        length--;
    if (!length || start[0] != '{' || start[length - 1] != '}') {
        char *shown = escape(start, length);
        char *reply = format("{\"success\":false,\"error\":{\"code\":\"INVALID_CONFIG\","
                             "\"message\":\"config is not a JSON object\","
                             "\"message_full\":\"config must be a JSON object from '{' to '}', got %s%s%s\"}}",
                             config ? "\\\"" : "null", shown, config ? "\\\"" : "");
        free(shown);
        return reply;
    }
    if (connected)
        return error("ALREADY_CONNECTED", "already connected");
    connected = 1;
    clock_gettime(CLOCK_MONOTONIC, &connected_at);
    queue("connected", start, length);
    return format("{\"success\":true}");
}

char *wincore_disconnect(void)
{
    if (!connected)
        return error("NOT_CONNECTED", "not connected");
    char data[64];
    int length = snprintf(data, sizeof data, "{\"uptime\":%lld}", uptime());
    connected = 0;
    queue("disconnected", data, length);
    return format("{\"success\":true}");
}

char *wincore_events(void)
{
    size_t size = 96;
    for (size_t i = 0; i < event_count; i++)
        size += strlen(events[i]) + 1;
    char *reply = malloc(size), *out = reply;
    out += sprintf(out, "{\"success\":true,\"data\":{\"events\":[");
    for (size_t i = 0; i < event_count; i++) {
        out += sprintf(out, "%s%s", i ? "," : "", events[i]);
        free(events[i]);
    }
    sprintf(out, "],\"count\":%zu}}", event_count);
    event_count = 0;
    return reply;
}

void wincore_free(char *reply)
{
    free(reply);
}
