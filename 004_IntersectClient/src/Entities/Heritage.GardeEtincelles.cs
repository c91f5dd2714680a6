/*
 * Holds the shared static data for Garde's sparks and related effects. Tons groups four colours
 * into a palette, and Lot groups one spawn-parameter set; both come as readonly presets. The
 * mutable collections and the random source are static, so every caller shares them and they live
 * as long as the process.
 */
using System;
using System.Collections.Generic;

using Intersect.Client.Framework.GenericClasses;

using Color = Intersect.Color;

namespace Intersect.Client.Entities;

internal static partial class Heritage
{
    internal static partial class Garde
    {
        /// <summary>
        /// Each palette sets four colours by position. DuCoup and DeLaBoule share Brun as their
        /// Cerne, DuRayon uses Nuit, and DeLaBrisee has its own last colour.
        /// </summary>
        internal readonly record struct Tons(Color Tete, Color Milieu, Color Queue, Color Cerne);

        /// <summary>
        /// Brun and Nuit are declared once because more than one palette reuses them; Nuit also
        /// backs CerneDeLEclair.
        /// </summary>
        private static readonly Color Brun = new(255, 0x4A, 0x1C, 0x06);
        private static readonly Color Nuit = new(255, 0x0A, 0x1F, 0x66);

        internal static readonly Tons DuCoup =
            new(new Color(255, 255, 255, 255), new Color(255, 0xFF, 0xF3, 0xB0),
                new Color(255, 0xF8, 0xD8, 0x48), Brun);

        internal static readonly Tons DeLaBoule =
            new(new Color(255, 0xF8, 0xF8, 0x48), new Color(255, 0xF8, 0xD0, 0x00),
                new Color(255, 0xF8, 0xB0, 0x28), Brun);

        internal static readonly Tons DuRayon =
            new(new Color(255, 255, 255, 255), new Color(255, 0xCF, 0xF4, 0xFF),
                new Color(255, 0x6C, 0xCB, 0xFF), Nuit);

        internal static readonly Tons DeLaBrisee =
            new(new Color(255, 0xFF, 0xE2, 0xB8), new Color(255, 0xFF, 0x8A, 0x1F),
                new Color(255, 0xE8, 0x40, 0x1C), new Color(255, 0x3A, 0x08, 0x04));

        internal static readonly Color BlancDeLEclair = new(255, 0xFF, 0xFF, 0xFF);
        internal static readonly Color CerneDeLEclair = Nuit;

        /// <summary>
        /// Each Lot gives bounds in Min/Max pairs for length, speed and angle, plus a lifetime in
        /// milliseconds and a count.
        /// </summary>
        internal readonly record struct Lot(
            float LongMin, float LongMax, float VitMin, float VitMax, int VieMs,
            float AngleMin, float AngleMax, int Nombre);

        /// <summary>
        /// DuJet has the smallest count (2) and the narrowest angle span (0.60 to 1.30). DeBrisee
        /// has the fastest speeds (55 to 115) and the longest life (200 ms).
        /// </summary>
        internal static readonly Lot DuLeger = new(5f, 9f, 30f, 80f, 140, 0.50f, 1.75f, 5);
        internal static readonly Lot DuLourd = new(7f, 12f, 40f, 95f, 170, 0.50f, 1.75f, 7);
        internal static readonly Lot DeBoule = new(6f, 11f, 35f, 90f, 170, 0.50f, 1.75f, 7);
        internal static readonly Lot DeBrisee = new(7f, 12f, 55f, 115f, 200, 0.30f, 1.70f, 7);
        internal static readonly Lot DuJet = new(6f, 12f, 45f, 100f, 140, 0.60f, 1.30f, 2);

        /// <summary>
        /// Etincelle is a mutable struct, so reading an element of Etincelles returns a copy.
        /// Changing a spark means writing the modified copy back into the list.
        /// </summary>
        internal struct Etincelle
        {
            internal float X, Y, Angle, Longueur, Vitesse;
            internal int VieMs;
            internal float K1, K2;
            internal long Depart;
            internal Tons Tons;
        }

        private static readonly List<Etincelle> Etincelles = new();

        private readonly record struct Eclair(
            (float, float)[] Points, long Depart);

        private static readonly List<Eclair> Eclairs = new();

        /// <summary>
        /// Jet is a class, unlike Etincelle, so an entry taken from Jets can be changed in place
        /// without being stored again.
        /// </summary>
        private sealed class Jet
        {
            internal Guid Corps;
            internal Guid Attaquant;
            internal long Fin;
            internal long Prochain;
            internal int Cote;
            internal Intersect.Client.Core.Sounds.MapSound Son;
            internal float Volume;
        }

        private static readonly List<Jet> Jets = new();
        /// <summary>
        /// The dictionary keeps one entry per Guid. Storing under an existing key replaces that
        /// entry's Tons and Depart.
        /// </summary>
        private static readonly Dictionary<Guid, (Tons Tons, long Depart)> BoulesNotees = new();

        /// <summary>
        /// The list, unlike the dictionary above, can hold the same target and attacker pair more
        /// than once.
        /// </summary>
        private static readonly List<(Guid Cible, Guid Attaquant, long Ecoule)> BoulesAttendues = new();

        // Le sens du titubement sur chaque entité, avec son début et sa fin.
        private static readonly Dictionary<Guid, (float Sens, long Depart, long Fin)>
            Titubes = new();

        private static readonly Random Hasard = new();

        private static readonly FloatRect UnPixel = new(0, 0, 1, 1);

        /// <summary>
        /// Tampon is static and reused, so its contents carry over between uses until it is
        /// cleared.
        /// </summary>
        private static readonly List<(int Corde, int Depart, float Coup)> Tampon = new();
    }
}
