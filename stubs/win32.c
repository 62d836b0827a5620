/*
 * Remplaçant de Windows (stand-in) : les fonctions de user32, kernel32, gdi32, iphlpapi et
 * winmm que ZenroZo appelle, faites sur X11 (Xlib, RECORD, XFIXES) et /proc, pour que le
 * programme tourne sous Mono sur Linux. ZenroZo.exe.config y envoie ces DLL. Ne sert pas sous
 * Windows.
 *
 * Limite : un crochet bas niveau de Windows qui rend une valeur non nulle retient l'événement ;
 * X ne le permet pas : l'événement atteint quand même les autres fenêtres.
 */
#define _GNU_SOURCE
#include <X11/XKBlib.h>
#include <X11/Xlib.h>
#include <X11/Xproto.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/extensions/Xfixes.h>
#include <X11/extensions/record.h>
#include <X11/keysym.h>
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/syscall.h>
#include <unistd.h>

typedef uint16_t wchar;
typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t gauche, haut, droite, bas; } RECT;
typedef struct { void *hwnd; uint32_t message; uintptr_t wParam; intptr_t lParam; uint32_t time; POINT pt; } MSG;
typedef struct { POINT pt; uint32_t mouseData, flags, time; uintptr_t extra; } MSLLHOOKSTRUCT;
typedef struct { uint32_t vkCode, scanCode, flags, time; uintptr_t extra; } KBDLLHOOKSTRUCT;
typedef struct { int32_t dx, dy; uint32_t mouseData, dwFlags, time; uintptr_t extra; } MOUSEINPUT;
typedef struct { uint32_t type; MOUSEINPUT mi; } INPUT;
typedef struct { int32_t cbSize, flags; void *hCursor; POINT pt; } CURSORINFO;
typedef struct { int32_t fIcon; uint32_t xHotspot, yHotspot; void *hbmMask, *hbmColor; } ICONINFO;
typedef struct { int32_t bmType, bmWidth, bmHeight, bmWidthBytes; uint16_t bmPlanes, bmBitsPixel; void *bmBits; } BITMAP;
typedef struct { int32_t biSize, biWidth, biHeight; int16_t biPlanes, biBitCount; } BITMAPINFOHEADER;
typedef intptr_t (*HOOKPROC)(int, uintptr_t, intptr_t);

/* Une image de 32 bits par point : le masque ou la couleur d'un curseur. */
typedef struct { int largeur, hauteur; uint32_t points[]; } Image;

/* Une connexion X par fil : Xlib n'est pas partagée entre les fils. */
static __thread Display *affichage;

static int ignorer(Display *d, XErrorEvent *e)
{
	(void)d;
	(void)e;
	return 0;
}

static Display *ecran(void)
{
	if (!affichage)
	{
		affichage = XOpenDisplay(NULL);
		if (affichage)
		{
			int ev, er, majeur = 2, mineur = 0;
			XSetErrorHandler(ignorer);
			if (XFixesQueryExtension(affichage, &ev, &er))
				XFixesQueryVersion(affichage, &majeur, &mineur);
		}
	}
	return affichage;
}

static int utf16(const char *texte, wchar *tampon, int taille)
{
	const unsigned char *s = (const unsigned char *)texte;
	int n = 0;
	while (*s && n < taille - 2)
	{
		uint32_t c = *s++;
		int suite = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
		if (suite)
			c &= 0x3F >> suite;
		while (suite-- && (*s & 0xC0) == 0x80)
			c = (c << 6) | (*s++ & 0x3F);
		if (c >= 0x10000)
		{
			tampon[n++] = 0xD800 | ((c - 0x10000) >> 10);
			c = 0xDC00 | (c & 0x3FF);
		}
		tampon[n++] = c;
	}
	if (taille > 0)
		tampon[n] = 0;
	return n;
}

/* Touches : keysym de X, code virtuel de Windows, touche étendue. */
static const struct { KeySym ks; uint8_t vk, etendue; } touches[] = {
	{ XK_Escape, 0x1B, 0 }, { XK_Return, 0x0D, 0 }, { XK_KP_Enter, 0x0D, 1 }, { XK_Tab, 0x09, 0 },
	{ XK_BackSpace, 0x08, 0 }, { XK_space, 0x20, 0 }, { XK_Insert, 0x2D, 1 }, { XK_Delete, 0x2E, 1 },
	{ XK_Home, 0x24, 1 }, { XK_End, 0x23, 1 }, { XK_Prior, 0x21, 1 }, { XK_Next, 0x22, 1 },
	{ XK_Left, 0x25, 1 }, { XK_Up, 0x26, 1 }, { XK_Right, 0x27, 1 }, { XK_Down, 0x28, 1 },
	{ XK_Shift_L, 0xA0, 0 }, { XK_Shift_R, 0xA1, 0 }, { XK_Control_L, 0xA2, 0 }, { XK_Control_R, 0xA3, 1 },
	{ XK_Alt_L, 0xA4, 0 }, { XK_Alt_R, 0xA5, 1 }, { XK_Super_L, 0x5B, 1 }, { XK_Super_R, 0x5C, 1 },
	{ XK_Menu, 0x5D, 1 }, { XK_Caps_Lock, 0x14, 0 }, { XK_Num_Lock, 0x90, 1 }, { XK_Scroll_Lock, 0x91, 0 },
	{ XK_Pause, 0x13, 0 }, { XK_Print, 0x2C, 1 }, { XK_KP_Multiply, 0x6A, 0 }, { XK_KP_Add, 0x6B, 0 },
	{ XK_KP_Subtract, 0x6D, 0 }, { XK_KP_Decimal, 0x6E, 0 }, { XK_KP_Divide, 0x6F, 1 }, { XK_minus, 0xBD, 0 },
	{ XK_equal, 0xBB, 0 }, { XK_bracketleft, 0xDB, 0 }, { XK_bracketright, 0xDD, 0 }, { XK_semicolon, 0xBA, 0 },
	{ XK_apostrophe, 0xDE, 0 }, { XK_grave, 0xC0, 0 }, { XK_backslash, 0xDC, 0 }, { XK_comma, 0xBC, 0 },
	{ XK_period, 0xBE, 0 }, { XK_slash, 0xBF, 0 },
};

static uint32_t vk_de(KeySym ks, uint32_t *etendue)
{
	*etendue = 0;
	if (ks >= XK_a && ks <= XK_z)
		return 'A' + (ks - XK_a);
	if (ks >= XK_A && ks <= XK_Z)
		return 'A' + (ks - XK_A);
	if (ks >= XK_0 && ks <= XK_9)
		return '0' + (ks - XK_0);
	if (ks >= XK_F1 && ks <= XK_F24)
		return 0x70 + (ks - XK_F1);
	if (ks >= XK_KP_0 && ks <= XK_KP_9)
		return 0x60 + (ks - XK_KP_0);
	for (size_t i = 0; i < sizeof touches / sizeof touches[0]; i++)
		if (touches[i].ks == ks)
		{
			*etendue = touches[i].etendue;
			return touches[i].vk;
		}
	return 0;
}

static KeySym keysym_de(uint32_t vk)
{
	if (vk >= 'A' && vk <= 'Z')
		return XK_a + (vk - 'A');
	if (vk >= '0' && vk <= '9')
		return XK_0 + (vk - '0');
	if (vk >= 0x70 && vk <= 0x87)
		return XK_F1 + (vk - 0x70);
	if (vk >= 0x60 && vk <= 0x69)
		return XK_KP_0 + (vk - 0x60);
	for (size_t i = 0; i < sizeof touches / sizeof touches[0]; i++)
		if (touches[i].vk == vk)
			return touches[i].ks;
	return NoSymbol;
}

/* ---- Fenêtres ---- */

void *GetForegroundWindow(void)
{
	Display *d = ecran();
	Window f, racine, parent, *enfants;
	unsigned int n;
	int retour;
	if (!d)
		return NULL;
	XGetInputFocus(d, &f, &retour);
	if (f == None || f == PointerRoot)
		return NULL;
	/* Remonter jusqu'à la fenêtre qui a une classe, ou jusqu'au premier niveau. */
	while (XQueryTree(d, f, &racine, &parent, &enfants, &n))
	{
		XClassHint c;
		if (enfants)
			XFree(enfants);
		if (XGetClassHint(d, f, &c))
		{
			XFree(c.res_name);
			XFree(c.res_class);
			return (void *)f;
		}
		if (parent == racine || parent == None)
			return (void *)f;
		f = parent;
	}
	return NULL;
}

uint32_t GetWindowThreadProcessId(void *h, uint32_t *pid)
{
	Display *d = ecran();
	Atom type;
	int format;
	unsigned long n, reste;
	unsigned char *valeur = NULL;
	uint32_t p = 0;
	if (d && h && XGetWindowProperty(d, (Window)h, XInternAtom(d, "_NET_WM_PID", False), 0, 1, False, XA_CARDINAL,
			&type, &format, &n, &reste, &valeur) == Success && valeur)
	{
		if (n == 1)
			p = (uint32_t)*(unsigned long *)valeur;
		XFree(valeur);
	}
	if (pid)
		*pid = p;
	return p;
}

int GetClassNameW(void *h, wchar *tampon, int taille)
{
	Display *d = ecran();
	XClassHint c;
	int n = 0;
	if (!d || !h || !XGetClassHint(d, (Window)h, &c))
		return 0;
	if (c.res_class)
		n = utf16(c.res_class, tampon, taille);
	XFree(c.res_name);
	XFree(c.res_class);
	return n;
}

int GetWindowTextW(void *h, wchar *tampon, int taille)
{
	Display *d = ecran();
	Atom type;
	int format, n = 0;
	unsigned long nombre, reste;
	unsigned char *valeur = NULL;
	char *nom = NULL;
	if (!d || !h)
		return 0;
	if (XGetWindowProperty(d, (Window)h, XInternAtom(d, "_NET_WM_NAME", False), 0, 1024, False,
			XInternAtom(d, "UTF8_STRING", False), &type, &format, &nombre, &reste, &valeur) == Success && valeur)
	{
		n = utf16((char *)valeur, tampon, taille);
		XFree(valeur);
	}
	else if (XFetchName(d, (Window)h, &nom) && nom)
	{
		n = utf16(nom, tampon, taille);
		XFree(nom);
	}
	return n;
}

int IsIconic(void *h)
{
	Display *d = ecran();
	XWindowAttributes a;
	return d && h && XGetWindowAttributes(d, (Window)h, &a) && a.map_state != IsViewable;
}

int GetClientRect(void *h, RECT *r)
{
	Display *d = ecran();
	XWindowAttributes a;
	if (!d || !h || !XGetWindowAttributes(d, (Window)h, &a))
		return 0;
	r->gauche = r->haut = 0;
	r->droite = a.width;
	r->bas = a.height;
	return 1;
}

int ClientToScreen(void *h, POINT *p)
{
	Display *d = ecran();
	Window enfant;
	int x, y;
	if (!d || !h || !XTranslateCoordinates(d, (Window)h, DefaultRootWindow(d), p->x, p->y, &x, &y, &enfant))
		return 0;
	p->x = x;
	p->y = y;
	return 1;
}

/* ---- Processus : une poignée est le numéro du processus ---- */

void *OpenProcess(uint32_t acces, int heriter, uint32_t pid)
{
	char chemin[64];
	(void)acces;
	(void)heriter;
	snprintf(chemin, sizeof chemin, "/proc/%u", pid);
	if (pid == 0 || access(chemin, F_OK) != 0)
	{
		errno = 87; /* ERROR_INVALID_PARAMETER */
		return NULL;
	}
	return (void *)(uintptr_t)pid;
}

int QueryFullProcessImageNameW(void *p, uint32_t options, wchar *tampon, uint32_t *taille)
{
	char lien[64], chemin[4096];
	(void)options;
	snprintf(lien, sizeof lien, "/proc/%u/exe", (uint32_t)(uintptr_t)p);
	ssize_t n = readlink(lien, chemin, sizeof chemin - 1);
	if (n <= 0 || (uint32_t)n >= *taille)
		return 0;
	chemin[n] = 0;
	*taille = utf16(chemin, tampon, *taille);
	return 1;
}

int GetExitCodeProcess(void *p, uint32_t *code)
{
	char chemin[64], ligne[512];
	char *fin;
	snprintf(chemin, sizeof chemin, "/proc/%u/stat", (uint32_t)(uintptr_t)p);
	FILE *f = fopen(chemin, "r");
	*code = 0;
	if (!f)
		return 1;
	/* L'état suit la parenthèse fermante du nom : Z ou X, le processus est fini. */
	if (fgets(ligne, sizeof ligne, f) && (fin = strrchr(ligne, ')')) && fin[1] && fin[2] != 'Z' && fin[2] != 'X')
		*code = 259; /* STILL_ACTIVE */
	fclose(f);
	return 1;
}

int CloseHandle(void *h)
{
	(void)h;
	return 1;
}

uint32_t GetCurrentThreadId(void)
{
	return (uint32_t)syscall(SYS_gettid);
}

void *GetModuleHandleW(const wchar *nom)
{
	(void)nom;
	return (void *)1;
}

/* ---- Table TCP, depuis /proc/net/tcp et tcp6 ---- */

typedef struct { uint32_t etat, local[4], portLocal, distant[4], portDistant; unsigned long inode; uint32_t pid; } Ligne;

/* Propriétaire de chaque socket : le processus dont un descripteur la désigne. */
static void proprietaires(Ligne *lignes, int n)
{
	DIR *procs = opendir("/proc");
	struct dirent *p, *f;
	char chemin[600], cible[64];
	if (!procs)
		return;
	while ((p = readdir(procs)))
	{
		uint32_t pid = (uint32_t)strtoul(p->d_name, NULL, 10);
		if (!pid)
			continue;
		snprintf(chemin, sizeof chemin, "/proc/%s/fd", p->d_name);
		DIR *fds = opendir(chemin);
		if (!fds)
			continue;
		while ((f = readdir(fds)))
		{
			unsigned long inode;
			snprintf(chemin, sizeof chemin, "/proc/%s/fd/%s", p->d_name, f->d_name);
			ssize_t l = readlink(chemin, cible, sizeof cible - 1);
			if (l <= 0)
				continue;
			cible[l] = 0;
			if (sscanf(cible, "socket:[%lu]", &inode) == 1)
				for (int i = 0; i < n; i++)
					if (lignes[i].inode == inode)
						lignes[i].pid = pid;
		}
		closedir(fds);
	}
	closedir(procs);
}

uint32_t GetExtendedTcpTable(void *table, uint32_t *taille, int trier, uint32_t famille, int classe, uint32_t reserve)
{
	/* États de Linux (1 à 11) vers ceux de Windows (MIB_TCP_STATE). */
	static const uint32_t etats[] = { 0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9 };
	int v6 = famille == 23;
	FILE *f = fopen(v6 ? "/proc/net/tcp6" : "/proc/net/tcp", "r");
	char texte[512];
	Ligne *lignes = NULL;
	int n = 0, max = 0;
	(void)trier;
	(void)classe;
	(void)reserve;
	if (!f)
		return 87;
	fgets(texte, sizeof texte, f);
	while (fgets(texte, sizeof texte, f))
	{
		Ligne l = { 0 };
		int lus = v6 ? sscanf(texte, " %*d: %8x%8x%8x%8x:%x %8x%8x%8x%8x:%x %x %*x:%*x %*x:%*x %*x %*d %*d %lu",
			&l.local[0], &l.local[1], &l.local[2], &l.local[3], &l.portLocal,
			&l.distant[0], &l.distant[1], &l.distant[2], &l.distant[3], &l.portDistant, &l.etat, &l.inode)
			: sscanf(texte, " %*d: %x:%x %x:%x %x %*x:%*x %*x:%*x %*x %*d %*d %lu",
			&l.local[0], &l.portLocal, &l.distant[0], &l.portDistant, &l.etat, &l.inode);
		/* Les connexions seulement : pas d'écoute. */
		if (lus != (v6 ? 12 : 6) || l.etat == 10 || l.etat > 11)
			continue;
		if (n == max)
			lignes = realloc(lignes, (max = max * 2 + 16) * sizeof *lignes);
		l.etat = etats[l.etat];
		lignes[n++] = l;
	}
	fclose(f);
	uint32_t longueur = v6 ? 56 : 24, requis = 4 + n * longueur;
	if (!table || *taille < requis)
	{
		*taille = requis;
		free(lignes);
		return 122; /* ERROR_INSUFFICIENT_BUFFER */
	}
	proprietaires(lignes, n);
	*(uint32_t *)table = n;
	for (int i = 0; i < n; i++)
	{
		uint32_t *r = (uint32_t *)((char *)table + 4 + i * longueur);
		Ligne *l = &lignes[i];
		/* Ports dans l'ordre du réseau, dans les deux premiers octets. */
		uint32_t pl = ((l->portLocal & 0xFF) << 8) | (l->portLocal >> 8), pd = ((l->portDistant & 0xFF) << 8) | (l->portDistant >> 8);
		if (v6)
		{
			uint32_t rangee[14] = { l->local[0], l->local[1], l->local[2], l->local[3], 0, pl,
				l->distant[0], l->distant[1], l->distant[2], l->distant[3], 0, pd, l->etat, l->pid };
			memcpy(r, rangee, sizeof rangee);
		}
		else
		{
			uint32_t rangee[6] = { l->etat, l->local[0], pl, l->distant[0], pd, l->pid };
			memcpy(r, rangee, sizeof rangee);
		}
	}
	free(lignes);
	return 0;
}

/* ---- Curseur, depuis l'image de XFIXES ---- */

static __thread XFixesCursorImage *dernierCurseur;

int GetCursorInfo(CURSORINFO *ci)
{
	Display *d = ecran();
	XFixesCursorImage *image = d ? XFixesGetCursorImage(d) : NULL;
	if (!image)
		return 0;
	if (dernierCurseur)
		XFree(dernierCurseur);
	dernierCurseur = image;
	ci->flags = 1; /* CURSOR_SHOWING */
	ci->hCursor = (void *)(uintptr_t)(image->cursor_serial | 0x10000);
	ci->pt.x = image->x;
	ci->pt.y = image->y;
	return 1;
}

int GetIconInfo(void *h, ICONINFO *ii)
{
	XFixesCursorImage *c = dernierCurseur;
	if (!c || h != (void *)(uintptr_t)(c->cursor_serial | 0x10000))
		return 0;
	int n = c->width * c->height;
	Image *masque = malloc(sizeof(Image) + n * 4), *couleur = malloc(sizeof(Image) + n * 4);
	masque->largeur = couleur->largeur = c->width;
	masque->hauteur = couleur->hauteur = c->height;
	for (int i = 0; i < n; i++)
	{
		/* Le masque est blanc là où le point est tout à fait transparent. */
		couleur->points[i] = (uint32_t)c->pixels[i];
		masque->points[i] = (couleur->points[i] >> 24) == 0 ? 0xFFFFFF : 0;
	}
	ii->fIcon = 0;
	ii->xHotspot = c->xhot;
	ii->yHotspot = c->yhot;
	ii->hbmMask = masque;
	ii->hbmColor = couleur;
	return 1;
}

int GetObjectW(void *objet, int taille, BITMAP *b)
{
	Image *i = objet;
	if (!i || taille < (int)sizeof(BITMAP))
		return 0;
	memset(b, 0, sizeof *b);
	b->bmWidth = i->largeur;
	b->bmHeight = i->hauteur;
	b->bmWidthBytes = i->largeur * 4;
	b->bmPlanes = 1;
	b->bmBitsPixel = 32;
	return sizeof(BITMAP);
}

int GetDIBits(void *dc, void *bitmap, uint32_t debut, uint32_t lignes, void *bits, BITMAPINFOHEADER *info, uint32_t usage)
{
	Image *i = bitmap;
	(void)dc;
	(void)usage;
	if (!i || !bits || info->biBitCount != 32 || info->biWidth != i->largeur)
		return 0;
	uint32_t n = 0;
	/* Hauteur négative : de haut en bas ; positive : de bas en haut. */
	for (uint32_t y = debut; y < debut + lignes && y < (uint32_t)i->hauteur; y++, n++)
	{
		uint32_t source = info->biHeight < 0 ? y : i->hauteur - 1 - y;
		memcpy((char *)bits + n * i->largeur * 4, &i->points[source * i->largeur], i->largeur * 4);
	}
	return n;
}

int DeleteObject(void *objet)
{
	free(objet);
	return 1;
}

void *GetDC(void *h)
{
	(void)h;
	return (void *)1;
}

int ReleaseDC(void *h, void *dc)
{
	(void)h;
	(void)dc;
	return 1;
}

/* ---- Crochets et messages : les événements réels du serveur X, par RECORD ---- */

static HOOKPROC crochetSouris, crochetClavier;
static Display *controle, *donnees;
static XRecordContext contexte;
static int tube[2] = { -1, -1 };

static void rappel(XPointer prive, XRecordInterceptData *r)
{
	(void)prive;
	if (r->category == XRecordFromServer && r->data)
	{
		xEvent *e = (xEvent *)r->data;
		int type = e->u.u.type & 0x7F, bouton = e->u.u.detail;
		int appui = type == KeyPress || type == ButtonPress;
		POINT pt = { e->u.keyButtonPointer.rootX, e->u.keyButtonPointer.rootY };
		uint32_t temps = e->u.keyButtonPointer.time;
		if ((type == KeyPress || type == KeyRelease) && crochetClavier)
		{
			KBDLLHOOKSTRUCT k = { 0 };
			k.vkCode = vk_de(XkbKeycodeToKeysym(controle, bouton, 0, 0), &k.flags);
			k.scanCode = bouton - 8;
			k.flags |= appui ? 0 : 0x80; /* LLKHF_UP */
			k.time = temps;
			if (k.vkCode)
				crochetClavier(0, appui ? 0x100 : 0x101, (intptr_t)&k);
		}
		else if ((type == ButtonPress || type == ButtonRelease) && crochetSouris)
		{
			MSLLHOOKSTRUCT s = { pt, 0, 0, temps, 0 };
			uint32_t message = 0;
			if (bouton == 1)
				message = appui ? 0x201 : 0x202;
			else if (bouton == 2)
				message = appui ? 0x207 : 0x208;
			else if (bouton == 3)
				message = appui ? 0x204 : 0x205;
			else if ((bouton == 4 || bouton == 5) && appui)
			{
				message = 0x20A; /* WM_MOUSEWHEEL : +120 vers le haut, -120 vers le bas */
				s.mouseData = (uint32_t)(bouton == 4 ? 120 : -120) << 16;
			}
			else if (bouton == 8 || bouton == 9)
			{
				message = appui ? 0x20B : 0x20C;
				s.mouseData = (uint32_t)(bouton - 7) << 16; /* XBUTTON1, XBUTTON2 */
			}
			if (message)
				crochetSouris(0, message, (intptr_t)&s);
		}
	}
	XRecordFreeData(r);
}

__attribute__((constructor)) static void preparer(void)
{
	if (pipe(tube) == 0)
		fcntl(tube[0], F_SETFL, O_NONBLOCK);
}

void *SetWindowsHookExW(int type, HOOKPROC proc, void *module, uint32_t fil)
{
	(void)module;
	(void)fil;
	if (!donnees)
	{
		XRecordClientSpec clients = XRecordAllClients;
		XRecordRange *plage = XRecordAllocRange();
		int majeur, mineur;
		controle = XOpenDisplay(NULL);
		donnees = XOpenDisplay(NULL);
		if (!controle || !donnees || !plage || !XRecordQueryVersion(controle, &majeur, &mineur))
		{
			donnees = NULL;
			errno = 1; /* ERROR_INVALID_FUNCTION */
			return NULL;
		}
		plage->device_events.first = KeyPress;
		plage->device_events.last = ButtonRelease;
		contexte = XRecordCreateContext(controle, 0, &clients, 1, &plage, 1);
		XFree(plage);
		XSync(controle, False);
		if (!contexte || !XRecordEnableContextAsync(donnees, contexte, rappel, NULL))
		{
			donnees = NULL;
			errno = 1;
			return NULL;
		}
	}
	if (type == 14)
		crochetSouris = proc;
	else if (type == 13)
		crochetClavier = proc;
	else
		return NULL;
	return (void *)(intptr_t)type;
}

intptr_t CallNextHookEx(void *crochet, int code, uintptr_t wParam, intptr_t lParam)
{
	(void)crochet;
	(void)code;
	(void)wParam;
	(void)lParam;
	return 0;
}

int UnhookWindowsHookEx(void *crochet)
{
	if ((intptr_t)crochet == 14)
		crochetSouris = NULL;
	else if ((intptr_t)crochet == 13)
		crochetClavier = NULL;
	return 1;
}

/* Attend un message posté ; entre-temps, passe les événements aux crochets. */
int GetMessageW(MSG *m, void *h, uint32_t min, uint32_t max)
{
	(void)h;
	(void)min;
	(void)max;
	for (;;)
	{
		if (read(tube[0], m, sizeof *m) == sizeof *m)
			return m->message != 0x12; /* WM_QUIT */
		if (donnees)
			XRecordProcessReplies(donnees);
		struct pollfd attente[2] = { { tube[0], POLLIN, 0 }, { donnees ? ConnectionNumber(donnees) : -1, POLLIN, 0 } };
		poll(attente, 2, -1);
	}
}

int TranslateMessage(const MSG *m)
{
	(void)m;
	return 0;
}

intptr_t DispatchMessageW(const MSG *m)
{
	(void)m;
	return 0;
}

int PostThreadMessageW(uint32_t fil, uint32_t message, uintptr_t wParam, intptr_t lParam)
{
	MSG m = { NULL, message, wParam, lParam, 0, { 0, 0 } };
	(void)fil;
	return write(tube[1], &m, sizeof m) == sizeof m;
}

/* ---- Clics injectés : envoyés à la fenêtre sous le pointeur ---- */

uint32_t SendInput(uint32_t nombre, const INPUT *entrees, int taille)
{
	Display *d = ecran();
	uint32_t envoyes = 0;
	if (!d)
		return 0;
	for (uint32_t i = 0; i < nombre; i++)
	{
		const INPUT *e = (const INPUT *)((const char *)entrees + i * taille);
		int appui = (e->mi.dwFlags & 0x0002) != 0; /* MOUSEEVENTF_LEFTDOWN, sinon LEFTUP */
		if (e->type != 0 || !(e->mi.dwFlags & 0x0006))
			continue;
		XEvent ev = { 0 };
		Window racine = DefaultRootWindow(d), fenetre = racine, enfant;
		int rx, ry, x, y;
		unsigned int etat;
		/* Descendre jusqu'à la fenêtre la plus profonde sous le pointeur. */
		while (XQueryPointer(d, fenetre, &racine, &enfant, &rx, &ry, &x, &y, &etat) && enfant != None)
			fenetre = enfant;
		ev.xbutton.type = appui ? ButtonPress : ButtonRelease;
		ev.xbutton.display = d;
		ev.xbutton.window = fenetre;
		ev.xbutton.root = racine;
		ev.xbutton.time = CurrentTime;
		ev.xbutton.x = x;
		ev.xbutton.y = y;
		ev.xbutton.x_root = rx;
		ev.xbutton.y_root = ry;
		ev.xbutton.state = appui ? 0 : Button1Mask;
		ev.xbutton.button = Button1;
		ev.xbutton.same_screen = True;
		if (XSendEvent(d, fenetre, True, appui ? ButtonPressMask : ButtonReleaseMask, &ev))
			envoyes++;
	}
	XFlush(d);
	return envoyes;
}

/* ---- Noms des touches ---- */

uint32_t MapVirtualKey(uint32_t code, uint32_t type)
{
	Display *d = ecran();
	KeySym ks = keysym_de(code);
	if (!d || type != 0 || ks == NoSymbol)
		return 0;
	KeyCode kc = XKeysymToKeycode(d, ks);
	return kc ? kc - 8 : 0;
}

int GetKeyNameTextW(int32_t lParam, wchar *tampon, int taille)
{
	Display *d = ecran();
	const char *nom = d ? XKeysymToString(XkbKeycodeToKeysym(d, ((lParam >> 16) & 0xFF) + 8, 0, 0)) : NULL;
	return nom ? utf16(nom, tampon, taille) : 0;
}

/* ---- Minuterie ---- */

uint32_t timeBeginPeriod(uint32_t ms)
{
	(void)ms;
	return 0;
}

uint32_t timeEndPeriod(uint32_t ms)
{
	(void)ms;
	return 0;
}
