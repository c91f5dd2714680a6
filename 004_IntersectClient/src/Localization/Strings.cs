using System.Globalization;
using Intersect.Localization;
using Touche = Intersect.Client.Framework.GenericClasses.Keys;

namespace Intersect.Client.Localization;

/// <summary>
/// Les textes de l'interface, en français, la langue source (<see cref="Langue.Source"/>).
/// </summary>
/// <remarks>
/// Chaque groupe est une classe imbriquée dont les champs publics et statiques sont les textes :
/// <see cref="Traduction.AppliquerInterface"/> les remplace par ceux du fichier
/// <c>interface.{langue}.json</c>, groupe par groupe et champ par champ. Les champs restent donc
/// modifiables. Les emplacements s'écrivent {00}, {01}…
/// </remarks>
public static partial class Strings
{
    private static readonly CultureInfo Francais = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>
    /// Une quantité courte, pour le coin d'une icône : 950, 1,5k, 12k, 150k, 2,4M, 1G. La valeur
    /// est tronquée, jamais arrondie vers le haut : 999 999 donne 999k.
    /// </summary>
    public static string FormatQuantityAbbreviated(long quantite)
    {
        var (diviseur, suffixe) = Math.Abs(quantite) switch
        {
            >= 1_000_000_000 => (1_000_000_000d, "G"),
            >= 1_000_000 => (1_000_000d, "M"),
            >= 1_000 => (1_000d, "k"),
            _ => (1d, string.Empty),
        };

        if (suffixe.Length == 0)
        {
            return quantite.ToString(CultureInfo.InvariantCulture);
        }

        var valeur = quantite / diviseur;
        // Une décimale sous 100 unités, aucune au-delà.
        valeur = Math.Abs(valeur) < 100 ? Math.Truncate(valeur * 10) / 10 : Math.Truncate(valeur);

        return valeur.ToString("0.#", Francais) + suffixe;
    }

    /// <summary>Les noms des touches du clavier et des boutons de la souris.</summary>
    public static class Keys
    {
        /// <summary>Le nom de chaque touche ; une touche absente n'a pas de nom.</summary>
        public static Dictionary<Touche, LocalizedString> KeyDictionary = NomsDesTouches();

        /// <summary>
        /// Le nom d'une touche, précédé de celui de son modificateur s'il y en a un (« Maj + R »).
        /// </summary>
        /// <exception cref="KeyNotFoundException">La touche ou le modificateur n'a pas de nom.</exception>
        public static string FormatKeyName(Touche modifier, Touche key)
        {
            var nom = KeyDictionary[key].ToString();

            return modifier == Touche.None ? nom : $"{KeyDictionary[modifier]} + {nom}";
        }

        private static Dictionary<Touche, LocalizedString> NomsDesTouches()
        {
            var noms = new Dictionary<Touche, LocalizedString>
            {
                [Touche.None] = new("Aucune"),
                [Touche.LButton] = new("Clic gauche"),
                [Touche.RButton] = new("Clic droit"),
                [Touche.MButton] = new("Clic molette"),
                [Touche.XButton1] = new("Souris 4"),
                [Touche.XButton2] = new("Souris 5"),
                [Touche.Cancel] = new("Annuler"),
                [Touche.Back] = new("Retour arrière"),
                [Touche.Tab] = new("Tab"),
                [Touche.Clear] = new("Effacer"),
                [Touche.Return] = new("Entrée"),
                [Touche.ShiftKey] = new("Maj"),
                [Touche.ControlKey] = new("Ctrl"),
                [Touche.Menu] = new("Alt"),
                [Touche.Pause] = new("Pause"),
                [Touche.Capital] = new("Verr. Maj"),
                [Touche.Escape] = new("Échap"),
                [Touche.Space] = new("Espace"),
                [Touche.PageUp] = new("Page préc."),
                [Touche.PageDown] = new("Page suiv."),
                [Touche.End] = new("Fin"),
                [Touche.Home] = new("Origine"),
                [Touche.Left] = new("←"),
                [Touche.Up] = new("↑"),
                [Touche.Right] = new("→"),
                [Touche.Down] = new("↓"),
                [Touche.PrintScreen] = new("Impr. écran"),
                [Touche.Insert] = new("Inser"),
                [Touche.Delete] = new("Suppr"),
                [Touche.LWin] = new("Windows"),
                [Touche.RWin] = new("Windows droite"),
                [Touche.Apps] = new("Menu"),
                [Touche.Multiply] = new("Pavé *"),
                [Touche.Add] = new("Pavé +"),
                [Touche.Separator] = new("Pavé ,"),
                [Touche.Subtract] = new("Pavé -"),
                [Touche.Decimal] = new("Pavé ."),
                [Touche.Divide] = new("Pavé /"),
                [Touche.NumLock] = new("Verr. Num"),
                [Touche.Scroll] = new("Arrêt défil."),
                [Touche.LShiftKey] = new("Maj gauche"),
                [Touche.RShiftKey] = new("Maj droite"),
                [Touche.LControlKey] = new("Ctrl gauche"),
                [Touche.RControlKey] = new("Ctrl droit"),
                [Touche.LMenu] = new("Alt"),
                [Touche.RMenu] = new("Alt Gr"),
                [Touche.OemSemicolon] = new(";"),
                [Touche.OemPlus] = new("="),
                [Touche.OemComma] = new(","),
                [Touche.OemMinus] = new("-"),
                [Touche.OemPeriod] = new("."),
                [Touche.OemQuestion] = new("/"),
                [Touche.OemTilde] = new("²"),
                [Touche.OemOpenBrackets] = new("["),
                [Touche.OemPipe] = new("\\"),
                [Touche.OemCloseBrackets] = new("]"),
                [Touche.OemQuotes] = new("'"),
                [Touche.OemBackslash] = new("<"),
                [Touche.Shift] = new("Maj"),
                [Touche.Control] = new("Ctrl"),
                [Touche.Alt] = new("Alt"),
            };

            // Lettres, chiffres, pavé numérique et touches de fonction : leur nom est leur signe.
            for (var lettre = Touche.A; lettre <= Touche.Z; lettre++)
            {
                noms[lettre] = new(((char)lettre).ToString());
            }

            for (var chiffre = 0; chiffre <= 9; chiffre++)
            {
                noms[Touche.D0 + chiffre] = new(chiffre.ToString(CultureInfo.InvariantCulture));
                noms[Touche.NumPad0 + chiffre] = new($"Pavé {chiffre}");
            }

            for (var fonction = 1; fonction <= 12; fonction++)
            {
                noms[Touche.F1 + fonction - 1] = new($"F{fonction}");
            }

            return noms;
        }
    }
}
