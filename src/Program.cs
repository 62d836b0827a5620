using System;
using System.Windows.Forms;

namespace ZenroZo
{
	internal static class Program
	{
		[STAThread]
		private static void Main()
		{
			Reglages.Charger();
			var app = new Appli();
			app.Demarrer();
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			try
			{
				Application.Run(new FenetrePrincipale(app));
			}
			finally
			{
				// La fenêtre fermée : les fils s'arrêtent et le bouton est relâché.
				app.Arreter();
			}
		}
	}
}
