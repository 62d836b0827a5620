/*
 * Remplaçant de Lunar Client (le jeu), pour essayer ZenroZo sous X11. Construit sous le nom
 * HOME/.lunarclient/jre/bin/javaw.exe, il ouvre une fenêtre de classe GLFW30 titrée
 * « Lunar Client (stand-in) », écrit dans HOME/.lunarclient/logs/game/latest.log le lancement
 * (--gameDir DOSSIER) et « Connecting to HOTE, PORT », puis reste connecté en TCP à
 * 127.0.0.1:PORT. En jeu le curseur est transparent ; Échap passe du jeu au menu et retour.
 * Chaque clic gauche reçu est écrit sur la sortie, injecté (send_event) ou physique.
 *
 * Usage : javaw.exe HOTE PORT DOSSIER
 */
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/keysym.h>
#include <arpa/inet.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

static void dossiers(char *chemin)
{
	for (char *p = chemin + 1; *p; p++)
		if (*p == '/')
		{
			*p = 0;
			mkdir(chemin, 0755);
			*p = '/';
		}
}

/* Une prise de main refusée (fenêtre pas encore visible sous openbox) n'arrête pas le jeu. */
static int ignorer(Display *d, XErrorEvent *e)
{
	return 0;
}

int main(int argc, char **argv)
{
	if (argc < 4)
	{
		fprintf(stderr, "usage : %s HOTE PORT DOSSIER\n", argv[0]);
		return 2;
	}
	char chemin[4096];
	snprintf(chemin, sizeof chemin, "%s/.lunarclient/logs/game/latest.log", getenv("HOME"));
	dossiers(chemin);
	FILE *journal = fopen(chemin, "a");
	if (!journal)
	{
		perror(chemin);
		return 1;
	}
	fprintf(journal, "[main/INFO]: Launching Minecraft with --version 1.8.9 --gameDir %s --assetsDir assets\n", argv[3]);
	fprintf(journal, "[Client thread/INFO]: Connecting to %s, %s\n", argv[1], argv[2]);
	fclose(journal);

	int s = socket(AF_INET, SOCK_STREAM, 0);
	struct sockaddr_in serveur = { 0 };
	serveur.sin_family = AF_INET;
	serveur.sin_port = htons((uint16_t)atoi(argv[2]));
	serveur.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
	if (connect(s, (struct sockaddr *)&serveur, sizeof serveur) != 0)
		perror("connexion au serveur");

	Display *d = XOpenDisplay(NULL);
	if (!d)
	{
		fprintf(stderr, "pas d'affichage X\n");
		return 1;
	}
	XSetErrorHandler(ignorer);
	Window f = XCreateSimpleWindow(d, DefaultRootWindow(d), 0, 0, 640, 400, 0, 0, 0x3A5F2A);
	XClassHint classe = { (char *)"lunarclient", (char *)"GLFW30" };
	XSetClassHint(d, f, &classe);
	XStoreName(d, f, "Lunar Client (stand-in)");
	/* En haut à gauche, loin de la fenêtre de ZenroZo. */
	XSizeHints place = { .flags = USPosition | USSize, .width = 640, .height = 400 };
	XSetWMNormalHints(d, f, &place);
	long pid = getpid();
	XChangeProperty(d, f, XInternAtom(d, "_NET_WM_PID", False), XA_CARDINAL, 32, PropModeReplace, (unsigned char *)&pid, 1);
	XSelectInput(d, f, KeyPressMask | ButtonPressMask | ButtonReleaseMask | EnterWindowMask | ExposureMask | StructureNotifyMask);

	/* Curseur transparent : un point sans rien d'allumé. */
	char zero = 0;
	XColor noir = { 0 };
	Pixmap vide = XCreateBitmapFromData(d, f, &zero, 1, 1);
	Cursor transparent = XCreatePixmapCursor(d, vide, vide, &noir, &noir, 0, 0);
	int enJeu = 1;
	XDefineCursor(d, f, transparent);
	XSetForeground(d, DefaultGC(d, DefaultScreen(d)), WhitePixel(d, DefaultScreen(d)));
	XMapWindow(d, f);
	printf("fenêtre 0x%lx\n", f);
	fflush(stdout);

	for (;;)
	{
		XEvent e;
		XNextEvent(d, &e);
		if (e.type == MapNotify || e.type == EnterNotify)
			/* Prend la main à l'ouverture et quand le pointeur entre. */
			XSetInputFocus(d, f, RevertToParent, CurrentTime);
		else if (e.type == KeyPress && XLookupKeysym(&e.xkey, 0) == XK_Escape)
		{
			enJeu = !enJeu;
			if (enJeu)
				XDefineCursor(d, f, transparent);
			else
				XUndefineCursor(d, f);
			printf("%s\n", enJeu ? "en jeu" : "menu");
			XClearArea(d, f, 0, 0, 0, 0, True);
		}
		else if ((e.type == ButtonPress || e.type == ButtonRelease) && e.xbutton.button == Button1)
		{
			struct timespec t;
			clock_gettime(CLOCK_MONOTONIC, &t);
			printf("%ld.%03ld clic gauche %s %s\n", (long)t.tv_sec, t.tv_nsec / 1000000, e.type == ButtonPress ? "appui" : "relâché",
				e.xbutton.send_event ? "injecté" : "physique");
		}
		else if (e.type == Expose && e.xexpose.count == 0)
		{
			const char *texte = enJeu ? "Lunar Client (stand-in) : en jeu" : "Lunar Client (stand-in) : menu";
			XDrawString(d, f, DefaultGC(d, DefaultScreen(d)), 20, 30, texte, strlen(texte));
		}
		fflush(stdout);
	}
}
