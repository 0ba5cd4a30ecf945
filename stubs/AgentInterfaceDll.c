/*
 * Stand-in for the vendor's native agent interface DLL, AgentInterfaceDll.dll, and the center
 * computer behind it, with only the three functions that EventAPI declares. The center computer
 * is any TCP server at "host:port" that sends one event a line: type|qualifier|ANI|DNIS|message.
 * Closing the connection is the agent's logout. The event handle is not used.
 */
#include <errno.h>
#include <netdb.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#define ERR_AGENT_EVENT_EMPTY 0x0200001A
#define ERR_AGENT_ALREADY_LOGOUT 0x0200001C

typedef struct
{
	int eAgentEventType;
	int eEventQualifier;
	char strANI[16];
	char strDNIS[16];
	char EventMsg[128];
} AgentEvent;

int USE_ConnectToAgent(const char *pszServer, int *rpcHandle)
{
	char host[256];
	const char *colon = strrchr(pszServer, ':');
	struct addrinfo hints = { 0 }, *list, *p;
	int fd = -1, err = EHOSTUNREACH;

	if (colon == NULL || colon - pszServer >= (long)sizeof host)
		return EINVAL;
	memcpy(host, pszServer, colon - pszServer);
	host[colon - pszServer] = '\0';
	hints.ai_socktype = SOCK_STREAM;
	if (getaddrinfo(host, colon + 1, &hints, &list) != 0)
		return EHOSTUNREACH;
	for (p = list; p != NULL && fd < 0; p = p->ai_next)
	{
		fd = socket(p->ai_family, p->ai_socktype, p->ai_protocol);
		if (fd >= 0 && connect(fd, p->ai_addr, p->ai_addrlen) != 0)
		{
			err = errno;
			close(fd);
			fd = -1;
		}
		else if (fd < 0)
			err = errno;
	}
	freeaddrinfo(list);
	if (fd < 0)
		return err;
	*rpcHandle = fd;
	return 0;
}

int USE_DisconnectAgent(int rpcHandle)
{
	return close(rpcHandle) == 0 ? 0 : errno;
}

int USE_GetAgentEvent(int rpcHandle, int hEventHandle, AgentEvent *ptrEvent)
{
	char line[1024], *field[5] = { "", "", "", "", "" }, *end;
	ssize_t n = recv(rpcHandle, line, sizeof line - 1, MSG_PEEK | MSG_DONTWAIT);
	int i;

	if (n < 0)
		return errno == EAGAIN || errno == EWOULDBLOCK ? ERR_AGENT_EVENT_EMPTY : errno;
	if (n == 0)
		return ERR_AGENT_ALREADY_LOGOUT;
	end = memchr(line, '\n', n);
	if (end == NULL)
		return ERR_AGENT_EVENT_EMPTY;
	if (recv(rpcHandle, line, end - line + 1, 0) < 0)
		return errno;
	*end = '\0';
	field[0] = line;
	for (i = 1; i < 5 && (end = strchr(field[i - 1], '|')) != NULL; i++)
	{
		*end = '\0';
		field[i] = end + 1;
	}
	ptrEvent->eAgentEventType = atoi(field[0]);
	ptrEvent->eEventQualifier = atoi(field[1]);
	strncpy(ptrEvent->strANI, field[2], sizeof ptrEvent->strANI);
	strncpy(ptrEvent->strDNIS, field[3], sizeof ptrEvent->strDNIS);
	strncpy(ptrEvent->EventMsg, field[4], sizeof ptrEvent->EventMsg);
	return 0;
}
