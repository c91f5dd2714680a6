using System.Text;
using Intersect.Client.Entities;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Maps;

namespace Intersect.Client.Core;

/// <summary>
/// Outil de diagnostic : mesure les à-coups du mouvement du joueur.
///
/// N'est actif que si un fichier <c>trace-deplacement.on</c> est posé dans le
/// dossier du jeu.
/// </summary>
internal static class TraceDeplacement
{
    /// <summary>
    /// Opened once, when the class is first used; null keeps every later call to Noter a no-op.
    /// </summary>
    private static readonly StreamWriter? Sortie = Ouvrir();

    private static readonly StringBuilder Ligne = new(160);

    private static int _lignes;

    private static double _derniereEcriture;

    private static StreamWriter? Ouvrir()
    {
        try
        {
            if (!File.Exists("trace-deplacement.on"))
            {
                return null;
            }

            Directory.CreateDirectory("logs");

            // Un seul fichier, écrasé à chaque lancement.
            var sortie = new StreamWriter(Path.Combine("logs", "trace-deplacement.csv"), append: false, Encoding.ASCII, 65536);

            sortie.WriteLine("t,carte,mode,dir,bouge,caseX,caseY,decX,decY,centreX,centreY,vueX,vueY,retardX,retardY");

            return sortie;
        }
        catch
        {
            // Un outil de mesure ne doit jamais empêcher le jeu de se lancer.
            return null;
        }
    }

    public static void Noter(Entity joueur, float retardX, float retardY, FloatRect vue)
    {
        // Hard cap of 400 000 lines; at 60 frames per second this is about 1 h 50 of recording.
        if (Sortie == null || _lignes >= 400000)
        {
            return;
        }

        var t = ChronoImage.Maintenant;

        // L : piloté librement, G : se recentre, D : dash, P : en marche, A : à l'arrêt.
        var mode = joueur.EstPiloteLibrement ? 'L'
            : joueur.SeRecentre ? 'G'
            : joueur.Dashing != null ? 'D'
            : joueur.IsMoving ? 'P'
            : 'A';

        var carte = MapInstance.Get(joueur.MapId)?.Name ?? "?";
        var centre = joueur.Center;
        // Invariant culture keeps '.' as the decimal mark, which would otherwise clash with the
        // CSV comma separator.
        var c = System.Globalization.CultureInfo.InvariantCulture;

        Ligne.Clear();
        Ligne.Append(t.ToString("0.000", c)).Append(',')
            .Append(carte.Replace(',', ' ')).Append(',')
            .Append(mode).Append(',')
            .Append((int)joueur.DirectionFacing).Append(',')
            .Append(joueur.IsMoving ? 1 : 0).Append(',')
            .Append(joueur.X).Append(',').Append(joueur.Y).Append(',')
            .Append(joueur.OffsetX.ToString("0.00", c)).Append(',').Append(joueur.OffsetY.ToString("0.00", c)).Append(',')
            .Append(centre.X.ToString("0.00", c)).Append(',').Append(centre.Y.ToString("0.00", c)).Append(',')
            .Append(vue.X.ToString("0.00", c)).Append(',').Append(vue.Y.ToString("0.00", c)).Append(',')
            .Append(retardX.ToString("0", c)).Append(',').Append(retardY.ToString("0", c));

        try
        {
            Sortie.WriteLine(Ligne.ToString());

            _lignes++;

            // Flushed at most once per second of ChronoImage time, which is presumably
            // milliseconds given the 1000 threshold; lines after the last flush are lost if the
            // game ends abruptly.
            if (t - _derniereEcriture > 1000.0)
            {
                _derniereEcriture = t;
                Sortie.Flush();
            }
        }
        catch
        {
            // Idem : un disque plein n'a pas à faire tomber le jeu.
        }
    }
}
