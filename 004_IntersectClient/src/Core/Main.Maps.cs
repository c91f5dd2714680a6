using Intersect.Client.Maps;
using Intersect.Framework.Core;

namespace Intersect.Client.Core;

/// <summary>Le tour des traits des cartes à chaque image : les cartes lues s'installent, la météo avance.</summary>
public static partial class Main
{
    private static long _meteoA;

    /// <summary>Avant le monde : les cartes lues hors du fil du jeu s'installent, dans l'ordre.</summary>
    private static void InstallMaps() => ChargementDesCartes.Installer();

    /// <summary>Après les entités : la météo de l'image, du temps écoulé depuis la précédente.</summary>
    private static void UpdateWeather()
    {
        var now = Timing.Global.Milliseconds;
        var elapsed = _meteoA == 0 ? 0 : now - _meteoA;
        _meteoA = now;
        Meteo.NouvelleImage(TimeSpan.FromMilliseconds(elapsed));
    }
}
