/*
 * Lets the interface run with no window: a renderer that records instead of drawing, a content
 * manager that builds blank textures and named fonts, and an input with no keys or mouse. The
 * constructor writes empty font files and the pictures asked for into a fresh temporary folder and
 * points the client's resources there. It then installs itself, its content and its input into the
 * client's global slots, and Dispose resets them and deletes the folder. Drawing keeps only texts
 * and texture names, and all text is measured at a fixed size per character.
 */
using System.Numerics;

using Intersect.Client.Core;
using Intersect.Client.Framework.Audio;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Input;
using Intersect.Client.General;
using Intersect.Configuration;

namespace Intersect.Tests.Interface;

/// <summary>
/// A screen for the interface's tests: a renderer that draws nothing but keeps the texts written
/// on it and the names of the textures drawn, and content whose fonts and textures are files named in a resources folder of its own.
/// </summary>
internal sealed class TestScreen : GameRenderer, IDisposable
{
    /// <summary>
    /// A new Guid names each screen's folder, so two screens do not share files.
    /// </summary>
    private readonly string _resources = Path.Combine(Path.GetTempPath(), "interface-tests-" + Guid.NewGuid().ToString("N"));

    /// <param name="files">The pictures the content holds: a bare name is an entity's sheet, "folder/name" a file of that folder.</param>
    public TestScreen(params string[] files)
    {
        Directory.CreateDirectory(Path.Combine(_resources, "fonts"));
        Directory.CreateDirectory(Path.Combine(_resources, "entities"));
        // Empty .ttf files under fonts for four font names. The content's LoadFont builds a Font
        // from the name alone.
        foreach (var font in new[] { "chakrapetch", "chakrapetchmedium", "rajdhanibold", "sairamenu" })
        {
            File.WriteAllBytes(Path.Combine(_resources, "fonts", font + ".ttf"), []);
        }

        foreach (var file in files)
        {
            // "hero.png" goes to entities/hero.png, while "a/b.png" keeps its own folder, which is
            // created first.
            var path = Path.Combine(_resources, file.Contains('/') ? file : Path.Combine("entities", file));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, []);
        }

        // These slots are global to the process; Dispose resets each one.
        ClientConfiguration.ResourcesDirectory = _resources;
        Globals.ContentManager = new Content();
        Graphics.Renderer = this;
        Globals.InputManager = new NoInput();
    }

    /// <summary>Every text drawn since the last <see cref="Clear"/>.</summary>
    public List<string> Texts { get; } = [];

    /// <summary>The name of every texture drawn.</summary>
    public List<string> Drawn { get; } = [];

    /// <summary>The screen's size, which a test may set (the program's window opens at 1280×720).</summary>
    public Point Size { get; set; } = new(1920, 1080);

    public override int ScreenWidth => Size.X;

    public override int ScreenHeight => Size.Y;

    public override IGameTexture WhitePixel { get; } = new BlankTexture("pixel", 1, 1);

    public override Rectangle? ClipRectangle { get; set; }

    public override void End()
    {
    }

    protected override void BeginFrame()
    {
    }

    /// <summary>
    /// Only Texts is cleared here, so Drawn keeps growing for the screen's whole life.
    /// </summary>
    public override void Clear(Color color) => Texts.Clear();

    public override void DrawTexture(IGameTexture texture, float sx, float sy, float sw, float sh, float tx, float ty, float tw, float th, Color renderColor, IGameRenderTexture? renderTarget = null, GameBlendModes blendMode = GameBlendModes.None, object? effect = null, float rotationDegrees = 0f)
    {
        Drawn.Add(texture.Name);
    }

    public override void DrawString(string text, IFont font, int fontSize, float x, float y, float fontScale, Color fontColor, bool worldPos = true, IGameRenderTexture? renderTexture = null, FloatRect? viewport = null, Color? borderColor = null)
    {
        Texts.Add(text);
    }

    public override void DrawStringScaled(string text, IFont font, int fontSize, float x, float y, float scale, Color color, float spacing = 0)
    {
        Texts.Add(text);
    }

    public override Vector2 MeasureText(string text, IFont? font, int fontSize, float fontScale) => new(text.Length * 6, 10);

    public override Vector2 MeasureTextScaled(string text, IFont? font, int fontSize, float scale, float spacing = 0) => new(text.Length * 6, 10);

    public override (float Top, float Bottom) MeasureTextInk(string text, IFont? font, int fontSize, float fontScale) => (0, 10);

    public override IGameRenderTexture CreateRenderTexture(int width, int height) => new RenderTexture(width, height);

    public override IGameTexture CreateTextureFromPixels(string name, int width, int height, byte[] rgba, Func<Stream>? source = null) => new BlankTexture(name, width, height);

    public override IGameTexture CreateTextureFromStreamFactory(string name, Func<Stream> factory) => new BlankTexture(name, 1, 1);

    /// <summary>
    /// Every texture loaded here is 128 by 192, whatever the file holds.
    /// </summary>
    public override IGameTexture LoadTexture(string name, string filePath) => new BlankTexture(name, 128, 192);

    /// <summary>
    /// Reports no pixels: an empty array, a zero size and false.
    /// </summary>
    public override bool TryReadPixels(IGameTexture texture, out byte[] pixels, out int width, out int height)
    {
        (pixels, width, height) = ([], 0, 0);
        return false;
    }

    public void Dispose()
    {
        Graphics.Renderer = null;
        Globals.InputManager = null;
        Globals.ContentManager = null;
        ClientConfiguration.ResourcesDirectory = "resources";
        // The recursive delete removes the written fonts and pictures with the folder.
        Directory.Delete(_resources, true);
    }

    /// <summary>A mouse that stays out of the screen, no key held.</summary>
    private sealed class NoInput : GameInput
    {
        public override bool IsKeyDown(Keys key) => false;

        public override bool IsMouseButtonDown(MouseButton button) => false;

        public override bool WasMouseButtonDown(MouseButton button) => false;

        /// <summary>
        /// (-1, -1) lies outside the screen, so the mouse points at no control.
        /// </summary>
        public override Pointf GetMousePosition() => new(-1, -1);

        public override void Update()
        {
        }
    }

    private sealed class Content : GameContentManager
    {
        protected override IGameTexture? LoadTexture(string name, string path) => new BlankTexture(name, 128, 192);

        /// <summary>
        /// "chakrapetch.ttf" gives a font named "chakrapetch". Sounds and music load as null.
        /// </summary>
        protected override IFont? LoadFont(string name, string path) => new Font(Path.GetFileNameWithoutExtension(name));

        protected override GameAudioSource? LoadSound(string name, string path) => null;

        protected override GameAudioSource? LoadMusic(string name, string path) => null;
    }

    private sealed class Font(string name) : IFont
    {
        public string Name { get; } = name;

        public IReadOnlyList<int> SupportedSizes { get; } = [];
    }

    /// <summary>
    /// Render targets are blank textures named "target", and their Clear and End do nothing.
    /// </summary>
    private sealed class RenderTexture(int width, int height) : BlankTexture("target", width, height), IGameRenderTexture
    {
        public void Clear(Color color)
        {
        }

        public void End()
        {
        }
    }
}
