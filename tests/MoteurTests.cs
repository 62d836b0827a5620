/*
 * Drives Moteur step by step through Pas, with explicit times and Geste lists, to check the click
 * cadence and the release rules. One test runs it end to end through Executeur on its own thread,
 * with Injecteur replaced so that gestures are recorded rather than sent.
 */
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace ZenroZo.Tests
{
	public class MoteurTests
	{
		[Fact]
		public void UnAppuiPrisDonneDesClicsJusquAuRelache()
		{
			var moteur = new Moteur();
			var executeur = new Executeur(moteur, () => true);
			var gestes = new List<Geste>();
			// Injecteur runs on the Executeur thread, hence the lock around the shared list.
			executeur.Injecteur = g => { lock (gestes) gestes.AddRange(g); };
			executeur.Demarrer();
			Assert.True(moteur.AppuiPhysique(true));
			executeur.Reveiller();
			Thread.Sleep(300);
			Assert.True(moteur.RelachePhysique());
			executeur.Reveiller();
			Thread.Sleep(100);
			executeur.Arreter();
			lock (gestes)
			{
				// About 300 ms of holding yields at least two press and release pairs, alternating
				// and ending with Relache after the physical release.
				Assert.True(gestes.Count >= 4);
				for (int i = 0; i < gestes.Count; i++)
					Assert.Equal(i % 2 == 0 ? Geste.Appui : Geste.Relache, gestes[i]);
				Assert.Equal(Geste.Relache, gestes[gestes.Count - 1]);
			}
		}

		[Fact]
		public void PasDAppuiPrisQuandRienNEstPret()
		{
			var moteur = new Moteur();
			var gestes = new List<Geste>();
			Assert.False(moteur.AppuiPhysique(false));
			Assert.False(moteur.RelachePhysique());
			moteur.Pas(0, true, gestes);
			Assert.Empty(gestes);
			Assert.False(moteur.Occupe);
		}

		[Fact]
		public void CadenceRegulierePuisPlusRienApresLeRelache()
		{
			var moteur = new Moteur();
			var gestes = new List<Geste>();
			moteur.AppuiPhysique(true);
			// Pas returns the time of the next step; calling it earlier, at appui - 1, emits
			// nothing and returns that same time.
			double relache = moteur.Pas(1000, true, gestes);
			double appui = moteur.Pas(relache, true, gestes);
			Assert.Equal(appui, moteur.Pas(appui - 1, true, gestes));
			moteur.Pas(appui, true, gestes);
			Assert.Equal(new[] { Geste.Appui, Geste.Relache, Geste.Appui }, gestes.ToArray());
			Assert.True(relache > 1000 && appui > relache);

			moteur.RelachePhysique();
			// After the physical release, the next step emits only the pending Relache, and later
			// steps emit nothing.
			moteur.Pas(appui + 1, true, gestes);
			moteur.Pas(appui + 500, true, gestes);
			Assert.Equal(new[] { Geste.Appui, Geste.Relache, Geste.Appui, Geste.Relache }, gestes.ToArray());
			Assert.False(moteur.Occupe);
		}

		[Fact]
		public void RelacheQuandPretTombeEtALArret()
		{
			var moteur = new Moteur();
			var gestes = new List<Geste>();
			moteur.AppuiPhysique(true);
			moteur.Pas(0, true, gestes);
			// Pret turning false at time 1 forces a Relache right after the press.
			moteur.Pas(1, false, gestes);
			Assert.Equal(new[] { Geste.Appui, Geste.Relache }, gestes.ToArray());

			gestes.Clear();
			moteur.Pas(500, true, gestes);
			moteur.Liberer(gestes);
			// The second Liberer finds nothing held and emits nothing.
			moteur.Liberer(gestes);
			Assert.Equal(new[] { Geste.Appui, Geste.Relache }, gestes.ToArray());
		}
	}
}
