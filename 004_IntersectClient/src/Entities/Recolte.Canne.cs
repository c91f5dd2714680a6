using System;

using Intersect.Client.Core;
using Intersect.Client.Entities;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Client.Maps;
using Intersect.Enums;
using Intersect.Framework.Core;

namespace Intersect.Client.Entities;

public static partial class Recolte
{
    /// <summary>
    /// Angle de la canne au plan du sol par rapport au sens du regard, en degrés (positif, lever).
    /// </summary>
    private static float AngleCanne(Pecheur pecheur, long t)
    {
        // This is the resting angle, with a slight sway of ±1.2° and a period of about 4.8 s.
        var relevee = 32f + MathF.Sin(t / 760f) * 1.2f;
        switch (pecheur.Phase)
        {
            case PhaseDePeche.Prise:
                var depuis = t - pecheur.Debut;
                // A catch can be scheduled in the future, 60 ms after landing, so the rod holds at
                // rest until it starts.
                if (depuis < 0)
                {
                    return relevee;
                }

                if (depuis < 80)
                {
                    return Lerp(BouillonRx, 98f, Sortie(depuis / 80f));
                }

                if (depuis < 900)
                {
                    return Lerp(98f, 48f, Lisse((depuis - 80) / 820f));
                }

                if (depuis < PriseRanger)
                {
                    return 48f + MathF.Sin(t / 500f);
                }

                // After PriseRanger the rod goes up to 118°, past vertical, to be put away by
                // PriseFin.
                return Lerp(48f, 118f, Lisse((depuis - PriseRanger) / (float)(PriseFin - PriseRanger)));

            case PhaseDePeche.Ramener:
                var revenu = t - pecheur.Debut;
                if (revenu < pecheur.DureeRamener)
                {
                    // Reeling in starts from the angle held at that moment. Max(1, …) avoids
                    // dividing by zero when the duration is zero.
                    return Lerp(pecheur.AngleAuRamener, 40f, Lisse(revenu / (float)Math.Max(1, pecheur.DureeRamener)));
                }

                return Lerp(40f, 118f, Lisse((revenu - pecheur.DureeRamener) / (float)RangerCanneMs));
        }

        // Ferrer only counts when it is later than Debut. A strike time left over from an earlier
        // cast, or never set, is ignored, and the cast animation runs instead.
        if (pecheur.Ferrer > pecheur.Debut && t >= pecheur.Ferrer)
        {
            // Le ferrage : la canne se relève d'un coup sec, puis retombe à sa position de repos.
            var depuis = t - pecheur.Ferrer;
            // A precise strike raises the rod higher, to 78° instead of 64°.
            var douceur = pecheur.FerrerPrecis ? 78f : 64f;
            if (depuis < 70)
            {
                return Lerp(32f, douceur, Sortie(depuis / 70f));
            }

            if (depuis < RetourCanne)
            {
                return Lerp(douceur, relevee, Lisse((depuis - 70f) / (float)(RetourCanne - 70)));
            }

            return relevee - 11f * Morsure(pecheur, t);
        }

        var jete = t - pecheur.Debut;
        if (jete < 110)
        {
            // The cast starts with the rod at −55°, below the ground plane, and raises it to 72°
            // in 110 ms.
            return Lerp(-55f, 72f, Sortie(jete / 110f));
        }

        if (jete < ArmerCanne)
        {
            return Lerp(72f, 124f, Sortie((jete - 110f) / (float)(ArmerCanne - 110)));
        }

        if (jete < TenirCanne)
        {
            // Temps fort : la canne se tient un instant au-dessus de la tête.
            return Lerp(124f, 129f, Lisse((jete - ArmerCanne) / (float)(TenirCanne - ArmerCanne)));
        }

        if (jete < FouetCanne)
        {
            return Lerp(129f, -14f, Entree((jete - TenirCanne) / 120f));
        }

        if (jete < SuiviCanne)
        {
            // A factor of 1.4 gives the follow-through an overshoot past the resting angle before
            // it settles.
            return Lerp(-14f, relevee, Depasse((jete - FouetCanne) / (float)(SuiviCanne - FouetCanne), 1.4f));
        }

        return relevee - 11f * Morsure(pecheur, t);
    }

    /// <summary>Opacité de la canne : elle apparaît au lancer et s'efface une fois rangée.</summary>
    private static float AlphaCanne(Pecheur pecheur, long t)
    {
        switch (pecheur.Phase)
        {
            case PhaseDePeche.Lancer:
                return Borne((t - pecheur.Debut) / 60f);

            case PhaseDePeche.Prise:
                var sortie = t - pecheur.Debut;
                // During a catch, the rod stays opaque until 150 ms after PriseRanger and then
                // fades out over 200 ms.
                return sortie <= PriseRanger + 150 ? 1f : Borne(1f - (sortie - (PriseRanger + 150)) / 200f);

            default:
                var enRoute = t - pecheur.Debut - pecheur.DureeRamener;
                // While reeling, the fade starts only once DureeRamener is over and lasts 350 ms.
                return enRoute <= 0 ? 1f : Borne(1f - enRoute / 350f);
        }
    }

    /// <summary>Instant de la <paramref name="numero"/>-ième morsure, salves comprises.</summary>
    private static long InstantDeMorsure(Pecheur pecheur, int numero)
    {
        // Bites come in volleys of four. Bite n falls in volley n / 4 at offset
        // InstantsDeMorsure[n % 4], so bite 5 is one SalveDeMorsures after MordDepuis plus
        // InstantsDeMorsure[1].
        return pecheur.MordDepuis + (numero / 4) * SalveDeMorsures + InstantsDeMorsure[numero % 4];
    }

    /// <summary>
    /// Réponse du poignet à la morsure en cours, 0 hors la secousse.
    /// </summary>
    private static float Morsure(Pecheur pecheur, long t)
    {
        // MordDepuis below zero means no bite is scheduled. MorsuresFaites of zero means none has
        // played yet, so the wrist response stays at rest.
        if (pecheur.MordDepuis < 0 || pecheur.MorsuresFaites == 0)
        {
            return 0;
        }

        var depuis = t - InstantDeMorsure(pecheur, pecheur.MorsuresFaites - 1);
        // This is a half sine over DureeMorsure, rising from 0 to 1 and back to 0. Before the bite
        // and after the bite it is exactly 0.
        return depuis < 0 || depuis >= DureeMorsure ? 0 : MathF.Sin(MathF.PI * depuis / DureeMorsure);
    }

    /// <summary>
    /// Recul du poignet, en pixels.
    /// </summary>
    private static float Recul(Pecheur pecheur, long t)
    {
        switch (pecheur.Phase)
        {
            case PhaseDePeche.Prise:
                var arrivee = t - pecheur.Debut;
                if (arrivee < 0)
                {
                    return 0;
                }

                if (arrivee < 60)
                {
                    return 2f * arrivee / 60f;
                }

                return arrivee < EboulisFondu ? 2f : Lerp(2f, 0f, Lisse((arrivee - EboulisFondu) / 220f));

            case PhaseDePeche.Ramener:
                return 0;
        }

        if (pecheur.Ferrer > pecheur.Debut && t >= pecheur.Ferrer)
        {
            // Le ferrage vers l'avant, cf. Mou.
            var depuis = t - pecheur.Ferrer;
            if (depuis < 160)
            {
                // Between AttenteMs and 160 ms, the recoil holds at 1 px. Beyond that it returns
                // to 0 by 280 ms.
                return depuis < AttenteMs ? depuis / 40f : 1f;
            }

            if (depuis >= 280)
            {
                return -Morsure(pecheur, t);
            }

            return 1f - (depuis - 160f) / 120f;
        }

        var jete = t - pecheur.Debut;
        if (jete < 110)
        {
            return 0;
        }

        // Une foulée par geste : le redressement puis le jeté.
        if (jete < TenirCanne)
        {
            return Lerp(0, 1f, Borne((jete - 110f) / 120f));
        }

        if (jete < 500)
        {
            return Lerp(1f, -2f, Borne((jete - TenirCanne) / 140f));
        }

        // Before SuiviCanne, the recoil moves from −2 px back to 0, starting AttenteMs after the
        // whip.
        return jete >= SuiviCanne ? -Morsure(pecheur, t) : Lerp(-2f, 0f, Lisse((jete - FouetCanne - AttenteMs) / 320f));
    }

    /// <summary>
    /// Saut de joie à la sortie de la prise, en pixels vers le haut.
    /// </summary>
    private static int SautDeJoie(Pecheur pecheur, long t)
    {
        if (pecheur.Phase != PhaseDePeche.Prise)
        {
            return 0;
        }

        var saut = t - pecheur.Debut - 700;
        // The jump starts 700 ms into the catch, lasts ContactDuCoup and peaks at 2 px.
        return saut is < 0 || saut >= ContactDuCoup ? 0 : (int)Arrondi(2f * MathF.Sin(MathF.PI * saut / ContactDuCoup));
    }

    /// <summary>
    /// Image du pêcheur : 1 pendant le geste du lancer et au début de la prise, 0 le reste du temps.
    /// </summary>
    private static int ImageDuPecheur(Pecheur pecheur, long t)
    {
        var depuis = t - pecheur.Debut;
        switch (pecheur.Phase)
        {
            case PhaseDePeche.Lancer:
                return depuis >= TenirCanne && depuis < 640 ? 1 : 0;

            case PhaseDePeche.Prise:
                return depuis >= 0 && depuis < ButinApres ? 1 : 0;

            default:
                return 0;
        }
    }

    /// <summary>
    /// Mou du fil : rapport de sa longueur à la distance de la pointe au bouchon.
    /// </summary>
    private static float Mou(Pecheur pecheur, long t)
    {
        if (pecheur.Ferrer > pecheur.Debut && t >= pecheur.Ferrer)
        {
            var depuis = t - pecheur.Ferrer;
            if (depuis < AttenteMs)
            {
                // At the strike, the line first tightens from 114 % to 95 % of the tip-to-float
                // distance.
                return Lerp(1.14f, 0.95f, depuis / (float)AttenteMs);
            }

            if (depuis < ArmerCanne)
            {
                return 0.95f;
            }

            if (depuis >= 700)
            {
                return 1.14f - 0.19f * Morsure(pecheur, t);
            }

            return Lerp(0.95f, 1.14f, Lisse((depuis - ArmerCanne) / 440f));
        }

        var jete = t - pecheur.Debut;
        // For 900 ms after the cast the line stays almost taut at 101 %, then it slackens to 114 %
        // over 380 ms.
        return jete < 900 ? 1.01f : Lerp(1.01f, 1.14f, Lisse((jete - 900f) / 380f)) - 0.19f * Morsure(pecheur, t);
    }

    /// <summary>
    /// Décalage du bouchon, en pixels (positif, vers le pêcheur).
    /// </summary>
    private static float TirFlotteur(Pecheur pecheur, long t)
    {
        if (pecheur.Ferrer > pecheur.Debut && t >= pecheur.Ferrer)
        {
            var depuis = t - pecheur.Ferrer;
            var portee = pecheur.FerrerPrecis ? 6f : 4f;
            // The float is pulled 6 px towards the player on a precise strike and 4 px otherwise,
            // then drifts back over 700 ms.
            return depuis < 60 ? portee * Sortie(depuis / 60f) : portee * (1f - Lisse((depuis - 60f) / 700f)) - 2.5f * Morsure(pecheur, t);
        }

        return -2.5f * Morsure(pecheur, t);
    }

    /// <summary>
    /// Enfoncement du bouchon dans l'eau, en pixels vers le bas.
    /// </summary>
    private static float Enfoncement(Pecheur pecheur, long t)
    {
        if (pecheur.Ferrer > pecheur.Debut && t >= pecheur.Ferrer)
        {
            var depuis = t - pecheur.Ferrer;
            // Between these two instants the float is held 8 px under water. Outside them only the
            // bite movement applies.
            if (depuis >= PlongeeBouchon && depuis < RemonteeBouchon)
            {
                return 8f;
            }
        }

        return 4.5f * Morsure(pecheur, t);
    }

    // ------------------------------------------------------------------------------------ rendu du fil

    /// <summary>
    /// Dessine la canne et le fil du pêcheur, dans la passe de derrière ou de devant selon
    /// <paramref name="devant"/>. La simulation avance à la passe de derrière.
    /// </summary>
    public static void DessinerCanne(Entity entite, IGameTexture texture, FloatRect source, FloatRect destination, bool devant)
    {
        // An empty table is tested first so that the lookup is skipped when no one is fishing.
        if (Pecheurs.Count == 0 || !Pecheurs.TryGetValue(entite.Id, out var pecheur) || pecheur.Termine)
        {
            return;
        }

        // The white pixel is looked up only once, and nothing is drawn until the renderer can
        // provide it.
        _pixel ??= Graphics.Renderer?.WhitePixel;
        if (_pixel == null)
        {
            return;
        }

        var t = Timing.Global.Milliseconds;
        if (!devant)
        {
            // Only the back pass advances the simulation. The front pass reuses the state computed
            // just before it.
            MettreAJourPecheur(pecheur, entite, texture, source, destination, t);
        }

        // Derriere is compared with devant so that the rod is drawn in exactly one of the two
        // passes each frame.
        if (pecheur.Termine || pecheur.Derriere == devant)
        {
            return;
        }

        if (!MapInstance.TryGet(pecheur.CoinMapId, out var map))
        {
            return;
        }

        DessinerAttirail(pecheur, map.X, map.Y);
    }

    private static void MettreAJourPecheur(Pecheur pecheur, Entity entite, IGameTexture texture, FloatRect source, FloatRect destination, long maintenant)
    {
        // La simulation ne tourne qu'une fois par image : un passage de plus dans le même cadre ne
        // l'avance pas une deuxième fois.
        var pas = Math.Clamp(maintenant - pecheur.DernierPas, 0, 50) / 1000f;
        pecheur.DernierPas = maintenant;

        if (!MapInstance.TryGet(pecheur.CoinMapId, out var map) ||
            !Globals.Entities.TryGetValue(pecheur.Coin, out var entityCoin) ||
            entityCoin is not Resource) // le décor a été retiré entre-temps
        {
            // If the fishing spot has vanished or is no longer a resource, the session ends.
            pecheur.Termine = true;
            return;
        }

        var bouge = entite.MapId != pecheur.MapId ||
                    entite.X != pecheur.TuileX ||
                    entite.Y != pecheur.TuileY ||
                    entite.IsMoving ||
                    DirectionDuSprite(entite.DirectionFacing) != DirectionDuSprite(pecheur.Direction);
        // The cast is reeled in on any movement or turn of the sprite, or when the float has sat
        // in the water with no gesture for longer than SansGesteMs. Reeling is never restarted
        // while it is already under way.
        if (pecheur.Phase != PhaseDePeche.Ramener && (bouge || (pecheur.Phase == PhaseDePeche.Lancer && pecheur.Flotteur == EtatFlotteur.Eau && maintenant - pecheur.DernierGeste > SansGesteMs)))
        {
            CommencerRamener(pecheur, maintenant, bouge);
        }

        var direction = DirectionDuSprite(pecheur.Direction);
        var cote = OrientationDe(direction);
        var corps = SilhouetteDe(texture, source);
        var (mainX, mainY) = MainDansLImage(corps, direction);

        // La main est à hauteur de tuile, alignée sur les pieds et poussée sur le côté du regard.
        var basX = destination.X - map.X;
        // Adding the joy jump lifts the hand along with the body during a catch.
        var basY = destination.Y - map.Y + corps.Bas + SautDeJoie(pecheur, maintenant);
        var mainDevantX = basX + mainX;
        var mainDevantY = basY - (destination.Y - map.Y + mainY);
        pecheur.Main = new Point3(mainDevantX, basY, mainDevantY);

        // Le geste, mis en perspective depuis la main.
        var canneAngle = AngleCanne(pecheur, maintenant);
        var canneEnRadians = canneAngle * MathF.PI / 180f;
        var porte = MathF.Cos(canneEnRadians);
        var leve = MathF.Sin(canneEnRadians);
        var main = new Point3(
            mainDevantX + LongueurCanne * porte * cote.AvantX + cote.Cote * MathF.Max(0f, leve),
            basY + LongueurCanne * porte * cote.AvantY,
            mainDevantY + LongueurCanne * leve);

        var mainX2 = mainDevantX;
        var mainY2 = basY - mainDevantY;
        var poigneeX = main.X;
        var poigneeY = main.Y - main.H;
        var reelle = MathF.Atan2(poigneeY - mainY2, poigneeX - mainX2);

        // Le flex du brin, un ressort poussé par l'accélération du geste et la tension du fil.
        if (pas > 0f)
        {
            // The first frame has no previous angle, because PhiPrec is NaN, so the angular speed
            // starts at zero instead of jumping.
            float vitesse = float.IsNaN(pecheur.PhiPrec) ? 0f : EcartAngle(pecheur.PhiPrec, reelle) / pas;
            float acceleration = (vitesse - pecheur.OmegaPrec) / pas;
            pecheur.PhiPrec = reelle;
            pecheur.OmegaPrec = vitesse;

            var cible = 0f;
            if (pecheur.CordePrete && pecheur.Flotteur != EtatFlotteur.Main)
            {
                var tension = pecheur.Corde.Tension();
                if (tension > 0.96f)
                {
                    var nc = pecheur.Corde.Noeuds[3];
                    var orientationDuNoeud = MathF.Atan2(nc.Y - nc.H - poigneeY, nc.X - poigneeX);
                    // The rope only bends the tip once it is nearly taut, past 0.96 tension. Full
                    // pull is reached at 1.16, and the result is capped at ±0.45 rad, in the
                    // direction from the handle towards rope node 3.
                    cible = Math.Clamp(EcartAngle(reelle, orientationDuNoeud), -1f, 1f) * Borne((tension - 0.96f) * 5f) * 0.45f;
                }
            }

            pecheur.Flexion.Pas(pas, cible, Math.Clamp(-acceleration * 0.08f, -90f, 90f));
            // Limiting the flex to ±0.7 rad keeps the spring from folding the tip back over the
            // handle after a violent acceleration.
            pecheur.Flexion.X = Math.Clamp(pecheur.Flexion.X, -0.7f, 0.7f);
        }

        var tenseur = reelle + pecheur.Flexion.X;
        // The tip keeps the handle's distance from the hand and is only rotated by the flex, so
        // the rod's length in the image does not change.
        var pointeX = mainX2 + MathF.Cos(tenseur) * (MathF.Sqrt((poigneeX - mainX2) * (poigneeX - mainX2) + (poigneeY - mainY2) * (poigneeY - mainY2)));
        var pointeY = mainY2 + MathF.Sin(tenseur) * (MathF.Sqrt((poigneeX - mainX2) * (poigneeX - mainX2) + (poigneeY - mainY2) * (poigneeY - mainY2)));
        var bout = new Point3(main.X + (pointeX - poigneeX), main.Y, main.H - (pointeY - poigneeY));
        pecheur.Bout = bout;
        pecheur.CanneMainX = mainX2;
        pecheur.CanneMainY = mainY2;
        // The control point at 55 % of the handle is used for the curve that draws the rod.
        pecheur.CanneControleX = mainX2 + (poigneeX - mainX2) * 0.55f;
        pecheur.CanneControleY = mainY2 + (poigneeY - mainY2) * 0.55f;
        pecheur.CanneBoutX = pointeX;
        pecheur.CanneBoutY = pointeY;

        // Derrière le pêcheur quand il regarde vers le haut ou que la canne passe au-dessus de lui.
        pecheur.Derriere = direction == Direction.Up || canneAngle > 90f;
        pecheur.Alpha = AlphaCanne(pecheur, maintenant);

        Evenements(pecheur, (Resource) entityCoin, entite, maintenant);
        // Evenements can end the session, for example when PriseFin is reached, so nothing more is
        // simulated for it afterwards.
        if (pecheur.Termine)
        {
            return;
        }

        // Le fil part de l'anneau au bout du manche.
        var corde = pecheur.Corde;
        if (pecheur.Flotteur == EtatFlotteur.Main &&
            pecheur.Phase == PhaseDePeche.Lancer &&
            maintenant - pecheur.Debut < LacherBouchon)
        {
            // Le fil file avec la main, mi-levé, jusqu'au lancer.
            pecheur.Flotteur = EtatFlotteur.Main;
            // The rope is placed from the tip to a point 6 px lower, so the float hangs just under
            // the tip until it is released.
            corde.Placer(bout, bout with { H = bout.H - 6 });
            pecheur.CordePrete = true;
        }

        if (pecheur.Flotteur == EtatFlotteur.Main)
        {
            return;
        }

        if (!pecheur.CordePrete)
        {
            corde.Placer(bout, new Point3(pecheur.Fx, pecheur.Fy, pecheur.Fh));
            pecheur.CordePrete = true;
        }

        Point3? tire = null;
        var forceTrainee = 1f;
        switch (pecheur.Flotteur)
        {
            case EtatFlotteur.Main:
                // Le fil file avec la main, recroquevillé autour de la poignée.
                corde.Longueur = 7;
                forceTrainee = 1.5f;
                break;

            case EtatFlotteur.Vol:
                pecheur.Fx += pecheur.Fvx * pas;
                pecheur.Fy += pecheur.Fvy * pas;
                pecheur.Fh = MathF.Max(0, pecheur.Fh + pecheur.Fvh * pas);
                pecheur.Fvh -= 420f * pas;
                pecheur.Fangle += pecheur.Ftour * pas;
                // La longueur suit la trajectoire : on ne retient que la plus grande des distances.
                corde.Longueur = MathF.Max(corde.Longueur, Distance3(bout.X, bout.Y, bout.H, pecheur.Fx, pecheur.Fy, pecheur.Fh) * 1.01f);
                tire = new Point3(pecheur.Fx, pecheur.Fy, pecheur.Fh);
                break;

            case EtatFlotteur.Eau:
                // Le bouchon se tient à sa cible, tiré vers le pêcheur au ferrage et aux morsures.
                var (cibleX, cibleY) = CibleDuBouchon(pecheur);
                var verX = pecheur.Main.X - cibleX;
                var verY = pecheur.Main.Y - cibleY;
                // The 0.001 floor avoids a division by zero when the hand stands exactly on the
                // target.
                var dis = MathF.Max(0.001f, MathF.Sqrt(verX * verX + verY * verY));
                var ecart = TirFlotteur(pecheur, maintenant);
                pecheur.Fx = cibleX + verX / dis * ecart;
                // The pull is halved on the Y axis, which is the screen depth, so the float moves
                // less towards the player vertically than sideways.
                pecheur.Fy = cibleY + verY / dis * ecart * 0.5f;
                // L'enfoncement dans l'eau et la houle au repos.
                pecheur.Creux.Pas(pas, Enfoncement(pecheur, maintenant) + MathF.Sin(maintenant / 620f) * 0.5f, 0f);
                // The line is never shorter than 4 px, even when the float lies right under the
                // tip.
                corde.Longueur = MathF.Max(4f, Distance3(bout.X, bout.Y, bout.H, pecheur.Fx, pecheur.Fy, 0) * Mou(pecheur, maintenant));
                tire = new Point3(pecheur.Fx, pecheur.Fy, 0);
                break;

            case EtatFlotteur.SurLigne:
                // Sur la ligne, le poisson pris tire le fil.
                tire = MettreAJourPrise(pecheur, bout, maintenant, pas, out forceTrainee);
                break;

            case EtatFlotteur.Ramene:
                var avance = pecheur.DureeRamener <= 0 ? 1f : Borne((float)(maintenant - pecheur.Debut) / pecheur.DureeRamener);
                var doux = Lisse(avance);
                tire = new Point3(Lerp(pecheur.RameneDepuis.X, bout.X, doux), Lerp(pecheur.RameneDepuis.Y, bout.Y, doux), Lerp(pecheur.RameneDepuis.H, bout.H - 3, doux) + MathF.Sin(MathF.PI * avance) * 5f);
                corde.Longueur = MathF.Max(2f, Lerp(pecheur.LongueurAuRamener, 3f, doux));
                // Once the float reaches the tip, it is put away and the rope is no longer
                // simulated.
                if (avance >= 1f)
                {
                    pecheur.Flotteur = EtatFlotteur.Range;
                    return;
                }

                break;
        }

        // Le fil avance par sous-pas d'au plus 1/120 s.
        if (pas > 0f)
        {
            // Rope substeps are at most 1/120 s. A 50 ms step becomes ceil(6) = 6 substeps of
            // about 8.3 ms each, which keeps the rope integration stable.
            var pasCorde = pas / Math.Max(1, (int)MathF.Ceiling(pas * 120f));
            for (var i = 0; i < Math.Max(1, (int)MathF.Ceiling(pas * 120f)); i++)
            {
                corde.Pas(pasCorde, bout, tire, forceTrainee);
            }
        }

        if (pecheur.Flotteur == EtatFlotteur.Main)
        {
            // Le bouchon tenu en main suit le bout du fil.
            pecheur.Fx = corde.Bout.X;
            pecheur.Fy = corde.Bout.Y;
            pecheur.Fh = corde.Bout.H;
        }
    }

    /// <summary>
    /// Les instants de la séance : morsures, pose du bouchon, mise à l'eau du poisson pris et sortie
    /// de l'eau, chacun au passage de son instant.
    /// </summary>
    private static void Evenements(Pecheur pecheur, Resource coin, Entity entite, long maintenant)
    {
        var avant = pecheur.Precedent;
        // An instant fires when it lies in (previous frame, current frame]. Each event therefore
        // fires exactly once, even if frames skip over it, and it never fires again on a repeated
        // pass with the same time.
        bool Franchi(long instant) => avant < instant && instant <= maintenant;

        // Precedent must be updated before the switch. Otherwise an event that ends the session
        // would leave the window open, and the next frame could fire the same instants again.
        pecheur.Precedent = maintenant;
        var banc = EtatDe(coin).Banc;
        switch (pecheur.Phase)
        {
            case PhaseDePeche.Lancer:
                if (Franchi(pecheur.Debut + TenirCanne))
                {
                    SonDePeche("recolte_peche_lancer.wav", entite);
                }

                if (Franchi(pecheur.Debut + LacherBouchon))
                {
                    Lacher(pecheur);
                }

                if (Franchi(pecheur.Debut + PriseArc + 340))
                {
                    Amerrir(pecheur, coin, banc, pecheur.Debut + PriseArc + 340, maintenant);
                }

                // Un poisson curieux vient voir le fil après la pose ou après le ferrage.
                if (Franchi(pecheur.Pose + PriseArc) || Franchi(pecheur.Ferrer + 600))
                {
                    banc?.Curiosite(maintenant);
                }

                // Le bouchon plonge peu après le ferrage, s'il est à l'eau.
                if (pecheur.Flotteur == EtatFlotteur.Eau && Franchi(pecheur.Ferrer + PlongeeBouchon))
                {
                    Plonger(pecheur, coin, banc, pecheur.Ferrer + PlongeeBouchon, maintenant);
                }

                // This catch-up loop plays every bite whose instant has passed, even after a long
                // gap between frames. Bites already older than DureeMorsure are counted without
                // effects, so a stall never fires a burst of stale splashes.
                while (pecheur.Phase == PhaseDePeche.Lancer && pecheur.MordDepuis >= 0 && pecheur.Flotteur == EtatFlotteur.Eau)
                {
                    var moment = InstantDeMorsure(pecheur, pecheur.MorsuresFaites);
                    if (moment <= maintenant)
                    {
                        if (maintenant - moment < DureeMorsure)
                        {
                            Mordre(pecheur, coin, banc, pecheur.MorsuresFaites, moment);
                        }

                        pecheur.MorsuresFaites++;
                        continue;
                    }

                    break;
                }

                break;

            case PhaseDePeche.Prise:
                if (Franchi(pecheur.Debut + 70))
                {
                    SortirLaPrise(pecheur, coin, banc, pecheur.Debut + 70, maintenant);
                }

                if (Franchi(pecheur.Debut + 70 + PriseArc) && pecheur.Poisson != null)
                {
                    pecheur.Poisson.Etat = EtatPrise.Pendu;
                }

                foreach (var debat in PriseDebats)
                {
                    if (Franchi(pecheur.Debut + debat))
                    {
                        Debattre(pecheur, entite, pecheur.Debut + debat);
                    }
                }

                if (Franchi(pecheur.Debut + PriseAuSac) && pecheur.Poisson is { } prise)
                {
                    prise.Etat = EtatPrise.Panier;
                    prise.Panier = pecheur.Debut + PriseAuSac;
                    prise.DepuisX = prise.Cx;
                    prise.DepuisY = prise.Cy;
                }

                // The session ends once PriseFin has passed, using >= rather than Franchi, so a
                // skipped frame still closes it.
                if (maintenant >= pecheur.Debut + PriseFin)
                {
                    pecheur.Termine = true;
                }

                break;

            default:
                // After reeling in, the session ends once the rod has had time to be put away.
                if (maintenant >= pecheur.Debut + pecheur.DureeRamener + RangerCanneMs)
                {
                    pecheur.Termine = true;
                }

                break;
        }
    }

    /// <summary>
    /// Le bouchon quitte la main du pêcheur et vole jusqu'à sa cible en 0,46 s.
    /// </summary>
    private static void Lacher(Pecheur pecheur)
    {
        var (cibleX, cibleY) = CibleDuBouchon(pecheur);
        Point3 depart;
        if (pecheur.CordePrete)
        {
            var b = pecheur.Corde.Bout;
            depart = new Point3(b.X, b.Y, b.H);
        }
        else
        {
            // Without a rope, the float leaves straight from its target and so simply drops in
            // place.
            depart = new Point3(cibleX, cibleY, 0);
        }

        const float duree = 0.46f;
        pecheur.Flotteur = EtatFlotteur.Vol;
        pecheur.Fx = depart.X;
        pecheur.Fy = depart.Y;
        pecheur.Fh = depart.H;
        pecheur.Fvx = (cibleX - depart.X) / duree;
        pecheur.Fvy = (cibleY - depart.Y) / duree;
        // The vertical speed is chosen so that, with gravity of 420 px/s² (2 × 210), the float
        // lands at height 0 after the duration. From height h, vh = (−h + 210·0.46²)/0.46.
        pecheur.Fvh = (0f - depart.H + 210f * duree * duree) / duree;
        pecheur.Fangle = 0f;
        pecheur.Ftour = 15f;
    }

    /// <summary>
    /// Le bouchon se pose à sa cible, avec son bouillon et ses vagues.
    /// </summary>
    private static void Amerrir(Pecheur pecheur, Resource coin, Banc banc, long instant, long maintenant)
    {
        var (cibleX, cibleY) = CibleDuBouchon(pecheur);
        pecheur.Flotteur = EtatFlotteur.Eau;
        pecheur.Fx = cibleX;
        pecheur.Fy = cibleY;
        pecheur.Fh = 0;
        pecheur.Pose = instant;
        pecheur.Creux.X = 5f;
        pecheur.Creux.V = 0f;

        var mapId = pecheur.CoinMapId;
        AjouterGerbe(mapId, cibleX, cibleY, instant, GerbePlouf, 0.55f);
        AjouterRond(mapId, cibleX, cibleY + 1f, instant, 9f, 520, 0.85f);
        AjouterRond(mapId, cibleX, cibleY + 1f, instant + 120, 14f, 680, 0.5f);
        // Quatre gouttes sorties du point d'impact.
        ProjeterGouttes(mapId, cibleX, cibleY, instant, 4, 0.6f, CentreDuCoinX(pecheur), CentreDuCoinY(pecheur));
        banc?.Effrayer(cibleX, cibleY, maintenant, 1f);
        SonDePeche($"recolte_peche_plouf_{1 + Hasard.Next(3)}.wav", coin);

        if (pecheur.LancerPrecis)
        {
            AnneauDore(pecheur, instant + 20);
            // The precise-cast ring is shown only once per landing.
            pecheur.LancerPrecis = false;
        }

        // A catch or a strike requested while the float was in the air is applied 60 ms after it
        // lands. A pending catch wins over a pending strike.
        if (pecheur.PriseEnAttente)
        {
            CommencerPrise(pecheur, instant + 60);
        }
        else if (pecheur.FerrerEnAttente)
        {
            pecheur.Ferrer = instant + 60;
            pecheur.FerrerPrecis = pecheur.FerrerEnAttentePrecis;
            pecheur.FerrerEnAttente = false;
            pecheur.FerrerEnAttentePrecis = false;
        }
    }

    /// <summary>
    /// Le bouchon plonge au ferrage : gerbe, ronds, gouttes, et les poissons du banc s'écartent de lui.
    /// </summary>
    private static void Plonger(Pecheur pecheur, Resource coin, Banc banc, long instant, long maintenant)
    {
        var precis = pecheur.FerrerPrecis;
        var mapId = pecheur.CoinMapId;
        // The seed comes from the instant, so the same splash looks the same from one frame to the
        // next.
        AjouterGerbe(mapId, pecheur.Fx, pecheur.Fy, instant, GerbeTouche, precis ? 1.15f : 0.85f, (int)(instant % 100000));
        AjouterRond(mapId, pecheur.Fx, pecheur.Fy, instant, BouillonRy, PriseArc, 0.75f);
        AjouterRond(mapId, pecheur.Fx, pecheur.Fy, instant + ContactDuCoup, 17f, 620, 0.45f);
        // Quatre à sept gouttes au point de contact.
        ProjeterGouttes(mapId, pecheur.Fx, pecheur.Fy, instant, precis ? 7 : 4, precis ? 1.15f : 0.9f, CentreDuCoinX(pecheur), CentreDuCoinY(pecheur));
        banc?.Effrayer(pecheur.Fx, pecheur.Fy, maintenant, 0.8f);
        SonDePeche(precis ? $"recolte_peche_precis_{1 + Hasard.Next(3)}.wav" : $"recolte_eau_{1 + Hasard.Next(3)}.wav", coin);

        if (precis)
        {
            AnneauDore(pecheur, instant + 20);
        }
    }

    /// <summary>
    /// L'anneau doré du coup précis, au bouchon.
    /// </summary>
    private static void AnneauDore(Pecheur pecheur, long instant) =>
        AjouterRond(pecheur.CoinMapId, pecheur.Fx, pecheur.Fy, instant, 19f, ButinApres, 0.95f, AnneauDuPrecis, true);

    /// <summary>
    /// Une morsure : gerbe, rond et gouttes au bouchon.
    /// </summary>
    private static void Mordre(Pecheur pecheur, Resource coin, Banc banc, int numero, long instant)
    {
        // The school is only told to gather at the first bite of the session.
        if (numero == 0)
        {
            banc?.Ferrer(pecheur.Fx, pecheur.Fy);
        }

        var mapId = pecheur.CoinMapId;
        AjouterGerbe(mapId, pecheur.Fx, pecheur.Fy, instant, GerbePlouf, 0.42f + (numero % 4) * 0.05f);
        AjouterRond(mapId, pecheur.Fx, pecheur.Fy + 1f, instant, 8f, ButinApres, 0.7f);
        // Deux gouttes.
        ProjeterGouttes(mapId, pecheur.Fx, pecheur.Fy, instant, 2, 0.5f, CentreDuCoinX(pecheur), CentreDuCoinY(pecheur));
        SonDePeche($"recolte_peche_mord_{1 + Hasard.Next(3)}.wav", coin);
    }

    /// <summary>
    /// La sortie de la prise : l'eau jaillit au bouchon et le poisson part au bout du fil.
    /// </summary>
    private static void SortirLaPrise(Pecheur pecheur, Resource coin, Banc banc, long instant, long maintenant)
    {
        // If the float is not on the water, the fish comes out at the float's target instead.
        var (cibleX, cibleY) = pecheur.Flotteur == EtatFlotteur.Eau ? (pecheur.Fx, pecheur.Fy) : CibleDuBouchon(pecheur);

        var mapId = pecheur.CoinMapId;
        AjouterGerbe(mapId, cibleX, cibleY, instant, GerbeColonne, 1.2f);
        AjouterRond(mapId, cibleX, cibleY, instant, 14f, 600, 0.85f);
        AjouterRond(mapId, cibleX, cibleY, instant + 110, 19f, 700, 0.6f);
        AjouterRond(mapId, cibleX, cibleY, instant + 230, 24f, 800, 0.4f);

        // Neuf gouttes au point de sortie.
        ProjeterGouttes(mapId, cibleX, cibleY, instant, 9, 1.25f, CentreDuCoinX(pecheur), CentreDuCoinY(pecheur));
        banc?.SortirLaPrise(cibleX, cibleY, maintenant);

        pecheur.Poisson = new PoissonPris
        {
            Etat = EtatPrise.Vol,
            Ne = instant,
            DepartX = cibleX,
            DepartY = cibleY,
            Cx = cibleX,
            Cy = cibleY,
            SolX = cibleX,
            SolY = cibleY,
        };
        pecheur.Flotteur = EtatFlotteur.SurLigne;
        SonDePeche("recolte_eau_prise.wav", coin);
    }

    /// <summary>
    /// Un débat : le fil tape, le poisson se débat avec des gouttes.
    /// </summary>
    private static void Debattre(Pecheur pecheur, Entity entite, long instant)
    {
        var prise = pecheur.Poisson;
        if (prise == null)
        {
            return;
        }

        prise.Debat = instant;
        if (prise.Etat == EtatPrise.Pendu)
        {
            // The rope only gets a kick while the fish hangs from the line. It is given a random
            // side of ±1.6.
            pecheur.Corde.Impulsion((Hasard.Next(2) == 0 ? -1 : 1) * 1.6f, 0, 0.9f);
        }

        for (var goutte = 0; goutte < 3; goutte++)
        {
            AjouterGoutteDEau(pecheur.CoinMapId, prise.SolX + ((float) Hasard.NextDouble() - 0.5f) * 6f, prise.SolY, prise.Hauteur, ((float) Hasard.NextDouble() - 0.5f) * BouillonRx, 0, 20f + (float) Hasard.NextDouble() * 25f, instant + goutte * 30, 1, CentreDuCoinX(pecheur), CentreDuCoinY(pecheur));
        }

        SonDePeche($"recolte_peche_debat_{1 + Hasard.Next(2)}.wav", entite);
    }
}
