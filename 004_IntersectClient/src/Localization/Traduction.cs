using System.Collections.Concurrent;
using System.Reflection;
using Intersect.Client.Framework.File_Management;
using Intersect.Configuration;
using Intersect.Core;
using Intersect.Enums;
using Intersect.Localization;
using Intersect.Models;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Intersect.Client.Localization;

/// <summary>
/// Traduction du contenu du jeu et des textes d'interface, a partir des dictionnaires
/// du dossier <c>traductions</c>.
/// </summary>
public static class Traduction
{
    /// <summary>
    /// Guards only the first load of the content dictionary; the other lazy caches are built
    /// without it and may be built twice by concurrent callers, each producing the same result.
    /// </summary>
    private static readonly object Verrou = new();

    /// <summary>
    /// Null until the first load, then never reset: the language is read once, so changing the
    /// language requires a fresh process.
    /// </summary>
    private static Dictionary<string, string>? _contenu;

    /// <summary>
    /// Le nom que le francais donne a chaque fiche, retenu lorsqu'il est traduit a
    /// l'affichage.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, string> NomsSources = new();

    /// <summary>
    /// Les types de fiches dont les textes sont traduits.
    /// </summary>
    private static readonly HashSet<GameObjectType> TypesTraduits =
    [
        GameObjectType.Item,
        GameObjectType.Npc,
        GameObjectType.Quest,
        GameObjectType.Resource,
        GameObjectType.Shop,
        GameObjectType.Spell,
        GameObjectType.CraftTables,
        GameObjectType.Crafts,
        GameObjectType.Bank,
        GameObjectType.Slider,
        GameObjectType.ShopCurrency,
        GameObjectType.Counter,
        GameObjectType.Job,
        GameObjectType.Disease,
    ];

    /// <summary>
    /// Les champs de texte d'une fiche qui sont traduits.
    /// </summary>
    private static readonly HashSet<string> ChampsLus = new(StringComparer.Ordinal)
    {
        "Name",
        "Description",
        "Title",
        "CannotUseMessage",
        "CannotCastMessage",
        "CannotHarvestMessage",
        "StartDescription",
        "BeforeDescription",
        "InProgressDescription",
        "EndDescription",
        "Category",
        "UnstartedCategory",
        "InProgressCategory",
        "CompletedCategory",
        "NpcName",
        "Zone",
    };

    /// <summary>
    /// Les proprietes pressenties par type, posees une fois pour toutes.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, (PropertyInfo[] Texte, PropertyInfo[] Listes)> Champs = new();

    /// <summary>
    /// Reverse of the content dictionary, built on the first Source call; when two French texts
    /// share one translation, the first one enumerated wins.
    /// </summary>
    private static Dictionary<string, string>? _inverse;

    private static string Dossier => Path.Combine(ClientConfiguration.ResourcesDirectory, "traductions");

    /// <summary>
    /// Traduit une chaine du jeu. Sans objet au francais, aux langues introuvables et
    /// aux resources absentes : le texte revient alors identique.
    /// </summary>
    public static string Contenu(string texte)
    {
        if (string.IsNullOrEmpty(texte) || Langue.EstSource)
        {
            return texte ?? string.Empty;
        }

        var dictionnaire = Dictionnaire();

        if (dictionnaire.TryGetValue(texte, out var affichee))
        {
            return affichee;
        }

        // Seconde recherche sur le texte aux sauts de ligne normalises et sans espaces
        // en bordure.
        var normalisee = texte.Replace("\r\n", "\n").Trim();

        // The reference check skips a second lookup identical to the first: when the text had no
        // CRLF and no edge spaces, Replace and Trim hand back the same instance, and a miss there
        // would only repeat the miss.
        return normalisee.Length > 0 && !ReferenceEquals(normalisee, texte) &&
            dictionnaire.TryGetValue(normalisee, out affichee)
            ? affichee
            : texte;
    }

    /// <summary>
    /// Le nom francais retenu pour une fiche, ou le nom affiche a defaut.
    /// </summary>
    public static string NomSource(Guid id, string nomAffiche) =>
        NomsSources.TryGetValue(id, out var nom) ? nom : nomAffiche;

    /// <summary>
    /// Retrouve le francais de l'affiche.
    /// </summary>
    public static string Source(string affiche)
    {
        if (string.IsNullOrEmpty(affiche) || Langue.EstSource)
        {
            return affiche ?? string.Empty;
        }

        var inverse = _inverse;
        if (inverse is null)
        {
            inverse = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var (source, traduit) in Dictionnaire())
            {
                // TryAdd keeps the first French text for a duplicated translation instead of
                // throwing.
                inverse.TryAdd(traduit, source);
            }

            _inverse = inverse;
        }

        return inverse.TryGetValue(affiche, out var original) ? original : affiche;
    }

    /// <summary>
    /// Keys of the current language plus those of the English file, so a French text counts as a
    /// game text even in a language whose file lacks it.
    /// </summary>
    private static HashSet<string>? _connus;

    /// <summary>
    /// Si le francais designe un texte du jeu.
    /// </summary>
    public static bool EstUnTexteDuJeu(string? francais)
    {
        if (string.IsNullOrWhiteSpace(francais))
        {
            return false;
        }

        if (_connus is not { } connus)
        {
            connus = new HashSet<string>(StringComparer.Ordinal);

            if (!Langue.EstSource)
            {
                connus.UnionWith(Dictionnaire().Keys);
            }

            var chemin = Path.Combine(Dossier, "contenu.en.json");
            try
            {
                // When the current language is English its keys were already added from the
                // content dictionary, so the English file is not read a second time.
                if (Langue.Actuelle != "en" && Coffre.Existe(chemin) &&
                    JObject.Parse(Coffre.LireTexte(chemin))["textes"] is JObject textes)
                {
                    foreach (var cle in textes.Properties().Select(champ => champ.Name))
                    {
                        // Keys are stored with LF line breaks, so the lookup below normalises the
                        // argument the same way; "a\r\nb" and "a\nb" match.
                        connus.Add(cle.Replace("\r\n", "\n"));
                    }
                }
            }
            catch (Exception exception)
            {
                ApplicationContext.Context.Value?.Logger.LogWarning(
                    exception, "Traduction : {Chemin} illisible", chemin
                );
            }

            // Cached even after a read failure, so a bad file is reported once and its texts stay
            // unknown until restart.
            _connus = connus;
        }

        return connus.Contains(francais.Replace("\r\n", "\n"));
    }

    /// <summary>
    /// Sert un nom a l'affichage et retient celui de la langue source sous l'identifiant
    /// de la fiche.
    /// </summary>
    public static string NomTraduit(Guid id, string? nom)
    {
        if (string.IsNullOrEmpty(nom) || Langue.EstSource)
        {
            return nom ?? string.Empty;
        }

        var traduit = Contenu(nom);
        // Contenu returns the same instance on a miss; the value comparison also rejects a
        // translation equal to the French, so only names that really change are remembered.
        if (!ReferenceEquals(traduit, nom) && traduit != nom)
        {
            NomsSources[id] = nom;
        }
        else
        {
            // A record whose name is no longer translated drops any stale source name, so
            // NomSource falls back to the shown name.
            NomsSources.TryRemove(id, out _);
        }

        return traduit;
    }

    /// <summary>
    /// Charge le dictionnaire de la langue au premier besoin et en garde le resultat.
    /// Un seul fichier est lu, celui de la langue affichee : un texte absent reste en
    /// francais.
    /// </summary>
    private static Dictionary<string, string> Dictionnaire()
    {
        // Unlocked fast path; the check is repeated under the lock so only one thread reads the
        // file.
        if (_contenu is not null)
        {
            return _contenu;
        }

        lock (Verrou)
        {
            if (_contenu is not null)
            {
                return _contenu;
            }

            var dictionnaire = new Dictionary<string, string>(StringComparer.Ordinal);

            var chemin = Path.Combine(Dossier, "contenu." + Langue.Actuelle + ".json");
            try
            {
                if (Coffre.Existe(chemin) &&
                    JObject.Parse(Coffre.LireTexte(chemin))["textes"] is JObject textes)
                {
                    foreach (var (francais, affiche) in textes)
                    {
                        // Un texte vide ne traduit rien.
                        if (affiche is not { Type: JTokenType.String } ||
                            affiche.Value<string>() is not { Length: > 0 } texte)
                        {
                            continue;
                        }

                        // Keys are normalised to LF to match the second lookup in Contenu.
                        dictionnaire[francais.Replace("\r\n", "\n")] = texte;
                    }
                }

                ApplicationContext.Context.Value?.Logger.LogInformation(
                    "Traduction : {Nombre} textes du jeu en {Langue}", dictionnaire.Count, Langue.Actuelle
                );
            }
            catch (Exception exception)
            {
                ApplicationContext.Context.Value?.Logger.LogWarning(
                    exception, "Traduction : {Chemin} illisible, le jeu reste en francais", chemin
                );
            }

            // Assigned even when the file is missing or unreadable: an empty dictionary means
            // every text stays French, and the file is not retried.
            return _contenu = dictionnaire;
        }
    }

    /// <summary>
    /// Remplace les textes d'interface par ceux de la langue, champ par champ.
    /// </summary>
    public static void AppliquerInterface()
    {
        if (Langue.EstSource)
        {
            return;
        }

        var chemin = Path.Combine(Dossier, $"interface.{Langue.Actuelle}.json");
        if (!Coffre.Existe(chemin))
        {
            ApplicationContext.Context.Value?.Logger.LogWarning(
                "Traduction : {Chemin} absent, l'interface reste en francais", chemin
            );

            return;
        }

        try
        {
            var archive = JObject.Parse(Coffre.LireTexte(chemin));

            var poses = 0;
            var refuses = new List<string>();
            // Each public nested type of Strings maps to a JSON group of the same name; its public
            // static fields map to keys inside that group.
            var morceaux = typeof(Strings)
                .GetNestedTypes(BindingFlags.Public | BindingFlags.Static);

            foreach (var morceau in morceaux)
            {
                if (archive[morceau.Name] is not JObject groupe)
                {
                    continue;
                }

                foreach (var champ in morceau.GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    if (groupe[champ.Name] is not { } traduction)
                    {
                        continue;
                    }

                    switch (champ.GetValue(null))
                    {
                        // The French value is the template for placeholder counting; the type
                        // pattern already excludes null, so the extra null test changes nothing.
                        case LocalizedString francais and not null
                            when traduction.Type == JTokenType.String:
                        {
                            var accepte = Accepter(
                                traduction.Value<string>(), francais, $"{morceau.Name}.{champ.Name}", refuses
                            );
                            if (accepte is null)
                            {
                                // Exits the switch for this field, leaving it French; the field
                                // loop moves on.
                                continue;
                            }

                            champ.SetValue(null, accepte);
                            poses++;

                            break;
                        }

                        case System.Collections.IDictionary ensemble when traduction is JObject index:
                            // Keys are copied to a list first because assigning into the
                            // dictionary while enumerating its Keys would invalidate the
                            // enumerator.
                            foreach (var cle in ensemble.Keys.Cast<object>().ToList())
                            {
                                // JSON keys are the dictionary keys as text, so enum or numeric
                                // keys must be written in their ToString form.
                                if (index[cle.ToString() ?? string.Empty] is not
                                    { Type: JTokenType.String } traductions)
                                {
                                    continue;
                                }

                                if (ensemble[cle] is not LocalizedString modele)
                                {
                                    continue;
                                }

                                var accepte = Accepter(
                                    traductions.Value<string>(), modele, $"{morceau.Name}.{champ.Name}[{cle}]", refuses
                                );
                                if (accepte is null)
                                {
                                    continue;
                                }

                                ensemble[cle] = accepte;
                                poses++;
                            }

                            break;
                    }
                }
            }

            ApplicationContext.Context.Value?.Logger.LogInformation(
                "Traduction : {Poses} textes d'interface en {Langue}", poses, Langue.Actuelle
            );

            if (refuses.Count > 0)
            {
                ApplicationContext.Context.Value?.Logger.LogWarning(
                    "Traduction : {Nombre} textes gardes en francais, leurs {{00}} ne correspondent pas :\n\t{Liste}",
                    refuses.Count,
                    string.Join("\n\t", refuses)
                );
            }
        }
        catch (Exception exception)
        {
            ApplicationContext.Context.Value?.Logger.LogWarning(
                exception, "Traduction : {Chemin} illisible, l'interface reste en francais", chemin
            );
        }
    }

    /// <summary>
    /// Garde la traduction si elle a autant d'emplacements que le francais, a defaut de
    /// quoi le texte reste en francais.
    /// </summary>
    private static LocalizedString? Accepter(
        string? texte,
        LocalizedString francais,
        string nom,
        List<string> refuses
    )
    {
        if (string.IsNullOrEmpty(texte))
        {
            return null;
        }

        var accepte = new LocalizedString(texte);
        // A translation with more placeholders than the French would fail when formatted with
        // fewer arguments, and one with fewer would drop values; e.g. French "{00} gagne {01}"
        // with 2 holes rejects a text holding only {00}.
        if (accepte.ArgumentCount != francais.ArgumentCount)
        {
            refuses.Add($"{nom} ({francais.ArgumentCount} attendus, {accepte.ArgumentCount} trouves)");

            return null;
        }

        return accepte;
    }

    /// <summary>
    /// Traduit, dans l'objet meme, les textes du jeu qu'il porte.
    /// </summary>
    public static void Objet(object objet)
    {
        if (objet is null || Langue.EstSource)
        {
            return;
        }

        try
        {
            TraduireObjet(objet, 0);
        }
        catch (Exception exception)
        {
            // Un echec de traduction laisse le texte en francais sans interrompre le jeu.
            ApplicationContext.Context.Value?.Logger.LogWarning(
                exception,
                "Traduction : {Type} laisse en francais",
                objet.GetType().Name
            );
        }
    }

    /// <summary>
    /// Traduit une fiche d'un type connu, si ce type fait partie des types traduits.
    /// </summary>
    public static void Fiche(GameObjectType type, object fiche)
    {
        if (fiche is null || Langue.EstSource || !TypesTraduits.Contains(type))
        {
            return;
        }

        try
        {
            TraduireObjet(fiche, 0);
        }
        catch (Exception exception)
        {
            ApplicationContext.Context.Value?.Logger.LogWarning(
                exception, "Traduction : fiche {Type} laissee en francais", type
            );
        }
    }

    /// <summary>
    /// Profondeur limitee : l'objet et les elements des listes qu'il tient, sur deux
    /// niveaux au plus.
    /// </summary>
    private static void TraduireObjet(object objet, int profondeur)
    {
        // Reflection over a type runs once; later objects of the same type reuse the cached
        // property arrays.
        var (texte, listes) = Champs.GetOrAdd(objet.GetType(), ChampsDe);

        foreach (var propriete in texte)
        {
            if (propriete.GetValue(objet) is not string { Length: > 0 } francais)
            {
                continue;
            }

            var traduit = Contenu(francais);
            // Same reference means no translation was found, so no setter is invoked.
            if (ReferenceEquals(traduit, francais))
            {
                continue;
            }

            propriete.SetValue(objet, traduit);

            // Le nom francais d'une fiche racine est retenu sous son identifiant.
            if (propriete.Name == "Name" && profondeur == 0 &&
                objet is IDatabaseObject fiche && traduit != francais)
            {
                NomsSources[fiche.Id] = francais;
            }
        }

        // Depth 0 is the object, 1 and 2 are list elements and elements of their lists; deeper
        // levels are ignored, which also stops cycles between objects.
        if (profondeur >= 2)
        {
            return;
        }

        foreach (var propriete in listes)
        {
            if (propriete.GetValue(objet) is not System.Collections.IEnumerable elements)
            {
                continue;
            }

            foreach (var element in elements)
            {
                if (element is not null and not string)
                {
                    TraduireObjet(element, profondeur + 1);
                }
            }
        }
    }

    /// <summary>
    /// Les deux listes de champs d'un type : celles qui portent un texte du jeu, et
    /// celles qui en portent une suite.
    /// </summary>
    private static (PropertyInfo[] Texte, PropertyInfo[] Listes) ChampsDe(Type type)
    {
        var lisibles = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(propriete => propriete.CanRead && propriete.GetIndexParameters().Length == 0)
            .ToArray();

        return (
            lisibles
                .Where(propriete => propriete.PropertyType == typeof(string) && propriete.CanWrite &&
                    (propriete.SetMethod?.IsPublic ?? false) && ChampsLus.Contains(propriete.Name))
                .ToArray(),

            lisibles
                .Where(propriete =>
                    propriete.PropertyType != typeof(string) &&
                    typeof(System.Collections.IEnumerable).IsAssignableFrom(propriete.PropertyType) &&
                    ElementDe(propriete.PropertyType) is { IsClass: true } element &&
                    element != typeof(string) &&
                    (element.Namespace?.StartsWith("Intersect", StringComparison.Ordinal) ?? false)
                )
                .ToArray()
        );
    }

    private static Type? ElementDe(Type type)
    {
        if (type.IsArray)
        {
            return type.GetElementType();
        }

        // Only single-argument generics qualify; a dictionary with two type arguments yields null
        // and is not walked.
        return type.IsGenericType && type.GenericTypeArguments.Length == 1
            ? type.GenericTypeArguments[0]
            : default;
    }
}
