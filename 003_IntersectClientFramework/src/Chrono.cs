namespace Intersect.Client.Framework;

/// <summary>
/// Chronomètre les séquences de démarrage et de connexion. Désactivé par
/// défaut — aucun coût : chaque marque se réduit à un test de nullité.
/// </summary>
public static class Chrono
{
    /// <summary>
    /// All three are unset by default, so each call below is a null test and nothing more until a
    /// handler is assigned.
    /// </summary>
    public static Action Depart;
    public static Action<string> Etape;
    public static Action<string> Note;

    public static void Commencer() => Depart?.Invoke();

    public static void Tour(string nom) => Etape?.Invoke(nom);

    /// <summary>Une information posée hors de toute séquence, ni incluse dans sa durée.</summary>
    public static void Noter(string note) => Note?.Invoke(note);
}
