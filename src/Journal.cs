using System;
using System.IO;

namespace ZenroZo
{
	// Le journal du programme : une ligne datée par événement, dans %APPDATA%\ZenroZo.
	// Appelé depuis tous les fils, d'où le verrou.
	internal static class Journal
	{
		private static readonly object verrou = new object();

		// Le dossier du programme, partagé avec les réglages.
		public static string Dossier
		{
			get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZenroZo"); }
		}

		public static void Ecrire(string texte)
		{
			lock (verrou)
			{
				try
				{
					Directory.CreateDirectory(Dossier);
					File.AppendAllText(Path.Combine(Dossier, "journal.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + texte + Environment.NewLine);
				}
				catch (Exception)
				{
					// Un journal qui ne s'écrit pas n'arrête pas le programme.
				}
			}
		}
	}
}
