/*
 * Draws a boss awakening effect out of single white-pixel dots instead of sprites, in a ground
 * pass (DrawGround) and an air pass (DrawAir). Both passes scan the same filtered entity list from
 * Pnjs. An entity counts as a crystal when its translated name starts with "Cristal", and as the
 * colossus when that name equals BossMondial.Nom. Both passes run only while BossMondial.Etat is
 * 2, and every animation is keyed on Timing.Global.Milliseconds. The first exception in either
 * pass sets the shared static _broken flag, which silences both passes for the rest of the
 * process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Intersect.Client.Core;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Maps;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.Boss;
using Intersect.Core;
using Intersect.Framework.Core;
using Intersect.Enums;
using Microsoft.Extensions.Logging;

namespace Intersect.Client.Entities;

/// <summary>
/// Le Boss Mondial à son réveil, dessiné sans sprite : l'éclat au pied des cristaux, les rubans qui
/// les relient au colosse, les cristaux eux-mêmes, puis le halo et les anneaux du colosse selon les
/// cristaux rassemblés et sa phase. Au premier dessin qui échoue, tout s'arrête.
/// </summary>
public static class BossWorld
{
    /// <summary>
    /// Only Fail sets this flag and nothing here clears it, so once it is true both draw methods
    /// return at once on every later frame.
    /// </summary>
    private static bool _broken;

    /// <summary>
    /// The filter is lazy and re-evaluated on each enumeration, so every call walks
    /// Globals.Entities again and sees entities added or hidden since the last frame.
    /// </summary>
    private static IEnumerable<Entity> Pnjs()
    {
        foreach (var entity in Globals.Entities.Values)
        {
            if (entity != null && !entity.IsHidden && entity.Type == EntityType.GlobalEntity && entity is not Critter && entity is not Resource)
            {
                yield return entity;
            }
        }
    }

    /// <summary>
    /// Returns the first case-insensitive name match in Pnjs order, or null when none matches; an
    /// overload with the same name draws the colossus.
    /// </summary>
    private static Entity? Colosse(string nom)
    {
        foreach (var entity in Pnjs())
        {
            if (string.Equals(NomFr(entity), nom, StringComparison.OrdinalIgnoreCase))
            {
                return entity;
            }
        }

        return null;
    }

    /// <summary>
    /// The crystal test uses the translated name, not the raw entity name, and ignores case.
    /// </summary>
    private static bool EstCristal(Entity entity) => NomFr(entity).StartsWith("Cristal", StringComparison.OrdinalIgnoreCase);

    private static string NomFr(Entity entity) => Localization.Traduction.NomSource(entity.Id, entity.Name);

    /// <summary>L'éclat au pied des cristaux et les rubans qui les relient au colosse.</summary>
    public static void DrawGround()
    {
        if (_broken || BossMondial.Etat != 2)
        {
            return;
        }

        try
        {
            var now = Timing.Global.Milliseconds;
            var colosse = Colosse(BossMondial.Nom);
            foreach (var entity in Pnjs())
            {
                if (!EstCristal(entity))
                {
                    continue;
                }

                var pied = entity.Origin;

                // L'éclat au pied du cristal.
                var pouls = 0.5f + 0.5f * MathF.Sin(now / 320f + pied.X);
                // Ten dots spaced 36° apart form the ring. The radius breathes between 13 and 16
                // px, and Y is squashed to 42% so the ring reads as a flat ellipse on the ground;
                // the −1 centres each 2×2 dot on its point.
                for (var i = 0; i < 10; i++)
                {
                    var angle = (i / 10f) * (MathF.PI * 2f);
                    var rayon = 13f + pouls * 3f;
                    Dot(
                        pied.X + MathF.Cos(angle) * rayon - 1,
                        pied.Y + MathF.Sin(angle) * rayon * 0.42f - 1,
                        2, 2,
                        new Color((int)(120 + 60 * pouls), 110, 210, 255),
                        GameBlendModes.None
                    );
                }

                // Le ruban ondulant, de la gemme au flanc du colosse.
                if (colosse is null)
                {
                    continue;
                }

                // The ribbon runs from 14 px above the crystal's base to 26 px above the colossus
                // origin.
                var gemme = new Vector2(pied.X, pied.Y - 14);
                var flanc = new Vector2(colosse.Origin.X, colosse.Origin.Y - 26);
                const int pas = 14;
                for (var k = 1; k <= pas; k++)
                {
                    // t runs from 1/15 to 14/15, so no dot is drawn on either endpoint. The
                    // Sin(t·π) envelope pins the wave near both ends and lets it reach its full
                    // ±3.5 px in the middle.
                    var t = k / (float)(pas + 1);
                    var ondulation = MathF.Sin(now / 90f + k * 1.5f + pied.X) * 3.5f * MathF.Sin(t * MathF.PI);
                    Dot(
                        gemme.X + (flanc.X - gemme.X) * t,
                        gemme.Y + (flanc.Y - gemme.Y) * t + ondulation,
                        2, 2,
                        new Color(150, 150, 225, 255),
                        GameBlendModes.None
                    );
                }
            }
        }
        catch (Exception exception)
        {
            // Any exception from drawing or lookups stops the whole effect for good instead of
            // failing again on every frame.
            Fail(exception);
        }
    }

    /// <summary>Les cristaux et le halo du colosse.</summary>
    public static void DrawAir()
    {
        if (_broken || BossMondial.Etat != 2)
        {
            return;
        }

        try
        {
            // Crystals and the colossus are drawn in one pass over Pnjs, so their draw order
            // follows the entity collection order.
            var now = Timing.Global.Milliseconds;

            foreach (var entity in Pnjs())
            {
                if (EstCristal(entity))
                {
                    Cristal(entity, now);
                }
                else if (string.Equals(NomFr(entity), BossMondial.Nom, StringComparison.OrdinalIgnoreCase))
                {
                    Colosse(entity, now);
                }
            }
        }
        catch (Exception exception)
        {
            Fail(exception);
        }
    }

    private static void Cristal(Entity entity, long now)
    {
        var pied = entity.Origin;
        // Same pulse formula as the ground ring, so a crystal's glow and its base ring beat
        // together.
        var pouls = 0.5f + 0.5f * MathF.Sin(now / 320f + pied.X);
        const int hauteur = 26;

        // Le cristal lui-même : une colonne plus claire en bas.
        for (var y = 0; y < hauteur; y++)
        {
            // Row 0 is the top, at pied.Y − 26. At y = 0 the half-width is 7 (a 14 px row); at y =
            // 25 it is about 1.23. The column therefore narrows and brightens toward its base, and
            // its rows are added onto the scene.
            var t = y / (float)hauteur;
            var largeur = MathF.Max(1f, (1f - t) * 6f + 1f);
            var luminosite = 0.55f + 0.45f * t;
            var couleur = new Color(
                235,
                (int)(60 + 180 * luminosite),
                (int)(140 + 105 * luminosite),
                255
            );

            Dot(pied.X - largeur, pied.Y - hauteur + y, largeur * 2, 1, couleur, GameBlendModes.Add);
        }

        // Le fil au cœur du cristal.
        Dot(pied.X - 1, pied.Y - hauteur, 2, hauteur, new Color((int)(70 + 60 * pouls), 225, 245, 255), GameBlendModes.None);

        // Les reflets qui tournent.
        for (var i = 0; i < 12; i++)
        {
            // Twelve glints orbit at one radian per 900 ms (a full turn in about 5.65 s), on an
            // ellipse centred 14.3 px above the base.
            var angle = (i / 12f) * (MathF.PI * 2f) + now / 900f;
            var rayon = 10f + pouls * 4f;
            Dot(
                pied.X + MathF.Cos(angle) * rayon,
                pied.Y - 14.3f + MathF.Sin(angle) * rayon * 0.6f,
                2, 2,
                new Color((int)(90 * pouls + 40), 130, 220, 255),
                GameBlendModes.None
            );
        }
    }

    private static void Colosse(Entity entity, long now)
    {
        // The halo is centred on the body rectangle at 55% of its height, with half-axes of at
        // least 40 and 28 px so small bodies still get a visible ring.
        var corps = entity.BodyWorldPos;
        var centreX = corps.X + corps.Width / 2f;
        var centreY = corps.Y + corps.Height * 0.55f;
        var demiLargeur = MathF.Max(40, corps.Width * 0.85f);
        var demiHauteur = MathF.Max(28, corps.Height * 0.62f);

        // Le réveil : la lumière bleue s'intensifie à mesure que les cristaux le rejoignent.
        if (BossMondial.Cristaux > 0)
        {
            // Math.Max(1, …) keeps a zero total from dividing by zero. Example: 1 crystal out of 8
            // gives 0.125, which is raised to 0.25, so the red channel is 30; all 8 gives 1 and
            // red 120.
            var intensite = Math.Clamp(
                BossMondial.Cristaux / (float)Math.Max(1, BossMondial.CristauxTotal),
                0.25f, 1f
            );

            for (var i = 0; i < 44; i++)
            {
                var angle = (i / 44f) * (MathF.PI * 2f);
                var tremble = MathF.Sin(now / 260f + i * 0.5f) * 2f;

                Dot(
                    centreX + MathF.Cos(angle) * (demiLargeur + tremble),
                    centreY + MathF.Sin(angle) * (demiHauteur + tremble),
                    2, 2,
                    new Color((int)(120 * intensite), 130, 215, 255),
                    GameBlendModes.None
                );
            }
        }

        // Un anneau par phase, trois au plus.
        var stade = Math.Clamp(BossMondial.Phase, 0, 3);

        for (var anneau = 0; anneau < stade; anneau++)
        {
            for (var i = 0; i < 16; i++)
            {
                // Each ring has 16 spokes and is turned 0.4 rad from the previous one. Each spoke
                // draws 4 trailing dots that start at 82% of the halo and spread outward by a
                // decalage between 1 and 11 px. The dots fade in red and blue along the trail, all
                // at alpha 60.
                var angle = (i / 16f) * (MathF.PI * 2f) + anneau * 0.4f;
                var decalage = 6f + 5f * MathF.Sin(now / 110f + i * 2.1f + anneau);
                for (var trace = 0; trace < 4; trace++)
                {
                    var transparence = 1f - trace / 4f;
                    Dot(
                        centreX + MathF.Cos(angle) * (demiLargeur * 0.82f + decalage * trace * 0.5f),
                        centreY + MathF.Sin(angle) * (demiHauteur * 0.82f + decalage * trace * 0.35f),
                        2, 2,
                        new Color((int)(120 * transparence), 255, 120 + (int)(90 * transparence), 60),
                        GameBlendModes.None
                    );
                }
            }
        }

    }

    private static void Dot(float x, float y, float width, float height, Color color, GameBlendModes mode = GameBlendModes.Add)
    {
        // Nothing is drawn for a fully transparent colour or when the renderer or its white pixel
        // is unavailable.
        if (color.A == 0 || Core.Graphics.Renderer?.WhitePixel is not { } white)
        {
            return;
        }

        // The 1×1 white source is stretched to the target size and tinted; the position is rounded
        // to whole pixels so the dots do not shimmer between pixels.
        Core.Graphics.DrawGameTexture(
            white,
            new FloatRect(0, 0, 1, 1),
            new FloatRect(MathF.Round(x), MathF.Round(y), width, height),
            color,
            null,
            mode
        );
    }

    private static void Fail(Exception exception)
    {
        // Setting the flag before logging means the error is logged once, since later calls return
        // before reaching any draw code.
        _broken = true;
        ApplicationContext.Context.Value?.Logger.LogError(exception, "Boss Mondial : dessin coupé");
    }
}
