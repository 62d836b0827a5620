/*
 * Tests JournalLunar and the log polling in Etat against files in the real ~/.lunarclient/logs
 * folder, which the constructor rebuilds before every test. The newest log is the one read, the
 * last complete "Connecting to host, port" line sets the server, and --gameDir points to the
 * game's options.txt. A line about starting an integrated server gives "(solo)".
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace ZenroZo.Tests
{
	public class JournalLunarTests
	{
		private readonly string journaux = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".lunarclient", "logs");

		public JournalLunarTests()
		{
			// Removing the folder leaves only the files each test writes.
			if (Directory.Exists(journaux))
				Directory.Delete(journaux, true);
			Directory.CreateDirectory(Path.Combine(journaux, "game"));
		}

		[Fact]
		public void EtatLitLeDernierServeurEtLesTouchesDuJeu()
		{
			// The space in the folder name checks that --gameDir is read up to the next option,
			// not up to the first space.
			string jeu = Path.Combine(Path.GetTempPath(), "mon jeu " + Guid.NewGuid());
			Directory.CreateDirectory(jeu);
			File.WriteAllText(Path.Combine(jeu, "options.txt"), "key_key.hotbar.2:17\n");
			File.WriteAllText(Path.Combine(journaux, "game", "latest.log"),
				"[main/INFO]: Launching with --version 1.8.9 --gameDir " + jeu + " --assetsDir assets\n" +
				"[Client thread/INFO]: Connecting to autre.example, 25566\n" +
				"[Client thread/INFO]: Connecting to play.selnelia.example, 25565\n");
			var etat = new Etat(new Barre());
			// Journal500ms is run once by reflection; it reads the log, then the options.txt of
			// the game folder, where hotbar.2 set to 17 shows as W.
			typeof(Etat).GetMethod("Journal500ms", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(etat, null);
			Assert.Equal("play.selnelia.example:25565", etat.Serveur);
			Assert.Equal("1 W 3 4 5 6 7 8 9", etat.Touches);
		}

		[Fact]
		public void SoloLigneAjouteeEtFichierPlusRecent()
		{
			string latest = Path.Combine(journaux, "game", "latest.log");
			// The last line has no newline yet, so it is ignored. The integrated server line gives
			// "(solo)", and the quoted --gameDir keeps " --x".
			File.WriteAllText(latest, "--gameDir \"C:\\Jeu --x\" --width 854\nStarting integrated minecraft server version 1.8.9\nConnecting to play.selnelia.");
			var journal = new JournalLunar();
			Assert.True(journal.Lire());
			Assert.Equal("(solo)", journal.Hote);
			Assert.Equal("C:\\Jeu --x", journal.DossierJeu);
			// With nothing new in the file, Lire returns false.
			Assert.False(journal.Lire());

			// La ligne finit d'être écrite.
			File.AppendAllText(latest, "example, 25565\n");
			Assert.True(journal.Lire());
			Assert.Equal("play.selnelia.example", journal.Hote);
			Assert.Equal(25565, journal.Port);

			string autre = Path.Combine(journaux, "launcher", "main.log");
			Directory.CreateDirectory(Path.GetDirectoryName(autre));
			File.WriteAllText(autre, "Connecting to mc.autre.example, 25565\n");
			// The newer write time makes this file win over latest.log.
			File.SetLastWriteTimeUtc(autre, DateTime.UtcNow.AddMinutes(1));
			Assert.True(journal.Lire());
			Assert.Equal("mc.autre.example", journal.Hote);
			Assert.Equal(autre, journal.Fichier);
		}

		[Fact]
		public void EstSelneLia()
		{
			Assert.True(JournalLunar.EstSelneLia("selnelia.example"));
			Assert.True(JournalLunar.EstSelneLia("Play.SelneLia.Example"));
			// The match ignores case and accepts the bare name or a subdomain; text added after
			// the name or glued before it fails, as do "(solo)" and null.
			Assert.False(JournalLunar.EstSelneLia("selnelia.example.autre"));
			Assert.False(JournalLunar.EstSelneLia("passelnelia.example"));
			Assert.False(JournalLunar.EstSelneLia("(solo)"));
			Assert.False(JournalLunar.EstSelneLia(null));
		}
	}
}
