/* Stand-in for the four kernel32 calls that Tunnel makes for Windows' job objects. A job keeps its
   LimitFlags and one process; closing a job with KILL_ON_JOB_CLOSE (0x2000) kills that process.
   Non-zero means success, as on Windows. */
#include <dirent.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

struct job { int used, flags; pid_t pid; };
static struct job jobs[64];

static struct job *find(void *handle) {
  struct job *job = handle;
  return job >= jobs && job < jobs + 64 && job->used ? job : NULL;
}

void *CreateJobObject(void *security, const char *name) {
  for (int i = 0; i < 64; i++)
    if (!jobs[i].used) { jobs[i] = (struct job){1, 0, 0}; return &jobs[i]; }
  return NULL;
}

/* Class 9 is the extended limit information; LimitFlags sits at offset 16. */
int SetInformationJobObject(void *handle, int cls, void *buffer, unsigned length) {
  struct job *job = find(handle);
  if (!job || cls != 9 || length < 20) return 0;
  memcpy(&job->flags, (char *)buffer + 16, 4);
  return 1;
}

/* Mono's Process.Handle is no pid, so the job takes the caller's newest child process. */
int AssignProcessToJobObject(void *handle, void *process) {
  struct job *job = find(handle);
  DIR *proc = opendir("/proc");
  struct dirent *entry;
  unsigned long long newest = 0, start;
  char path[300], line[1024], *end;
  int ppid;
  if (!job || !proc) return 0;
  while ((entry = readdir(proc))) {
    snprintf(path, sizeof path, "/proc/%s/stat", entry->d_name);
    FILE *stat = fopen(path, "r");
    if (!stat) continue;
    if (fgets(line, sizeof line, stat) && (end = strrchr(line, ')')) &&
        sscanf(end + 2, "%*c %d %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s "
          "%*s %*s %llu", &ppid, &start) == 2 && ppid == getpid() && start >= newest) {
      newest = start;
      job->pid = atoi(entry->d_name);
    }
    fclose(stat);
  }
  closedir(proc);
  return job->pid != 0;
}

int CloseHandle(void *handle) {
  struct job *job = find(handle);
  if (!job) return 0;
  if (job->flags & 0x2000 && job->pid) kill(job->pid, SIGKILL);
  job->used = 0;
  return 1;
}
