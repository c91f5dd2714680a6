/*
 * Builds the main menu's content (version string, Discord string, playable classes with color
 * variants, news items and tips) from a JSON file in the client resources directory and caches it
 * for the process. The first read of Current runs Load and then Translate, and every later read
 * returns that same object. Load keeps the file's data but fills a known class's missing passive
 * or colors from the built-in defaults; it returns the defaults when reading fails, and writes
 * them to disk when the file is absent or deserializes to null. MenuClassInfo also matches a class
 * name against its accepted spellings, ignoring case and accents.
 */
using System.Globalization;
using System.IO;
using Intersect.Client.Framework.File_Management;
using Intersect.Configuration;
using Intersect.Core;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Intersect.Client.Interface.Menu;

internal sealed class MenuContent
{
    /// <summary>
    /// Resolved under ClientConfiguration.ResourcesDirectory, both for reading and for writing the
    /// defaults back out.
    /// </summary>
    private const string FileName = "menu-principal.json";

    /// <summary>
    /// Null until Current is first read; after that, changes to the file are not picked up.
    /// </summary>
    private static MenuContent? _current;

    /// <summary>
    /// Each JsonProperty name is the key used in the file; a key left out of the file keeps the
    /// initializer value shown here.
    /// </summary>
    [JsonProperty("Version")]
    public string Version { get; set; } = "Alpha 0.0.1";

    [JsonProperty("Discord")]
    public string Discord { get; set; } = string.Empty;

    [JsonProperty("Classes")]
    public List<MenuClassInfo> Classes { get; set; } = [];

    /// <summary>
    /// The JSON keys differ from the property names, so renaming a property is safe but changing a
    /// JsonProperty string breaks existing files.
    /// </summary>
    [JsonProperty("Nouveautes")]
    public List<MenuNewsInfo> News { get; set; } = [];

    [JsonProperty("Astuces")]
    public List<string> Tips { get; set; } = [];

    /// <summary>
    /// ??= makes load and translation happen once, on first access; every caller then shares and
    /// sees the same mutable instance.
    /// </summary>
    public static MenuContent Current => _current ??= Translate(Load());

    /// <summary>
    /// Mutates the given content in place and returns it. Only display text goes through T (class
    /// name, title, text, technique, passive, color names, news title and text, tips); Version,
    /// Discord, ClassName, Sprite, Aura, Icon and the color codes are left untouched.
    /// </summary>
    private static MenuContent Translate(MenuContent content)
    {
        static string T(string text) => Intersect.Client.Localization.Traduction.Contenu(text);
        foreach (var menuClass in content.Classes)
        {
            menuClass.Name = T(menuClass.Name);
            menuClass.Title = T(menuClass.Title);
            menuClass.Text = T(menuClass.Text);
            menuClass.Technique = T(menuClass.Technique);
            menuClass.Passive = T(menuClass.Passive);
            // Each color object must belong to only one class, or its name would be passed through
            // T twice; GokuColors returns fresh objects for that reason.
            foreach (var color in menuClass.Colors)
            {
                color.Name = T(color.Name);
            }
        }

        foreach (var news in content.News)
        {
            news.Title = T(news.Title);
            news.Text = T(news.Text);
        }

        // Tips is replaced by a new list rather than edited element by element.
        content.Tips = content.Tips.Select(T).ToList();
        return content;
    }

    private static MenuContent Load()
    {
        var path = Path.Combine(ClientConfiguration.ResourcesDirectory, FileName);

        try
        {
            // When this check fails, control falls through to writing the defaults to the file.
            if (Coffre.Existe(path))
            {
                // Deserialization errors are caught below and give the defaults without touching
                // the file.
                var loaded = JsonConvert.DeserializeObject<MenuContent>(Coffre.LireTexte(path));
                if (loaded != null)
                {
                    // A file with an empty class list gets every default class, while its news and
                    // tips are kept.
                    if (loaded.Classes.Count == 0)
                    {
                        loaded.Classes = Defaults().Classes;
                    }

                    // A fresh default set serves as the reference, so lists copied from it are not
                    // shared with any other content instance.
                    var reference = Defaults().Classes;
                    foreach (var info in loaded.Classes)
                    {
                        // Matching uses Name, not ClassName, and happens before translation, so
                        // file names are compared with the untranslated default names; for example
                        // a file entry "vegeta" matches the default "Vegeta".
                        var known = reference.FirstOrDefault(candidate => MenuClassInfo.SameName(candidate.Name, info.Name));
                        if (known == null)
                        {
                            // A class unknown to the defaults is kept exactly as read, with its
                            // empty fields left empty.
                            continue;
                        }

                        // A whitespace-only passive counts as missing and is replaced.
                        if (string.IsNullOrWhiteSpace(info.Passive))
                        {
                            info.Passive = known.Passive;
                        }

                        // Colors are filled only when the file lists none; a partial list is kept
                        // as is.
                        if (info.Colors.Count == 0)
                        {
                            info.Colors = known.Colors;
                        }
                    }

                    return loaded;
                }
            }
        }
        catch (Exception exception)
        {
            ApplicationContext.Context.Value?.Logger.LogWarning(
                exception,
                "Could not read {File}, using the menu defaults",
                FileName
            );

            // Any exception thrown while reading, deserializing or merging ends here, so a file
            // that could not be read is never overwritten.
            return Defaults();
        }

        // Reached when the file was absent or held JSON that deserialized to null; in the latter
        // case the file is replaced with the defaults.
        var content = Defaults();
        try
        {
            // Written without translation, since Translate runs on the returned object only after
            // Load returns.
            File.WriteAllText(path, JsonConvert.SerializeObject(content, Formatting.Indented));
        }
        catch (Exception exception)
        {
            // A failed write is only logged; the defaults are still returned and used.
            ApplicationContext.Context.Value?.Logger.LogWarning(
                exception,
                "Could not write {File}",
                FileName
            );
        }

        return content;
    }

    /// <summary>
    /// Turns (name, cloth, second) tuples into a new list of color objects, in the order given.
    /// </summary>
    private static List<MenuColorInfo> Colors(params (string Name, string Cloth, string Second)[] colors)
        => colors.Select(color => new MenuColorInfo
        {
            Name = color.Name,
            Cloth = color.Cloth,
            Second = color.Second,
        }).ToList();

    /// <summary>
    /// Returns new objects on every call, so Goku and Goten each get their own list.
    /// </summary>
    private static List<MenuColorInfo> GokuColors() => Colors(
        ("Orange · bleu", "#E8670E", "#3110AD"),
        ("Noir · rouge", "#3E3E4A", "#A81818"),
        ("Blanc · bleu", "#E0E6EE", "#203890"),
        ("Bleu · noir", "#2E50A8", "#34343E")
    );

    /// <summary>
    /// Classes is assigned a new list, while News and Tips use collection initializers that add to
    /// the empty lists created by the property initializers. Broly has an empty ClassName, so his
    /// Matches always returns false, and he has no passive or colors to copy into a loaded entry.
    /// </summary>
    private static MenuContent Defaults() => new()
    {
        Classes = new List<MenuClassInfo>
        {
            new()
            {
                // Name is the key Load matches against; ClassName may list several '|'-separated
                // spellings, as Vegeta and Gohan petit do.
                Name = "Goku",
                ClassName = "Goku",
                Sprite = "Goku.png",
                Title = "Le cœur pur",
                Text =
                    "Il ne vit que pour le prochain adversaire à sa mesure, et se relève toujours plus fort.",
                Technique = "Kamehameha",
                Passive = "Il s’échauffe en combattant : +1 % de dégâts toutes les 4 secondes, jusqu’à +6 %. Tout retombe une fois le combat fini.",
                Colors = GokuColors(),
            },
            new()
            {
                Name = "Vegeta",
                ClassName = "Végéta|Vegeta",
                Title = "L’orgueil galvoria",
                Text = "Prince d’un peuple disparu. Chaque défaite le rend plus dangereux.",
                Technique = "Final Flash",
                Passive = "Trop fier pour se protéger : +8 % de dégâts, mais –8 % de PV max.",
                Colors = Colors(
                    ("Bleu · blanc", "#1C1CB0", "#EEEEEE"),
                    ("Noir · blanc", "#34343C", "#EEEEEE"),
                    ("Blanc · bleu", "#DCE0E6", "#3652A8"),
                    ("Rouge · blanc", "#C0302A", "#EEEEEE")
                ),
            },
            new()
            {
                Name = "Gohan petit",
                ClassName = "Gohan petit|Gohan",
                Sprite = "gohan_petit.png",
                Title = "La colère endormie",
                Text =
                    "Un enfant timide. Quand sa rage éclate, aucun guerrier ne peut le suivre.",
                Technique = "Masenko",
                Passive = "Chaque coup donné ou reçu fait monter sa colère. Au 30e, elle éclate : +15 % de dégâts pendant 6 secondes, puis elle repart à zéro.",
                Colors = Colors(
                    ("Violet · rouge", "#3010A8", "#D01028"),
                    ("Noir · rouge", "#3E3E4A", "#D01028"),
                    ("Blanc · bleu", "#E0E6EE", "#3050C0"),
                    ("Orange · bleu", "#F07000", "#3050C0")
                ),
            },
            new()
            {
                Name = "Gohan ado",
                ClassName = "Gohan ado",
                Title = "L’héritier",
                Text =
                    "Formé par Piccolo et par son père, il porte le plus grand potentiel de sa lignée.",
                Technique = "Kamehameha père-fils",
                Passive = "Les poings de Piccolo, le ki de son père : après un coup au corps à corps, sa prochaine technique de ki coûte 20 % de ki en moins.",
                Colors = Colors(
                    ("Pantalon brun", "#EFEFEF", "#733900"),
                    ("Pantalon noir", "#EFEFEF", "#34343E"),
                    ("Pantalon gris", "#EFEFEF", "#A8AFBA"),
                    ("Pantalon bleu", "#EFEFEF", "#2E50A8")
                ),
            },
            new()
            {
                Name = "Trunks petit",
                ClassName = "Trunks petit",
                Title = "L’insolent",
                Text =
                    "Fils de Vegeta et de Bulma, il se bat comme il joue : sans jamais douter.",
                Technique = "Buster Cannon",
                Passive = "Il se bat comme il joue : son dash se recharge 25 % plus vite, et son premier coup après un dash fait +10 % de dégâts.",
                Colors = Colors(
                    ("Gris · orange", "#4A4A4A", "#D66300"),
                    ("Noir · rouge", "#2A2A32", "#D02828"),
                    ("Blanc · bleu", "#D0D6DE", "#3050C0"),
                    ("Bleu · orange", "#2E50A8", "#D66300")
                ),
            },
            new()
            {
                Name = "Trunks du futur",
                ClassName = "Trunks du futur",
                Sprite = "TrunksFutur.png",
                Title = "L’épée du futur",
                Text =
                    "Il a traversé le temps pour sauver un monde qu’il a déjà vu mourir.",
                Technique = "Burning Attack",
                Passive = "Avec son épée, ses coups portent un quart de pas plus loin.",
                Colors = Colors(
                    ("Bleu · gris", "#2A10A0", "#737373"),
                    ("Noir · gris", "#3E3E4A", "#737373"),
                    ("Kaki · gris", "#7A8446", "#737373"),
                    ("Cuir · gris", "#82522C", "#737373")
                ),
            },
            new()
            {
                Name = "Goten",
                ClassName = "Goten",
                Title = "Le cadet",
                Text =
                    "Le portrait de son père, en plus jeune et plus espiègle.",
                Technique = "Chou Kamehameha",
                Passive = "Espiègle : son premier coup sur chaque nouvel ennemi fait +15 % de dégâts.",
                Colors = GokuColors(),
            },
            new()
            {
                Name = "Broly",
                ClassName = string.Empty,
                Title = "Le Galvoria légendaire",
                Text =
                    "Une puissance sans limite, qu’il contrôle à peine.",
                Technique = "Eraser Cannon",
                Aura = "verte",
            },
        },
        News =
        {
            new()
            {
                // News entries are never merged with a loaded file; these appear only when the
                // defaults are used as a whole.
                Icon = "poisson_paozu.png",
                Title = "La pêche au lancer",
                Text =
                    "Lance ta ligne jusqu’à trois pas devant toi. Quand le bouchon plonge, ferre !",
            },
            new()
            {
                Icon = "pierre.png",
                Title = "Le minage au poing",
                Text =
                    "Fissures, éclats, éboulis : chaque coup se sent, jusqu’au rocher qui cède.",
            },
            new()
            {
                Icon = "meteo",
                Title = "Météo et jour-nuit",
                Text =
                    "Pluie, neige et crépuscule selon la zone. Une journée dure deux heures.",
            },
        },
        Tips =
        {
            "Astuce : maintiens V pour voir la carte des environs.",
            "Astuce : un coup « Précis ! » fait avancer ta récolte deux fois plus vite.",
            "Astuce : tiens Maj pour courir.",
        },
    };
}

/// <summary>
/// Describes one playable class for the menu: display texts, sprite, aura, passive, color variants
/// and the class spellings used to link it to a game class.
/// </summary>
internal sealed class MenuClassInfo
{
    [JsonProperty("Nom")]
    public string Name { get; set; } = string.Empty;

    [JsonProperty("Classe")]
    public string ClassName { get; set; } = string.Empty;

    /// <summary>
    /// Noms reconnus pour l’affichage. Les anciennes sauvegardes enregistraient Vegeta sans accent.
    /// </summary>
    [JsonIgnore]
    public IEnumerable<string> ClassNames => ClassName.Split(
        '|',
        StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries
    );

    /// <summary>
    /// Returns false for null, empty or whitespace input; otherwise true if any '|' alternative
    /// matches. For ClassName "Gohan petit|Gohan", both "gohan" and "GOHAN PETIT" match.
    /// </summary>
    public bool Matches(string className)
    {
        return !string.IsNullOrWhiteSpace(className)
            && ClassNames.Any(name => SameName(name, className));
    }

    /// <summary>
    /// Trims both sides and compares them invariantly, ignoring case and nonspacing marks, so
    /// "Végéta" and " vegeta " compare equal. Both arguments must be non-null because Trim is
    /// called on each.
    /// </summary>
    public static bool SameName(string a, string b)
    {
        return string.Compare(
            a.Trim(),
            b.Trim(),
            CultureInfo.InvariantCulture,
            CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace
        ) == 0;
    }

    [JsonProperty("Titre")]
    public string Title { get; set; } = string.Empty;

    [JsonProperty("Texte")]
    public string Text { get; set; } = string.Empty;

    [JsonProperty("Technique")]
    public string Technique { get; set; } = string.Empty;

    /// <summary>
    /// Used when the file gives no aura; among the defaults only Broly overrides it.
    /// </summary>
    [JsonProperty("Aura")]
    public string Aura { get; set; } = "bleue";

    [JsonProperty("Sprite")]
    public string Sprite { get; set; } = string.Empty;

    [JsonProperty("Passif")]
    public string Passive { get; set; } = string.Empty;

    /// <summary>
    /// An empty list lets Load copy the default colors for a known class.
    /// </summary>
    [JsonProperty("Couleurs")]
    public List<MenuColorInfo> Colors { get; set; } = [];
}

/// <summary>
/// One color variant: a display name plus two color strings, given in the defaults as "#RRGGBB" hex
/// codes.
/// </summary>
internal sealed class MenuColorInfo
{
    [JsonProperty("Nom")]
    public string Name { get; set; } = string.Empty;

    [JsonProperty("Tissu")]
    public string Cloth { get; set; } = string.Empty;

    [JsonProperty("Second")]
    public string Second { get; set; } = string.Empty;
}

/// <summary>
/// One news item for the menu; only Title and Text are translated, and Icon is kept as written.
/// </summary>
internal sealed class MenuNewsInfo
{
    [JsonProperty("Icone")]
    public string Icon { get; set; } = string.Empty;

    [JsonProperty("Titre")]
    public string Title { get; set; } = string.Empty;

    [JsonProperty("Texte")]
    public string Text { get; set; } = string.Empty;
}
