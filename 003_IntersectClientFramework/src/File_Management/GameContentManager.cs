using Intersect.Client.Framework.Audio;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.Graphics;
using Intersect.Configuration;
using Intersect.Core;
using Microsoft.Extensions.Logging;

namespace Intersect.Client.Framework.File_Management;

/// <summary>
/// The client's textures, fonts, sounds and music, found by name in the folders of the resources (through the
/// vault, <see cref="Coffre"/>) and loaded by the engine the first time they are asked for.
/// </summary>
/// <remarks>
/// A name is found with or without its extension and regardless of case. What a folder does not hold is
/// answered null, and the answer is kept: asking again each frame does not go back to the disk. A picture
/// the resources lack is logged once, the first time its name is asked for.
/// </remarks>
public abstract class GameContentManager
{
    /// <summary>The content manager in use, set when the engine's one is made.</summary>
    public static GameContentManager Current { get; private set; }

    private readonly Dictionary<string, Dictionary<string, string>> _dossiers = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>What each name asked for in a folder gave, null included.</summary>
    private readonly Dictionary<string, object?> _parNom = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>What each file gave, so that two names of one file share it.</summary>
    private readonly Dictionary<string, object?> _chargesParFichier = new(StringComparer.OrdinalIgnoreCase);

    protected GameContentManager()
    {
        Current = this;
    }

    /// <summary>The folder of the resources a family of textures is read from.</summary>
    public static string FolderOf(TextureType type) => type switch
    {
        TextureType.Tileset => "tilesets",
        TextureType.Item => "items",
        TextureType.Entity => "entities",
        TextureType.Spell => "spells",
        TextureType.Animation => "animations",
        TextureType.Face => "faces",
        TextureType.Image => "images",
        TextureType.Paperdoll => "paperdolls",
        TextureType.Gui => "gui",
        TextureType.Misc => "misc",
        _ => string.Empty,
    };

    public IGameTexture? GetTexture(TextureType type, string name) => Charger(FolderOf(type), name, LoadTexture, signaler: true);

    /// <summary>A font the resources lack is answered with the engine's default one, so that the text still shows.</summary>
    public IFont? GetFont(string name) => Charger("fonts", name, LoadFont) ?? Charger("fonts", DefaultFontName, LoadFont);

    public GameAudioSource? GetSound(string name) => Charger("sounds", name, LoadSound);

    public GameAudioSource? GetMusic(string name) => Charger("music", name, LoadMusic);

    /// <summary>The font the engine ships, that stands for the ones the resources lack.</summary>
    protected virtual string? DefaultFontName => null;

    /// <summary>Loads a texture from its file; <paramref name="name"/> is the file's name.</summary>
    protected abstract IGameTexture? LoadTexture(string name, string path);

    /// <summary>Loads a font from its file.</summary>
    protected abstract IFont? LoadFont(string name, string path);

    /// <summary>Loads a sound from its file.</summary>
    protected abstract GameAudioSource? LoadSound(string name, string path);

    /// <summary>Loads a piece of music from its file.</summary>
    protected abstract GameAudioSource? LoadMusic(string name, string path);

    /// <summary>What a name gives in a folder, loaded from its file the first time; the file's own name is handed to the loader.</summary>
    private T? Charger<T>(string dossier, string name, Func<string, string, T?> charger, bool signaler = false)
        where T : class
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        var cle = dossier + "/" + name;
        if (!_parNom.TryGetValue(cle, out var chargee))
        {
            var chemin = Trouver(dossier, name);
            if (chemin == null && signaler)
            {
                ApplicationContext.Context.Value?.Logger.LogWarning("Image absente des ressources : {Image}", cle);
            }
            else if (chemin != null && !_chargesParFichier.TryGetValue(chemin, out chargee))
            {
                chargee = charger(Path.GetFileName(chemin), chemin);
                _chargesParFichier[chemin] = chargee;
            }

            _parNom[cle] = chargee;
        }

        return chargee as T;
    }

    /// <summary>The path of the file of this name in a folder of the resources, or null when it holds none.</summary>
    protected string? Trouver(string dossier, string name)
    {
        if (!_dossiers.TryGetValue(dossier, out var fichiers))
        {
            fichiers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var chemin = Path.Combine(ClientConfiguration.ResourcesDirectory, dossier);
            foreach (var fichier in Coffre.Fichiers(chemin))
            {
                var nom = Path.GetFileName(fichier);
                fichiers[nom] = fichier;
                fichiers.TryAdd(Path.GetFileNameWithoutExtension(nom), fichier);
            }

            _dossiers[dossier] = fichiers;
        }

        return fichiers.TryGetValue(name.Replace('\\', '/'), out var trouve) ? trouve : null;
    }
}
