using Intersect.Client.Core;
using Intersect.Client.General;
using Intersect.Framework.Core.Entities;

namespace Intersect.Client.Entities;

internal static partial class Heritage
{
    internal static partial class Decor
    {

        /// <summary>
        /// Le coup qu'attend le réglage.
        /// </summary>
        internal readonly partial record struct LigneDeChoc
        {
            public Color[] Tons
            { get; init; }

            public Int32 ArretMs
            { get; init; }

            public Single SecoussePx
            { get; init; }

            public ApresLeChoc Apres
            { get; init; }

            public Int32 Gravats
            { get; init; }

            /// <summary>
            /// Output order is strip, scale, sparks, tones, stop time, shake, after-effect, rubble.
            /// Positional deconstruction depends on this order.
            /// </summary>
            public void Deconstruct(
                out String bande,
                out Single echelle,
                out Int32 eclats,
                out Color[] tons,
                out Int32 arretMs,
                out Single secoussePx,
                out ApresLeChoc apres,
                out Int32 gravats)
            {
                bande = Bande;
                echelle = Echelle;
                eclats = Eclats;
                tons = Tons;
                arretMs = ArretMs;
                secoussePx = SecoussePx;
                apres = Apres;
                gravats = Gravats;
            }
        }
        /// <summary>
        /// Le coup qui tombe sur un corps.
        /// </summary>
        internal readonly record struct ChocDu(
            Entity Entite,
            Dash? Glissade,
            long NoteA,
            MatiereDArret Matiere,
            float SensX,
            float SensY,
            long Valeur,
            Guid AuteurId)
        {
            /// <summary>
            /// La fin de la glissade, ou la note du choc.
            /// </summary>
            internal long Heure => Glissade?.EndsAt ?? NoteA;

            /// <summary>
            /// Le corps reçoit le coup gelé.
            /// </summary>
            internal Boolean Gele => Glissade != null || Matiere != MatiereDArret.Fer;
        }
        private sealed class Suite
        {
            public GenreDeSuite Genre;

            /// <summary>
            /// L'heure du début de la suite.
            /// </summary>
            public long Debut;

            public int PasMs;

            /// <summary>
            /// Le nombre de lots à sortir.
            /// </summary>
            public int Lots;

            /// <summary>
            /// Le nombre de lots déjà faits.
            /// </summary>
            public int Faits;

            public int ParLot;

            public int EnPlus;

            public float X;

            public float Y;

            public float SolY;
            public int ResteMs;
        }

        /// <summary>
        /// Les sons que joue un choc selon la matière heurtée.
        /// </summary>
        internal static class Son
        {
            /// <summary>
            /// La distance à laquelle la voix s'entend.
            /// </summary>
            private const int DistanceDEcoute = 12;

            /// <summary>
            /// File names played for wood. Fichier picks one by the random draw.
            /// </summary>
            private static readonly string[] Arbre =
            {
                "heritage_arbre_1.wav",
                "heritage_arbre_2.wav",
            };
            private static readonly string[] Rocher =
            {
                "heritage_rocher_1.wav",
                "heritage_rocher_2.wav",
            };
            private static readonly string[] Falaise = { "heritage_falaise_1.wav" };
            /// <summary>
            /// Materials with no sound map here, so Fichier returns null and nothing plays.
            /// </summary>
            private static readonly string[] Aucun = Array.Empty<string>();
            private static readonly Random Hasard = new Random();

            /// <summary>
            /// Le plus grand nombre de voix.
            /// </summary>
            internal const int VoixMax = 6;

            /// <summary>
            /// Les sons d'une matière.
            /// </summary>
            internal static IReadOnlyList<string> Fichiers(MatiereDArret matiere) => matiere switch
            {
                MatiereDArret.Bois => Arbre,
                MatiereDArret.Pierre => Rocher,
                MatiereDArret.Roche => Falaise,
                _ => Aucun,
            };

            /// <summary>
            /// Le son que le tirage désigne, ou rien.
            /// </summary>
            internal static string? Fichier(MatiereDArret matiere, double tirage)
            {
                // The draw is clamped to [0, 1] and then to the last index. With 2 files, 0.6
                // gives index 1, and 1.0 gives 2, which is clamped to 1.
                var voix = Fichiers(matiere);
                return voix.Count == 0
                    ? null
                    : voix[Math.Clamp((int)(Math.Clamp(tirage, 0d, 1d) * voix.Count), 0, voix.Count - 1)];
            }

            /// <summary>
            /// À combien de voix jouer, selon le réglage.
            /// </summary>
            internal static int Voix() => Math.Clamp(
                Options.Instance.Combat.Heritage.DecorVu.SonVoix,
                0,
                VoixMax
            );

            /// <summary>
            /// Joue le son de <paramref name="matiere"/> à la place du corps <paramref name="autour"/>,
            /// autant de fois que le réglage compte de voix. Rend le nombre de sons lancés.
            /// </summary>
            internal static int Jouer(Entity autour, MatiereDArret matiere)
            {
                // Zero voices or a silent material plays nothing and returns 0.
                var voix = Voix();
                // One file is drawn for all voices, so every voice plays the same sound.
                if (voix == 0 || Fichier(matiere, Hasard.NextDouble()) is not { } fichier)
                {
                    return 0;
                }

                var jouees = 0;
                for (var i = 0; i < voix; i++)
                {
                    // Voices that fail to start are not counted.
                    if (Audio.AddMapSound(fichier, autour.X, autour.Y, autour.MapId, false, 0, DistanceDEcoute, autour) == null)
                    {
                        continue;
                    }

                    jouees++;
                }

                return jouees;
            }
        }
        /// <summary>
        /// Stored as a byte. New values must stay within 0 to 255.
        /// </summary>
        internal enum ApresLeChoc : byte
        {
            Rien,
            Cime,
            GravatsAuPied,
            GravatsQuiTombent,
        }
        private enum GenreDeSuite : byte
        {
            Feuilles,
            Gravats,
        }
    }
}
