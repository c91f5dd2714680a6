/*
 * Draws and plays client-side effects for the master techniques, computing every frame from
 * Timing.Global.Milliseconds and the shared MaitresOptions instead of stepping an animation.
 * OnEchange turns server events into entries in static collections keyed by entity id: charges,
 * post-cast poses, blindness end times, flying discs, beams, flash stars and sparks.
 * CommencerLocal, Viser and AnnulerLocal let local input start, aim and cancel a charge before the
 * server answers. DrawGround calls Nettoyer first to expire entries and spawn end-of-flight
 * sparks, and Draw and DrawAir only read that state, so cleanup runs only through DrawGround.
 * TryPose and Pose swap sprite frames and offset the draw rectangle. All drawing goes through
 * Rect, which stretches the renderer's white pixel, with small rasterizers for ellipses, lines and
 * triangles.
 */
namespace Intersect.Client.Entities;

using Intersect.Client.Core;
using static Intersect.Client.Core.Audio;
using Intersect.Client.Core.Sounds;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Config;
using Intersect.Framework.Core;
using Intersect.Network.Packets.Server;

/// <summary>
///     Affichage des techniques de maîtres. Tout est calculé depuis le temps écoulé et
///     des réglages partagés par le serveur et les clients.
/// </summary>
public static class Maitres
{
    /// <summary>
    /// Passed as the listening-distance argument of every AddMapSound call. It is also reused as
    /// the ray count in DessinerLEtoile, whose angle spacing divides by a literal 12, and as the
    /// green channel of the unlit ring-dot colour, so changing it changes those too.
    /// </summary>
    private const int Ecoute = 12;

    /// <summary>
    /// Sound asset names. Only the charge sound is kept, on Charge.Son, so Lacher can stop it. The
    /// other three play once and are not tracked.
    /// </summary>
    private const string SonDeCharge = "kamehameha_charge.wav";

    private const string SonDuLancer = "ki_depart.wav";

    private const string SonDuTir = "ki_fatal.wav";

    private const string SonDeLEclair = "eclair.wav";

    /// <summary>
    /// At most one charge per entity. Debut is the start time in ms, DureeMs the time after which
    /// the charge counts as full, and Angle is in degrees. Viser updates Angle while the charge
    /// runs.
    /// </summary>
    private sealed class Charge
    {
        public TechniqueDeMaitre Technique;
        public long Debut;
        public float Angle;
        public int DureeMs;

        public MapSound Son;
    }

    /// <summary>
    /// A thrown disc. X and Y hold the hand point at launch, and Cos and Sin are the unit
    /// direction. Longueur is the travel distance in px, and Sol is the vertical offset from the
    /// hand to the shadow line. Arrete asks Nettoyer to spawn sparks once when the disc has faded.
    /// </summary>
    private sealed class Disque
    {
        public float X;
        public float Y;
        public float Cos;
        public float Sin;
        public float Longueur;
        public float Sol;
        public long Depart;
        public bool Arrete;
    }

    /// <summary>
    /// A beam drawn from the hand along Cos and Sin for Longueur px. Arrete asks Nettoyer to spawn
    /// sparks at the tip once the beam reaches full length.
    /// </summary>
    private sealed class Tir
    {
        public float X;
        public float Y;
        public float Cos;
        public float Sin;
        public float Longueur;
        public long Depart;
        public bool Arrete;
    }

    /// <summary>
    /// A flash star centred at the caster's feet. Rayon is the length of the long rays in px, never
    /// below 16.
    /// </summary>
    private sealed class Eclair
    {
        public float X;
        public float Y;
        public long Depart;
        public int Rayon;
    }

    /// <summary>
    /// Pose kept after a cast. TryPose shows it only while Fin is in the future, but Nettoyer keeps
    /// the entry until 400 ms after Fin.
    /// </summary>
    private sealed class PoseApres
    {
        public TechniqueDeMaitre Technique;
        public float Angle;
        public long Depart;
        public long Fin;
    }

    /// <summary>
    /// Color takes alpha first, then R, G, B, as the Avec helpers show by scaling only the first
    /// argument.
    /// </summary>
    private static readonly Color Blanc = new(255, 255, 255, 255);

    private static readonly Color Creme = new(255, 255, 248, 222);

    private static readonly Color OrPale = new(255, 255, 222, 140);

    private static readonly Color Jaune = new(255, 255, 222, 70);

    private static readonly Color Clair = new(255, 255, 246, 176);

    private static readonly Color CerneDisque = new(255, 92, 58, 0);

    private static readonly Color Violet = new(255, 176, 104, 255);

    private static readonly Color VioletSombre = new(255, 70, 24, 128);

    private static readonly Color JauneSpirale = new(255, 255, 226, 92);

    private static readonly Color CoeurSpirale = new(255, 255, 252, 226);

    private static readonly Dictionary<Guid, Charge> Charges = [];

    private static readonly Dictionary<Guid, PoseApres> Poses = [];

    /// <summary>
    /// Entity id mapped to the time in ms when its blindness effect ends. A new event overwrites
    /// the end time rather than extending it.
    /// </summary>
    private static readonly Dictionary<Guid, long> Aveugles = [];

    private static readonly List<Disque> Disques = [];

    private static readonly List<Tir> Tirs = [];

    private static readonly List<Eclair> Eclairs = [];

    /// <summary>
    /// Sparks at the end point of a disc or beam, with its direction and spawn time. They are drawn
    /// for 300 ms and removed after 320 ms.
    /// </summary>
    private static readonly List<(float X, float Y, float Cos, float Sin, long Debut)> Etincelles = [];

    private static MaitresOptions Reglages => Options.Instance.Maitres;

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this reads as: charging, or holding a pose whose Fin
    /// has not passed yet.
    /// </summary>
    public static bool IsActive(Entity entity) =>
        Charges.ContainsKey(entity.Id) || Poses.TryGetValue(entity.Id, out var pose) &&
        pose.Fin > Timing.Global.Milliseconds;

    public static TechniqueDeMaitre ChargeDe(Entity entity) =>
        Charges.TryGetValue(entity.Id, out var charge) ? charge.Technique : TechniqueDeMaitre.Aucune;

    /// <summary>
    /// Elapsed ms since the charge started, or 0 when there is no charge.
    /// </summary>
    public static long ChargeDepuis(Entity entity) =>
        Charges.TryGetValue(entity.Id, out var charge) ? Timing.Global.Milliseconds - charge.Debut : 0;

    /// <summary>Démarre immédiatement la charge et son son, en attendant la confirmation du serveur.</summary>
    public static void CommencerLocal(Entity entity, TechniqueDeMaitre technique, float angle)
    {
        // Kienzan uses its formation time and every other technique uses the Makanko charge time.
        // The server's later formation event brings its own DureeMs, and Commencer only copies it
        // over.
        Commencer(entity, technique, angle, technique == TechniqueDeMaitre.Kienzan
            ? Reglages.KienzanFormationMs
            : Reglages.MakankoChargeMs);
    }

    /// <summary>Le tir de Makankosappo suit le curseur tant qu'il maintient les touches.</summary>
    public static void Viser(Entity entity, float angle)
    {
        // Non-finite angles are ignored, so the stored angle stays usable by Axe. Without a charge
        // nothing is stored.
        if (Charges.TryGetValue(entity.Id, out var charge) && float.IsFinite(angle))
        {
            charge.Angle = angle;
        }
    }

    /// <summary>Coupe net la charge locale, sans trace d'effet.</summary>
    public static void AnnulerLocal(Entity entity) => Lacher(entity.Id);

    /// <summary>
    /// If the same technique is already charging, only its duration changes, and Debut and the
    /// sound stay. A local start at 1000 ms confirmed by the server at 1080 ms therefore still
    /// measures from 1000 ms. A different technique replaces the charge with a fresh start time and
    /// a new sound.
    /// </summary>
    private static void Commencer(Entity entity, TechniqueDeMaitre technique, float angle, int dureeMs)
    {
        if (Charges.TryGetValue(entity.Id, out var existante) && existante.Technique == technique)
        {
            // Même technique déjà en cours : seule la durée est mise à jour.
            existante.DureeMs = dureeMs;

            return;
        }

        // Stopping the previous charge first ends its sound. Overwriting the dictionary entry
        // alone would leave that sound playing with nothing able to stop it.
        Lacher(entity.Id);
        Charges[entity.Id] = new Charge
        {
            Technique = technique,
            Debut = Timing.Global.Milliseconds,
            Angle = angle,
            DureeMs = dureeMs,
            Son = AddMapSound(SonDeCharge, entity.X, entity.Y, entity.MapId, false, 0, Ecoute, entity)
        };
    }

    /// <summary>
    /// Removes the charge and stops its sound. Does nothing when the entity is not charging.
    /// </summary>
    private static void Lacher(Guid entityId)
    {
        if (Charges.Remove(entityId, out var charge))
        {
            charge.Son?.Stop();
        }
    }

    /// <summary>Traite les événements de maître reçus du serveur ; renvoie false pour tous les autres.</summary>
    public static bool OnEchange(EchangePacket packet)
    {
        // Every other event returns false so the caller can route it elsewhere.
        if (packet.Event is
            not (EchangeEvent.MaitreFormationKienzan or EchangeEvent.MaitreFormationMakanko or
                EchangeEvent.MaitreKienzanLance or EchangeEvent.MaitreMakankoTire or
                EchangeEvent.MaitreChargeStoppee or EchangeEvent.MaitreAveuglement or
                EchangeEvent.EclairMaitre))
        {
            return false;
        }

        // A master event for an unknown or disposed entity is still reported as handled, but it
        // produces no effect.
        if (!Globals.Entities.TryGetValue(packet.EntityId, out var entity) || entity == null ||
            entity.IsDisposed)
        {
            return true;
        }

        var maintenant = Timing.Global.Milliseconds;
        // Every case that uses an angle reads it from Valeur. EclairMaitre reads Valeur as the
        // star radius instead.
        var angle = MaitresOptions.AngleDepuisCentiemes(packet.Valeur);

        switch (packet.Event)
        {
            case EchangeEvent.EclairMaitre:
                // The star is centred horizontally on the sprite, 2 px above its bottom edge.
                var cadre = entity.WorldPos;
                Eclairs.Add(new Eclair
                {
                    X = cadre.X + cadre.Width / 2f,
                    Y = cadre.Bottom - 2,
                    Depart = maintenant,
                    Rayon = Math.Max(16, packet.Valeur)
                });

                // La pose d'anticipation et le son partent du même instant que les éclairs.
                Poses[entity.Id] = new PoseApres
                {
                    Technique = TechniqueDeMaitre.Kihogeki,
                    Depart = maintenant,
                    Fin = maintenant + 520L
                };

                AddMapSound(SonDeLEclair, entity.X, entity.Y, entity.MapId, false, 0, Ecoute, entity);
                CombatFeedback.Callout(entity.Id, "TAIYOKEN !", new Color(255, 255, 251, 232), 22);

                return true;

            case EchangeEvent.MaitreAveuglement:
                // A negative DureeMs is clamped to 0, so the entry expires at once and is removed
                // by the next Nettoyer.
                Aveugles[entity.Id] = maintenant + Math.Max(0, packet.DureeMs);
                // When the local player is the one blinded, their current target is dropped.
                if (entity == Globals.Me)
                {
                    Globals.Me.ClearTarget();
                }

                return true;

            case EchangeEvent.MaitreFormationKienzan:
                Commencer(entity, TechniqueDeMaitre.Kienzan, angle, packet.DureeMs);

                return true;

            case EchangeEvent.MaitreFormationMakanko:
                Commencer(entity, TechniqueDeMaitre.Makanko, angle, packet.DureeMs);

                return true;

            case EchangeEvent.MaitreKienzanLance:
                // Stops the formation sound, then keeps the throwing pose for KienzanLancerMs at
                // the launch angle.
                Lacher(entity.Id);
                Poses[entity.Id] = new PoseApres
                {
                    Technique = TechniqueDeMaitre.Kienzan,
                    Angle = angle,
                    Depart = maintenant,
                    Fin = maintenant + Reglages.KienzanLancerMs
                };

                // Direction and start point come from the angle in the packet, not from the stored
                // charge angle, which Lacher has just removed.
                var (cos, sin) = Axe(angle);
                var (mx, my) = Main(entity, angle);
                var cadreDisque = entity.WorldPos;
                // Index 1 marks the disc for sparks where it stops. The shadow offset goes from
                // the hand down to 2 px above the sprite's bottom edge.
                Disques.Add(new Disque
                {
                    X = mx,
                    Y = my,
                    Cos = cos,
                    Sin = sin,
                    Longueur = LongueurDepuisLaMain(cadreDisque, mx, my, cos, sin, packet.DureeMs),
                    Sol = cadreDisque.Bottom - 2 - my,
                    Depart = maintenant,
                    Arrete = packet.Index == 1
                });

                AddMapSound(SonDuLancer, entity.X, entity.Y, entity.MapId, false, 0, Ecoute, entity);
                CombatFeedback.Callout(entity.Id, "KIENZAN !", Clair, 22);

                return true;

            case EchangeEvent.MaitreMakankoTire:
                Lacher(entity.Id);
                Poses[entity.Id] = new PoseApres
                {
                    Technique = TechniqueDeMaitre.Makanko,
                    Angle = angle,
                    Depart = maintenant,
                    Fin = maintenant + Reglages.MakankoTenueMs
                };

                // Same pattern as the disc: the beam starts at the hand, and its length is
                // measured from the feet plus the distance sent by the server.
                var (tirCos, tirSin) = Axe(angle);
                var (origineX, origineY) = Main(entity, angle);
                Tirs.Add(new Tir
                {
                    X = origineX,
                    Y = origineY,
                    Cos = tirCos,
                    Sin = tirSin,
                    Longueur = LongueurDepuisLaMain(entity.WorldPos, origineX, origineY, tirCos, tirSin, packet.DureeMs),
                    Depart = maintenant,
                    Arrete = packet.Index == 1
                });

                AddMapSound(SonDuTir, entity.X, entity.Y, entity.MapId, false, 0, Ecoute, entity);
                CombatFeedback.Callout(entity.Id, "MAKANKOSAPPO !", new Color(255, 243, 232, 255), 22);
                // Shakes the screen along the beam direction with strength 2 for 160 ms.
                CombatFeedback.StartShake(2f, 160L, tirCos, tirSin);

                return true;

            // Drops the charge and its sound without a pose or effect.
            case EchangeEvent.MaitreChargeStoppee:
                Lacher(entity.Id);

                return true;

            default:
                return true;
        }
    }

    /// <summary>
    /// Degrees to a unit vector in screen space. Y grows downward, so 90° points down and 270°
    /// points up.
    /// </summary>
    private static (float Cos, float Sin) Axe(float degres)
    {
        var radians = degres * MathF.PI / 180f;

        return (MathF.Cos(radians), MathF.Sin(radians));
    }

    /// <summary>La main du personnage dans le monde.</summary>
    private static (float X, float Y) Main(Entity entity, float degres)
    {
        // Hand position measured on a 32x48 reference frame and scaled to the real sprite. For
        // angle 0 on a 32x48 frame at (100, 200), devant = 29 and hauteur = 31, giving (129, 231).
        // Pointing up raises the hand by up to 17 px; pointing down lowers it by up to 7 px.
        var cadre = entity.WorldPos;
        var (cos, sin) = Axe(degres);
        var devant = 15.5f + cos * 13.5f;
        var hauteur = 31f + sin * (sin > 0 ? 7f : 17f);

        return (MathF.Round(cadre.X + devant * cadre.Width / 32f),
            MathF.Round(cadre.Y + hauteur * cadre.Height / 48f));
    }

    /// <summary>
    /// Raised-hand point, 9/48 of the height from the sprite top, nudged sideways by the facing
    /// row. The Kienzan charge ball uses it.
    /// </summary>
    private static (float X, float Y) MainLevee(Entity entity, float degres)
    {
        var cadre = entity.WorldPos;
        var offset = Rangee(degres) switch
        {
            0 => 1f,
            1 => 4f,
            2 => -6f,
            _ => 0f
        };

        return (MathF.Round(cadre.X + cadre.Width / 2f + offset), MathF.Round(cadre.Y + 9f * cadre.Height / 48f));
    }

    /// <summary>
    /// Projects the vector from the hand to the feet point (horizontal centre, half a tile above
    /// the bottom) onto the direction, then adds the distance. The range is thus measured from the
    /// feet while the effect starts at the hand. With cos = 1 and the hand 13.5 px ahead of the
    /// feet, a 100 px distance gives 86.5 px. The result never goes below 0.
    /// </summary>
    private static float LongueurDepuisLaMain(FloatRect cadre, float mx, float my, float cos, float sin, int distance)
    {
        var pied = cadre.X + cadre.Width / 2f;
        var sol = cadre.Bottom - Options.Instance.Map.TileHeight / 2f;

        return MathF.Max(0f, (pied - mx) * cos + (sol - my) * sin + distance);
    }

    /// <summary>
    /// Sheet row for a direction. The row is 0 when the vector points mostly toward +Y, 3 toward
    /// −Y, 2 toward +X and 1 toward −X. Ties between the axes go to the horizontal rows. Example:
    /// 100° gives cos ≈ −0.17 and sin ≈ 0.98, so row 0.
    /// </summary>
    private static int Rangee(float degres)
    {
        var (cos, sin) = Axe(degres);
        if (MathF.Abs(cos) >= MathF.Abs(sin))
        {
            return cos > 0 ? 2 : 1;
        }

        return sin > 0 ? 0 : 3;
    }

    /// <summary>La feuille des postures réutilise une texture dédiée au sprite du personnage.</summary>
    public static bool TryPose(Entity entity, int row, ref IGameTexture texture, ref FloatRect source)
    {
        // A charge takes priority over a pose. A Kienzan charge uses column 3 of the _vol sheet,
        // and every other charge uses column 0 of _spell. A Kihogeki pose cycles four _ki columns
        // every 90 ms and always faces 90°, so it uses row 0.
        var maintenant = Timing.Global.Milliseconds;
        string suffixe;
        int colonne;
        float angle;
        if (Charges.TryGetValue(entity.Id, out var charge))
        {
            if (charge.Technique != TechniqueDeMaitre.Kienzan)
            {
                suffixe = "_spell.png";
                colonne = 0;
            }
            else
            {
                suffixe = "_vol.png";
                colonne = 3;
            }

            angle = charge.Angle;
        }
        else if (Poses.TryGetValue(entity.Id, out var pose) && pose.Fin > maintenant)
        {
            if (pose.Technique == TechniqueDeMaitre.Kihogeki)
            {
                colonne = (int)((maintenant - pose.Depart) / 90L % 4L);
                suffixe = "_ki.png";
                angle = 90f;
            }
            else
            {
                suffixe = "_spell.png";
                colonne = 0;
                angle = pose.Angle;
            }
        }
        else
        {
            return false;
        }

        // A transformed entity looks up the pose sheet of its transformed appearance, named by
        // Transformation.TextureNameFor.
        var apparence = string.IsNullOrWhiteSpace(entity.TransformedSprite)
            ? entity.Sprite
            : Transformation.TextureNameFor(entity.Sprite, entity.TransformedSprite);
        // Returning false leaves texture and source as they were, so the caller keeps its normal
        // frame.
        if (string.IsNullOrWhiteSpace(apparence) ||
            Globals.ContentManager.GetTexture(TextureType.Entity, Path.GetFileNameWithoutExtension(apparence) + suffixe) is not { } source0)
        {
            return false;
        }

        // Hauteur exacte d'une direction.
        var hauteur = source0.Height / Math.Max(1, Options.Instance.Sprites.Directions);
        // Frames are assumed to be 2/3 as wide as they are tall. A 192 px tall sheet with 4
        // directions gives 48x32 frames. If that sheet is 96 px wide it has 3 columns, so column 3
        // is clamped to 2.
        var largeur = Math.Max(1, hauteur * 2 / 3);
        var colonnes = Math.Max(1, source0.Width / largeur);
        colonne = Math.Clamp(colonne, 0, colonnes - 1);
        texture = source0;
        source = new FloatRect(colonne * largeur, Rangee(angle) * hauteur, largeur, hauteur);

        return true;
    }

    /// <summary>Le petit recul de la pose n'altère que le dessin ; la portée et le tir restent au point tenu.</summary>
    public static FloatRect Pose(Entity entity, FloatRect rectangle)
    {
        // Only Makanko poses shift the drawing. The offset ramps up over 90 ms, holds until
        // MakankoTenueMs, then eases back over 200 ms. With MakankoReculPx = 4 at 45 ms, force is
        // 0.5 and recul is 2. At angle 0 that moves X back 2 px. Vertical recoil is scaled by 0.6.
        if (!Poses.TryGetValue(entity.Id, out var pose) || pose.Technique != TechniqueDeMaitre.Makanko)
        {
            return rectangle;
        }

        var maintenant = Timing.Global.Milliseconds - pose.Depart;
        var tenue = Math.Max(1, Reglages.MakankoTenueMs);
        if (maintenant < 0 || maintenant > tenue + 200)
        {
            return rectangle;
        }

        var force = maintenant < 90 ? maintenant / 90f : maintenant < tenue ? 1f : 1f - (maintenant - tenue) / 200f;
        var recul = MathF.Round(Reglages.MakankoReculPx * Math.Clamp(force, 0f, 1f));
        var (cos, sin) = Axe(pose.Angle);

        return rectangle with { X = rectangle.X - MathF.Round(cos * recul), Y = rectangle.Y - MathF.Round(sin * recul * 0.6f) };
    }

    public static void DrawGround()
    {
        // Without a white pixel this returns before Nettoyer, so expiry also waits until the
        // renderer is ready.
        if (Graphics.Renderer?.WhitePixel == null)
        {
            return;
        }

        var maintenant = Timing.Global.Milliseconds;
        // Cleanup runs before any drawing in the frame. Draw and DrawAir depend on it having run
        // here.
        Nettoyer(maintenant);
        foreach (var eclair in Eclairs)
        {
            DessinerLEtoile(eclair, maintenant);
        }

        foreach (var disque in Disques)
        {
            var (x, y, force) = OuEstLeDisque(disque, maintenant);
            if (force > 0)
            {
                // A 13x1 shadow strip under the disc, offset by Sol, whose alpha fades with the
                // disc.
                Rect(MathF.Round(x - 6), MathF.Round(y + disque.Sol), 13, 1, new Color((byte)(70 * force), 20, 16, 6));
            }
        }

        foreach (var (identifiant, charge) in Charges)
        {
            if (charge.Technique != TechniqueDeMaitre.Makanko ||
                !Globals.Entities.TryGetValue(identifiant, out var entity) || entity == null)
            {
                continue;
            }

            // Cercle au pied du lanceur : il se remplit avec la charge.
            var cadre = entity.WorldPos;
            // 44 dots on a 15x5 ellipse at the feet, lit up to the charge fraction. With DureeMs
            // 1000 at 500 ms elapsed, force is 0.5 and dots 0 to 22 are lit. Once full, lit dots
            // switch to the core colour. A DureeMs of 0 or less counts as full at once.
            var recul = maintenant - charge.Debut;
            var pleine = recul >= charge.DureeMs;
            var force = charge.DureeMs <= 0 ? 1f : Math.Clamp((float)recul / charge.DureeMs, 0f, 1f);
            var cx = cadre.X + cadre.Width / 2f;
            var sol = cadre.Bottom - 1;
            for (var indice = 0; indice < 44; indice++)
            {
                var angle = indice / 44f * MathF.PI * 2f;
                var rempli = indice / 44f <= force;
                Rect(MathF.Round(cx + MathF.Cos(angle) * 15), MathF.Round(sol + MathF.Sin(angle) * 5), 1, 1,
                    rempli ? pleine ? CoeurSpirale : Violet : new Color(120, 30, Ecoute, 60));
            }

            if (entity == Globals.Me)
            {
                // Ligne de visée en pointillés, uniquement pour le joueur local.
                var (cos, sin) = Axe(charge.Angle);
                var (mx, my) = Main(entity, charge.Angle);
                // Three of every eight pixels are lit, and the pattern slides one pixel every 45
                // ms. The line runs from 10 px off the hand out to MakankoPorteePx.
                var etape = (int)(maintenant / 45L % 8L);
                for (var portee = 10; portee < Reglages.MakankoPorteePx; portee++)
                {
                    if ((portee + etape) % 8 < 3)
                    {
                        Rect(MathF.Round(mx + cos * portee), MathF.Round(my + sin * portee), 1, 1,
                            portee % 2 == 0 ? new Color(200, 176, 104, 255) : new Color(200, 255, 246, 176));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reads the collections without cleaning them, so it relies on DrawGround having run Nettoyer
    /// this frame. It draws charges, then discs, beams, sparks and blindness stars.
    /// </summary>
    public static void Draw()
    {
        if (Graphics.Renderer?.WhitePixel == null)
        {
            return;
        }

        var maintenant = Timing.Global.Milliseconds;
        foreach (var (identifiant, charge) in Charges)
        {
            if (!Globals.Entities.TryGetValue(identifiant, out var entity) || entity == null)
            {
                continue;
            }

            // Every charge that is not Kienzan is drawn as crackling arcs at the hand rather than
            // a ball.
            if (charge.Technique != TechniqueDeMaitre.Kienzan)
            {
                DessinerLesEclairsDeLaCharge(entity, charge, maintenant);

                continue;
            }

            // The ball grows from 2 to 9.5 px wide and from 0.8 to 2.8 px tall, and rises 2 px as
            // the charge fills.
            var force = charge.DureeMs <= 0 ? 1f : Math.Clamp((float)(maintenant - charge.Debut) / charge.DureeMs, 0f, 1f);
            var (sx, sy) = MainLevee(entity, charge.Angle);

            // La boule jaune monte au-dessus de la paume.
            DessinerLeDisque(sx, sy - 2 * force, 2 + 7.5f * force, 0.8f + 2 * force, maintenant);
            if (force < 1)
            {
                for (var indice = 0; indice < 6; indice++)
                {
                    var angle = Rand(indice, (int)(maintenant / 70L)) * MathF.PI * 2f;
                    // Each particle moves 1 px inward every 8 ms and wraps from 0 back to 12,
                    // offset by 9 px per index. Directions are reshuffled every 70 ms.
                    var rayon = 12f - (maintenant / 8f + indice * 9f) % 12f;
                    Rect(MathF.Round(sx + MathF.Cos(angle) * rayon), MathF.Round(sy + MathF.Sin(angle) * rayon * 0.5f), 1, 1,
                        indice % 2 == 0 ? Clair : Jaune);
                }
            }
        }

        // La trace s'estompe en 150 ms après la fin de course : pas de coupure nette.
        foreach (var disque in Disques)
        {
            var (x, y, force) = OuEstLeDisque(disque, maintenant);
            if (force <= 0)
            {
                continue;
            }

            // Five trail dots, one every 2 px behind the disc, each fainter than the last.
            for (var indice = 1; indice <= 5; indice++)
            {
                Rect(MathF.Round(x - disque.Cos * indice * 2), MathF.Round(y - disque.Sin * indice * 2), 1, 1,
                    new Color((byte)(140 * force * (1 - indice / 6f)), 255, 222, 70));
            }

            DessinerLeDisque(x, y, 9.5f, 2.8f, maintenant, force);
        }

        foreach (var tir in Tirs)
        {
            DessinerLeTir(tir, maintenant);
        }

        foreach (var (x, y, cos, sin, debut) in Etincelles)
        {
            var d = maintenant - debut;
            if (d < 0 || d > 300)
            {
                continue;
            }

            for (var indice = 0; indice < 8; indice++)
            {
                // Eight dots spread within ±1.2 rad around the reverse of the travel direction.
                // They fly out to 3 + 14·rand px over 300 ms.
                var angle = MathF.Atan2(-sin, -cos) + (Rand(indice, 4) - 0.5f) * 2.4f;
                var distance = 3f + d / 300f * 14f * Rand(4, indice);
                Rect(MathF.Round(x + MathF.Cos(angle) * distance), MathF.Round(y + MathF.Sin(angle) * distance), 1, 1,
                    indice % 2 == 0 ? Clair : Jaune);
            }
        }

        foreach (var (identifiant, fin) in Aveugles)
        {
            if (fin <= maintenant || !Globals.Entities.TryGetValue(identifiant, out var entity) || entity == null)
            {
                continue;
            }

            var cadre = entity.WorldPos;
            var x = cadre.X + cadre.Width / 2f;
            var y = cadre.Y + cadre.Height * 0.36f;
            // Four mirrored pairs of short rays around a point at 36% of the sprite height. Their
            // angle and length jitter every 80 ms.
            var etape = (int)(maintenant / 80L);
            for (var indice = 0; indice < 4; indice++)
            {
                var angle = indice / 4f * MathF.PI + (Rand(indice, etape) - 0.5f) * 0.5f;
                var rayon = 6f + Rand(etape, indice) * 3f;
                Trait(x + MathF.Cos(angle) * 3f, y + MathF.Sin(angle) * 1.8f, x + MathF.Cos(angle) * rayon,
                    y + MathF.Sin(angle) * rayon * 0.6f, indice % 2 == 0 ? Blanc : Creme);
                Trait(x - MathF.Cos(angle) * 3f, y - MathF.Sin(angle) * 1.8f, x - MathF.Cos(angle) * rayon,
                    y - MathF.Sin(angle) * rayon * 0.6f, indice % 2 == 0 ? Creme : Blanc);
            }
        }
    }

    public static void DrawAir()
    {
        // Tints the whole view; when several stars overlap, only the strongest flash counts.
        if (Graphics.Renderer?.WhitePixel == null || Eclairs.Count == 0)
        {
            return;
        }

        var maintenant = Timing.Global.Milliseconds;
        var force = 0f;
        foreach (var eclair in Eclairs)
        {
            var recul = maintenant - eclair.Depart;
            if (recul >= 0 && recul < 260)
            {
                // 85% immédiatement, puis le flash retombe jusqu'à 260 ms.
                var locale = recul < 80 ? 0.85f : 0.85f * (1f - (recul - 80f) / 180f);
                force = MathF.Max(force, locale);
            }
        }

        if (force > 0)
        {
            var vue = Graphics.CurrentView;
            // The overlay extends 4 px past each edge of the view.
            Rect(vue.X - 4, vue.Y - 4, vue.Width + 8, vue.Height + 8, new Color((byte)(255 * force), 255, 250, 232));
        }
    }

    private static (float X, float Y, float Force) OuEstLeDisque(Disque disque, long maintenant)
    {
        // Travel distance is elapsed ms × KienzanVitessePx / 1000. Once it reaches Longueur, the
        // disc stays at the end point and fades over the 150 ms it would have spent travelling
        // further. With speed 300 and Longueur 150, it arrives at 500 ms. At 575 ms the fade time
        // is 75 ms, so force is 0.5. A Longueur of 0 starts fading at the hand straight away.
        var recul = (maintenant - disque.Depart) * Reglages.KienzanVitessePx / 1000f;
        var actif = recul < disque.Longueur;
        var distance = MathF.Min(recul, disque.Longueur);
        if (actif)
        {
            return (disque.X + disque.Cos * distance, disque.Y + disque.Sin * distance, 1f);
        }

        var tempsTraine = (recul - disque.Longueur) / Math.Max(1, Reglages.KienzanVitessePx) * 1000f;

        return (disque.X + disque.Cos * distance, disque.Y + disque.Sin * distance, MathF.Max(0f, 1f - tempsTraine / 150f));
    }

    /// <summary>
    /// Draws an outline, a body, a highlight and a white streak, then 14 rim dots rotating at 0.025
    /// rad per ms. Every alpha is scaled by force, and the disc is skipped when force is spent or
    /// rx is under 1 px.
    /// </summary>
    private static void DessinerLeDisque(float x, float y, float rx, float ry, long maintenant, float force = 1)
    {
        Color Avec(Color couleur) => new((byte)(couleur.A * force), couleur.R, couleur.G, couleur.B);
        if (force <= 0 || rx < 1)
        {
            return;
        }

        Ellipse(x, y, rx + 1.5f, ry + 1f, Avec(CerneDisque));
        Ellipse(x, y, rx, ry, Avec(Jaune));
        Ellipse(x, y, rx * 0.72f, ry * 0.65f, Avec(Clair));
        Rect(MathF.Round(x - rx * 0.35f), MathF.Round(y), MathF.Max(1, MathF.Round(rx * 0.7f)), 1, Avec(Blanc));

        var rotation = maintenant * 0.025f;
        for (var indice = 0; indice < 14; indice++)
        {
            var angle = indice / 14f * MathF.PI * 2 + rotation;
            Rect(MathF.Round(x + MathF.Cos(angle) * (rx + 1.5f)), MathF.Round(y + MathF.Sin(angle) * (ry + 1f)), 1, 1,
                Avec(indice % 2 == 0 ? Clair : Jaune));
        }
    }

    /// <summary>Pendant la charge, trois arcs crépitent à la main, cinq une fois la charge pleine.</summary>
    private static void DessinerLesEclairsDeLaCharge(Entity entity, Charge charge, long maintenant)
    {
        var (sx, sy) = Main(entity, charge.Angle);
        var recul = maintenant - charge.Debut;
        var pleine = recul >= charge.DureeMs;
        // Three arcs, or five once full, each made of three 2 to 5 px segments. Rand keyed on a 55
        // ms bucket keeps the shape still within a bucket and changes it between buckets.
        var bucket = (int)(maintenant / 55L);
        foreach (var branche in Enumerable.Range(0, pleine ? 5 : 3))
        {
            var x = sx;
            var y = sy;
            var angle = Rand(branche, bucket) * MathF.PI * 2f;
            for (var segment = 0; segment < 3; segment++)
            {
                var direction = angle + (Rand(segment + branche * 7, bucket) - 0.5f) * 1.8f;
                var distance = 2f + Rand(branche, segment + bucket) * 3f;
                var xsuivant = x + MathF.Cos(direction) * distance;
                var ysuivant = y + MathF.Sin(direction) * distance;
                Trait(x, y, xsuivant, ysuivant, segment % 2 == 0 ? JauneSpirale : Violet);
                x = xsuivant;
                y = ysuivant;
            }
        }

        var force = charge.DureeMs <= 0 ? 1f : Math.Clamp((float)recul / charge.DureeMs, 0f, 1f);
        // The core radius grows from 1 to 3 px with the charge and pulses by ±0.6 px once full.
        var rayon = 1f + force * 2f + (pleine ? MathF.Sin(maintenant / 40f) * 0.6f : 0);
        Disc(sx, sy, rayon + 1, VioletSombre);
        Disc(sx, sy, rayon, JauneSpirale);
        Disc(sx, sy, rayon * 0.5f, CoeurSpirale);
    }

    private static void DessinerLeTir(Tir tir, long maintenant)
    {
        // The beam grows to full length in 60 ms, holds until MakankoTenueMs, then fades over 240
        // ms. Nettoyer removes it at tenue + 260.
        var recul = maintenant - tir.Depart;
        var tenue = Math.Max(1, Reglages.MakankoTenueMs);
        if (recul < 0 || recul > tenue + 240)
        {
            return;
        }

        var opacite = recul < tenue ? 1f : 1f - (recul - tenue) / 240f;
        Color Avec(Color couleur) => new((byte)(couleur.A * opacite), couleur.R, couleur.G, couleur.B);

        var longueur = MathF.Min(1f, recul / 60f) * tir.Longueur;
        if (longueur < 1)
        {
            return;
        }

        // RotatedRect takes degrees and rotates around the rectangle centre, so each layer is
        // centred at the beam's midpoint.
        var angle = MathF.Atan2(tir.Sin, tir.Cos) * 180f / MathF.PI;
        var centreX = tir.X + tir.Cos * longueur / 2f;
        var centreY = tir.Y + tir.Sin * longueur / 2f;
        RotatedRect(centreX, centreY, MathF.Round(longueur), 4, angle, Avec(VioletSombre));
        RotatedRect(centreX, centreY, MathF.Round(longueur), 2, angle, Avec(JauneSpirale));
        RotatedRect(centreX, centreY, MathF.Round(longueur), 1, angle, Avec(CoeurSpirale));
        var perpX = -tir.Sin;
        var perpY = tir.Cos;
        for (var x = 0f; x <= longueur; x++)
        {
            var cx = tir.X + tir.Cos * x;
            var cy = tir.Y + tir.Sin * x;
            // Two strands half a turn apart wind around the beam and scroll with time. The back
            // half is drawn only where it shows past the 4 px core (offset over 2.2 px), which
            // gives the helix its depth.
            var phase = x * 0.34f - recul * 0.05f;
            for (var brin = 0; brin < 2; brin++)
            {
                var signal = phase + brin * MathF.PI;
                var deplacement = MathF.Sin(signal) * 4.6f;
                var devant = MathF.Cos(signal) > 0;
                if (devant || MathF.Abs(deplacement) > 2.2f)
                {
                    Rect(MathF.Round(cx + perpX * deplacement), MathF.Round(cy + perpY * deplacement), 1, 1,
                        Avec(devant ? brin == 0 ? Violet : JauneSpirale : VioletSombre));
                }
            }
        }

        // A muzzle flash at the hand during the first 120 ms, shrinking from radius 6 to 3.
        if (recul < 120)
        {
            var force = 3f + (1f - recul / 120f) * 3f;
            Disc(tir.X, tir.Y, force + 1, Avec(VioletSombre));
            Disc(tir.X, tir.Y, force, Avec(JauneSpirale));
            Disc(tir.X, tir.Y, force * 0.5f, Avec(CoeurSpirale));
        }

        // Une petite tête au bout du rayon.
        var avantX = tir.X + tir.Cos * longueur;
        var avantY = tir.Y + tir.Sin * longueur;
        Disc(avantX, avantY, 2.5f, Avec(Violet));
        Disc(avantX, avantY, 1.4f, Avec(CoeurSpirale));
    }

    private static void DessinerLEtoile(Eclair eclair, long maintenant)
    {
        var recul = maintenant - eclair.Depart;
        if (recul < 0)
        {
            return;
        }

        // Rays grow over 110 ms, hold until 260 ms, then fade to nothing at 780 ms. Halfway
        // through the fade, at 520 ms, fondu is 0.5. Nettoyer drops the star at 900 ms.
        var trace = Math.Min(1f, recul / 110f);
        var fondu = Math.Max(0f, 1f - Math.Max(0, recul - 260) / 520f);
        if (fondu <= 0)
        {
            return;
        }

        foreach (var branche in Enumerable.Range(0, Ecoute))
        {
            // Twelve rays with jittered angles. Even rays are full length and 6 px wide at the
            // base, odd rays 65% long and 4 px wide. Y is squashed by 0.45 so the star lies flat
            // on the ground.
            var angle = branche / 12f * MathF.PI * 2 + (Rand(branche, 5) - 0.5f) * 0.25f;
            var rayon = eclair.Rayon * (branche % 2 == 0 ? 1 : 0.65f) * (0.85f + Rand(5, branche) * 0.15f) * trace;
            var largeur = branche % 2 == 0 ? 6f : 4f;
            var pointeX = MathF.Cos(angle);
            var pointeY = MathF.Sin(angle) * 0.45f;
            var perpX = -MathF.Sin(angle);
            var perpY = MathF.Cos(angle) * 0.45f;
            var baseX = eclair.X + pointeX * 6;
            var baseY = eclair.Y + pointeY * 6;
            FillTriangle(baseX + perpX * largeur, baseY + perpY * largeur, eclair.X + pointeX * rayon,
                eclair.Y + pointeY * rayon, baseX - perpX * largeur, baseY - perpY * largeur, new Color((byte)(150 * fondu), 255, 248, 222));
            FillTriangle(baseX + perpX * largeur * 0.5f, baseY + perpY * largeur * 0.5f, eclair.X + pointeX * rayon * 0.6f,
                eclair.Y + pointeY * rayon * 0.6f, baseX - perpX * largeur * 0.5f, baseY - perpY * largeur * 0.5f, new Color((byte)(210 * fondu), 255, 255, 255));
            Rect(MathF.Round(eclair.X + pointeX * rayon), MathF.Round(eclair.Y + pointeY * rayon), 1, 1,
                new Color((byte)(200 * fondu), OrPale.R, OrPale.G, OrPale.B));
        }
    }

    /// <summary>
    /// Spawns sparks once for each faded disc flagged Arrete and clears the flag. RemoveAll then
    /// drops that disc in the same pass. Beams spawn their sparks at 60 ms, when they reach full
    /// length.
    /// </summary>
    private static void Nettoyer(long maintenant)
    {
        foreach (var disque in Disques)
        {
            if (OuEstLeDisque(disque, maintenant).Force <= 0 && disque.Arrete)
            {
                disque.Arrete = false;
                Etincelles.Add((disque.X + disque.Cos * disque.Longueur, disque.Y + disque.Sin * disque.Longueur, disque.Cos, disque.Sin, maintenant));
            }
        }

        Disques.RemoveAll(disque => OuEstLeDisque(disque, maintenant).Force <= 0 && !disque.Arrete);
        foreach (var tir in Tirs.Where(t => t.Arrete && maintenant - t.Depart >= 60L))
        {
            tir.Arrete = false;
            Etincelles.Add((tir.X + tir.Cos * tir.Longueur, tir.Y + tir.Sin * tir.Longueur, tir.Cos, tir.Sin, maintenant));
        }

        // Beams, stars and sparks are kept a little past their last drawn moment: 260, 900 and 320
        // ms.
        Tirs.RemoveAll(tir => maintenant - tir.Depart > Reglages.MakankoTenueMs + 260);
        Eclairs.RemoveAll(eclair => maintenant - eclair.Depart > 900);
        Etincelles.RemoveAll(etincelle => maintenant - etincelle.Debut > 320);
        // Keys are copied with ToList before removal, since a Dictionary cannot be changed while
        // it is being enumerated.
        foreach (var identifiant in Aveugles.Where(a => a.Value <= maintenant).Select(a => a.Key).ToList())
        {
            Aveugles.Remove(identifiant);
        }

        // Poses are dropped 400 ms after their Fin.
        foreach (var identifiant in Poses.Where(p => p.Value.Fin + 400 <= maintenant).Select(p => p.Key).ToList())
        {
            Poses.Remove(identifiant);
        }

        // Déconnexions et évictions: on coupe le son d'un maître disparu au lieu de le poursuivre jusqu'à timeout.
        foreach (var identifiant in Charges.Keys.Where(id => !Globals.Entities.TryGetValue(id, out var entity) || entity == null || entity.IsDisposed).ToList())
        {
            Lacher(identifiant);
        }
    }

    /// <summary>
    /// Stretches the white pixel over the rectangle, tinted by the colour. Zero-size or fully
    /// transparent rectangles are skipped.
    /// </summary>
    private static void Rect(float x, float y, float width, float height, Color color)
    {
        if (width <= 0 || height <= 0 || color.A == 0 || Graphics.Renderer?.WhitePixel is not { } pixel)
        {
            return;
        }

        Graphics.DrawGameTexture(pixel, new FloatRect(0, 0, 1, 1), new FloatRect(x, y, width, height), color);
    }

    private static void RotatedRect(float cx, float cy, float width, float height, float degrees, Color color)
    {
        // Same guards as Rect.
        if (width <= 0 || height <= 0 || color.A == 0 || Graphics.Renderer?.WhitePixel is not { } pixel)
        {
            return;
        }

        // Le moteur pivote autour de (destination.x + width/2, destination.y + height/2).
        Graphics.DrawGameTexture(pixel, new FloatRect(0, 0, 1, 1),
            new FloatRect(cx - width / 2f, cy - height / 2f, width, height), color, null, GameBlendModes.None, null, degrees);
    }

    private static void Ellipse(float cx, float cy, float rx, float ry, Color color)
    {
        // Fills one row per dy from −ceil(ry) to ceil(ry). Each row has a half-width of
        // floor(rx·√(1 − dy²/ry²) + 0.35), so its width is always odd and centred. With rx = 2 and
        // ry = 1, the rows are 1, 5 and 1 px wide. The 0.01 floor keeps a zero ry from dividing by
        // zero.
        var extension = (int)MathF.Ceiling(ry);
        for (var dy = -extension; dy <= extension; dy++)
        {
            var largeur = 1 - dy * dy / MathF.Max(0.01f, ry * ry);
            if (largeur < 0)
            {
                continue;
            }

            var moitié = MathF.Floor(rx * MathF.Sqrt(largeur) + 0.35f);
            Rect(MathF.Round(cx) - moitié, MathF.Round(cy) + dy, moitié * 2 + 1, 1, color);
        }
    }

    private static void Disc(float cx, float cy, float radius, Color color) => Ellipse(cx, cy, radius, radius, color);

    private static void Trait(float x0, float y0, float x1, float y1, Color color)
    {
        // Steps along the longer axis, one pixel per unit, and draws both endpoints. The minimum
        // of one step covers zero-length segments.
        var etapes = Math.Max(1, (int)MathF.Ceiling(MathF.Max(MathF.Abs(x1 - x0), MathF.Abs(y1 - y0))));
        for (var etape = 0; etape <= etapes; etape++)
        {
            Rect(MathF.Round(x0 + (x1 - x0) * etape / etapes), MathF.Round(y0 + (y1 - y0) * etape / etapes), 1, 1, color);
        }
    }

    /// <summary>Le moteur client ne dessine pas de polygone; ce petit rasterizer garde quand même des formes non rectangulaires.</summary>
    private static void FillTriangle(float ax, float ay, float bx, float by, float cx, float cy, Color color)
    {
        // Samples each row at its pixel centre (y + 0.5), takes the leftmost and rightmost edge
        // crossings, and fills between them at least 1 px wide.
        var yMin = (int)MathF.Floor(MathF.Min(ay, MathF.Min(by, cy)));
        var yMax = (int)MathF.Ceiling(MathF.Max(ay, MathF.Max(by, cy)));
        for (var y = yMin; y <= yMax; y++)
        {
            var scanline = y + 0.5f;
            var gauche = float.MaxValue;
            var droite = float.MinValue;
            Croiser(ax, ay, bx, by, scanline, ref gauche, ref droite);
            Croiser(bx, by, cx, cy, scanline, ref gauche, ref droite);
            Croiser(cx, cy, ax, ay, scanline, ref gauche, ref droite);
            if (droite >= gauche)
            {
                var départ = MathF.Round(gauche);
                Rect(départ, y, MathF.Max(1, MathF.Round(droite) - départ), 1, color);
            }
        }
    }

    private static void Croiser(float ax, float ay, float bx, float by, float y, ref float gauche, ref float droite)
    {
        // An edge counts when the row lies within [lower y, upper y). Horizontal edges never
        // match, which keeps the division below from hitting zero.
        if ((ay <= y && by > y) || (by <= y && ay > y))
        {
            var x = ax + (y - ay) * (bx - ax) / (by - ay);
            gauche = MathF.Min(gauche, x);
            droite = MathF.Max(droite, x);
        }
    }

    /// <summary>
    /// Mixes two integers into a deterministic 32-bit value. The same pair always gives the same
    /// result, so effects keyed on a time bucket stay still within it.
    /// </summary>
    private static uint Hache(int a, int b)
    {
        var valeur = (uint)(a * 374761393 + b * 668265263);
        valeur = (valeur ^ (valeur >> 13)) * 1274126177u;

        return valeur ^ (valeur >> 16);
    }

    /// <summary>
    /// Maps the hash into [0, 0.9999] in steps of 0.0001.
    /// </summary>
    private static float Rand(int a, int b) => Hache(a, b) % 10000u / 10000f;
}
