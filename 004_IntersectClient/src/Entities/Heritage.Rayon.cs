using Intersect.Client.Core;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.General;
using Intersect.Framework.Core;
using Intersect.Framework.Core.Entities;

namespace Intersect.Client.Entities;

internal static partial class Heritage
{
    /// <summary>
    /// Le rayon vu de près : la couronne de la charge autour du tireur, et les corps que le rayon a poussés
    /// contre du dur, cloués là un moment (lézardes dans le mur, poussière, traces des talons).
    /// </summary>
    internal static partial class Rayon
    {
        /// <summary>Les couronnes de la charge, de fond et de devant, palier par palier.</summary>
        private static readonly (string Base, string Top)[] Couronnes =
        [
            (Bandes.ChargeFond, Bandes.ChargeDevant),
            (Bandes.ChargeFond2, Bandes.ChargeDevant2),
            (Bandes.ChargeFond3, Bandes.ChargeDevant3),
        ];

        private static readonly Color Nuit = new(255, 0x0A, 0x1F, 0x66);

        private static readonly Color Clou = new(255, 0xCF, 0xF4, 0xFF);

        private struct Charge
        {
            public Guid Tireur;

            public int Palier;

            /// <summary>Relue depuis le dernier battement ; une charge qui ne l'est plus s'éteint.</summary>
            public bool Vue;
        }

        /// <summary>Un corps que le rayon a poussé jusqu'à un arrêt.</summary>
        private struct Arret
        {
            public Guid Corps;

            public MatiereDArret Matiere;

            /// <summary>La fin de sa glissade : l'instant du choc.</summary>
            public long Fin;

            public bool Frappe;

            public long ProchainsGrains;
        }

        private static readonly Charge[] LesCharges = new Charge[ChargesMax];

        private static readonly Arret[] LesArrets = new Arret[ArretsMax];

        /// <summary>Les traces de talons laissées par les corps poussés, une par arrêt noté.</summary>
        internal static int Tirs => _tirs;

        internal static int Nombre => _charges + _arrets;

        /// <summary>
        /// Note la glissade d'un corps que le rayon pousse. Contre du dur, le corps y sera cloué à sa fin ; une
        /// glissade déjà notée pour ce corps est remplacée.
        /// </summary>
        internal static void NoterLaGlissade(Guid corps, MatiereDArret matiere, long fin, long maintenant)
        {
            if (corps == Guid.Empty || !Suivi)
            {
                return;
            }

            var i = LArretDe(corps);
            if (i < 0)
            {
                if (!HeritageRegles.EstDur(matiere))
                {
                    return;
                }

                if (_arrets == ArretsMax)
                {
                    Array.Copy(LesArrets, 1, LesArrets, 0, --_arrets);
                }

                i = _arrets++;
            }

            LesArrets[i] = new Arret { Corps = corps, Matiere = matiere, Fin = fin, ProchainsGrains = fin };
            if (!HeritageRegles.EstDur(matiere))
            {
                Retirer(i);
            }
        }

        /// <summary>Vrai tant que le corps reste cloué à l'arrêt, et que c'est le rayon du joueur qui l'y tient.</summary>
        internal static bool CloueParMoi(Guid cible)
        {
            var i = LArretDe(cible);
            if (i < 0 || Globals.Me is not { IsBeaming: true })
            {
                return false;
            }

            var maintenant = Timing.Global.Milliseconds;
            return maintenant >= LesArrets[i].Fin && maintenant < LesArrets[i].Fin + CloueApresArretMs;
        }

        /// <summary>
        /// Le battement de chaque image, avant les corps : éteint les charges que le tireur n'a pas relues depuis le précédent, frappe les arrêts arrivés
        /// au mur et fait tomber leur poussière, oublie les corps décloués.
        /// </summary>
        internal static void Battre()
        {
            var maintenant = Timing.Global.Milliseconds;
            for (var c = _charges - 1; c >= 0; c--)
            {
                if (LesCharges[c].Vue)
                {
                    LesCharges[c].Vue = false;
                }
                else
                {
                    Array.Copy(LesCharges, c + 1, LesCharges, c, --_charges - c);
                    LesCharges[_charges] = default;
                }
            }

            for (var i = _arrets - 1; i >= 0; i--)
            {
                ref var arret = ref LesArrets[i];
                if (maintenant >= arret.Fin + CloueApresArretMs || !Globals.Entities.TryGetValue(arret.Corps, out var corps) || corps == null)
                {
                    Retirer(i);
                    continue;
                }

                if (maintenant < arret.Fin)
                {
                    continue;
                }

                var pieds = corps.Origin;
                if (!arret.Frappe)
                {
                    arret.Frappe = true;
                    Frapper(corps, pieds.X, pieds.Y, maintenant);
                }

                if (maintenant >= arret.ProchainsGrains)
                {
                    arret.ProchainsGrains = maintenant + GrainsToutesLesMs;
                    Particules.Lancer(
                        pieds.X, pieds.Y - LezardesAuDessusDesPiedsPx, Grains, MathF.PI / 2f, 1.4f, 20f, 60f, 160f, 260,
                        Coups.Poussiere(pieds.X, pieds.Y), false, pieds.Y + 1f, 400, null, Globals.Random, maintenant);
                }
            }
        }

        /// <summary>Le choc contre le mur : lézardes où le dos touche, traces des talons, secousse si on en est.</summary>
        private static void Frapper(Entity corps, float x, float y, long maintenant)
        {
            var (sensX, sensY) = SensDuRecul(corps);
            Lezardes.Poser(
                x + sensX * LezardesVersLeMurPx,
                y - LezardesAuDessusDesPiedsPx + sensY * LezardesVersLeMurPx,
                6,
                24,
                maintenant);
            Sol.Talons(x, y + 1f, -sensX * corps.RayonDuCorps * 2f, -sensY * corps.RayonDuCorps * 2f, 0, TalonsVieMs, maintenant);
            _tirs++;

            if (Globals.Me is { } moi && (ReferenceEquals(corps, moi) || moi.IsBeaming))
            {
                CombatFeedback.StartShake(SecousseDuTirPx, SecousseDuTirMs, sensX, sensY);
            }
        }

        /// <summary>Le sens dans lequel le corps a été poussé : à l'opposé de son regard.</summary>
        private static (float X, float Y) SensDuRecul(Entity corps) => corps.DirectionFacing switch
        {
            Intersect.Enums.Direction.Up => (0f, 1f),
            Intersect.Enums.Direction.Down => (0f, -1f),
            Intersect.Enums.Direction.Left or Intersect.Enums.Direction.UpLeft or Intersect.Enums.Direction.DownLeft => (1f, 0f),
            _ => (-1f, 0f),
        };

        /// <summary>La couronne de la charge du tireur : celle de fond derrière le corps, l'autre devant.</summary>
        internal static void DessinerLaCouronne(Entity tireur, bool derriere, long maintenant)
        {
            var i = LaChargeDe(tireur.Id);
            if (i < 0 || !CouronneVoulue)
            {
                return;
            }

            var (fond, devant) = Couronnes[Math.Clamp(LesCharges[i].Palier, 0, Couronnes.Length - 1)];
            if (!Bandes.Trouver(derriere ? fond : devant, out var bande) || Bandes.Planche(in bande) is not { } planche)
            {
                return;
            }

            var image = Bandes.ImageEnBoucle(in bande, maintenant);
            if (image < 0)
            {
                return;
            }

            var pieds = tireur.Origin;
            var (source, cible, angle) = Bandes.Rectangle(in bande, pieds.X, pieds.Y - Echanges.Hauteur(tireur), 1f, 0f, 1f, image);
            Effets.Peindre(planche, source, cible, new Color(255, 255, 255, 255), angle);
        }

        /// <summary>Les clous de lumière sur les corps tenus au mur, qui pâlissent jusqu'à les lâcher.</summary>
        internal static void DessinerLesCloues(long maintenant)
        {
            if (_arrets == 0 || Graphics.Renderer?.WhitePixel is not { } pixel)
            {
                return;
            }

            var unPixel = new FloatRect(0, 0, 1, 1);
            for (var i = 0; i < _arrets; i++)
            {
                ref var arret = ref LesArrets[i];
                if (!arret.Frappe || !Globals.Entities.TryGetValue(arret.Corps, out var corps) || corps == null)
                {
                    continue;
                }

                var reste = 1f - (maintenant - arret.Fin) / (float)CloueApresArretMs;
                var alpha = (int)(255 * Math.Clamp(reste, 0f, 1f));
                var (x, y) = Effets.PlaceDe(corps);
                y -= TeteSurLaCiblePx;
                foreach (var (ex, ey) in new[] { (-5f, -6f), (5f, -2f), (-3f, 4f) })
                {
                    Effets.Peindre(pixel, unPixel, new FloatRect(x + ex - 1, y + ey - 1, 4, 4), new Color(alpha, Nuit.R, Nuit.G, Nuit.B));
                    Effets.Peindre(pixel, unPixel, new FloatRect(x + ex, y + ey, 2, 2), new Color(alpha, Clou.R, Clou.G, Clou.B));
                }
            }
        }

        internal static void Oublier()
        {
            Array.Clear(LesCharges, 0, _charges);
            Array.Clear(LesArrets, 0, _arrets);
            _charges = 0;
            _arrets = 0;
            _tirs = 0;
        }

        private static int LArretDe(Guid corps)
        {
            for (var i = 0; i < _arrets; i++)
            {
                if (LesArrets[i].Corps == corps)
                {
                    return i;
                }
            }

            return -1;
        }

        private static void Retirer(int i)
        {
            Array.Copy(LesArrets, i + 1, LesArrets, i, --_arrets - i);
            LesArrets[_arrets] = default;
        }
    }
}
