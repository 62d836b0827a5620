/*
 * Exercises Appli, Barre, Bascule, Lwjgl and Reglages, writing the real settings file under
 * Journal.Dossier. The private keyboard hook of Crochets is reached by reflection. Touche lays out
 * a KBDLLHOOKSTRUCT in unmanaged memory and passes its pointer to the hook, just as Windows would.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Xunit;

// Les réglages et la touche marche/arrêt sont statiques : un test à la fois.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenroZo.Tests
{
	public class AppliTests
	{
		private static string LireReglages()
		{
			return File.ReadAllText(Path.Combine(Journal.Dossier, "reglages.txt"));
		}

		[Fact]
		public void ChoisirCaseFixeLaCibleEtLaGarde()
		{
			var app = new Appli();
			// All three conditions are set true so that only the slot decides Pret: after
			// ChoisirCase(2) the target is 2, but Pret stays false until the bar is also put on
			// slot 2. ChoisirCase also saves, hence case=2 in the file.
			app.Etat.LunarDevant = app.Etat.CurseurInvisible = app.Etat.SelneLia = true;
			app.ChoisirCase(2);
			Assert.Equal(2, app.Etat.Cible);
			Assert.False(app.Etat.Pret);
			app.Barre.Fixer(2);
			Assert.True(app.Etat.Pret);
			Assert.Contains("case=2", LireReglages());
		}

		[Fact]
		public void ActiverEtLaToucheEnJeuBasculentUneFois()
		{
			var app = new Appli();
			int basculees = 0;
			app.Basculee += delegate() { basculees++; };
			app.Activer(false);
			Assert.False(app.Etat.Actif);
			Assert.Contains("actif=0", LireReglages());

			// La touche marche/arrêt, vue par le crochet clavier : rien hors de Lunar, un seul
			// changement tant qu'elle reste enfoncée.
			Bascule.Vk = Bascule.VkDefaut;
			// Trace: Activer(false) is one toggle. A press while LunarDevant is false changes
			// nothing. With the game in front, down then a repeated down toggles once, to true. Up
			// then down toggles back to false. That gives three Basculee events in all.
			Touche(app.Crochets, Natif.WM_KEYDOWN);
			Touche(app.Crochets, Natif.WM_KEYUP);
			Assert.False(app.Etat.Actif);
			app.Etat.LunarDevant = true;
			Touche(app.Crochets, Natif.WM_KEYDOWN);
			Touche(app.Crochets, Natif.WM_KEYDOWN);
			Assert.True(app.Etat.Actif);
			Touche(app.Crochets, Natif.WM_KEYUP);
			Touche(app.Crochets, Natif.WM_KEYDOWN);
			Assert.False(app.Etat.Actif);
			Assert.Equal(3, basculees);
		}

		private static void Touche(Crochets crochets, int message)
		{
			// Only vkCode is set, so flags is zero and the event carries no injected bit.
			var k = new Natif.KBDLLHOOKSTRUCT { vkCode = (uint)Bascule.Vk };
			IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(k));
			try
			{
				Marshal.StructureToPtr(k, p, false);
				// An nCode of 0 makes the hook process the event rather than only pass it on.
				typeof(Crochets).GetMethod("Clavier", BindingFlags.NonPublic | BindingFlags.Instance)
					.Invoke(crochets, new object[] { 0, new IntPtr(message), p });
			}
			finally
			{
				Marshal.FreeHGlobal(p);
			}
		}

		[Fact]
		public void LesReglagesSeRelisent()
		{
			Reglages.Actif = false;
			Reglages.Repere = false;
			Reglages.Case = 6;
			// With Vk at 0 and Souris at 3, the toggle is a mouse button, and Texte gives
			// "souris:3".
			Bascule.Vk = 0;
			Bascule.Souris = 3;
			Reglages.Enregistrer();
			Reglages.Actif = Reglages.Repere = true;
			Reglages.Case = 0;
			Bascule.Souris = 0;
			Bascule.Vk = Bascule.VkDefaut;
			Reglages.Charger();
			Assert.False(Reglages.Actif);
			Assert.False(Reglages.Repere);
			Assert.Equal(6, Reglages.Case);
			Assert.Equal("souris:3", Bascule.Texte());

			// Un fichier abîmé laisse les valeurs par défaut.
			File.WriteAllText(Path.Combine(Journal.Dossier, "reglages.txt"), "case=42\nbascule=vk:999\nn'importe quoi");
			Reglages.Case = 0;
			Reglages.Charger();
			Assert.Equal(0, Reglages.Case);
			Assert.Equal("souris:3", Bascule.Texte());
		}

		[Fact]
		public void LaBarreSuitTouchesMoletteEtBoutons()
		{
			var barre = new Barre();
			int changements = 0;
			barre.Changee += () => changements++;
			// Virtual key 0x33, the "3" key, selects zero-based slot 2; the "F" key is bound to no
			// slot, so the call returns false.
			Assert.True(barre.Touche(0x33, false));
			Assert.Equal(2, barre.Case);
			Assert.False(barre.Touche(0x46, false));
			// A wheel value of -120 moves forward one slot, from 2 to 3. From 0, +120 wraps to 8,
			// and -120 wraps back to 0. With Touche and Fixer, that makes five changes.
			barre.Molette(-120);
			Assert.Equal(3, barre.Case);
			barre.Fixer(0);
			barre.Molette(120);
			Assert.Equal(8, barre.Case);
			barre.Molette(-120);
			Assert.Equal(0, barre.Case);
			Assert.Equal(5, changements);

			// options.txt du jeu : case 1 sur Q, case 5 sur le bouton 4 de la souris.
			string options = Path.Combine(Path.GetTempPath(), "options-" + Guid.NewGuid() + ".txt");
			// In the game's LWJGL codes, 16 is Q and -97 is a mouse button; hotbar.x is not a slot
			// number and fov is ignored.
			File.WriteAllText(options, "key_key.hotbar.1:16\nkey_key.hotbar.5:-97\nkey_key.hotbar.x:3\nfov:70\n");
			Assert.True(barre.ChargerOptions(options));
			// Loading the same file a second time changes nothing, so it returns false.
			Assert.False(barre.ChargerOptions(options));
			Assert.Equal("Q 2 3 4 Souris 4 6 7 8 9", barre.TexteTouches());
			// The "1" key no longer selects a slot once slot 1 has moved to Q; mouse button 3 now
			// selects slot index 4.
			Assert.False(barre.Touche(0x31, false));
			Assert.True(barre.BoutonSouris(3));
			Assert.Equal(4, barre.Case);
			Assert.True(barre.Touche(0x51, false));
			Assert.Equal(0, barre.Case);
		}

		[Fact]
		public void LwjglEtRefusDeLaTouche()
		{
			// Enter maps to 28, and with the extended flag to 156; an unknown virtual key gives 0.
			Assert.Equal(28, Lwjgl.DepuisVk(0x0D, false));
			Assert.Equal(156, Lwjgl.DepuisVk(0x0D, true));
			Assert.Equal(0, Lwjgl.DepuisVk(0xFF, false));
			Assert.Equal("F1", Lwjgl.Nom(59));
			Assert.Equal("Pavé 7", Lwjgl.Nom(71));
			Assert.Equal("#999", Lwjgl.Nom(999));

			var barre = new Barre();
			// Refus returns the reason a key or mouse button cannot be the toggle, or null if it
			// is allowed.
			Assert.Equal("c'est la touche de ta case 4", Bascule.Refus(0x34, 0, barre));
			Assert.Null(Bascule.Refus(0x75, 0, barre));
			Assert.Equal("les clics gauche et droit servent au jeu", Bascule.Refus(0, 1, barre));
			Assert.Null(Bascule.Refus(0, 3, barre));
		}
	}
}
