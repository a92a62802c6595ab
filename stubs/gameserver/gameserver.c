/*
 * Stand-in for a game's dedicated server (a plain stand-in, not a game): a long-running program
 * that prints output, answers the Source engine's A2S_INFO query on its UDP port with its players
 * and max players, echoes each line it reads on standard input, and takes console commands on its
 * TCP port: "login <user> <password>" (checked against -password when given), then
 * "<command> <text>" lines, each printed and answered "ok".
 *
 *   gameserver -port N [-maxplayers M] [-players P] [-password W] [-memory MB] [-exitafter S] [words...]
 *
 * A file "players" in the working folder, holding "P M", overrides the players and max players
 * on each query. -exitafter ends it after S seconds (a server that dies).
 */
#include <arpa/inet.h>
#include <poll.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    int port = 27015, players = 0, maxplayers = 16, exitafter = 0;
    const char *password = NULL;
    for (int i = 1; i + 1 < argc; i++) {
        if (!strcmp(argv[i], "-port")) port = atoi(argv[i + 1]);
        else if (!strcmp(argv[i], "-maxplayers")) maxplayers = atoi(argv[i + 1]);
        else if (!strcmp(argv[i], "-players")) players = atoi(argv[i + 1]);
        else if (!strcmp(argv[i], "-exitafter")) exitafter = atoi(argv[i + 1]);
        else if (!strcmp(argv[i], "-password")) password = argv[i + 1];
        else if (!strcmp(argv[i], "-memory")) {
            size_t size = (size_t)atoi(argv[i + 1]) << 20;
            memset(malloc(size), 1, size); /* a server that holds that much memory */
        }
    }
    signal(SIGPIPE, SIG_IGN); /* keeps running when the monitor that reads its output goes away */
    setvbuf(stdout, NULL, _IOLBF, 0);
    printf("gameserver starting:");
    for (int i = 1; i < argc; i++) printf(" %s", argv[i]);
    printf("\n");

    int sock = socket(AF_INET, SOCK_DGRAM, 0);
    struct sockaddr_in addr = { .sin_family = AF_INET, .sin_port = htons(port), .sin_addr.s_addr = htonl(INADDR_ANY) };
    if (bind(sock, (struct sockaddr *)&addr, sizeof addr) != 0) {
        printf("port %d is in use\n", port);
        return 2;
    }
    int console = socket(AF_INET, SOCK_STREAM, 0), on = 1;
    setsockopt(console, SOL_SOCKET, SO_REUSEADDR, &on, sizeof on);
    if (bind(console, (struct sockaddr *)&addr, sizeof addr) != 0 || listen(console, 4) != 0) {
        printf("port %d is in use\n", port);
        return 2;
    }
    printf("listening on udp and tcp port %d\n", port);

    time_t start = time(NULL);
    struct pollfd fds[4] = { { .fd = sock, .events = POLLIN }, { .fd = 0, .events = POLLIN }, { .fd = console, .events = POLLIN }, { .fd = -1, .events = POLLIN } };
    FILE *session = NULL;
    int loggedin = 0;
    while (!exitafter || time(NULL) - start < exitafter) {
        if (poll(fds, 4, 500) <= 0) continue;
        if ((fds[2].revents & POLLIN) && !session) {
            fds[3].fd = accept(console, NULL, NULL);
            session = fdopen(fds[3].fd, "r+");
            setvbuf(session, NULL, _IOLBF, 0);
            loggedin = 0;
        }
        if (session && (fds[3].revents & (POLLIN | POLLHUP))) {
            char line[512], user[128], pass[128];
            if (!fgets(line, sizeof line, session)) {
                fclose(session);
                session = NULL;
                fds[3].fd = -1;
            } else if (!loggedin) {
                loggedin = sscanf(line, "login %127s %127s", user, pass) >= 1 && (!password || !strcmp(pass, password));
                fprintf(session, loggedin ? "ok\n" : "denied\n");
            } else {
                printf("console: %s", line);
                fprintf(session, "ok\n");
            }
        }
        if (fds[1].revents & POLLIN) {
            char line[512];
            if (fgets(line, sizeof line, stdin)) printf("command: %s", line);
            else fds[1].fd = -1;
        }
        if (!(fds[0].revents & POLLIN)) continue;
        unsigned char in[1400];
        struct sockaddr_in from;
        socklen_t fromlen = sizeof from;
        ssize_t n = recvfrom(sock, in, sizeof in, 0, (struct sockaddr *)&from, &fromlen);
        if (n < 5 || memcmp(in, "\xFF\xFF\xFF\xFF\x54", 5)) continue;
        FILE *f = fopen("players", "r");
        if (f) { if (fscanf(f, "%d %d", &players, &maxplayers) != 2) players = maxplayers = 0; fclose(f); }
        unsigned char out[256] = { 0xFF, 0xFF, 0xFF, 0xFF, 0x49, 17 };
        size_t len = 6;
        const char *texts[] = { "RENVENIX test server", "map1", "test", "Test" };
        for (int t = 0; t < 4; t++) { strcpy((char *)out + len, texts[t]); len += strlen(texts[t]) + 1; }
        out[len++] = 0; out[len++] = 0;
        out[len++] = (unsigned char)players;
        out[len++] = (unsigned char)maxplayers;
        out[len++] = 0;
        sendto(sock, out, len, 0, (struct sockaddr *)&from, fromlen);
        printf("answered a query: %d/%d players\n", players, maxplayers);
    }
    printf("gameserver exiting\n");
    return 0;
}
