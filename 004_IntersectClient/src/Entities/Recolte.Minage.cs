/*
 * Advances the mining effects of rock resources each frame. For each tracked state in Etats it
 * plays a pending strike at its contact time and then at its release time, keeps a yielded rock
 * leaking smoke and water trickles until it falls, moves the trickles, and fades fracture pieces.
 * After that loop it steps the shared chips and grains and prunes every effect list by age and
 * size. Toucher produces what happens at impact: sounds, a shock mark, and either a new crack or a
 * whole-rock flash. Liberer produces what happens at release: chips, grains, dust and trickles, or
 * a fracture burst. The effect lists and PosesDeFrappe are static state of the partial class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Intersect.Client.Core;
using Intersect.Client.Core.Sounds;
using Intersect.Client.Entities.Events;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Input;
using Intersect.Client.General;
using Intersect.Client.Interface.Game;
using Intersect.Client.Localization;
using Intersect.Client.Maps;
using Intersect.Client.Networking;
using Intersect.Enums;
using Intersect.Network.Packets.Server;
using Intersect.GameObjects;
using Intersect.Utilities;

namespace Intersect.Client.Entities;

public static partial class Recolte
{
    /// <summary>
    /// Called with the current time and a frame step. Contact is checked before release inside the
    /// same iteration, so a strike whose two moments both fall within one frame still plays Toucher
    /// before Liberer.
    /// </summary>
    private static void MettreAJourMinage(long maintenant, float dt)
    {
        foreach (var (identifiant, etat) in Etats)
        {
            // A state with no strike, no yield time (CederDepuis below 0), no pieces and no
            // trickles has nothing to animate.
            if (etat.Frappe == null && etat.CederDepuis < 0 && etat.Morceaux == null && etat.Ruisseaux.Count == 0)
            {
                continue;
            }

            // On passe par le registre client pour ne toucher qu'à une ressource montée localement.
            if (!Globals.Entities.TryGetValue(identifiant, out var entite) || entite is not Resource ressource || Metier(ressource) != 1 || !MapInstance.TryGet(ressource.MapId, out var carte))
            {
                // Skipped when the entity is gone, is not a Resource, Metier does not return 1, or
                // its map is not loaded.
                continue;
            }

            // Without a mask there are no pixels to test or colour, so every effect for this rock
            // is skipped.
            var masque = MasqueDeLaRoche(ressource, etat);
            if (masque == null)
            {
                continue;
            }

            // Effect coordinates are stored relative to the map's origin, together with the map
            // id.
            var position = DestinationDeLaRoche(ressource, etat);
            var ox = position.X - carte.X;
            var oy = position.Y - carte.Y;

            // Each phase fires once, guarded by Touche and Libere. Both receive the scheduled
            // instant rather than the current time, so a late frame does not shift their
            // timestamps.
            if (etat.Frappe is { } frappe)
            {
                // Le choc est rendu à l'impact, pas avant : c'est ce qui donne la sensation de poids.
                if (!frappe.Touche && maintenant >= frappe.Debut + ContactDuCoup)
                {
                    frappe.Touche = true;
                    Toucher(ressource, etat, frappe, masque, ox, oy, frappe.Debut + ContactDuCoup);
                }

                // Release falls at Debut + ContactDuCoup + ArretDuCoup(Precis, Casse). The Touche
                // test means release cannot run before contact.
                var relache = (long)frappe.Debut + ContactDuCoup + ArretDuCoup(frappe.Precis, frappe.Casse);
                if (frappe.Touche && !frappe.Libere && maintenant >= relache)
                {
                    frappe.Libere = true;
                    Liberer(ressource, etat, frappe, masque, ox, oy, relache, maintenant);
                }
            }

            // À partir de son état cédé, la roche ne tient plus : la fumée et le filet d'eau continuent
            // sans coup en attendant la chute, et s'arrêtent quand elle est tombée.
            if (etat.CederDepuis >= 0 && !ressource.IsDead && maintenant >= etat.CederDepuis)
            {
                // Trickles are spaced 190 to 309 apart, because Hasard.Next(120) yields 0 to 119.
                if (maintenant >= etat.ProchainRuisseau && etat.Failles.Count > 0)
                {
                    etat.ProchainRuisseau = (long)(maintenant + 190 + Hasard.Next(120));
                    // All crack traces are flattened so that the source pixel is picked uniformly
                    // across every crack.
                    var traits = etat.Failles.SelectMany(f => f.Trait).ToList();
                    if (traits.Count > 0)
                    {
                        var (px, py) = traits[Hasard.Next(traits.Count)];
                        etat.Ruisseaux.Add(new Ruissellement
                        {
                            Px = px,
                            Py = py,
                            Couleur = Eclaircir(TonsDeLaPierre(masque).Item3, 0.1f),
                            Ne = (long)maintenant,
                        });
                    }
                }

                if (maintenant >= etat.ProchaineFumee)
                {
                    // Ground smoke repeats every 650 and is centred under the rock with a jitter
                    // of -6 to 6.
                    etat.ProchaineFumee = (long)(maintenant + 650);
                    PoussieresDeRoche.Add(new PoussiereDeRoche
                    {
                        MapId = ressource.MapId,
                        X = ox + masque.Largeur / 2f + Hasard.Next(-6, 7),
                        Y = oy + BasDeLaPierre(masque) + 1f,
                        Sol = true,
                        Sens = Hasard.Next(2) == 0 ? 1 : -1,
                        Couleur = Melange(TonsDeLaPierre(masque).Item3, TonDePoussiere, 0.5f),
                        Graine = (int)(maintenant % 100000),
                        Ne = (long)maintenant,
                        Ampleur = 0.4f,
                        Nombre = 3,
                        Largeur = 12f,
                    });
                }
            }

            // The stone's bottom row is computed once and reused for every trickle's landing
            // grain.
            var basPierre = BasDeLaPierre(masque);
            foreach (var filet in etat.Ruisseaux)
            {
                if (filet.Mort || maintenant < filet.Ne)
                {
                    continue;
                }

                // A Prochain of 0 means no step is scheduled yet, so stepping starts from the
                // birth time and catches up on any frames already missed.
                if (filet.Prochain == 0)
                {
                    filet.Prochain = filet.Ne;
                }
                // Several steps can run in one frame, each 40 to 69 after the previous one. For
                // example, born at 1000 and first seen at 1100, the trickle moves at 1000, about
                // 1055 and possibly at about 1100.
                while (maintenant >= filet.Prochain && !filet.Mort)
                {
                    filet.Prochain += (long)(40 + Hasard.Next(30));
                    // L'eau suit la première pente libre, droit puis en diagonale.
                    if (EstPierre(masque, etat, filet.Px, filet.Py + 1))
                    {
                        filet.Py++;
                    }
                    else if (EstPierre(masque, etat, filet.Px - 1, filet.Py + 1))
                    {
                        filet.Px--;
                        filet.Py++;
                    }
                    else if (EstPierre(masque, etat, filet.Px + 1, filet.Py + 1))
                    {
                        filet.Px++;
                        filet.Py++;
                    }
                    else
                    {
                        filet.Mort = true;
                        GrainsDePierre.Add(new GrainDePierre
                        {
                            MapId = ressource.MapId,
                            X = ox + filet.Px + 0.5f,
                            Y = oy + basPierre + 1 + (float)Hasard.NextDouble() * 2,
                            H = MathF.Max(0, basPierre - filet.Py),
                            Vx = ((float)Hasard.NextDouble() - 0.5f) * 8,
                            Couleur = filet.Couleur,
                            Ne = (long)maintenant,
                        });
                    }
                }
            }
            // Dead trickles are purged only after the loop, because the list cannot change while
            // it is being enumerated.
            etat.Ruisseaux.RemoveAll(r => r.Mort);

            if (etat.Morceaux is { } morceaux)
            {
                foreach (var morceau in morceaux)
                {
                    AvancerMorceau(morceau, ressource, dt);
                }

                // Les morceaux s'estompent seuls, puis disparaissent.
                var fondu = Borne(1f - (maintenant - (long)etat.Brise - MorceauxFonduDebut) / 320f);
                morceaux.ForEach(m => m.Alpha = fondu);
                if (fondu <= 0)
                {
                    etat.Morceaux = null;
                }
            }

            // Une frappe relâchée depuis trop longtemps est oubliée.
            if (etat.Frappe is { } derniereFrappe && derniereFrappe.Libere && maintenant - derniereFrappe.Debut > SansGesteMs)
            {
                etat.Frappe = null;
            }
        }

        // Chips belong to no rock state, so they are stepped once per frame after the loop.
        foreach (var eclat in EclatsDePierre)
        {
            AvancerEclat(eclat, dt, maintenant);
        }

        // Les grains ne sautent pas en boucle : ils retombent, rebondissent au plus une fois, puis restent posés.
        foreach (var grain in GrainsDePierre)
        {
            // Grains not yet born, or already resting (Pose of 0 or more), are left untouched.
            if (maintenant < grain.Ne || grain.Pose >= 0)
            {
                continue;
            }
            // H is the height above the ground, while X and Y place the grain on the ground plane,
            // so gravity acts only on Vh and H.
            grain.Vh -= 924f * dt;
            grain.X += grain.Vx * dt;
            grain.Y += grain.Vy * dt;
            grain.H += grain.Vh * dt;
            if (grain.H <= 0)
            {
                grain.H = 0;
                // The single bounce needs a landing faster than 30 downward. It keeps 30% of the
                // vertical speed and half of Vx. The next landing, or a slow one, sets Pose.
                if (!grain.Rebond && grain.Vh < -30f)
                {
                    // Un petit rebond atténué, puis il se couche et reste posé.
                    grain.Rebond = true;
                    grain.Vh = -grain.Vh * 0.3f;
                    grain.Vx *= 0.5f;
                }
                else
                {
                    grain.Pose = (long)maintenant;
                }
            }
        }

        // Lifetimes: chips last 6000, grains EboulisFondu after coming to rest or 5000 from birth,
        // dust 2000, loot SansGesteMs, and shocks their own Duree.
        EclatsDePierre.RemoveAll(e => e.Mort || maintenant - e.Ne > 6000);
        GrainsDePierre.RemoveAll(g => (g.Pose >= 0 && maintenant - g.Pose > EboulisFondu) || maintenant - g.Ne > 5000);
        PoussieresDeRoche.RemoveAll(p => p.Mort || maintenant - p.Ne > 2000);
        ButinsDeRoche.RemoveAll(b => b.Mort || maintenant - b.Ne > SansGesteMs);
        ChocsDeFrappe.RemoveAll(c => maintenant - c.Ne > c.Duree);

        // On se limite aux plus récents, pour conserver un rendu léger même quand beaucoup de morceaux
        // retombent ensemble.
        if (EclatsDePierre.Count > 120)
        {
            // New items are appended at the end, so removing from index 0 drops the oldest; with
            // 150 chips the first 30 go.
            EclatsDePierre.RemoveRange(0, EclatsDePierre.Count - 120);
        }
        if (GrainsDePierre.Count > 400)
        {
            GrainsDePierre.RemoveRange(0, GrainsDePierre.Count - 400);
        }

        // Une pose n'a pas de jalon qui la vide : un joueur parti sans choisir laisse son dessin
        // flotter. On l'efface quand elle a dépassé sa vie.
        if (PosesDeFrappe.Count > 0)
        {
            // Keys are copied with ToArray first, because removing entries while enumerating the
            // dictionary would throw.
            foreach (var identifiant in PosesDeFrappe.Where(kv => maintenant - kv.Value.Debut > 2000).Select(kv => kv.Key).ToArray())
            {
                PosesDeFrappe.Remove(identifiant);
            }
        }
    }

    private static void Toucher(Resource ressource, Etat etat, FrappeDeRoche frappe, Masque masque, float ox, float oy, long instant)
    {
        // Affaisse records the contact instant in the rock state.
        etat.Affaisse = instant;

        // Le choc est décalé d'une case depuis l'impact, dans l'axe du coup.
        var precis = frappe.Precis || frappe.Casse;
        // The shock sits one cell off the impact along the strike axis: horizontal when Cote is
        // non-zero, otherwise vertical, with a CoteY of 0 treated as +1. For example, Cote = -1
        // gives X - 1 with Y unchanged.
        var eclatX = ox + frappe.Ix + (frappe.Cote < 0 ? -1 : frappe.Cote > 0 ? 1 : 0);
        var eclatY = oy + frappe.Iy + (frappe.Cote == 0 ? (frappe.CoteY < 0 ? -1 : 1) : 0);
        // The shock lasts as long as the strike's stop time and is drawn strong when the strike is
        // precise or breaking.
        ChocsDeFrappe.Add(new ChocDeFrappe(ressource.MapId, eclatX, eclatY, instant, ArretDuCoup(frappe.Precis, frappe.Casse), precis));

        // Every hit plays one of five base sounds plus a crack: one of two strong variants when
        // the strike is precise or breaking, otherwise one of three.
        SonDeRoche($"recolte_roche_{1 + Hasard.Next(5)}.wav", ressource);
        SonDeRoche(precis ? $"recolte_roche_craque_fort_{1 + Hasard.Next(2)}.wav" : $"recolte_roche_craque_{1 + Hasard.Next(3)}.wav", ressource);

        if (frappe.Casse)
        {
            // Le gros coup fait vibrer toute la roche : l'éclair général part au jalon.
            etat.EclairGeneral = instant;

            // Saccade courte dans le sens du coup : du poids à l'impact sans noyer le combat.
            if (frappe.Frappeur == Globals.Me?.Id)
            {
                // The shake runs only for the local player who struck, and its direction is the
                // opposite of Cote and CoteY.
                CombatFeedback.StartShake(2f, 220, -frappe.Cote, -frappe.CoteY);
            }

            // Le claquement grave appuie le cède : c'est lui qui fait la masse du bloc.
            SonDeRoche("recolte_roche_fin.wav", ressource);
            SonDeRoche("recolte_roche_masse.wav", ressource);
        }
        else
        {
            // La courbe de la faille est rejouée à l'identique, avec le hasard de la pose : ainsi
            // la morsure et son trait composent le même profil chez le joueur et chez les autres.
            var hasard = Hasard;
            // The shared generator is swapped for one seeded from the resource id and the current
            // crack count, then restored on the last line. The crack added and the bite taken
            // therefore draw the same numbers on every client that has seen the same number of
            // cracks.
            Hasard = new Random(ressource.Id.GetHashCode() * 31 + etat.Failles.Count);
            var faille = AjouterFaille(masque, etat, frappe.Ix, frappe.Iy, instant);
            // The crack's Eclair is set to the stop time of a non-breaking strike plus AttenteMs.
            faille.Eclair = (long)(ArretDuCoup(frappe.Precis, false) + AttenteMs);
            // A precise strike passes 4 to Mordre, a plain one passes 2.
            Mordre(masque, etat, frappe, frappe.Precis ? 4 : 2);
            Hasard = hasard;
        }
    }

    private static void Liberer(Resource ressource, Etat etat, FrappeDeRoche frappe, Masque masque, float ox, float oy, long instant, long maintenant)
    {
        // The three stone tones feed the dust colour, which sits halfway between the light tone
        // and TonDePoussiere, and the grain colours.
        var (fonceInitial, coucheInitiale, eclairInitial) = TonsDeLaPierre(masque);
        var poussiere = Melange(eclairInitial, TonDePoussiere, 0.5f);
        var basPierre = BasDeLaPierre(masque);
        var solX = ox + masque.Largeur / 2f;
        var solY = oy + basPierre + 1;
        // Dust is pushed against the strike. A side strike (Cote non-zero) sets only sens and
        // leaves senteur at 0; a head-on strike sets only senteur. For example, Cote = 1 gives
        // sens = -1 and senteur = 0.
        var sens = frappe.Cote == 0 ? 0 : -frappe.Cote;
        var senteur = frappe.Cote == 0 ? -frappe.CoteY : 0;

        if (!frappe.Casse)
        {
            // Un coup simple fait sauter des éclats et des grains depuis l'impact.
            LancerEclatsDePierre(ressource, etat, frappe, masque, ox, oy, frappe.Precis ? 5 : 3, frappe.Precis ? 11 : 7, instant);

            // Un nuage au point d'impact, poussé à l'opposé du coup.
            PoussieresDeRoche.Add(new PoussiereDeRoche
            {
                MapId = ressource.MapId,
                X = ox + frappe.Ix - sens,
                Y = oy + frappe.Iy,
                Sens = sens,
                SensY = senteur,
                Couleur = poussiere,
                Graine = (int)(instant % 100000),
                Ne = instant,
                Ampleur = frappe.Precis ? 1.3f : 1f,
            });

            // Au sol, le second nuage part sous l'impact quand le coup vient de face, sinon près du bord
            // de la roche du côté frappé.
            var ecume = frappe.Cote == 0 ? ox + frappe.Ix : ox + BordDeLaRangee(masque, etat, basPierre, frappe.Cote) - frappe.Cote * 5;

            // For a side strike, BordDeLaRangee finds the outer stone column of the bottom row on
            // the struck side, and the cloud is placed 5 cells inward from it.
            PoussieresDeRoche.Add(new PoussiereDeRoche
            {
                MapId = ressource.MapId,
                X = ecume,
                Y = solY,
                Sol = true,
                Sens = sens,
                Couleur = poussiere,
                Graine = (int)(instant % 100000) + 3,
                Ne = instant + 20,
                Ampleur = frappe.Precis ? 0.9f : 0.7f,
                Nombre = 5,
                Largeur = 14f,
            });

            // Deux filets d'eau partent de la dernière faille.
            if (etat.Failles.Count > 0)
            {
                // The index is 1 + Next(Count), clamped to Count - 1, so pixel 0 is used only for
                // a one-pixel trace. With 4 pixels the possible picks are 1, 2, 3 and 3.
                var creuses = etat.Failles[^1].Trait;
                if (creuses is { Count: > 0 })
                {
                    for (var i = 0; i < 2; i++)
                    {
                        var (px, py) = creuses[Math.Min(creuses.Count - 1, 1 + Hasard.Next(creuses.Count))];
                        // The two trickles are born 120 and 280 after release, so they start one
                        // after the other.
                        etat.Ruisseaux.Add(new Ruissellement
                        {
                            Px = px,
                            Py = py,
                            Couleur = Eclaircir(eclairInitial, 0.1f),
                            Ne = (long)instant + 120 + i * 160,
                        });
                    }
                }
            }
        }
        else
        {
            // A breaking strike replaces the chips and the small cloud with Fracturer, sixteen
            // grains and three larger clouds.
            Fracturer(ressource, etat, frappe, masque, ox, oy, instant);

            // La roche qui cède projette une gerbe de grains aux trois tons de la pierre.
            for (var i = 0; i < 16; i++)
            {
                GrainsDePierre.Add(new GrainDePierre
                {
                    MapId = ressource.MapId,
                    X = ox + frappe.Ix + (float)Hasard.NextDouble() * 4,
                    Y = solY + (float)Hasard.NextDouble() * 4,
                    H = basPierre - frappe.Iy + ((float)Hasard.NextDouble() - 0.5f) * 6,
                    Vx = frappe.Cote * (50 + (float)Hasard.NextDouble() * 100) + (frappe.Cote == 0 ? ((float)Hasard.NextDouble() - 0.5f) * 100 : 0),
                    Vy = ((float)Hasard.NextDouble() - 0.5f) * 36 + senteur * -40,
                    Vh = 50 + (float)Hasard.NextDouble() * 120,
                    Couleur = new[] { fonceInitial, coucheInitiale, eclairInitial }[Hasard.Next(3)],
                    Ne = instant,
                });
            }

            // Un large nuage au pied de la roche, un second un peu plus tard, et une bouffée à l'impact.
            PoussieresDeRoche.Add(new PoussiereDeRoche
            {
                MapId = ressource.MapId,
                X = solX,
                Y = solY,
                Sol = true,
                Sens = sens,
                Couleur = poussiere,
                Graine = (int)(instant % 100000),
                Ne = instant,
                Ampleur = 1.35f,
                Nombre = 11,
                Largeur = masque.Largeur + 4,
            });

            // The second cloud starts 110 later, sits 2 higher and is narrower than the first,
            // which keeps the dust spreading.
            PoussieresDeRoche.Add(new PoussiereDeRoche
            {
                MapId = ressource.MapId,
                X = solX + sens * -2,
                Y = solY - 2f,
                Sol = true,
                Sens = sens,
                Couleur = poussiere,
                Graine = (int)(instant % 100000) + 11,
                Ne = instant + 110,
                Ampleur = 1.15f,
                Nombre = 9,
                Largeur = masque.Largeur - 2,
            });

            // The puff at the impact reuses the impact offset of the simple strike, with a larger
            // spread of 1.5.
            PoussieresDeRoche.Add(new PoussiereDeRoche
            {
                MapId = ressource.MapId,
                X = ox + frappe.Ix - sens,
                Y = oy + frappe.Iy,
                Sens = sens,
                SensY = senteur,
                Couleur = poussiere,
                Graine = (int)(instant % 100000) + 5,
                Ne = instant,
                Ampleur = 1.5f,
            });
        }
    }

    /// <summary>
    /// Scans row y from the left when cote is below 0, otherwise from the right, and returns the
    /// first stone column. When the row has no stone it returns the middle column, for example 16
    /// for a width of 32.
    /// </summary>
    private static int BordDeLaRangee(Masque masque, Etat etat, int y, int cote)
    {
        for (var i = 0; i < masque.Largeur; i++)
        {
            var x = cote < 0 ? i : masque.Largeur - 1 - i;
            if (EstPierre(masque, etat, x, y))
            {
                return x;
            }
        }

        return masque.Largeur / 2;
    }

    // Éclats et grains projetés depuis l'impact, qui retombent ensuite au sol.
    private static void LancerEclatsDePierre(Resource ressource, Etat etat, FrappeDeRoche frappe, Masque masque, float ox, float oy, int eclats, int grains, long instant)
    {
        // Chips take their colours from the mask, while grains pick one of the three stone tones
        // at random.
        var (fonce, couche, eclair) = TonsDeLaPierre(masque);
        var basPierre = BasDeLaPierre(masque);
        var solY = oy + basPierre + 1;
        var coteX = (float)frappe.Cote;
        // Vertical push applies only to head-on strikes, matching the direction rule in Liberer.
        var coteY = frappe.Cote == 0 ? (float)frappe.CoteY : 0;

        // Bite points are padded with random points near the impact until there is one per chip:
        // shifted 0 to 2 cells back against Cote and -2 to 2 vertically. Points beyond the chip
        // count go unused.
        var morsures = frappe.Morsures.ToList();
        while (morsures.Count < eclats)
        {
            morsures.Add((frappe.Ix - frappe.Cote * Hasard.Next(3), frappe.Iy + Hasard.Next(-2, 3)));
        }

        for (var i = 0; i < eclats; i++)
        {
            var (decalageX, decalageY) = morsures[i];
            // Each chip copies 2 to 4 cells around its bite point.
            var grille = FormerEclat(masque, decalageX, decalageY, 2 + Hasard.Next(3));
            EclatsDePierre.Add(new EclatDePierre
            {
                MapId = ressource.MapId,
                X = ox + decalageX,
                Y = solY + (float)Hasard.NextDouble() * 3,
                H = basPierre - decalageY,
                Vx = coteX * (55 + (float)Hasard.NextDouble() * 75) + (coteX == 0 ? ((float)Hasard.NextDouble() - 0.5f) * 70 : 0),
                Vy = coteY * (40 + (float)Hasard.NextDouble() * 50) + ((float)Hasard.NextDouble() - 0.5f) * LongueurCanne,
                Vh = 70 + (float)Hasard.NextDouble() * 80,
                Tour = ((float)Hasard.NextDouble() - 0.5f) * 18,
                Ne = (long)instant + i * 12,
                Grille = grille,
                Rayon = 3,
            });
        }

        for (var i = 0; i < grains; i++)
        {
            GrainsDePierre.Add(new GrainDePierre
            {
                MapId = ressource.MapId,
                X = ox + frappe.Ix + (float)Hasard.NextDouble() * 2,
                Y = solY + (float)Hasard.NextDouble() * 3,
                H = basPierre - frappe.Iy + ((float)Hasard.NextDouble() - 0.5f) * 3,
                Vx = coteX * (40 + (float)Hasard.NextDouble() * 90) + (coteX == 0 ? ((float)Hasard.NextDouble() - 0.5f) * 80 : 0),
                Vy = coteY * (BouillonRx + (float)Hasard.NextDouble() * 60) + ((float)Hasard.NextDouble() - 0.5f) * BouillonRx,
                Vh = 40 + (float)Hasard.NextDouble() * 110,
                Couleur = new[] { fonce, couche, eclair }[Hasard.Next(3)],
                Ne = (long)instant,
            });
        }
    }

    // Copie de quelques pixels du masque autour du point de brisure, pour que le morceau garde la couleur du trou qu'il quitte.
    private static Dictionary<(int, int), Color> FormerEclat(Masque masque, int px, int py, int taille)
    {
        // Voisins possibles de la case de départ.
        var cases = new (int dx, int dy)[]
        {
            (1, 0), (0, 1), (1, 1), (-1, 0), (0, -1), (-1, 1), (1, -1)
        };

        // The origin cell is always kept, and distinct neighbours are added at random. The loop
        // ends only while taille is at most 8, the origin plus seven neighbours; the call above
        // passes 2 to 4.
        var retenues = new List<(int, int)> { (0, 0) };
        while (retenues.Count < taille)
        {
            var choisie = cases[Hasard.Next(cases.Length)];
            if (!retenues.Contains(choisie))
            {
                retenues.Add(choisie);
            }
        }

        var grille = new Dictionary<(int, int), Color>();
        foreach (var (dx, dy) in retenues)
        {
            // Cells beyond the mask are clamped to its border, so a chip at the edge reuses the
            // edge colours.
            var couleur = masque.Couleur(Math.Clamp(px + dx, 0, masque.Largeur - 1), Math.Clamp(py + dy, 0, masque.Hauteur - 1));
            // Cells above the origin row are lightened by 0.14 and cells below darkened by 0.18.
            // The origin row copies R, G and B with 255 as the first component.
            grille[(dx, dy)] = dy < 0
                ? Eclaircir(couleur, 0.14f)
                : dy > 0
                    ? Assombrir(couleur, 0.18f)
                    : new Color(255, couleur.R, couleur.G, couleur.B);
        }

        return grille;
    }

    private static void AvancerEclat(EclatDePierre eclat, float dt, long maintenant)
    {
        // Chips not yet born, or already resting, are not moved.
        if (maintenant < eclat.Ne || eclat.Repos >= 0)
        {
            return;
        }

        // Chips use a gravity of 966 against the grains' 924, and they spin by Tour for as long as
        // they move.
        eclat.Vh -= 966f * dt;
        eclat.X += eclat.Vx * dt;
        eclat.Y += eclat.Vy * dt;
        eclat.H += eclat.Vh * dt;
        eclat.Angle += eclat.Tour * dt;

        if (eclat.H > 0)
        {
            return;
        }

        eclat.H = 0;
        // At most two bounces happen, each only when landing faster than 1.5 × BouillonRx. Each
        // bounce keeps 34% of the vertical speed, 55% of the ground speed and 45% of the spin.
        if (eclat.Vh < -BouillonRx * 1.5f && eclat.Rebonds < 2)
        {
            eclat.Vh = -eclat.Vh * 0.34f;
            eclat.Vx *= 0.55f;
            eclat.Vy *= 0.55f;
            eclat.Tour *= 0.45f;
            // Seul le premier rebond sonne, et jamais deux tics trop rapprochés.
            if (eclat.Rebonds++ == 0 && maintenant - _dernierTic > AttenteMs && Globals.Me is { } me)
            {
                _dernierTic = (long)maintenant;
                CombatAudio.Play($"recolte_roche_tic_{1 + Hasard.Next(3)}.wav", me, 0.1f);
            }

            return;
        }

        // Au sol, le morceau glisse en freinant, puis s'arrête aligné sur un quart de tour.
        eclat.Vh = 0;
        // The exponential friction keeps the slowdown independent of the frame rate: a step of
        // 0.016 keeps about 87% of the speed.
        var frottement = MathF.Exp(-dt * 9);
        eclat.Vx *= frottement;
        eclat.Vy *= frottement;
        eclat.Tour *= frottement;
        // Below a ground speed of 3 the chip comes to rest, and its angle snaps to the nearest
        // multiple of π/2.
        if (MathF.Sqrt(eclat.Vx * eclat.Vx + eclat.Vy * eclat.Vy) < 3)
        {
            eclat.Repos = (long)maintenant;
            eclat.Angle = MathF.Round(eclat.Angle / (MathF.PI / 2)) * (MathF.PI / 2);
        }
    }
}
