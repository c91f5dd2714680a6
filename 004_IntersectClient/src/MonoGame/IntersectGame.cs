using Intersect.Client.Core;
using Intersect.Client.Core.Controls;
using Intersect.Client.General;
using Intersect.Client.MonoGame.Graphics;
using Intersect.Client.MonoGame.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Intersect.Client.MonoGame;

/// <summary>The MonoGame game: opens the window and runs Update and Draw each frame.</summary>
public class IntersectGame : Game
{
    private readonly GraphicsDeviceManager _graphics;

    private MonoInput _input;

    /// <summary>The gamepad as it was read the frame before.</summary>
    private GamePadState _pad;

    public IntersectGame()
    {
        _graphics = new GraphicsDeviceManager(this)
        {
            PreferredBackBufferWidth = 1280,
            PreferredBackBufferHeight = 720,
            SynchronizeWithVerticalRetrace = true,
        };

        // Les toiles se dessinent en cours d'image : l'écran doit garder ce qu'il a reçu avant.
        _graphics.PreparingDeviceSettings += (_, e) =>
            e.GraphicsDeviceInformation.PresentationParameters.RenderTargetUsage = RenderTargetUsage.PreserveContents;

        IsMouseVisible = true;
        Window.AllowUserResizing = true;
        Window.ClientSizeChanged += (_, _) =>
        {
            // Le tampon suit la fenêtre : l'image garde ses pixels au redimensionnement.
            if (Window.ClientBounds.Width > 0 && Window.ClientBounds.Height > 0)
            {
                _graphics.PreferredBackBufferWidth = Window.ClientBounds.Width;
                _graphics.PreferredBackBufferHeight = Window.ClientBounds.Height;
                _graphics.ApplyChanges();
            }
        };
    }

    protected override void Initialize()
    {
        base.Initialize();

        Globals.InputManager = _input = new MonoInput(Window);
        Core.Input.Attach(_input);
        Core.Graphics.InitGraphics(new MonoRenderer(_graphics));
        CarteGraphique.Noter();
        Main.Start();
    }

    protected override void Update(GameTime gameTime)
    {
        if (!Globals.IsRunning)
        {
            Exit();

            return;
        }

        // En tête de tour : l'image qui vient de finir est jugée.
        ChronoImage.NouvelleImage(IsActive);

        using var tour = ChronoImage.Etape("mise a jour", principale: true);
        _input.Active = IsActive;

        // La manette d'abord : ce qu'elle joue s'ajoute au clavier et à la souris de la trame.
        var pad = IsActive ? GamePad.GetState(PlayerIndex.One) : default;
        if (pad.IsConnected && !_pad.IsConnected)
        {
            Manette.Nommer(GamePad.GetCapabilities(PlayerIndex.One).DisplayName);
        }

        _input.ApplyGamePad(Manette.Lire(pad, _pad, gameTime.ElapsedGameTime));
        _pad = pad;
        _input.Update();
        Main.Update();
        base.Update(gameTime);
    }

    protected override void Draw(GameTime gameTime)
    {
        Core.Graphics.Render();
        base.Draw(gameTime);
    }
}
