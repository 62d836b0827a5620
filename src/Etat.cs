using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;

namespace ZenroZo
{
	// Ce que le programme sait de la situation : Lunar devant, curseur invisible (= en jeu),
	// serveur. Mis à jour par un fil de surveillance, lu par les autres fils.
	internal sealed class Etat
	{
		private readonly Barre barre;
		private Thread fil;
		/// <summary>
		/// Volatile so the monitoring thread sees the stop request written by Arreter on another
		/// thread.
		/// </summary>
		private volatile bool fin;

		public volatile bool Actif = true;
		public volatile int Cible;
		public volatile bool LunarDevant;
		public volatile bool CurseurInvisible;
		public volatile bool SelneLia;
		public volatile bool Connecte;
		public volatile bool LunarOuvert;
		// Serveur lu dans le journal de Lunar (« hôte:port » ou « partie solo »), vide sinon.
		public volatile string Serveur = "";
		// Touches de la barre lues dans options.txt du jeu ; vide tant qu'elles sont inconnues.
		public volatile string Touches = "";

		private readonly HashSet<uint> pidsVus = new HashSet<uint>();
		private readonly HashSet<IntPtr> curseursVus = new HashSet<IntPtr>();
		private volatile uint pidJeu;
		private bool derniereEstLunar;
		private readonly JournalLunar journal = new JournalLunar();

		// Fenêtre du jeu (la dernière fenêtre du Lunar vérifiée), pour y poser le repère.
		public IntPtr FenetreJeu = IntPtr.Zero;

		public Etat(Barre barre)
		{
			this.barre = barre;
		}

		// En jeu : Lunar devant et curseur caché.
		public bool EnJeu
		{
			get { return LunarDevant && CurseurInvisible; }
		}

		// Prêt sauf la case de l'épée.
		public bool PretSaufCase
		{
			get { return Actif && EnJeu && SelneLia; }
		}

		// Tout réuni : les clics sont permis.
		public bool Pret
		{
			// Same as PretSaufCase, plus the held hotbar slot must be the chosen one.
			get { return Actif && EnJeu && SelneLia && barre.Case == Cible; }
		}

		public void Demarrer()
		{
			// Background thread, so it never keeps the process alive on its own.
			fil = new Thread(Boucle) { IsBackground = true, Priority = ThreadPriority.AboveNormal, Name = "surveillance" };
			fil.Start();
		}

		public void Arreter()
		{
			fin = true;
			// The wait is capped at 500 ms; a thread still busy after that is left running and
			// ends with the process.
			if (fil != null)
				fil.Join(500);
		}

		private void Boucle()
		{
			// pas counts roughly 10 ms ticks: 50 ticks is about 500 ms, 100 about 1 s, 200 about 2
			// s. At pas 0 all three tasks run on the first tick.
			long pas = 0;
			bool enJeu = false, annonceSelneLia = false, annonceConnecte = false;
			while (!fin)
			{
				try
				{
					Fenetre();
					// Le journal de Lunar : serveur, touches, dossier du jeu.
					if (pas % 50 == 0)
						Journal500ms();
					// La connexion à SelneLia : toutes les secondes.
					if (pas % 100 == 0)
						Connexion1s();
					// Retrouver Lunar (lent : liste des processus).
					if (pas % 200 == 0)
						ChercherLunar();
					bool courantJeu = EnJeu;
					// Logged only while Lunar is in front, but enJeu is still updated, so leaving
					// the game window produces no late message.
					if (courantJeu != enJeu && LunarDevant)
						Journal.Ecrire(courantJeu ? "En jeu (curseur transparent)" : "Dans un menu (curseur visible)");
					enJeu = courantJeu;
					// L'état du serveur, dans le journal, quand il change.
					if (SelneLia != annonceSelneLia || Connecte != annonceConnecte)
						Journal.Ecrire("Serveur « " + Serveur + " » : " + (JournalLunar.EstSelneLia(journal.Hote) ? "SelneLia" : "pas SelneLia") + ", connexion " + (Connecte ? "ouverte" : "fermée") + " → autoclick " + (SelneLia ? "permis" : "coupé"));
					// Remember what was announced, so the server line is written only when a value
					// changes.
					annonceSelneLia = SelneLia;
					annonceConnecte = Connecte;
				}
				catch (Exception e)
				{
					// One failing tick is logged and the loop carries on.
					Journal.Ecrire("Erreur de surveillance : " + e.Message);
				}
				pas++;
				Thread.Sleep(10);
			}
		}

		// Rapide (10 ms). La fenêtre active n'est vérifiée à fond que si elle change ; un
		// curseur n'est écrit au journal que la première fois qu'on le voit.
		private void Fenetre()
		{
			IntPtr f = Natif.GetForegroundWindow();
			// derniereFenetre starts at -1, so the first call always runs the full check (class,
			// process path, title). After that it runs only when the foreground window changes.
			if (f != derniereFenetre)
			{
				derniereFenetre = f;
				uint pid;
				Natif.GetWindowThreadProcessId(f, out pid);
				derniereEstLunar = f != IntPtr.Zero && EstLunar(f, pid);
				if (derniereEstLunar)
				{
					FenetreJeu = f;
					pidJeu = pid;
				}
			}
			// Lunar devant et pas réduit.
			bool devant = derniereEstLunar && !Natif.IsIconic(f);
			bool invisible = false;
			if (devant)
			{
				IntPtr curseur;
				invisible = Curseur.Invisible(out curseur);
				// Only the first 40 distinct cursor handles are logged, which bounds both the set
				// and the log.
				if (curseursVus.Count < 40 && curseursVus.Add(curseur))
					Journal.Ecrire("Curseur 0x" + curseur.ToInt64().ToString("X") + " : " + (invisible ? "invisible (en jeu)" : "visible (menu)"));
			}
			// invisible stays false when Lunar is not in front, so EnJeu drops as soon as the game
			// loses focus.
			CurseurInvisible = invisible;
			LunarDevant = devant;
		}

		private IntPtr derniereFenetre = new IntPtr(-1);

		// Lunar : fenêtre LWJGL/GLFW d'un java[w] dont le chemin contient « lunarclient » ou
		// dont le titre commence par « Lunar Client ». Chaque élément vérifié séparément.
		private bool EstLunar(IntPtr h, uint pid)
		{
			string classe = Natif.Classe(h);
			if (classe != "LWJGL" && !classe.StartsWith("GLFW", StringComparison.Ordinal))
				return false;
			string chemin = Natif.CheminProcessus(pid);
			string processus = Path.GetFileName(chemin).ToLowerInvariant();
			if (processus != "javaw.exe" && processus != "java.exe")
				return false;
			string titre = Natif.Titre(h);
			bool lunar = chemin.ToLowerInvariant().Contains("lunarclient") || titre.StartsWith("Lunar Client", StringComparison.Ordinal);
			// pidsVus makes "found" appear once per process.
			if (lunar && pidsVus.Add(pid))
				Journal.Ecrire("Lunar Client trouvé : « " + titre + " » (processus " + pid + ", fenêtre " + classe + ")");
			return lunar;
		}

		private void Journal500ms()
		{
			if (journal.Lire())
			{
				string serveur = journal.Hote;
				// null host gives "", "(solo)" gives "partie solo", anything else gives host:port,
				// e.g. "h" and 25565 give "h:25565".
				Serveur = serveur == null ? "" : serveur == "(solo)" ? "partie solo" : serveur + ":" + journal.Port;
				Journal.Ecrire("Journal de Lunar (" + journal.Fichier + ") : dernier serveur « " + (serveur ?? "aucun") + " »" + (serveur != null && serveur != "(solo)" ? ", port " + journal.Port : ""));
			}
			// Touches de la barre dans Minecraft, relues depuis options.txt dès qu'on connaît
			// le dossier du jeu.
			if (journal.DossierJeu.Length > 0 && barre.ChargerOptions(Path.Combine(journal.DossierJeu, "options.txt")))
			{
				Touches = barre.TexteTouches();
				Journal.Ecrire("Touches de la barre (" + Path.Combine(journal.DossierJeu, "options.txt") + ") : " + Touches);
			}
		}

		private void Connexion1s()
		{
			string hote = journal.Hote;
			bool hoteSelneLia = JournalLunar.EstSelneLia(hote);
			bool ok = false;
			uint pid = pidJeu;
			// The connection is checked only for a SelneLia host with a known game process;
			// otherwise both flags become false.
			if (hoteSelneLia && pid != 0)
				ok = Connexion.Ouverte(pid, journal.Port, aucuneAdresse);
			Connecte = ok;
			// SelneLia needs both the host name and an open connection from the game process to
			// that port.
			SelneLia = hoteSelneLia && ok;
		}

		private static readonly List<IPAddress> aucuneAdresse = new List<IPAddress>();

		// Le processus au PID mémorisé est-il encore là ? Sinon, chercher Lunar parmi les java[w].
		private void ChercherLunar()
		{
			uint pid = pidJeu;
			// A remembered PID that is still alive skips the slow process scan.
			if (pid != 0 && Natif.Vivant(pid))
			{
				LunarOuvert = true;
				return;
			}
			// Cleared before scanning, so a dead PID never survives a failed search.
			pidJeu = 0;
			bool trouve = false;
			foreach (string nom in new[] { "javaw", "java" })
			{
				foreach (var p in Process.GetProcessesByName(nom))
				{
					try
					{
						// Seul le premier java[w] de Lunar qui a une fenêtre compte.
						if (trouve || p.MainWindowHandle == IntPtr.Zero)
							continue;
						uint id = (uint)p.Id;
						if (!Natif.CheminProcessus(id).ToLowerInvariant().Contains("lunarclient"))
							continue;
						pidJeu = id;
						FenetreJeu = p.MainWindowHandle;
						trouve = true;
						if (pidsVus.Add(id))
							Journal.Ecrire("Lunar Client trouvé en arrière-plan : « " + p.MainWindowTitle + " » (processus " + id + ")");
					}
					catch (Exception)
					{
					}
					finally
					{
						p.Dispose();
					}
				}
			}
			LunarOuvert = trouve;
		}
	}
}
