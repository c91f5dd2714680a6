/*
 * Turns a server clash packet into a short visual and audio impact between two entities. OnChoc
 * looks up both entities, turns them to face each other, and works out the hit axis and contact
 * point. It then queues an arc burst (Gerbe) and a spray of sparks, and triggers dust, recoil, a
 * sound and a callout; hit-stop and shake go only to the two participants. Draw, called each frame
 * with a one-pixel texture, prunes expired bursts and sparks against the global millisecond clock,
 * draws them, and keeps re-emitting sparks early in each burst. Both lists are static and shared:
 * OnChoc caps Gerbes at 8, and Jaillir, the only code that adds to Eclats, caps it at 160.
 */
using Intersect.Client.Core;
using Intersect.Client.Core.Sounds;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Client.Localization;
using Intersect.Enums;
using Intersect.Framework.Core;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.Entities;

/// <summary>
/// L'impact de choc d'un échange : gerbe d'arcs et d'étincelles au point de contact,
/// poussière, recul, son et secousse pour les deux participants.
/// </summary>
public static class Choc
{
    /// <summary>
    /// Spark lifetime in milliseconds; Draw uses it both to drop sparks and to fade their alpha
    /// linearly to zero.
    /// </summary>
    private const long EclatMs = 260L;
    /// <summary>
    /// This is π/4: the two arcs of a burst sit 45° on either side of the hit axis.
    /// </summary>
    private const float EcartDesArcs = 0.7853982f;
    /// <summary>
    /// The angular span of each arc in radians; Arc also uses it as the step count per pixel of
    /// radius, because span times radius is the arc length.
    /// </summary>
    private const float OuvertureDArc = 1.8f;

    /// <summary>
    /// Live bursts, oldest first.
    /// </summary>
    private static readonly List<Gerbe> Gerbes = [];
    /// <summary>
    /// Live sparks: start position, velocity in pixels per millisecond, spawn time and colour. The
    /// drawn position is the start plus velocity times age.
    /// </summary>
    private static readonly List<(float X, float Y, float Vx, float Vy, long Debut, Color Couleur)> Eclats = [];
    private static readonly Color Or = new(255, 255, 211, 92);
    private static readonly Color Blanc = new(255, 238, 240, 244);

    // Une gerbe de choc : des arcs tendus de part et d'autre de l'axe du coup.
    private sealed class Gerbe
    {
        /// <summary>
        /// BiaisX and BiaisY are added to the velocity of every spark this burst emits.
        /// </summary>
        public float X, Y, Angle, BiaisX, BiaisY;
        /// <summary>
        /// ProchaineEtincelle is the earliest time Draw may emit more sparks for this burst; it
        /// starts at 0, so the first Draw emits at once.
        /// </summary>
        public long Debut, Duree, ProchaineEtincelle;
        public float Force;
    }

    /// <summary>
    /// Déclenche le choc entre les deux entités du paquet ; l'index 1 marque un coup fatal.
    /// </summary>
    public static void OnChoc(EchangePacket packet)
    {
        // Either id may be missing from the entity table, and the effect still plays around
        // whichever entity is known.
        Entity? lEntity = Globals.Entities
            .TryGetValue(packet.EntityId, out Entity? localEntity) ? localEntity : null;
        Entity? lOther = Globals.Entities
            .TryGetValue(packet.AutreId, out Entity? autreEntity) ? autreEntity : null;
        // The entity that anchors the sound and callout: the packet's first entity if known,
        // otherwise the other one.
        Entity? choc = lEntity ?? lOther;
        if (choc == null)
        {
            return;
        }

        long maintenant = Timing.Global.Milliseconds;
        // Valeur is read as a percentage: 50 gives 0.5, 250 clamps to 1 and negative values clamp
        // to 0.
        float force = Math.Clamp(
            packet.Valeur / 100f, 0f, 1f
        );
        bool fataux = packet.Index == 1;

        // Les deux participants se font face.
        if (lEntity != null && lOther != null)
        {
            // Each entity turns toward the other along whichever of dx or dy is larger, and only
            // when both are known.
            lEntity.DirectionFacing = Vers(lEntity, lOther);
            lOther.DirectionFacing = Vers(lOther, lEntity);
        }

        (float axeX, float axeY) = Axe(lEntity, lOther);

        // Point de contact entre les deux entités, plus près de la cible sur un coup fatal.
        (float x, float y) = Contact(
            lEntity,
            lOther,
            fataux
                ? 0.62f
                : 0.5f
        );

        // Sur un coup fatal, les étincelles sont poussées dans l'axe du coup.
        float biaisX = fataux
            ? axeX * 0.02f
            : 0f;
        // With a unit axis of (1, 0), each spark gains 0.02 px/ms to the right, which is
        // comparable to the 0.03–0.08 px/ms base speed set in Jaillir.
        float biaisY = fataux
            ? axeY * 0.02f
            : 0f;

        // La gerbe est orientée selon l'axe du coup.
        Gerbes.Add(new Gerbe
        {
            X = x,
            Y = y,
            Angle = MathF.Atan2(axeY, axeX),
            BiaisX = biaisX,
            BiaisY = biaisY,
            Debut = maintenant,
            Duree = Math.Clamp(packet.DureeMs, 140, 900),
            Force = force,
        });

        // Drops the oldest burst, so a ninth clash in quick succession removes the first.
        if (Gerbes.Count > 8)
        {
            Gerbes.RemoveAt(0);
        }

        // Gives 6 sparks at force 0 and 18 at force 1. For example, force 0.5 gives 12, emitted
        // once in white and once in gold for 24 in all.
        int nombre = 6 + (int)(force * 12f);
        Jaillir(x, y, nombre, Blanc, force, biaisX, biaisY);
        Jaillir(x, y, nombre, Or, force, biaisX, biaisY);

        // Poussière de part et d'autre du contact, plus forte côté cible sur un coup fatal.
        float vitesse = 1f + force * 1.6f;
        if (lEntity != null)
        {
            Echanges.Poussiere(
                lEntity,
                2,
                fataux
                    ? vitesse * 0.7f
                    : vitesse
            );
        }
        if (lOther != null)
        {
            Echanges.Poussiere(
                lOther,
                fataux
                    ? 4
                    : 2,
                fataux
                    ? vitesse * 1.4f
                    : vitesse
            );
        }

        // Recul le long de l'axe, opposé de part et d'autre.
        if (lOther != null)
        {
            // The target is pushed along the axis, away from the attacker; the attacker recoils
            // the opposite way only on a non-fatal hit.
            Reculer(lOther, axeX, axeY, maintenant);
        }
        if (!fataux && lEntity != null)
        {
            Reculer(lEntity, -axeX, -axeY, maintenant);
        }

        // The sound is skipped only when Heritage is active and its strong hit has already
        // sounded.
        if (!Heritage.Actif || !Heritage.LeCoupFortADejaSonne)
        {
            CombatAudio.Play("strongcoup.wav", choc, 0.05f);
        }
        CombatFeedback.Callout(
            choc.Id, Strings.Echanges.Choc, Or, 13
        );

        // Seuls les deux participants ressentent l'arrêt et la secousse.
        Player moi = Globals.Me;
        // This checks the ids in the packet, not the table lookups, so the local player still
        // feels the hit when the other entity is unknown.
        if (moi != null
            && (moi.Id == packet.EntityId || moi.Id == packet.AutreId))
        {
            // Hit-stop lasts 60 ms at force 0 and 120 ms at force 1.
            CombatFeedback.HitStop(
                60 + (long)(60 * force)
            );

            // Secousse brève, orientée dans l'axe du coup s'il est fatal.
            CombatFeedback.StartShake(
                2f + 4f * force,
                120 + (long)(100 * force),
                fataux
                    ? axeX
                    : 0f,
                fataux
                    ? axeY
                    : 0f
            );
        }
    }

    /// <summary>
    /// Dessine les arcs d'impact, le noyau lumineux qui retombe et les éclats en cours.
    /// </summary>
    public static void Draw(IGameTexture pixel)
    {
        // Returns early so that idle frames skip the clock read and all drawing.
        if (Gerbes.Count == 0 && Eclats.Count == 0)
        {
            return;
        }

        long maintenant = Timing.Global.Milliseconds;

        // Expired bursts are removed before the loop, because the foreach cannot change the list.
        Gerbes.RemoveAll(
            (Gerbe g) => maintenant - g.Debut > g.Duree
        );

        foreach (Gerbe gerbe in Gerbes)
        {
            // Max(1, …) guards against division by zero, although OnChoc already keeps Duree at
            // 140 ms or more.
            float progression = Math.Clamp(
                (maintenant - gerbe.Debut) / (float)Math.Max(1, gerbe.Duree), 0f, 1f
            );

            // L'éclat décroît avec la progression tandis que les arcs s'élargissent.
            float eclat = 1f - progression * progression;
            // At force 1 the radius grows from 9 to 33 px over the burst; at force 0 it grows from
            // 4 to 13 px.
            float rayon = 4f + gerbe.Force * 5f
                        + progression * (9f + gerbe.Force * 15f);
            float epaisseur = 2f + gerbe.Force * 2f;

            // The first Color argument is alpha. Halfway through a burst, eclat is 0.75, giving an
            // edge alpha of about 176.
            var bord = new Color((int)(235f * eclat), Or.R, Or.G, Or.B);
            var coeur = new Color((int)(255f * eclat),
                Blanc.R, Blanc.G, Blanc.B
            );
            // The gold edge is drawn one pixel thicker first, and the white core goes on top with
            // additive blending, so each arc looks outlined.
            Arc(
                pixel,
                gerbe.X,
                gerbe.Y,
                gerbe.Angle + EcartDesArcs,
                rayon,
                epaisseur + 1f,
                bord
            );
            Arc(
                pixel,
                gerbe.X,
                gerbe.Y,
                gerbe.Angle - EcartDesArcs,
                rayon,
                epaisseur + 1f,
                bord
            );
            Arc(
                pixel,
                gerbe.X,
                gerbe.Y,
                gerbe.Angle + EcartDesArcs,
                rayon,
                epaisseur,
                coeur
            );
            Arc(
                pixel,
                gerbe.X,
                gerbe.Y,
                gerbe.Angle - EcartDesArcs,
                rayon,
                epaisseur,
                coeur
            );

            // A bright core shows for the first 45% of the burst; ampoule falls from 1 to 0,
            // shrinking it toward 1.5 px.
            if (progression < 0.45f)
            {
                float ampoule = 1f - (progression / 0.45f);
                Disque(
                    pixel,
                    gerbe.X,
                    gerbe.Y,
                    1.5f + gerbe.Force * 3f * ampoule,
                    new Color((int)(255f * ampoule), 255, 255, 255)
                );
            }

            // During the first 60% of a burst, 2 to 5 extra sparks are emitted every 45 ms,
            // jittered within ±3 px. Jaillir adds only to Eclats, so the enumeration of Gerbes is
            // not disturbed.
            if (progression < 0.6f && maintenant >= gerbe.ProchaineEtincelle)
            {
                gerbe.ProchaineEtincelle = maintenant + 45;
                Jaillir(
                    gerbe.X + ((float)Random.Shared.NextDouble() - 0.5f) * 6f,
                    gerbe.Y + ((float)Random.Shared.NextDouble() - 0.5f) * 6f,
                    (int)(2 + gerbe.Force * 3f),
                    Random.Shared.Next(2) == 0
                        ? Or
                        : Blanc,
                    gerbe.Force,
                    gerbe.BiaisX,
                    gerbe.BiaisY
                );
            }
        }

        // Sparks just emitted above are kept and drawn at age 0.
        Eclats.RemoveAll(
            eclat => maintenant - eclat.Debut > EclatMs
        );
        foreach ((float ex, float ey, float ivx, float ivy, long edebut, Color couleur) in Eclats)
        {
            // Sparks move in a straight line with no gravity. At age 130 ms the alpha is about
            // 127.
            float age = maintenant - edebut;
            Graphics.DrawGameTexture(
                pixel,
                new(0, 0, 1, 1),
                new FloatRect(
                    MathF.Round(ex + ivx * age),
                    MathF.Round(ey + ivy * age),
                    1f,
                    1f
                ),
                new Color(
                    (int)(255f * (1f - age / EclatMs)),
                    couleur.R,
                    couleur.G,
                    couleur.B
                ),
                null,
                GameBlendModes.Add
            );
        }
    }

    /// <summary>
    /// Le point de contact, entre les deux entités selon <paramref name="part"/>.
    /// </summary>
    private static (float X, float Y) Contact(Entity? a, Entity? b, float part)
    {
        // A missing entity takes the other's rectangle, so the contact point collapses onto the
        // known entity.
        FloatRect ra = a?.WorldPos ?? default;
        FloatRect rb = b?.WorldPos ?? default;
        if (a == null)
        {
            ra = rb;
        }
        if (b == null)
        {
            rb = ra;
        }
        // Each end is anchored at the horizontal centre and 55% down the rectangle, minus
        // Echanges.Hauteur. With part 0.62, ends at x 16 and x 116 give a contact at x 78.
        float ax = ra.X + ra.Width / 2f;
        float ay = ra.Y + ra.Height * 0.55f - (a != null
            ? Echanges.Hauteur(a)
            : 0f);
        float bx = rb.X + rb.Width / 2f;
        float by = rb.Y + rb.Height * 0.55f - (b != null
            ? Echanges.Hauteur(b)
            : 0f);
        return (
            ax + ((bx - ax) * part),
            ay + ((by - ay) * part)
        );
    }

    /// <summary>
    /// L'axe du coup : des pieds de l'attaquant vers ceux de la cible, normé.
    /// </summary>
    private static (float X, float Y) Axe(Entity? a, Entity? b)
    {
        // Falls back to a rightward axis when either entity is missing.
        if (a == null || b == null)
        {
            return (1f, 0f);
        }
        // Runs from bottom-centre to bottom-centre. For example, dx 30 and dy 40 normalise to
        // (0.6, 0.8).
        float dx = (b.WorldPos.X + (b.WorldPos.Width / 2f))
            - (a.WorldPos.X + (a.WorldPos.Width / 2f));
        float dy = (b.WorldPos.Y + b.WorldPos.Height) - (a.WorldPos.Y + a.WorldPos.Height);
        float longueur = MathF.Sqrt(dx * dx + dy * dy);
        // When the two points coincide, returns the rightward axis instead of dividing by zero.
        return longueur < 0.001f
            ? (1f, 0f)
            : (dx / longueur, dy / longueur);
    }

    /// <summary>
    /// La direction <paramref name="de"/> → <paramref name="vers"/>.
    /// </summary>
    private static Direction Vers(
        Entity de, Entity vers
    )
    {
        // dx compares left edges and dy compares bottom edges. Ties favour the horizontal: dx 10
        // and dy -10 give Right.
        float dx = vers.WorldPos.X - de.WorldPos.X;
        float dy = (vers.WorldPos.Y + vers.WorldPos.Height)
            - (de.WorldPos.Y + de.WorldPos.Height);
        return MathF.Abs(dx) >= MathF.Abs(dy)
            ? (
                dx < 0f
                    ? Direction.Left
                    : Direction.Right
            )
            : (
                dy < 0f
                    ? Direction.Up
                    : Direction.Down
            );
    }

    /// <summary>
    /// Le recul d'une entité le long de l'axe du coup.
    /// </summary>
    private static void Reculer(
        Entity entity, float versX, float versY,
        long maintenant
    )
    {
        // Overwrites any earlier recoil time and direction on the entity.
        entity.HitShakeAt = maintenant;
        entity.HitRecoilX = versX;
        entity.HitRecoilY = versY;
    }

    /// <summary>
    /// Projette des éclats autour du point de choc.
    /// </summary>
    private static void Jaillir(
        float x, float y, int nombre, Color couleur,
        float force, float biaisX, float biaisY
    )
    {
        long maintenant = Timing.Global.Milliseconds;
        for (int i = 0; i < nombre; i++)
        {
            // Speed is 0.03–0.08 px/ms times (1 + force), and the vertical part is scaled by 0.7
            // to flatten the spray. At force 1 a spark travels up to about 42 px in 260 ms.
            double angle = Random.Shared.NextDouble() * Math.PI * 2;
            double vitesse = (0.03 + (Random.Shared.NextDouble() * 0.05))
                * (1 + force);
            Eclats.Add((
                x,
                y,
                (float)(Math.Cos(angle) * vitesse) + biaisX,
                (float)(Math.Sin(angle) * vitesse * 0.7) + biaisY,
                maintenant,
                couleur
            ));
        }
        // Keeps the 160 newest sparks by dropping the oldest ones.
        if (Eclats.Count > 160)
        {
            Eclats.RemoveRange(0, Eclats.Count - 160);
        }
    }

    /// <summary>
    /// Un arc de <paramref name="epaisseur"/> px centré sur <paramref name="angle"/>,
    /// plus fin vers ses extrémités.
    /// </summary>
    private static void Arc(
        IGameTexture pixel, float x, float y, float angle,
        float rayon, float epaisseur, Color couleur
    )
    {
        // Skips arcs that are fully transparent or have no radius.
        if (couleur.A <= 0 || rayon <= 0f)
        {
            return;
        }
        // The circle centre sits rayon behind the contact point along the angle, so the arc's
        // midpoint lands exactly on (x, y) and the arc curves back from it.
        float cx = x - (MathF.Cos(angle) * rayon);
        float cy = y - (MathF.Sin(angle) * rayon);
        // The step count is about the arc length in pixels, with at least 8 steps. A radius of 20
        // gives 36 steps, drawn as 37 squares.
        int etapes = Math.Max(8, (int)(rayon * OuvertureDArc));
        for (int i = 0; i <= etapes; i++)
        {
            float part = i / (float)etapes;
            float theta = angle + ((part - 0.5f) * OuvertureDArc);
            // Squares are full size at the middle and shrink to 20% at the ends, but never below 1
            // px. A thickness of 4 gives 4 px at the middle and 1 px at the ends.
            float epanouissement = MathF.Max(
                1f, MathF.Round(epaisseur * (1f - (MathF.Abs(part - 0.5f) * 1.6f)))
            );
            Graphics.DrawGameTexture(
                pixel,
                new(0, 0, 1, 1),
                new FloatRect(
                    MathF.Round(cx + (MathF.Cos(theta) * rayon) - (epanouissement / 2f)),
                    MathF.Round(cy + (MathF.Sin(theta) * rayon) - (epanouissement / 2f)),
                    epanouissement,
                    epanouissement
                ),
                couleur,
                null,
                GameBlendModes.Add
            );
        }
    }

    /// <summary>
    /// Fills a disc with one-pixel-high horizontal rows. For a radius of 2.5, rows ±3 are skipped
    /// and row 0 is 5 px wide.
    /// </summary>
    private static void Disque(
        IGameTexture pixel, float x, float y, float rayon, Color couleur
    )
    {
        int entier = (int)MathF.Ceiling(rayon);
        for (int dy = -entier; dy <= entier; dy++)
        {
            float reste = (rayon * rayon) - (dy * dy);
            if (reste < 0f)
            {
                continue;
            }
            // Each row spans 2·demi + 1 pixels centred on x.
            float demi = MathF.Floor(MathF.Sqrt(reste));
            Graphics.DrawGameTexture(
                pixel,
                new(0, 0, 1, 1),
                new FloatRect(
                    MathF.Round(x - demi), MathF.Round(y + dy), (demi * 2f) + 1f, 1f
                ),
                couleur,
                null,
                GameBlendModes.Add
            );
        }
    }
}
