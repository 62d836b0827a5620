using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace ZenroZo
{
	// Le fil des clics : seul endroit où l'on appuie/relâche la souris.
	// Il demande au moteur le pas suivant, dort ce qu'il faut, puis attend activement
	// jusqu'à l'instant (un Sleep simple réveillerait en retard).
	internal sealed class Executeur
	{
		private readonly Moteur moteur;
		private readonly Func<bool> pret;
		private Thread fil;
		private volatile bool fin;
		/// <summary>
		/// Reveiller cuts a pending WaitOne short, so a key change is acted on without waiting out
		/// the timeout.
		/// </summary>
		private readonly AutoResetEvent reveil = new AutoResetEvent(false);
		private readonly Stopwatch horloge = Stopwatch.StartNew();

		// Injection des gestes (SendInput par défaut).
		public Action<List<Geste>> Injecteur;

		public Executeur(Moteur moteur, Func<bool> pret)
		{
			this.moteur = moteur;
			this.pret = pret;
			Injecteur = InjecterWindows;
		}

		// Horloge partagée avec le moteur (ms depuis le démarrage).
		public double Maintenant
		{
			get { return horloge.Elapsed.TotalMilliseconds; }
		}

		public void Demarrer()
		{
			fil = new Thread(Boucle) { IsBackground = true, Priority = ThreadPriority.Highest, Name = "clics" };
			fil.Start();
		}

		// Un changement d'état (touche pressée/relâchée, prêt qui s'allume) réveille le fil.
		public void Reveiller()
		{
			reveil.Set();
		}

		public void Arreter()
		{
			fin = true;
			reveil.Set();
			if (fil != null)
				fil.Join(500);
			// Relâcher le bouton s'il est resté appuyé à l'arrêt.
			var liberer = new List<Geste>();
			moteur.Liberer(liberer);
			if (liberer.Count > 0)
				Injecteur(liberer);
		}

		private void Boucle()
		{
			var gestes = new List<Geste>();
			bool periodeHaute = false;
			try
			{
				while (!fin)
				{
					gestes.Clear();
					// Quand l'échéance est proche, le fil tourne jusqu'à elle au lieu de dormir.
					double prochain = moteur.Pas(Maintenant, pret(), gestes);
					if (gestes.Count > 0)
						Injecteur(gestes);
					if (moteur.Occupe)
					{
						if (!periodeHaute)
						{
							// The 1 ms timer resolution is requested only while busy, and it is
							// always given back here, on idle or in the finally block.
							Natif.timeBeginPeriod(1);
							periodeHaute = true;
						}
						double attendre = prochain - Maintenant;
						// The wait ends 1.5 ms early to absorb late wake-ups, and 4 ms at most per
						// turn. For example, 10 ms left gives a 4 ms wait and another pass; 2 ms
						// left gives a Yield spin.
						if (attendre > 2.5)
							reveil.WaitOne((int)Math.Min(4, attendre - 1.5));
						else if (attendre > 0)
							while (Maintenant < prochain && !fin)
								Thread.Yield();
					}
					else
					{
						// Inactif : rendre la résolution fine du minuteur.
						if (periodeHaute)
						{
							Natif.timeEndPeriod(1);
							periodeHaute = false;
						}
						// Idle: check again every 250 ms unless woken sooner.
						reveil.WaitOne(250);
					}
				}
			}
			finally
			{
				if (periodeHaute)
					Natif.timeEndPeriod(1);
			}
		}

		// Marque des injections (dwExtraInfo) : « KFAC » en ASCII, pour reconnaître ses
		// propres gestes.
		public static readonly IntPtr Marque = new IntPtr(0x4B464143);

		private static void InjecterWindows(List<Geste> gestes)
		{
			var entrees = new Natif.INPUT[gestes.Count];
			int taille = Marshal.SizeOf(typeof(Natif.INPUT));
			for (int i = 0; i < gestes.Count; i++)
			{
				// The other mouse fields stay zero and there is no move flag, so the cursor
				// position is untouched.
				entrees[i].type = 0; // INPUT_MOUSE
				entrees[i].mi.dwFlags = gestes[i] == Geste.Appui ? 0x0002u /* MOUSEEVENTF_LEFTDOWN */ : 0x0004u /* MOUSEEVENTF_LEFTUP */;
				entrees[i].mi.dwExtraInfo = Marque;
			}
			Natif.SendInput((uint)entrees.Length, entrees, taille);
		}
	}
}
