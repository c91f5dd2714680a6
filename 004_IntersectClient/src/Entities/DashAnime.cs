using Intersect.Client.Core;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Maps;
using Intersect.Enums;
using Intersect.Framework.Core;

namespace Intersect.Client.Entities;

/// <summary>
/// Visuel du dash : la glissade elle-même est côté serveur —
/// clou PACKET_ARCHITECTURE, le client ne fait aucune physique — donc
/// sans ça le perso se téléporte d'un tile à l'autre. Sœur de
/// <see cref="SprintDust"/> : la glissade et la poussière du départ
/// (sabot vers l'arrière) viennent dans cet ordre pour qu'on les lise
/// ensemble, puis à l'arrivée un rebond d'atterrissage — étirement propre
/// à la glissade pour l'instant. Pourquoi pas de trajectoire lissée par
/// frame : la position du joueur est déjà lissée entre deux paquets de
/// <see cref="Entity.SetPosition"/>, la télécharger doublonnerait et se
/// battrait avec l'interpolation au lieu d'aider.
/// </summary>
public static class DashAnime
{
    /// <summary>État par entité — l'appui du joueur ou l'observation
    /// de la glissade réelle (<see cref="Entity.Dashing"/>) peuvent
    /// vivre indépendamment l'un de l'autre.</summary>
    private sealed class Etat
    {
        /// <summary>L'appui est comptabilisé avant le paquet
        /// dans le sens montre/cours — la bonne direction est le sens
        /// du coup d'œil, pas un serveur qui n'anime pas.</summary>
        public long AppuiA = -1;

        /// <summary>Sens de l'appui, capturé au moment de la touche — le sprite
        /// bascule en avant ensuite pendant la glissade, lire le sprite donnerait
        /// l'effet retourné.</summary>
        public int AppuiSensX;

        public int AppuiSensY;

        /// <summary>La glissade vue la frame précédente, tant qu'elle tourne —
        /// utilisée à la frame où elle se termine.</summary>
        public Dash? Glissade;

        /// <summary>Sens de la glissade — trouvé sur la première frame vue, conservé
        /// pour le rebond d'arrivée juste après que l'entité en est sortie.</summary>
        public int SensX;

        public int SensY;

        /// <summary>Arrivée à couper (-1 = aucune).</summary>
        public long ArriveeA = -1;

        /// <summary>Limiter le débit de la traînée (ms).</summary>
        public long DernierTraitA;
    }

    private static readonly Dictionary<Guid, Etat> Etats = [];

    /// <summary>Arc d'un coup d'épaule.</summary>
    private const long AppuiMs = 70;

    /// <summary>Le rebond d'arrivée — passé, le sprite baisse (cf. <see cref="Pose"/>).</summary>
    private const long ArriveeMs = 90;

    /// <summary>Traînée de souffle.</summary>
    private static readonly List<(float X, float Y, float VX, float VY, int Long, long Debut, long Vie)> Traits = [];

    private static readonly Random Hasard = new();

    private const long TraitTousLesMs = 22;

    private const string Son = "dash.wav";

    /// <summary>L'appui — comptabilisé avant la confirmation du dash. Pas à la
    /// validation du touché : Sprint refait le même geste.</summary>
    public static void Appui(Player joueur, float versX, float versY)
    {
        // Creating the state here is what lets Observer and Pose react to this entity later.
        var etat = EtatDe(joueur);
        etat.AppuiA = Timing.Global.Milliseconds;
        (etat.AppuiSensX, etat.AppuiSensY) = Sens(versX, versY);
        Poussiere(joueur, etat.AppuiSensX, etat.AppuiSensY, derriere: true);
    }

    /// <summary>Le départ — appelé par ClientPacketHandler
    /// quand le serveur confirme l'engagement avec les deux tiles de départ/arrivée.</summary>
    public static void Depart(Entity entity, Dash dash)
    {
        var etat = EtatDe(entity);

        // Même formule que dans Dash.Update : DashNorm unitaire dans
        // le sens du dash (log :
        // Dash.Update DashNorm=<...>).
        var (startX, startY) = dash.StartOffset;
        var (endX, endY) = dash.EndOffset;
        (etat.SensX, etat.SensY) = Sens(endX - startX, endY - startY);
        etat.Glissade = dash;
        // Clearing the press pose when the slide starts prevents the backward lean from
        // overlapping the slide.
        etat.AppuiA = -1;
        etat.ArriveeA = -1;
        // Zero lets the first trail streak come out on the very next frame.
        etat.DernierTraitA = 0;
        Audio.AddMapSound(Son, entity.X, entity.Y, entity.MapId, false, 0, 12, entity);
    }

    /// <summary>Appelé chaque frame, pour toutes les entités — ne fait rien
    /// si elles ne dashent pas. Ne fait que OBSERVER <see cref="Entity.Dashing"/>,
    /// jamais ne décide rien : c'est le serveur qui anime la glissade.</summary>
    public static void Observer(Entity entity)
    {
        // Only entities that went through Appui or Depart have state; everything else returns at
        // once.
        if (Etats.Count == 0 || !Etats.TryGetValue(entity.Id, out var etat))
        {
            return;
        }

        var now = Timing.Global.Milliseconds;
        if (etat.Glissade == null)
        {
            return;
        }

        // The server replaced or cleared Dashing, so the slide is treated as finished: the landing
        // starts and dust goes in front.
        if (!ReferenceEquals(entity.Dashing, etat.Glissade))
        {
            etat.Glissade = null;
            etat.ArriveeA = now;
            Poussiere(entity, etat.SensX, etat.SensY, derriere: false);

            return;
        }

        // Traînée permanente : le souffle est là pendant toute la
        // glissade — pas seulement au départ/à l'arrivée :
        // « dans le jeu il n'y a pas de traînée ? ». Les bandes partent derrière en
        // s'étalant (dos perpendiculaire au sens), décalées aléatoirement sur la
        // carrure — elles « souffleraient simultanément », comme prévu.
        if (now - etat.DernierTraitA < TraitTousLesMs || (etat.SensX == 0 && etat.SensY == 0))
        {
            return;
        }

        etat.DernierTraitA = now;
        var box = entity.WorldPos;
        if (box.Width <= 0 || box.Height <= 0)
        {
            return;
        }

        // Two streaks per batch start just behind the body on the slide axis; across the axis they
        // are spread randomly over the body.
        for (var k = 0; k < 2; k++)
        {
            var ligne = box.Y + box.Height * (0.3f + 0.3f * (float)Hasard.NextDouble());
            var glisseD = (float)(Hasard.NextDouble() - 0.5) * box.Width * 0.6f;
            var x = box.X + box.Width / 2f + (etat.SensX != 0 ? -etat.SensX * (box.Width / 2f + 1) : glisseD);
            var y = etat.SensY != 0 ? etat.SensY > 0 ? box.Y - 1 : box.Y + box.Height - 2 : ligne;
            // Speed is 150–240 px/s opposite the slide; length is 5–9 px and life 100–159 ms.
            var v = 150 + ((float)Hasard.NextDouble() * 90);
            Traits.Add(
                (x, y, -etat.SensX * v, -etat.SensY * v, 5 + Hasard.Next(5), now, 100 + Hasard.Next(60))
            );
        }

        // Keeps only the newest 160 streaks.
        if (Traits.Count > 160)
        {
            Traits.RemoveRange(0, Traits.Count - 160);
        }
    }

    /// <summary>
    ///     Ramène le rectangle de dessin vers l'arrière pendant l'appui (~70 ms,
    ///     la glissade n'est pas encore engagée), puis à l'envers pendant
    ///     90 ms après la fin de glissade — la glissade passée, le dessin
    ///     retrouve ses deux états vers l'avant. Rectangle inchangé hors des
    ///     ces fenêtres — la glissade serveur reste la seule décideuse du déplacement.
    /// </summary>
    public static FloatRect Pose(Entity entity, FloatRect destination)
    {
        if (Etats.Count == 0 || !Etats.TryGetValue(entity.Id, out var etat))
        {
            return destination;
        }

        var now = Timing.Global.Milliseconds;
        // The press pose lasts 70 ms after the key, leaning opposite the pressed direction.
        if (etat.AppuiA >= 0)
        {
            if (now - etat.AppuiA >= AppuiMs)
            {
                etat.AppuiA = -1;
            }
            else
            {
                return Tassee(destination, -etat.AppuiSensX, -etat.AppuiSensY);
            }
        }

        if (etat.ArriveeA < 0)
        {
            return destination;
        }

        {
            // The landing window lasts 90 ms, but only the first 45 ms squash the body, with no
            // sideways shift.
            var age = now - etat.ArriveeA;
            if (age >= ArriveeMs)
            {
                etat.ArriveeA = -1;
                return destination;
            }

            // Bref passage droit APRÈS la sortie de glissade, pas seulement la détecter la frame
            // suivante : Dash.Update annule déjà FacingDir au moment
            // où la position arrive (normal : FacingDir n'est schedulé
            // que pour un déplacement normal), il reste à couvrir
            // la latence réseau sur les quelques premières frames.
            if (age < 45)
            {
                return Tassee(destination, 0, 0);
            }
        }

        return destination;
    }

    /// <summary>
    ///     Inclinaison maximale du corps pendant la glissade, en degrés, vers
    ///     le sens de la glissade réelle — la seule grandeur côté client,
    ///     alignée sur <see cref="CombatSpriteOffset" />.
    /// </summary>
    public static float Penche(Entity entity)
    {
        // Tilt only while the observed slide is still current: ±2 for horizontal slides, 0 for
        // vertical ones.
        return !Etats.TryGetValue(entity.Id, out var etat) || etat.Glissade == null || !ReferenceEquals(entity.Dashing, etat.Glissade)
            ? 0
            :
            2 * etat.SensX;
    }

    public static void Draw()
    {
        if (Traits.Count == 0 || Graphics.Renderer?.WhitePixel is not { } blanc)
        {
            return;
        }

        var now = Timing.Global.Milliseconds;
        // Expired streaks are removed before drawing, so alpha stays above 0 except on rounding.
        Traits.RemoveAll(t => now - t.Debut >= t.Vie);
        foreach (var (x, y, vx, vy, l, debut, vie) in Traits)
        {
            var age = now - debut;
            var k = (float)age / vie;
            var traj = age / 1000f;

            // Arrondi au pixel pour que les bandes ne rampent pas entre deux frames.
            var px = MathF.Round(x + vx * traj);
            var py = MathF.Round(y + vy * traj);
            // Fades linearly from 210 to 0 over the life; e.g. halfway through gives 105.
            var alpha = (int)(210 * (1 - k));
            if (alpha <= 0)
            {
                continue;
            }

            var teinte = new Color(alpha, 255, 255, 255);
            var horizontal = MathF.Abs(vx) >= MathF.Abs(vy);
            Graphics.DrawGameTexture(
                blanc, new FloatRect(0, 0, 1, 1),
                horizontal
                    ? new FloatRect(vx > 0 ? px - l : px, py, l, 1)
                    : new FloatRect(px, vy > 0 ? py - l : py, 1, l),
                teinte, null, GameBlendModes.Add);
        }
    }

    /// <summary>
    ///     On raccourcit le bas du rectangle : les pieds se décollent, le corps
    ///     bascule. Le bas est l'ancre du sprite, les pieds restent sur le tile.
    /// </summary>
    private static FloatRect Tassee(FloatRect destination, int reculX, int reculY)
    {
        // Sprites 2 px tall or less are left alone so the height never reaches zero.
        return destination.Height <= 2
            ? destination
            : new FloatRect(
                destination.X + reculX,
                destination.Y + 1 + reculY,
                destination.Width,
                destination.Height - 1
            );
    }

    /// <param name="derriere">
    ///     A l'envers du sens de la glissade — départ,
    ///     <see cref="Puff.AFlanc"/> : le sabot part là où le pas vient d'être posé,
    ///     à l'endroit quitté. Arrivée : devant, à l'épaule d'arrivée.
    /// </param>
    private static void Poussiere(Entity entity, int sensX, int sensY, bool derriere)
    {
        var box = entity.WorldPos;
        if (box.Width <= 0 || box.Height <= 0)
        {
            return;
        }

        // Une labours ou l'autre entité aérienne pas de sol : un nuage
        // au pied d'un oiseau ou d'une carte intérieure, c'est faux.
        if (entity.MapInstance is not MapInstance { IsIndoors: false } || Flight.IsAirborne(entity))
        {
            return;
        }

        // The puff is pointed along the slide at departure and back against it on landing.
        var (dirX, dirY) = derriere ? (sensX, sensY) : (-sensX, -sensY);
        var direction = dirX > 0 ? Direction.Right
            : dirX < 0 ? Direction.Left
            : dirY < 0 ? Direction.Up : Direction.Down;
        var x = box.X + box.Width / 2f + (derriere ? -sensX : sensX) * 2;
        SprintDust.AddPuff(x, box.Y + box.Height, direction);
    }

    private static Etat EtatDe(Entity entity)
    {
        // Past 128 entities the whole table is dropped when a new one arrives, which also ends
        // effects in progress for others.
        if (Etats.Count > 128 && !Etats.ContainsKey(entity.Id))
        {
            Etats.Clear();
        }

        if (Etats.TryGetValue(entity.Id, out var etat))
        {
            return etat;
        }

        etat = new Etat();
        Etats[entity.Id] = etat;
        return etat;
    }

    /// <summary>Direction cardinale du vecteur — la même grille que le
    /// serveur calcule pour son <see cref="Dash"/>.</summary>
    private static (int X, int Y) Sens(float x, float y)
    {
        if (x == 0 && y == 0)
        {
            return (0, 0);
        }

        // Ties go to the horizontal axis, e.g. (3, -3) gives (1, 0).
        return MathF.Abs(x) >= MathF.Abs(y)
            ? (Math.Sign(x), 0)
            : (0, Math.Sign(y));
    }
}
