using Intersect.Client.Framework.Audio;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.MonoGame.Audio;
using Intersect.Client.MonoGame.Graphics;
using Intersect.Core;
using Microsoft.Extensions.Logging;

namespace Intersect.Client.MonoGame.File_Management;

/// <summary>
/// The resources read through MonoGame: PNG textures, TTF fonts, WAV or OGG sounds and musics.
/// </summary>
public sealed class MonoContentManager(MonoRenderer? renderer) : GameContentManager
{
    /// <summary>The font of the text that names none, or one that the resources lack.</summary>
    public const string DefaultFont = "dejavusans";

    protected override string DefaultFontName => DefaultFont;

    protected override IGameTexture? LoadTexture(string name, string path) => renderer?.LoadTexture(name, path);

    protected override IFont? LoadFont(string name, string path)
    {
        try
        {
            return new MonoFont(Path.GetFileNameWithoutExtension(name), Coffre.LireOctets(path));
        }
        catch (Exception exception)
        {
            ApplicationContext.Context.Value?.Logger.LogWarning(exception, "Police illisible : {Police}", path);

            return null;
        }
    }

    protected override GameAudioSource? LoadSound(string name, string path) => new MonoSoundSource(name, path);

    protected override GameAudioSource? LoadMusic(string name, string path) => new MonoSoundSource(name, path);
}
