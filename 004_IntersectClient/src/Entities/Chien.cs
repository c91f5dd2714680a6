using System;
using Intersect.Enums;

namespace Intersect.Client.Entities;

/// <summary>
/// Le chien d'un figurant. Il ne fait que le suivre : il vise la case derriere son maitre, ou il se tient a côté de lui
/// quand celui-ci est a l'arret. S'il n'a plus de maitre, il attend sur place.
/// </summary>
public sealed class Chien : Figurant
{

    internal readonly Figurant Maitre;

    internal Chien(Figurants.Ville foyer, Figurant maitre) : base(
        foyer, "chien_ville.png", maitre.X, Math.Min(maitre.Y + 1, Options.Instance.Map.MapHeight - 1), 330
    )
    {
        Maitre = maitre;
    }

    /// <summary>
    /// The master counts as lost once it is disposed or no longer listed in Foyer.Gens, for
    /// instance after hiding.
    /// </summary>
    internal bool SansMaitre => Maitre.IsDisposed || !Foyer.Gens.Contains(Maitre);

    protected override void Conduite(long now)
    {
        // le joueur qui lui fait face passe d'abord, le chien reprend apres
        if (SEcarterDuJoueur(now))
        {
            return;
        }

        if (SansMaitre)
        {
            Attendre(now, 1000);

            return;
        }

        int mx = Maitre.X;
        int my = Maitre.Y;

        // la case derriere le maitre, a l'oppose de la ou il regarde
        var vise = Maitre.DirectionFacing switch
        {
            Direction.Up => (mx, my + 1),
            Direction.Down => (mx, my - 1),
            Direction.Left => (mx + 1, my),
            _ => (mx - 1, my),
        };

        var pas = Math.Abs(vise.Item1 - X) + Math.Abs(vise.Item2 - Y);

        // Being one tile from the target is accepted only while the master stands still. A moving
        // master shifts the target, so the dog keeps following.
        if (pas == 0 || (pas == 1 && !Maitre.IsMoving))
        {
            // arrive, ou tout pres d'un maitre a l'arret : il regarde comme lui et attend
            DirectionFacing = Maitre.DirectionFacing;
            Attendre(now, 200);

            return;
        }

        // A path is recomputed only after the current one is used up. A moving master can
        // therefore pull ahead of it until the next recomputation.
        if (Etat != Etats.Marche || ArriveAuBout)
        {
            Aller(vise.Item1, vise.Item2, 12);

            if (Etat != Etats.Marche)
            {
                // pas de chemin vers la case visee : il attend un peu
                Attendre(now, 400);

                return;
            }
        }

        SuivreLeChemin(now);
    }
}
