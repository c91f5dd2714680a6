/*
 * Holds the refusal messages shown by the account forms for login, registration and forgotten
 * password. Only MotDePasseTropCourt takes an argument: the minimum length, filled into {00}.
 */
using Intersect.Localization;

namespace Intersect.Client.Localization;

public static partial class Strings
{
    /// <summary>Les refus des formulaires du compte (connexion, inscription, mot de passe oublié).</summary>
    public static class Compte
    {
        /// <summary>
        /// States in words the same 2-to-20 letters-or-digits rule as the Strings.Regex.Username
        /// pattern.
        /// </summary>
        public static LocalizedString NomInvalide = new("Le nom de compte doit compter de 2 à 20 lettres ou chiffres.");
        public static LocalizedString MotDePasseVide = new("Entre ton mot de passe.");
        public static LocalizedString MotDePasseTropCourt = new("Le mot de passe doit compter {00} caractères au moins.");
        public static LocalizedString MotsDePasseDifferents = new("Les deux mots de passe ne sont pas les mêmes.");
        public static LocalizedString EmailInvalide = new("Cette adresse e-mail n'est pas valide.");
        public static LocalizedString NomOuEmailVide = new("Entre ton nom de compte ou ton e-mail.");
    }
}
