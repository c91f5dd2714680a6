/*
 * Builds a temporary resources folder holding gui/Panel.png with three bytes of text, points the
 * client configuration at it and restores the old path in Dispose. One test reads the folder
 * through Coffre with no vault active. The others use a content manager whose loaders only record
 * the path and return blank textures, to check lookup by name, caching and the logging of missing
 * images.
 */
using Intersect.Client.Framework.Audio;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.Graphics;
using Intersect.Configuration;
using Intersect.Core;
using Xunit;

namespace Intersect.Tests.Framework;

[Collection(FrameworkCollection.Name)]
public sealed class ContentTests : IDisposable
{
    private readonly string _resources = Directory.CreateTempSubdirectory("h003-resources").FullName;

    private readonly string _previous = ClientConfiguration.ResourcesDirectory;

    public ContentTests()
    {
        Directory.CreateDirectory(Path.Combine(_resources, "gui"));
        File.WriteAllText(Path.Combine(_resources, "gui", "Panel.png"), "png");
        ClientConfiguration.ResourcesDirectory = _resources;
    }

    public void Dispose()
    {
        ClientConfiguration.ResourcesDirectory = _previous;
        Directory.Delete(_resources, true);
    }

    [Fact]
    public void WithoutAVaultTheVaultReadsThePlainFolder()
    {
        var panel = Path.Combine(_resources, "gui", "Panel.png");

        // With no vault active, each Coffre call below answers from the plain folder the
        // constructor wrote.
        Assert.False(Coffre.Actif);
        Assert.True(Coffre.CleDuJeuPresente);
        Assert.True(Coffre.Existe(panel));
        Assert.False(Coffre.Existe(Path.Combine(_resources, "gui", "absent.png")));
        Assert.True(Coffre.DossierExiste(Path.Combine(_resources, "gui")));
        Assert.Equal([panel], Coffre.Fichiers(Path.Combine(_resources, "gui"), "*.png"));
        Assert.Equal("png", Coffre.LireTexte(panel));
        using var flux = Coffre.Ouvrir(panel);
        // The three bytes of "png" written by the constructor.
        Assert.Equal(3, flux.Length);
    }

    [Fact]
    public void ATextureIsFoundByNameWithOrWithoutItsExtensionAndLoadedOnce()
    {
        var content = new Content();

        // Asked for in lower case and with its extension, the texture still resolves to Panel.png.
        var texture = content.GetTexture(TextureType.Gui, "panel.png");

        Assert.Equal("Panel.png", texture?.Name);
        Assert.Same(texture, content.GetTexture(TextureType.Gui, "PANEL"));
        Assert.Same(content, GameContentManager.Current);
        // A missing name gives null each time, and a Gui file is not found as an Item texture.
        Assert.Null(content.GetTexture(TextureType.Gui, "absent.png"));
        Assert.Null(content.GetTexture(TextureType.Gui, "absent.png"));
        Assert.Null(content.GetTexture(TextureType.Item, "panel.png"));
        // One path only: the second lookup reused the loaded texture and the misses loaded
        // nothing.
        Assert.Equal([Path.Combine(_resources, "gui", "Panel.png")], content.Loaded);
    }

    [Fact]
    public void APictureTheResourcesLackIsLoggedOnceWhateverItsCase()
    {
        var journal = new SonsAbsentsTests.Journal();
        var precedent = ApplicationContext.Context.Value;
        ApplicationContext.Context.Value = journal;
        try
        {
            var content = new Content();
            content.GetTexture(TextureType.Gui, "absent.png");
            content.GetTexture(TextureType.Gui, "ABSENT.png");
            content.GetTexture(TextureType.Gui, "panel.png");
        }
        finally
        {
            ApplicationContext.Context.Value = precedent;
        }

        // Both spellings of the missing name log a single line, and the picture that exists logs
        // nothing.
        Assert.Equal(["Image absente des ressources : gui/absent.png"], journal.Messages);
    }

    /// <summary>
    /// Loaders that need no graphics device: textures are recorded in Loaded and returned blank,
    /// and fonts and sounds come back null.
    /// </summary>
    private sealed class Content : GameContentManager
    {
        public readonly List<string> Loaded = [];

        protected override IGameTexture? LoadTexture(string name, string path)
        {
            Loaded.Add(path);

            return new BlankTexture(name, 1, 1);
        }

        protected override IFont? LoadFont(string name, string path) => null;

        protected override GameAudioSource? LoadSound(string name, string path) => null;

        protected override GameAudioSource? LoadMusic(string name, string path) => null;
    }
}
