using System;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ZenroZo
{
	internal sealed class FenetrePrincipale : Form
	{
		private readonly Appli app;
		/// <summary>
		/// Index 0 to 8, the same numbering as Cible and Barre.Case; labels show index + 1.
		/// </summary>
		private readonly Button[] cases = new Button[9];
		private readonly CheckBox actif;
		private readonly CheckBox repere;
		private readonly Button boutonBascule;
		private readonly Label infoBascule;
		private readonly Label touches;
		private readonly Label ligneLunar, ligneServeur, ligneCase;
		private readonly Label statut;
		private DateTime finCapture = DateTime.MinValue;
		private readonly Repere fenetreRepere = new Repere();
		private readonly Timer minuterie = new Timer();

		public FenetrePrincipale(Appli app)
		{
			this.app = app;
			Text = "SelneLia AutoClick";
			FormBorderStyle = FormBorderStyle.FixedSingle;
			MaximizeBox = false;
			StartPosition = FormStartPosition.CenterScreen;
			BackColor = Couleurs.Fond;
			ForeColor = Couleurs.Texte;
			Font = new Font("Segoe UI", 9.75f);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new Size(400, 464);
			try
			{
				Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
			}
			catch (Exception) { }

			// Titre : logo, nom et description.
			var logo = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(16, 14, 70, 55) };
			logo.Image = Logo();
			Controls.Add(logo);
			Controls.Add(Etiquette("SelneLia AutoClick", 96, 18, 290, 28, new Font("Segoe UI Semibold", 15f), Couleurs.Texte));
			Controls.Add(Etiquette("Clique tout seul quand tu tiens le clic gauche, sur la case choisie, seulement en jeu sur SelneLia.", 96, 46, 290, 36, new Font("Segoe UI", 8.25f), Couleurs.Gris));

			// Case de l'épée.
			Controls.Add(Etiquette("Case de l'épée", 16, 92, 200, 20, new Font("Segoe UI Semibold", 9.75f), Couleurs.Texte));
			for (int i = 0; i < 9; i++)
			{
				var b = new Button { Text = (i + 1).ToString(), Bounds = new Rectangle(16 + i * 41, 116, 36, 36) };
				b.FlatStyle = FlatStyle.Flat;
				b.FlatAppearance.BorderSize = 1;
				b.Font = new Font("Segoe UI Semibold", 11f);
				b.Cursor = Cursors.Hand;
				b.TabStop = false;
				// Copy of i: a lambda capturing the loop variable would see 9 for every button.
				int n = i;
				b.Click += (sender, ev) => { app.ChoisirCase(n); Dessiner(); };
				cases[i] = b;
				Controls.Add(b);
			}
			// Touches de la barre : celles du jeu dès qu'elles sont connues.
			touches = Etiquette("", 16, 156, 370, 18, new Font("Segoe UI", 8.25f), Couleurs.Gris);
			Controls.Add(touches);

			// Touche marche/arrêt.
			Controls.Add(Etiquette("Touche marche/arrêt en jeu", 16, 186, 190, 22, new Font("Segoe UI Semibold", 9.75f), Couleurs.Texte));
			boutonBascule = new Button { Bounds = new Rectangle(208, 181, 176, 30) };
			boutonBascule.FlatStyle = FlatStyle.Flat;
			boutonBascule.FlatAppearance.BorderSize = 1;
			boutonBascule.FlatAppearance.BorderColor = Couleurs.Accent;
			boutonBascule.BackColor = Couleurs.Carte;
			boutonBascule.ForeColor = Couleurs.Texte;
			boutonBascule.Font = new Font("Segoe UI Semibold", 9.75f);
			boutonBascule.Cursor = Cursors.Hand;
			boutonBascule.TabStop = false;
			boutonBascule.Click += (sender, e) => ChoisirTouche();
			Controls.Add(boutonBascule);
			infoBascule = Etiquette("Clique sur le bouton puis appuie sur une touche ou un bouton de souris.", 16, 214, 370, 18, new Font("Segoe UI", 8.25f), Couleurs.Gris);
			Controls.Add(infoBascule);

			// Actif / repère plein écran.
			actif = Case("Autoclick activé", 16, 238);
			actif.Checked = Reglages.Actif;
			// Compared with Etat.Actif so the update pushed by Basculee does not call Activer a
			// second time.
			actif.CheckedChanged += (sender, e) => { if (actif.Checked != app.Etat.Actif) app.Activer(actif.Checked); };
			repere = Case("Petit repère en bas à droite du jeu", 16, 262);
			repere.Checked = Reglages.Repere;
			repere.CheckedChanged += (sender, e) => { Reglages.Repere = repere.Checked; Reglages.Enregistrer(); };
			Controls.Add(actif);
			Controls.Add(repere);

			// Le client : Lunar Client, SelneLia ou pas, case.
			var cadre = new Panel { Bounds = new Rectangle(16, 294, 368, 94), BackColor = Couleurs.Carte };
			Controls.Add(cadre);
			ligneLunar = Etiquette("", 12, 10, 350, 22, Font, Couleurs.Texte);
			ligneServeur = Etiquette("", 12, 36, 350, 22, Font, Couleurs.Texte);
			ligneCase = Etiquette("", 12, 62, 350, 22, Font, Couleurs.Texte);
			cadre.Controls.Add(ligneLunar);
			cadre.Controls.Add(ligneServeur);
			cadre.Controls.Add(ligneCase);

			statut = Etiquette("", 16, 398, 368, 24, new Font("Segoe UI Semibold", 10.5f), Couleurs.Texte);
			Controls.Add(statut);
			Controls.Add(Etiquette("Version 1.0.2  ·  selnelia.example  ·  journal : %APPDATA%\\ZenroZo", 16, 432, 370, 18, new Font("Segoe UI", 7.5f), Couleurs.Gris));

			// Quand l'autoclick est activé ou coupé : la case suit aussitôt, et le repère
			// affiche un bref message.
			app.Basculee += delegate()
			{
				messageRepere = app.Etat.Actif ? "AutoClick activé" : "AutoClick coupé";
				// The marker shows this message for 2 s, even right after switching off.
				messageRepereJusqua = DateTime.UtcNow.AddSeconds(2);
				try { BeginInvoke((MethodInvoker)(() => actif.Checked = app.Etat.Actif)); }
				catch (Exception) { }
			};
			// Everything is redrawn every 50 ms. Text is assigned only when it changes, which
			// avoids needless repaints.
			minuterie.Interval = 50;
			minuterie.Tick += (sender, e) => Dessiner();
			minuterie.Start();
			Dessiner();
		}

		// Barre de titre sombre.
		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated(e);
			int sombre = 1;
			// The result is ignored and a failure is caught; the title bar then keeps its default
			// look.
			try { DwmSetWindowAttribute(Handle, 20, ref sombre, 4); } catch (Exception) { }
		}

		[DllImport("dwmapi.dll")]
		private static extern int DwmSetWindowAttribute(IntPtr h, int attribut, ref int valeur, int taille);

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			minuterie.Stop();
			// The marker is a separate form, so it is closed here with the main window.
			fenetreRepere.Close();
			base.OnFormClosed(e);
		}

		// Logo intégré aux ressources.
		private static Image Logo()
		{
			try
			{
				var flux = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png");
				// A missing resource gives null, and the logo area stays empty.
				return flux == null ? null : Image.FromStream(flux);
			}
			catch (Exception)
			{
				return null;
			}
		}

		private static Label Etiquette(string texte, int x, int y, int l, int h, Font police, Color couleur)
		{
			return new Label { Text = texte, Bounds = new Rectangle(x, y, l, h), Font = police, ForeColor = couleur, BackColor = Color.Transparent };
		}

		private CheckBox Case(string texte, int x, int y)
		{
			return new CheckBox { Text = texte, Bounds = new Rectangle(x, y, 370, 22), ForeColor = Couleurs.Texte, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
		}

		private void Dessiner()
		{
			Etat etat = app.Etat;
			// Barre.Case is read once, so the buttons and the lines below agree within one redraw.
			int cible = etat.Cible, courant = app.Barre.Case;
			for (int i = 0; i < 9; i++)
			{
				bool choisie = i == cible;
				cases[i].BackColor = choisie ? Couleurs.Accent : Couleurs.Carte;
				cases[i].ForeColor = choisie ? Color.White : Couleurs.Texte;
				// The green border for the held slot takes precedence over the accent of the
				// chosen one.
				cases[i].FlatAppearance.BorderColor = i == courant ? Couleurs.Vert : (choisie ? Couleurs.Accent : Couleurs.Bord);
			}
			string t = etat.Touches;
			// An empty value means options.txt has not been read yet.
			touches.Text = t.Length == 0 ? "Touches de la barre : celles de Minecraft (1 à 9) tant que Lunar n'est pas trouvé" : "Touches de ta barre dans Minecraft : " + t;

			Ligne(ligneLunar, etat.LunarOuvert, "Lunar Client ouvert", "Lunar Client pas trouvé");
			Ligne(ligneServeur, etat.SelneLia, "Connecté à SelneLia (" + etat.Serveur + ")", etat.Serveur.Length == 0 ? "Pas connecté à SelneLia" : "Pas sur SelneLia (" + etat.Serveur + ")");
			Ligne(ligneCase, courant == cible, "Case en main : " + (courant + 1), "Case en main : " + (courant + 1) + " (l'autoclick marche sur la " + (cible + 1) + ")");
			DessinerBascule();

			// Order sets priority: switched off, then no Lunar, then not on SelneLia, and only then
			// ready.
			if (!etat.Actif)
				Statut("Autoclick coupé" + (Bascule.Aucune ? "" : " (" + Bascule.Nom() + " en jeu pour le remettre)"), Couleurs.Gris);
			else if (!etat.LunarOuvert)
				Statut("Lance Lunar Client", Couleurs.Jaune);
			else if (!etat.SelneLia)
				Statut("Connecte-toi à play.selnelia.example", Couleurs.Jaune);
			else if (etat.Pret)
				Statut("Clics prêts : tiens le clic gauche", Couleurs.Vert);
			else
				Statut("Prêt : en jeu, case " + (cible + 1) + ", tiens le clic gauche", Couleurs.Vert);
			DessinerRepere();
		}

		// Touche marche/arrêt : capture de la prochaine touche ou du prochain bouton de
		// souris, 10 secondes au plus.
		private void ChoisirTouche()
		{
			// A second click while waiting for a key cancels the capture.
			if (app.Crochets.Capture != null)
			{
				app.Crochets.Capture = null;
				Info("Choix annulé.", Couleurs.Gris);
				return;
			}
			finCapture = DateTime.UtcNow.AddSeconds(10);
			Info("Appuie sur une touche, la molette ou un bouton de côté. Échap : annuler, Suppr : aucune.", Couleurs.Jaune);
			app.Crochets.Capture = (vk, souris) =>
			{
				// The hook delivers the key outside the UI thread, hence BeginInvoke.
				try { BeginInvoke((MethodInvoker)(() => ToucheChoisie(vk, souris))); }
				catch (Exception) { }
			};
			DessinerBascule();
		}

		private void ToucheChoisie(int vk, int souris)
		{
			finCapture = DateTime.MinValue;
			// Escape cancels; Delete or Backspace remove the key and save.
			if (vk == 0x1B)
				Info("Choix annulé.", Couleurs.Gris);
			else if (vk == 0x2E || vk == 0x08)
			{
				Bascule.Vk = 0;
				Bascule.Souris = 0;
				Reglages.Enregistrer();
				Journal.Ecrire("Touche marche/arrêt : aucune");
				Info("Plus de touche : active ou coupe avec la case ci-dessous.", Couleurs.Gris);
			}
			else
			{
				// Refus returns the reason text, or null when the key is accepted.
				string refus = Bascule.Refus(vk, souris, app.Barre);
				if (refus != null)
					Info("Pas possible : " + refus + ". Choisis-en une autre.", Couleurs.Rouge);
				else
				{
					Bascule.Vk = vk;
					Bascule.Souris = souris;
					Reglages.Enregistrer();
					Journal.Ecrire("Touche marche/arrêt : " + Bascule.Nom() + " (" + Bascule.Texte() + ")");
					Info("En jeu, " + Bascule.Nom() + " active ou coupe l'autoclick.", Couleurs.Vert);
				}
			}
			DessinerBascule();
		}

		private void Info(string texte, Color c)
		{
			infoBascule.Text = texte;
			infoBascule.ForeColor = c;
		}

		private void DessinerBascule()
		{
			// The 10 s limit is checked on each redraw, so it expires at most about 50 ms late.
			if (app.Crochets.Capture != null && DateTime.UtcNow > finCapture)
			{
				app.Crochets.Capture = null;
				Info("Temps écoulé, rien n'a changé.", Couleurs.Gris);
			}
			string texte = app.Crochets.Capture != null ? "Appuie sur une touche…" : (Bascule.Aucune ? "Aucune" : Bascule.Nom());
			if (boutonBascule.Text != texte)
				boutonBascule.Text = texte;
		}

		private static void Ligne(Label l, bool ok, string siOk, string sinon)
		{
			l.Text = (ok ? "●  " : "○  ") + (ok ? siOk : sinon);
			l.ForeColor = ok ? Couleurs.Texte : Couleurs.Gris;
		}

		private DateTime messageRepereJusqua = DateTime.MinValue;
		private string messageRepere = "";

		private void Statut(string texte, Color c)
		{
			if (statut.Text != texte)
				statut.Text = texte;
			statut.ForeColor = c;
		}

		// Repère en bas à droite du jeu : vert quand l'autoclick marche, gris quand la case
		// de l'épée n'est pas en main, caché hors du jeu. Message bref quand l'état change.
		private void DessinerRepere()
		{
			Etat etat = app.Etat;
			bool message = DateTime.UtcNow < messageRepereJusqua;
			// When switched off, the marker stays visible only while the brief message lasts.
			bool montrer = Reglages.Repere && etat.EnJeu && etat.SelneLia && (etat.Actif || message);
			if (!montrer)
			{
				if (fenetreRepere.Visible)
					fenetreRepere.Hide();
				return;
			}
			if (message)
				fenetreRepere.Changer(messageRepere, etat.Actif ? Couleurs.Vert : Couleurs.Gris);
			else if (app.Barre.Case == etat.Cible)
				fenetreRepere.Changer("AutoClick ● actif", Couleurs.Vert);
			else
				fenetreRepere.Changer("AutoClick ○ case " + (app.Barre.Case + 1), Couleurs.Gris);
			// Placed on every redraw so it follows the game window when it moves or resizes.
			fenetreRepere.Placer(etat.FenetreJeu);
			if (!fenetreRepere.Visible)
				fenetreRepere.Show();
		}
	}

	// Fenêtre transparente aux clics, toujours au premier plan, sans bordure, posée dans
	// le coin bas-droit du jeu.
	internal sealed class Repere : Form
	{
		private string texte = "";
		private Color couleur = Couleurs.Vert;
		private readonly Font police = new Font("Segoe UI Semibold", 9f);

		public Repere()
		{
			FormBorderStyle = FormBorderStyle.None;
			ShowInTaskbar = false;
			TopMost = true;
			StartPosition = FormStartPosition.Manual;
			BackColor = Color.FromArgb(14, 12, 20);
			Opacity = 0.82;
			Size = new Size(150, 24);
			// AllPaintingInWmPaint skips the background erase, so OnPaint clears it itself.
			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
		}

		protected override CreateParams CreateParams
		{
			get
			{
				CreateParams cp = base.CreateParams;
				// Sans activation, superposée, transparente aux clics, hors Alt-Tab, au premier plan.
				cp.ExStyle |= 0x08000000 | 0x00080000 | 0x00000080 | 0x00000020 | 0x00000008;
				return cp;
			}
		}

		protected override bool ShowWithoutActivation
		{
			get { return true; }
		}

		public void Changer(string t, Color c)
		{
			// Unchanged content skips the resize and repaint that would otherwise happen every 50
			// ms.
			if (t == texte && c == couleur)
				return;
			texte = t;
			couleur = c;
			Size size = TextRenderer.MeasureText(t, police);
			// 16 by 8 px of padding around the text: text measuring 100x16 gives a 116x24 marker.
			Size = new Size(size.Width + 16, size.Height + 8);
			Invalidate();
		}

		// Coin bas-droit de la zone client, en coordonnées écran.
		public void Placer(IntPtr jeu)
		{
			// With no game window yet, the marker keeps its previous position.
			if (jeu == IntPtr.Zero)
				return;
			Natif.RECT zone;
			if (!Natif.GetClientRect(jeu, out zone))
				return;
			var coin = new Natif.POINT { X = zone.Right, Y = zone.Bottom };
			Natif.ClientToScreen(jeu, ref coin);
			// 10 px in from the right and bottom edges. For example, a corner at (1920,1080) with
			// a 150x24 marker gives (1760,1046).
			var place = new Point(coin.X - Width - 10, coin.Y - Height - 10);
			if (Location != place)
				Location = place;
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			e.Graphics.Clear(BackColor);
			TextRenderer.DrawText(e.Graphics, texte, police, new Rectangle(0, 0, Width, Height), couleur, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
		}
	}
}
