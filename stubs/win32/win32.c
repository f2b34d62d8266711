/*
 * Stand-in for the Windows API calls of ChromePickerBroker under Mono on Linux (user32 FindWindow;
 * kernel32 CreateFile on a named pipe, CreateFileMapping, MapViewOfFile, UnmapViewOfFile, CloseHandle,
 * CreateProcess, LocalFree; advapi32 GetTokenInformation, ConvertSidToStringSid). The program's
 * App.config maps those DLL names here with dllmap entries for os="!windows"; on Windows the real
 * DLLs are used. Each call does its work with X11, Unix sockets, POSIX shared memory and posix_spawn.
 */
#define _GNU_SOURCE
#include <X11/Xlib.h>
#include <fcntl.h>
#include <limits.h>
#include <mono/metadata/appdomain.h>
#include <mono/metadata/class.h>
#include <mono/metadata/object.h>
#include <spawn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <unistd.h>

extern char **environ;

/* user32: a top-level window of $DISPLAY with that title, or 0. */
void *FindWindow(const char *className, const char *windowName)
{
	Display *display = XOpenDisplay(NULL);
	if (!display)
		return NULL;
	Window root, parent, *children = NULL, found = 0;
	unsigned int count = 0;
	if (XQueryTree(display, DefaultRootWindow(display), &root, &parent, &children, &count)) {
		for (unsigned int i = 0; i < count && !found; i++) {
			char *name = NULL;
			if (XFetchName(display, children[i], &name) && name) {
				if (windowName && strcmp(name, windowName) == 0)
					found = children[i];
				XFree(name);
			}
		}
		XFree(children);
	}
	XCloseDisplay(display);
	return (void *)found;
}

/* Calls a method without arguments, declared on the object's class or a base class. */
static MonoObject *call(MonoObject *object, const char *name)
{
	MonoMethod *method = NULL;
	for (MonoClass *c = mono_object_get_class(object); c && !method; c = mono_class_get_parent(c))
		method = mono_class_get_method_from_name(c, name, 0);
	return mono_runtime_invoke(method, object, NULL, NULL);
}

/* kernel32: "\\.\pipe\NAME" is the Unix socket where Mono's NamedPipeServerStream("NAME") listens.
 * Mono's FileStream takes only handles that Mono opened: open /dev/null through the runtime,
 * let go of its handle, and put the connected socket on that descriptor. As on a Windows pipe,
 * a read returns what has arrived. */
void *CreateFile(const char *fileName, uint32_t access, uint32_t share, void *security,
	uint32_t disposition, uint32_t flags, void *templateFile)
{
	const char *prefix = "\\\\.\\pipe\\";
	struct sockaddr_un address = { .sun_family = AF_UNIX };
	if (strncmp(fileName, prefix, strlen(prefix)) != 0)
		return (void *)-1;
	snprintf(address.sun_path, sizeof address.sun_path, "/tmp/CoreFxPipe_%s", fileName + strlen(prefix));

	int sock = socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0);
	if (sock < 0 || connect(sock, (struct sockaddr *)&address, sizeof address) != 0) {
		if (sock >= 0)
			close(sock);
		return (void *)-1;
	}

	MonoClass *file = mono_class_from_name(mono_get_corlib(), "System.IO", "File");
	int openMode = 3, readWrite = 3; /* FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite */
	void *args[] = { mono_string_new(mono_domain_get(), "/dev/null"), &openMode, &readWrite, &readWrite };
	MonoObject *stream = mono_runtime_invoke(mono_class_get_method_from_name(file, "Open", 4), NULL, args, NULL);
	MonoObject *handle = call(stream, "get_SafeFileHandle");
	int fd = (int)*(intptr_t *)mono_object_unbox(call(handle, "DangerousGetHandle"));
	call(handle, "SetHandleAsInvalid");
	dup2(sock, fd);
	close(sock);
	return (void *)(intptr_t)fd;
}

/* kernel32: a named mapping is a POSIX shared memory object, "Local\X" named "/Local_X". */
void *CreateFileMapping(void *file, void *attributes, uint32_t protect, uint32_t sizeHigh, uint32_t sizeLow,
	const char *name)
{
	char shmName[NAME_MAX] = "/";
	strncat(shmName, name, sizeof shmName - 2);
	for (char *c = shmName + 1; *c; c++)
		if (*c == '\\' || *c == '/')
			*c = '_';
	int fd = shm_open(shmName, O_CREAT | O_RDWR | O_CLOEXEC, 0600);
	if (fd < 0)
		return NULL;
	if (ftruncate(fd, ((off_t)sizeHigh << 32) | sizeLow) != 0) {
		close(fd);
		shm_unlink(shmName);
		return NULL;
	}
	return (void *)(intptr_t)fd;
}

static struct { void *address; size_t size; } views[64];

void *MapViewOfFile(void *mapping, uint32_t access, uint32_t offsetHigh, uint32_t offsetLow, uint32_t size)
{
	int protect = (access & 2 ? PROT_WRITE : 0) | (access & 4 ? PROT_READ : 0);
	void *address = mmap(NULL, size, protect, MAP_SHARED, (int)(intptr_t)mapping,
		((off_t)offsetHigh << 32) | offsetLow);
	if (address == MAP_FAILED)
		return NULL;
	for (int i = 0; i < 64; i++)
		if (!views[i].address) {
			views[i].address = address;
			views[i].size = size;
			break;
		}
	return address;
}

int UnmapViewOfFile(void *address)
{
	for (int i = 0; i < 64; i++)
		if (address && views[i].address == address) {
			views[i].address = NULL;
			return munmap(address, views[i].size) == 0;
		}
	return 0;
}

/* kernel32: closing a mapping's handle ends it, as it ends with its last handle on Windows. */
int CloseHandle(void *object)
{
	char link[32], path[PATH_MAX];
	snprintf(link, sizeof link, "/proc/self/fd/%d", (int)(intptr_t)object);
	ssize_t length = readlink(link, path, sizeof path - 1);
	if (length > 0) {
		path[length] = 0;
		if (strncmp(path, "/dev/shm/", 9) == 0)
			shm_unlink(path + 8);
	}
	return close((int)(intptr_t)object) == 0;
}

/* kernel32: starts the file in that directory without waiting; like a handle-less GUI program on
 * Windows, it inherits none of the broker's standard handles. */
struct process_information { void *process, *thread; uint32_t processId, threadId; };

int CreateProcess(const char *application, char *commandLine, void *processAttributes, void *threadAttributes,
	int inheritHandles, uint32_t creationFlags, void *environment, const char *currentDirectory,
	void *startupInfo, struct process_information *processInformation)
{
	posix_spawn_file_actions_t actions;
	posix_spawn_file_actions_init(&actions);
	if (currentDirectory)
		posix_spawn_file_actions_addchdir_np(&actions, currentDirectory);
	for (int fd = 0; fd < 3; fd++)
		posix_spawn_file_actions_addopen(&actions, fd, "/dev/null", fd ? O_WRONLY : O_RDONLY, 0);
	char *argv[] = { (char *)application, NULL };
	pid_t pid;
	int error = posix_spawn(&pid, application, &actions, NULL, argv, environ);
	posix_spawn_file_actions_destroy(&actions);
	if (error)
		return 0;
	processInformation->processId = (uint32_t)pid;
	return 1;
}

/* advapi32: the token is the uid under Mono; its one group is the logon SID S-1-5-5-0-<uid>. */
struct sid { uint8_t revision, subAuthorityCount, authority[6]; uint32_t subAuthority[3]; };
struct token_groups {
	uint32_t groupCount;
	struct { struct sid *sid; uint32_t attributes; } groups[1];
	struct sid logon;
};

int GetTokenInformation(void *token, int informationClass, struct token_groups *information, int length,
	int *returnLength)
{
	*returnLength = sizeof(struct token_groups);
	if (informationClass != 2 /* TokenGroups */ || !information || length < (int)sizeof(struct token_groups))
		return 0;
	struct sid logon = { 1, 3, { 0, 0, 0, 0, 0, 5 }, { 5, 0, (uint32_t)(intptr_t)token } };
	information->groupCount = 1;
	information->logon = logon;
	information->groups[0].sid = &information->logon;
	information->groups[0].attributes = 0xC0000000; /* SE_GROUP_LOGON_ID */
	return 1;
}

int ConvertSidToStringSid(struct sid *sid, char **stringSid)
{
	uint64_t authority = 0;
	for (int i = 0; i < 6; i++)
		authority = authority << 8 | sid->authority[i];
	char text[128];
	int length = snprintf(text, sizeof text, "S-%u-%llu", sid->revision, (unsigned long long)authority);
	for (int i = 0; i < sid->subAuthorityCount && i < 3; i++)
		length += snprintf(text + length, sizeof text - length, "-%u", sid->subAuthority[i]);
	*stringSid = strdup(text);
	return *stringSid != NULL;
}

void *LocalFree(void *memory)
{
	free(memory);
	return NULL;
}
