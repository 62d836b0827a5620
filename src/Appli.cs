using System;

namespace ZenroZo
{
	// Assemble les parties du programme : la barre, l'état, le moteur, le fil des clics et
	// les crochets. Les changements faits dans la fenêtre ou au clavier passent par ici.
	internal sealed class Appli
	{
		private readonly Moteur moteur = new Moteur();
		private readonly Executeur executeur;

		public Barre Barre { get; private set; }
		public Etat Etat { get; private set; }
		public Crochets Crochets { get; private set; }

		// Levé quand l'autoclick est activé ou coupé.
		public event Action Basculee;

		public Appli()
		{
			Barre = new Barre();
			Etat = new Etat(Barre);
			executeur = new Executeur(moteur, () => Etat.Pret);
			Crochets = new Crochets(moteur, executeur, Etat, Barre, () => Activer(!Etat.Actif));
			Barre.Changee += executeur.Reveiller;
		}

		public void Demarrer()
		{
			Etat.Actif = Reglages.Actif;
			Etat.Cible = Reglages.Case;
			Etat.Demarrer();
			executeur.Demarrer();
			if (!Crochets.Demarrer())
				Journal.Ecrire("Crochets : " + Crochets.Erreur);
		}

		public void Arreter()
		{
			Crochets.Arreter();
			// Relâche le bouton s'il est resté enfoncé.
			executeur.Arreter();
			Etat.Arreter();
		}

		public void Activer(bool actif)
		{
			Etat.Actif = actif;
			Reglages.Actif = actif;
			Reglages.Enregistrer();
			Journal.Ecrire(actif ? "Autoclick activé" : "Autoclick coupé");
			executeur.Reveiller();
			Action a = Basculee;
			if (a != null)
				a();
		}

		public void ChoisirCase(int c)
		{
			Etat.Cible = c;
			Reglages.Case = c;
			Reglages.Enregistrer();
			Journal.Ecrire("Case de l'épée : " + (c + 1));
			executeur.Reveiller();
		}
	}
}
