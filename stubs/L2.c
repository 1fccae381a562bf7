/*
 * Stand-in for the game client (system\L2.exe in the game folder). It is NOT the game: it is a
 * tiny native program that stays running until it is closed (SIGTERM, SIGINT or SIGHUP: exit 0)
 * or times out (600 s by default; the first argument or the L2_SEGUNDOS environment variable set
 * other seconds). Being native, Mono names its process after the file ("L2"), which is how the
 * launcher and its companion see that the game is open.
 * Built by stubs/preparar.sh:  gcc -O2 -Wall -o stubs/bin/L2.exe stubs/L2.c
 */
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <time.h>
#include <unistd.h>

static volatile sig_atomic_t cerrar = 0;

static void al_cerrar(int senal) { (void)senal; cerrar = 1; }

int main(int argc, char **argv) {
    long segundos = 600;
    const char *valor = argc > 1 ? argv[1] : getenv("L2_SEGUNDOS");
    if (valor != NULL && atol(valor) > 0) segundos = atol(valor);

    struct sigaction sa;
    sa.sa_handler = al_cerrar;
    sigemptyset(&sa.sa_mask);
    sa.sa_flags = 0;
    sigaction(SIGTERM, &sa, NULL);
    sigaction(SIGINT, &sa, NULL);
    sigaction(SIGHUP, &sa, NULL);

    printf("L2 stand-in running, pid %d, closes in %ld s\n", (int)getpid(), segundos);
    fflush(stdout);

    time_t fin = time(NULL) + segundos;
    while (!cerrar && time(NULL) < fin) sleep(1);
    return 0;
}
