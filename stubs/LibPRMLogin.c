/*
 * Stand-in for the PRM installation's LibPRMLogin.dll, which can't be had here: a small working
 * replacement of the two functions that the program calls. It reads the settings file named by the
 * environment variable PRM_LOGIN_CONFIG, whose lines are
 *   UserId=<database user id>
 *   Password=<database password>
 *   ServerSet=<server set name>;<PRM server name>     (one line a server set)
 * Built with gcc to libLibPRMLogin.so, which Mono loads for DllImport("LibPRMLogin.dll").
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define PRMLOGIN_MAX_DB_NAME (248 + 8)
#define PRMLOGIN_MAX_SERVER_SET_NAME (56 + 7)
#define PRMLOGIN_MAX_USER_ID (64 + 8)
#define PRMLOGIN_MAX_PASSWORD (24 + 8)
#define PRMLOGIN_SUCCESS 0
#define PRMLOGIN_ERROR 1
#define MAX_LINE 1024

typedef struct
{
  char ServerSetName[PRMLOGIN_MAX_SERVER_SET_NAME + 1];
  char PrmServerName[PRMLOGIN_MAX_DB_NAME + 1];
} ClientServerSetConnection;

static FILE *OpenSettings(void)
{
  const char *path = getenv("PRM_LOGIN_CONFIG");
  return ((path != NULL) ? fopen(path, "r") : NULL);
}

/* When line is "<key>=<value>", copies the value without its line break into value, cut to size. */
static int ReadValue(const char *line, const char *key, char *value, size_t size)
{
  size_t keyLength = strlen(key);
  if ((strncmp(line, key, keyLength) != 0) || (line[keyLength] != '='))
  {
    return (0);
  }
  line += keyLength + 1;
  snprintf(value, size, "%.*s", (int)strcspn(line, "\r\n"), line);
  return (1);
}

/* Fills userId and password; 1 (Error) when the file or one of the two values is missing. */
int PRML_GetPRMDBConnectUser(char *userId, char *password)
{
  char line[MAX_LINE];
  int found = 0;
  FILE *file = OpenSettings();
  if (file == NULL)
  {
    return (PRMLOGIN_ERROR);
  }
  while (fgets(line, sizeof(line), file) != NULL)
  {
    if (ReadValue(line, "UserId", userId, PRMLOGIN_MAX_USER_ID + 1))
    {
      found |= 1;
    }
    else if (ReadValue(line, "Password", password, PRMLOGIN_MAX_PASSWORD + 1))
    {
      found |= 2;
    }
  }
  fclose(file);
  return ((found == 3) ? PRMLOGIN_SUCCESS : PRMLOGIN_ERROR);
}

/*
 * With a null list, sets *length to the number of server sets; else fills up to *length entries.
 * The file does not tell single from multi server sets, so every type (Single 0, Multi 1, All 2)
 * gets them all.
 */
int PRML_GetPRMServerSetConnectionList(int type, void *list, int *length)
{
  char line[MAX_LINE];
  char serverSet[MAX_LINE];
  int count = 0;
  ClientServerSetConnection *connections = (ClientServerSetConnection *)list;
  FILE *file = OpenSettings();
  (void)type;
  if (file == NULL)
  {
    return (PRMLOGIN_ERROR);
  }
  while ((fgets(line, sizeof(line), file) != NULL) && ((list == NULL) || (count < *length)))
  {
    if (ReadValue(line, "ServerSet", serverSet, sizeof(serverSet)))
    {
      if (list != NULL)
      {
        char *serverName = strchr(serverSet, ';');
        if (serverName != NULL)
        {
          *serverName++ = '\0';
        }
        else
        {
          serverName = "";
        }
        snprintf(connections[count].ServerSetName, PRMLOGIN_MAX_SERVER_SET_NAME + 1, "%s", serverSet);
        snprintf(connections[count].PrmServerName, PRMLOGIN_MAX_DB_NAME + 1, "%s", serverName);
      }
      ++count;
    }
  }
  fclose(file);
  *length = count;
  return (PRMLOGIN_SUCCESS);
}
