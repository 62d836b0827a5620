/*
 * Keeps the user's settings in static volatile fields shared across threads and round-trips them
 * through reglages.txt under Journal.Dossier. Charger applies only the keys it recognises, and
 * only with valid values, passing the toggle value on to Bascule.Lire. Enregistrer writes all four
 * keys back. Both methods take the same lock, so a save never interleaves with a load.
 */
using System;
using System.IO;

namespace ZenroZo
{
	// Les réglages, dans un petit fichier texte de %APPDATA%\ZenroZo (« clé=valeur »).
	// Un fichier absent ou abîmé laisse les valeurs par défaut.
	internal static class Reglages
	{
		private static readonly object verrou = new object();

		public static volatile bool Actif = true;
		public static volatile bool Repere = true;
		// Case de l'épée, de 0 à 8.
		public static volatile int Case;

		private static string Fichier
		{
			get { return Path.Combine(Journal.Dossier, "reglages.txt"); }
		}

		public static void Charger()
		{
			lock (verrou)
			{
				// Any read error, including a missing file, is swallowed; keys applied before the
				// error keep their new values.
				try
				{
					foreach (string ligne in File.ReadAllLines(Fichier))
					{
						// The split is at the first '=', so a value may itself contain '='; a line
						// with no '=' is skipped.
						int sep = ligne.IndexOf('=');
						if (sep < 0)
							continue;
						string cle = ligne.Substring(0, sep), valeur = ligne.Substring(sep + 1);
						int c;
						if (cle == "actif")
							Actif = valeur != "0";
						else if (cle == "repere")
							Repere = valeur != "0";
						else if (cle == "case" && int.TryParse(valeur, out c) && c >= 0 && c <= 8)
							Case = c;
						else if (cle == "bascule")
							Bascule.Lire(valeur);
					}
				}
				catch (Exception)
				{
				}
			}
		}

		public static void Enregistrer()
		{
			lock (verrou)
			{
				try
				{
					// The folder is created first because WriteAllLines does not create missing
					// directories.
					Directory.CreateDirectory(Journal.Dossier);
					File.WriteAllLines(Fichier, new[] { "actif=" + (Actif ? 1 : 0), "repere=" + (Repere ? 1 : 0), "case=" + Case, "bascule=" + Bascule.Texte() });
				}
				catch (Exception e)
				{
					Journal.Ecrire("Réglages non enregistrés : " + e.Message);
				}
			}
		}
	}
}
