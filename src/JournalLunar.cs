using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ZenroZo
{
	// Le journal de Lunar Client (%USERPROFILE%\.lunarclient\logs) : dernier serveur, son
	// port et le dossier du jeu. Lu par morceaux : seul ce qui a été ajouté depuis la dernière
	// lecture est relu.
	internal sealed class JournalLunar
	{
		private static readonly Regex connexion = new Regex(@"Connecting to (\S+), (\d+)");
		private static readonly Regex dossier = new Regex("--gameDir (?:\"([^\"]*)\"|(.+?)(?= --|$))");

		// Octets déjà lus du fichier, jusqu'à la dernière fin de ligne.
		private long position;

		public string Hote;
		public int Port;
		public string DossierJeu = "";
		public string Fichier;

		// Lit ce qui a été ajouté au journal le plus récent ; vrai si le dernier serveur a changé.
		public bool Lire()
		{
			string racine = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".lunarclient", "logs");
			if (!Directory.Exists(racine))
				return false;
			FileInfo recent = null;
			foreach (FileInfo f in new DirectoryInfo(racine).GetFiles("*.log", SearchOption.AllDirectories))
				if (recent == null || f.LastWriteTimeUtc > recent.LastWriteTimeUtc)
					recent = f;
			if (recent == null)
				return false;
			// Un autre fichier, ou le même recommencé : tout relire.
			if (recent.FullName != Fichier || recent.Length < position)
			{
				Fichier = recent.FullName;
				position = 0;
			}
			if (recent.Length == position)
				return false;
			string hote = Hote;
			int port = Port;
			byte[] octets = new byte[recent.Length - position];
			int lus = 0, n;
			using (var flux = new FileStream(Fichier, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
			{
				flux.Position = position;
				while (lus < octets.Length && (n = flux.Read(octets, lus, octets.Length - lus)) > 0)
					lus += n;
			}
			// Une ligne pas encore terminée sera relue au prochain appel.
			int fin = lus == 0 ? 0 : Array.LastIndexOf(octets, (byte)'\n', lus - 1) + 1;
			position += fin;
			foreach (string ligne in Encoding.UTF8.GetString(octets, 0, fin).Split('\n'))
				Ligne(ligne.TrimEnd('\r'));
			return hote != Hote || port != Port;
		}

		private void Ligne(string ligne)
		{
			Match m = connexion.Match(ligne);
			if (m.Success)
			{
				Hote = m.Groups[1].Value;
				int.TryParse(m.Groups[2].Value, out Port);
			}
			else if (ligne.Contains("Starting integrated minecraft server"))
			{
				Hote = "(solo)";
				Port = 0;
			}
			m = dossier.Match(ligne);
			if (m.Success)
				DossierJeu = (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).Trim();
		}

		// SelneLia : selnelia.example et ses sous-domaines, en toute casse.
		public static bool EstSelneLia(string hote)
		{
			if (hote == null)
				return false;
			string h = hote.ToLowerInvariant();
			return h == "selnelia.example" || h.EndsWith(".selnelia.example", StringComparison.Ordinal);
		}
	}
}
