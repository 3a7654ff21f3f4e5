/*
 * Stand-in for the recorder maker's native SDK, evAPI.dll, and for the Lorvatia HDVR recorder behind it.
 * Neither can be had: this is a plain recorder in memory, described by the settings file that the
 * environment variable EVAPI_RECORDER names (recorder.conf beside this file is a sample): its host and
 * port, user and password, cameras ("camera ID NAME") and, optionally, "log FILE". Each change made on
 * the recorder is written as one line to that log file, or to standard error where there is none.
 * Only the exports that LorvatiaRecorder calls, with the signatures of src/EVAPI.cs; 0 is success.
 * Built with gcc -shared -fPIC into evAPI.dll beside the plug-in.
 */
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX 64

typedef int (*evapi_callback)(int param, int value, void *payload, unsigned int length);

struct camera { unsigned int id; char name[80]; };
struct link { unsigned int camera; int pre_roll, post_roll; };
struct trigger { int id, on, links; char name[256]; struct link link[MAX]; };

struct handle {
	char host[1000], user[1000], password[1000], log[1000];
	int port, cameras, opened, logged_in;
	struct camera camera[MAX];
	evapi_callback callback;
};

/* The recorder keeps its soft triggers as long as it runs, across handles. */
static struct trigger triggers[MAX];
static int trigger_count;

static void record(struct handle *h, const char *format, ...)
{
	FILE *out = h->log[0] ? fopen(h->log, "a") : stderr;
	va_list args;
	if (!out)
		return;
	va_start(args, format);
	vfprintf(out, format, args);
	va_end(args);
	fputc('\n', out);
	if (out == stderr)
		fflush(out);
	else
		fclose(out);
}

static int load(struct handle *h, const char *path)
{
	char line[1024], key[32], value[1000];
	FILE *f = path ? fopen(path, "r") : NULL;
	if (!f)
		return 0;
	while (fgets(line, sizeof line, f)) {
		if (sscanf(line, "%31s %999[^\r\n]", key, value) != 2)
			continue;
		if (!strcmp(key, "host"))
			snprintf(h->host, sizeof h->host, "%s", value);
		else if (!strcmp(key, "port"))
			h->port = atoi(value);
		else if (!strcmp(key, "user"))
			snprintf(h->user, sizeof h->user, "%s", value);
		else if (!strcmp(key, "password"))
			snprintf(h->password, sizeof h->password, "%s", value);
		else if (!strcmp(key, "log"))
			snprintf(h->log, sizeof h->log, "%s", value);
		else if (!strcmp(key, "camera") && h->cameras < MAX
			 && sscanf(value, "%u %79[^\r\n]", &h->camera[h->cameras].id, h->camera[h->cameras].name) == 2)
			h->cameras++;
	}
	fclose(f);
	return 1;
}

static struct trigger *find_trigger(struct handle *h, int id)
{
	for (int i = 0; h->logged_in && i < trigger_count; i++)
		if (triggers[i].id == id)
			return &triggers[i];
	return NULL;
}

void *EVAPI_Init(void)
{
	struct handle *h = calloc(1, sizeof *h);
	if (h && !load(h, getenv("EVAPI_RECORDER"))) {
		free(h);
		h = NULL;
	}
	return h;
}

int EVAPI_SetCallback(struct handle *h, evapi_callback callback)
{
	h->callback = callback;
	return 0;
}

int EVAPI_Open(struct handle *h, const char *host, short port)
{
	h->logged_in = 0;
	h->opened = host && !strcmp(host, h->host) && port == h->port;
	return h->opened ? 0 : -1;
}

int EVAPI_Login(struct handle *h, const char *user, const char *password)
{
	h->logged_in = h->opened && user && password && !strcmp(user, h->user) && !strcmp(password, h->password);
	return h->logged_in ? 0 : -1;
}

int EVAPI_Close(struct handle *h)
{
	h->opened = h->logged_in = 0;
	return 0;
}

void EVAPI_Cleanup(struct handle *h)
{
	free(h);
}

int EVAPI_Select(struct handle *h, unsigned int timeout)
{
	return 0;
}

unsigned int EVAPI_NumCameras(struct handle *h)
{
	return h->logged_in ? h->cameras : 0;
}

unsigned int EVAPI_GetCameraId(struct handle *h, unsigned int index)
{
	return h->logged_in && index < (unsigned int)h->cameras ? h->camera[index].id : 0;
}

int EVAPI_GetCameraName(struct handle *h, unsigned int camera_id, char *name, unsigned int length)
{
	for (int i = 0; h->logged_in && i < h->cameras; i++)
		if (h->camera[i].id == camera_id) {
			snprintf(name, length, "%s", h->camera[i].name);
			return 0;
		}
	return -1;
}

unsigned int EVAPI_NumSoftTriggers(struct handle *h)
{
	return h->logged_in ? trigger_count : 0;
}

int EVAPI_GetSoftTriggerId(struct handle *h, unsigned int index)
{
	return h->logged_in && index < (unsigned int)trigger_count ? triggers[index].id : -1;
}

int EVAPI_GetSoftTriggerName(struct handle *h, unsigned int trigger_id, char *name, unsigned int length)
{
	struct trigger *t = find_trigger(h, trigger_id);
	if (!t)
		return -1;
	snprintf(name, length, "%s", t->name);
	return 0;
}

int EVAPI_CreateSoftTrigger(struct handle *h, const char *name)
{
	struct trigger *t = &triggers[trigger_count];
	if (!h->logged_in || trigger_count == MAX)
		return -1;
	t->id = trigger_count + 1;
	snprintf(t->name, sizeof t->name, "%s", name ? name : "");
	trigger_count++;
	record(h, "trigger %d '%s' created", t->id, t->name);
	return 0;
}

int EVAPI_LinkRecording(struct handle *h, int trigger_id, unsigned int camera_id, int pre_roll, int post_roll, int log)
{
	struct trigger *t = find_trigger(h, trigger_id);
	if (!t || t->links == MAX)
		return -1;
	t->link[t->links++] = (struct link){ camera_id, pre_roll, post_roll };
	record(h, "trigger %d '%s' linked to camera %u, pre-roll %d, post-roll %d", t->id, t->name, camera_id, pre_roll, post_roll);
	return 0;
}

int EVAPI_SetSoftTrigger(struct handle *h, int trigger_id, int on)
{
	struct trigger *t = find_trigger(h, trigger_id);
	char cameras[MAX * 12] = "";
	if (!t)
		return -1;
	if (t->on == !!on)
		return 0;
	t->on = !!on;
	for (int i = 0; i < t->links; i++)
		snprintf(cameras + strlen(cameras), sizeof cameras - strlen(cameras), " %u", t->link[i].camera);
	record(h, "trigger %d '%s' recording %s, cameras%s", t->id, t->name, on ? "on" : "off", cameras);
	return 0;
}
