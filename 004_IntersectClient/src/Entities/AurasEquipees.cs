using Intersect.Client.Core;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Framework.Core;

namespace Intersect.Client.Entities;

/// <summary>
/// Les effets continus que la tenue porte : les rochers qui montent sous les pieds et les boules
/// de ki qui tournent. Les rochers n’accompagnent jamais le vol.
/// </summary>
public static class AurasEquipees
{
    // --- Les rochers : une lévitation minérale légère ---------------------------------------------
    private const string PaperdollRoches = "aura_roches";
    private const string AtlasRoches = "aura_roches.png";
    private const float CycleRoches = 3200f;
    private const int NombreDeRoches = 12;

    // --- Les boules de ki : un halo qui tourne ---------------------------------------------------
    private const string PaperdollBoulesDeKi = "aura_boules_ki";
    private const string AtlasBoulesDeKi = "aura_boules_ki.png";
    private const float TourBoulesDeKi = 1600f;
    private static readonly (float hauteur, float profondeur)[] OrbitesKi =
    [
        (-5f, 3f),
        (3f, -2.5f),
        (-1f, 0.5f),
    ];

    /// <summary>Ce qui passe sous le modèle — le sol où la matière grandit.</summary>
    public static void DrawBehind(Entity entity, FloatRect corps, Color couleur)
    {
        Roches(entity, corps, couleur, false);
        BoulesDeKi(entity, corps, couleur, false);
    }

    public static void DrawFront(Entity entity, FloatRect corps, Color couleur)
    {
        Roches(entity, corps, couleur, true);
        BoulesDeKi(entity, corps, couleur, true);
    }

    // On dessine à la même échelle que les boules de cristal.
    private static float Echelle => BoulesDeCristal.EchelleDuDessin;

    private static void Poser(IGameTexture atlas, FloatRect source, float x, float y, Color couleur)
    {
        var facteur = Echelle;
        // Sprites are drawn at half their atlas size, so a 16-pixel cell covers 8 units.
        var largeur = source.Width / 2f;
        var hauteur = source.Height / 2f;
        // Le centre est arrondi sur le même réseau que tout le reste.
        var cx = MathF.Round((x * facteur)) / facteur;
        // Rounding x*facteur and dividing back snaps the centre to a 1/facteur grid, so at scale 2
        // a centre of 10.3 becomes 10.5.
        var cy = MathF.Round((y * facteur)) / facteur;
        BoulesDeCristal.Tracer(
            atlas,
            source,
            new FloatRect(cx - largeur / 2, cy - hauteur / 2, largeur, hauteur),
            couleur
        );
    }

    /// <summary>
    /// Only alpha is clamped to 0..1; lumiere scales R, G and B directly and is kept at or below 1
    /// by its callers here.
    /// </summary>
    private static Color Teinte(Color couleur, float alpha, float lumiere = 1f) =>
        new((int) (couleur.A * Math.Clamp(alpha, 0f, 1f)), (int) (couleur.R * lumiere), (int) (couleur.G * lumiere), (int) (couleur.B * lumiere));

    /// <summary>Pseudo-aléatoire déterministe : une même bille revient toujours au même endroit.</summary>
    private static float Hasard(int n)
    {
        // Taking the fractional part of a scaled sine gives a value in [0, 1) that depends only on
        // n, so the same seed always gives the same result.
        var v = MathF.Sin(n * 12.9898f + 78.233f) * 43758.5453f;
        return v - MathF.Floor(v);
    }

    // ---- Les rochers ----------------------------------------------------------------------------

    private static void Roches(Entity entity, FloatRect corps, Color couleur, bool devant)
    {
        if (corps.Width <= 0 || couleur.A == 0 || Flight.IsAirborne(entity) || !BoulesDeCristal.Porte(entity, PaperdollRoches))
        {
            return;
        }

        var atlas = Globals.ContentManager?.GetTexture(TextureType.Misc, AtlasRoches);
        if (atlas == null)
        {
            return;
        }

        var cx = corps.X + corps.Width / 2f;
        // This puts the anchor one 48th of the body height above the bottom edge, so 46 of 48 rows
        // down.
        var pieds = corps.Y + corps.Height * 46f / 48f; // l’ancre est à 48 de haut, un point en bas de son bloc de base

        // The masked hash ranges over 0..65535, so dividing by the 3200 ms cycle shifts each
        // entity by up to about 20.5 cycles and neighbours do not pulse in step.
        var decalage = (entity.Id.GetHashCode() & 0xFFFF) / CycleRoches;
        var temps = Timing.Global.Milliseconds / CycleRoches + decalage;

        for (var i = 0; i < NombreDeRoches; i++)
        {
            // Each rock starts one twelfth of a cycle after the previous one, so there are always
            // rocks at every stage of rising.
            var cycle = temps + i / (float) NombreDeRoches;
            var tour = (int) MathF.Floor(cycle);
            // The integer part counts completed cycles and seeds the rock's new position; vie
            // stays in [0, 1) and drives the rise and the fades.
            var vie = cycle - tour;
            // La graine combine le rocher et son tour : d’un tour à l’autre la position repart à neuf,
            // comme un rocher nouveau qui surgit. L’angle d’or espace les rochers uniformément.
            var angle = i * 2.39996f + tour * 1.7f + Hasard(i + tour * 31) * 0.8f;
            var profondeur = MathF.Sin(angle);

            // L’ombre au sol ne se dessine qu’une fois, au passage de derrière.
            if (!devant)
            {
                // The shadow is drawn before the depth test so every rock gets one, even rocks
                // whose body appears in the front pass.
                SolDeRoche(atlas, i, tour, vie, cx, pieds, angle, couleur);
            }

            // A positive sine puts the rock in front of the body. Each rock is drawn in exactly
            // one of the two passes, so none is drawn twice.
            if ((profondeur > 0) != devant)
            {
                continue;
            }

            // Chaque rocher a son propre rayon.
            var rayon = 10f + 5f * Hasard(i * 7 + tour);
            var baseX = cx + rayon * MathF.Cos(angle);
            var baseY = pieds + 3.8f * profondeur;

            // Il s’élève lentement, puis s’évanouit à la fin de son tour.
            var mouvement = 1f - MathF.Pow(1f - vie, 2.2f);
            var x = baseX + 1.8f * MathF.Sin((vie * 4f) + i);
            var y = baseY - 34f * mouvement;
            // Des fondus à l’entrée et à la sortie : personne ne surprend le moment où un bloc apparaît.
            var apparition = MathF.Min(1f, vie / 0.08f) * MathF.Min(1f, (1f - vie) / 0.28f);
            var rangee = i % 2;
            // Le rocher tourne lentement ; son orientation est découpée en huit angles.
            var tourne = vie * 2.2f * (i % 2 == 0 ? 1f : -1f) + i;
            // The double modulo keeps negative rotations in 0..7. For example, tourne = -0.5
            // floors to -1, and (-1 % 8 + 8) % 8 = 7.
            var angleX = (((int) MathF.Floor(tourne / (MathF.PI / 4f)) % 8) + 8) % 8;

            // The row is picked from parity and i % 3, giving six 16-pixel rows of rock variants.
            // Shadows use row 96, just below them.
            var paquet = i % 3;
            Poser(
                atlas,
                new FloatRect(angleX * 16, (rangee * 3 + paquet) * 16, 16, 16),
                x,
                y,
                Teinte(couleur, apparition)
            );
        }
    }

    /// <summary>L’ombre au sol de chaque pierre qui s’élève.</summary>
    private static void SolDeRoche(IGameTexture atlas, int i, int tour, float vie, float piedsX, float piedsY, float angle, Color couleur)
    {
        // The radius uses the same seed as in Roches, so the shadow sits exactly under its rock.
        var rayon = 10f + 5f * Hasard(i * 7 + tour);
        var x = piedsX + rayon * MathF.Cos(angle);
        var y = piedsY + 3.8f * MathF.Sin(angle);
        // Pas du tout opaque : l’ombre se voit sous le perso, et le rocher doit primer dessus.
        var apparition = MathF.Min(1f, vie / 0.08f) * MathF.Min(1f, (1f - vie) / 0.28f) * (1f - vie) * 0.9f;
        Poser(atlas, new FloatRect((i % 3) * 16, 96, 16, 16), x, y, Teinte(couleur, apparition));

        // The dust burst only appears during the first 16% of the cycle, while the rock breaks the
        // ground.
        if (vie >= 0.16f)
        {
            return;
        }

        // Au début de son tour, le rocher jaillit dans un éclat de poussière qui se dissipe.
        var progression = vie / 0.16f;
        // Four puffs are spaced about a quarter turn apart, and each one spreads outward and fades
        // as progression goes from 0 to 1.
        for (var petale = 0; petale < 4; petale++)
        {
            var direction = petale * 1.57f + i;
            Poser(
                atlas,
                new FloatRect(48, 96, 16, 16),
                x + MathF.Cos(direction) * (1f + 3.5f * progression),
                y + MathF.Sin(direction) * 0.9f * progression - 1.2f * progression,
                Teinte(couleur, 0.67f * (1f - progression))
            );
        }
    }

    // ---- Les boules de ki -----------------------------------------------------------------------

    private static void BoulesDeKi(Entity entity, FloatRect corps, Color couleur, bool devant)
    {
        if (corps.Width <= 0 || couleur.A == 0 || !BoulesDeCristal.Porte(entity, PaperdollBoulesDeKi))
        {
            return;
        }

        var atlas = Globals.ContentManager?.GetTexture(TextureType.Misc, AtlasBoulesDeKi);
        if (atlas == null)
        {
            return;
        }

        var cx = corps.X + corps.Width / 2f;
        var ventre = corps.Y + corps.Height * 0.6f;
        // The offset is added in milliseconds here, so it is at most about 41 turns of 1600 ms.
        var temps = (Timing.Global.Milliseconds + (entity.Id.GetHashCode() & 0xFFFF)) / TourBoulesDeKi;

        for (var i = 0; i < OrbitesKi.Length; i++)
        {
            // The trail is walked from the oldest ghost (5) down to the ball itself (0), so the
            // ball is drawn on top of its trail.
            for (var cycle = 5; cycle >= 0; cycle--)
            {
                // Les orbites sont décalées d’un tiers de tour les unes des autres.
                var angle = MathF.PI * 2f * (temps + (i / 3f)) - cycle * 0.11f;
                // The ball and its trail are split by depth separately, so a trail crossing the
                // body can be drawn partly behind and partly in front.
                var position = MathF.Sin(angle);
                if ((position > 0) != devant)
                {
                    continue;
                }

                var x = cx + 13f * MathF.Cos(angle);
                var y = ventre + OrbitesKi[i].hauteur + 4f * position + OrbitesKi[i].profondeur * MathF.Cos(angle);
                // Devant le corps, la boule est en pleine lumière ; derrière, elle s’éteint un peu.
                var profondeur = (position + 1f) / 2f;
                var lumiere = 0.7f + 0.3f * profondeur;

                // Trail ghosts use 12-pixel cells at y 36. Their alpha falls from about 0.36 for
                // cycle 1 to about 0.07 for cycle 5, times lumiere.
                if (cycle > 0)
                {
                    Poser(
                        atlas,
                        new FloatRect((cycle - 1) * 12, 36, 12, 12),
                        x,
                        y,
                        Teinte(couleur, 0.43f * (1f - cycle / 6f) * lumiere, lumiere)
                    );
                    continue;
                }

                // The frame follows depth: position 0 gives profondeur 0.5, so frame 2. Full front
                // gives 4, which is clamped to 3.
                var image = Math.Clamp((int) (profondeur * 4), 0, 3);
                Poser(atlas, new FloatRect(image * 36, 0, 36, 36), x, y, Teinte(couleur, 1f, lumiere));
            }
        }
    }
}
