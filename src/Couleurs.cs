using System.Drawing;

namespace ZenroZo
{
	// Couleurs de la fenêtre (thème violet sombre).
	internal static class Couleurs
	{
		/// <summary>
		/// Shared by the main window and the marker. Accent marks the chosen slot, and Vert marks
		/// the held slot and ready states.
		/// </summary>
		public static readonly Color Fond = Color.FromArgb(21, 18, 28);
		public static readonly Color Carte = Color.FromArgb(31, 26, 41);
		public static readonly Color Bord = Color.FromArgb(52, 44, 68);
		public static readonly Color Accent = Color.FromArgb(139, 92, 246);
		public static readonly Color Texte = Color.FromArgb(238, 234, 246);
		public static readonly Color Gris = Color.FromArgb(156, 149, 174);
		public static readonly Color Vert = Color.FromArgb(74, 222, 128);
		public static readonly Color Rouge = Color.FromArgb(248, 113, 113);
		public static readonly Color Jaune = Color.FromArgb(251, 191, 36);
	}
}
