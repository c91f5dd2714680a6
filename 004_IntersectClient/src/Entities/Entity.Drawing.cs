using Intersect.Client.Core;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.Entities;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Client.Maps;
using Intersect.Enums;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Framework.Core.Sprites;
using Intersect.GameObjects;

namespace Intersect.Client.Entities;

public partial class Entity
{
    private string _sprite = string.Empty;

    private string? _transformedSprite;

    private long _frameAt;

    /// <summary>La planche de l'entité : son nom dans le dossier des entités.</summary>
    public string Sprite
    {
        get => _sprite;
        set
        {
            if (_sprite == (value ?? string.Empty))
            {
                return;
            }

            _sprite = value ?? string.Empty;
            LoadTextures();
        }
    }

    /// <summary>La planche de la forme prise, vide sans transformation.</summary>
    public string? TransformedSprite
    {
        get => _transformedSprite;
        set
        {
            if (_transformedSprite == value)
            {
                return;
            }

            _transformedSprite = value;
            LoadTextures();
        }
    }

    /// <summary>La planche de marche.</summary>
    public IGameTexture? Texture { get; set; }

    /// <summary>Les planches de chaque animation, à côté de la planche de marche (« nom_idle.png »...).</summary>
    public Dictionary<SpriteAnimations, IGameTexture> AnimatedTextures { get; } = [];

    public SpriteAnimations SpriteAnimation { get; set; } = SpriteAnimations.Normal;

    public int SpriteFrame { get; set; }

    /// <summary>Le nombre d'images de l'animation en cours.</summary>
    public int SpriteFrames { get; protected set; } = 1;

    /// <summary>La fin du coup en cours (<see cref="Timing.Global"/>, Milliseconds).</summary>
    public long AttackTimer { get; set; }

    /// <summary>La fin de la pose du sort en cours.</summary>
    public long CastTimer { get; set; }

    public bool IsAttacking => AttackTimer > Timing.Global.Milliseconds;

    public bool IsCasting => CastTimer > Timing.Global.Milliseconds;

    /// <summary>La durée d'un coup, en millisecondes.</summary>
    public virtual int CalculateAttackTime()
    {
        var speed = Stat.Length > (int)Enums.Stat.Speed ? Stat[(int)Enums.Stat.Speed] : 0;

        return (int)Math.Clamp(1000f / (1f + Math.Max(0, speed) / 10f), 200f, 1000f);
    }

    /// <summary>La durée du geste en cours : celle d'un coup.</summary>
    public int DureeDuGeste() => CalculateAttackTime();

    /// <summary>Joue la pose du sort pendant <paramref name="durationMs"/> millisecondes.</summary>
    public void PlaySpellPose(long durationMs)
    {
        CastTimer = Timing.Global.Milliseconds + Math.Max(0, durationMs);
        ResetSpriteFrame();
    }

    /// <summary>Joue un geste de coup : la pose d'attaque, pendant la durée d'un coup.</summary>
    public void JouerLeGeste(int geste)
    {
        AttackTimer = Timing.Global.Milliseconds + CalculateAttackTime();
        ResetSpriteFrame();
    }

    /// <summary>Repart de la première image de l'animation.</summary>
    public void ResetSpriteFrame()
    {
        SpriteFrame = 0;
        _frameAt = Timing.Global.Milliseconds;
    }

    /// <summary>Relit les planches de l'entité, de sa forme quand elle en a pris une (<see cref="Transformation.TextureNameFor"/>).</summary>
    public virtual void LoadTextures()
    {
        AnimatedTextures.Clear();
        var name = Transformation.TextureNameFor(Sprite, TransformedSprite);
        var content = Globals.ContentManager;

        if (content == null || string.IsNullOrWhiteSpace(name))
        {
            Texture = null;

            return;
        }

        Texture = content.GetTexture(TextureType.Entity, name);

        var stem = Path.GetFileNameWithoutExtension(name);
        var extension = Path.GetExtension(name) is { Length: > 0 } given ? given : ".png";
        foreach (var animation in Enum.GetValues<SpriteAnimations>())
        {
            if (animation == SpriteAnimations.Normal)
            {
                continue;
            }

            if (content.GetTexture(TextureType.Entity, $"{stem}_{animation.ToString().ToLowerInvariant()}{extension}") is { } texture)
            {
                AnimatedTextures[animation] = texture;
            }
        }
    }

    /// <summary>L'animation que l'état de l'entité demande.</summary>
    protected virtual SpriteAnimations ChooseAnimation()
    {
        if (IsAttacking && AnimatedTextures.ContainsKey(SpriteAnimations.Attack))
        {
            return SpriteAnimations.Attack;
        }

        if (IsMoving)
        {
            return IsSprinting && AnimatedTextures.ContainsKey(SpriteAnimations.Run) ? SpriteAnimations.Run : SpriteAnimations.Normal;
        }

        return AnimatedTextures.ContainsKey(SpriteAnimations.Idle) ? SpriteAnimations.Idle : SpriteAnimations.Normal;
    }

    private void UpdateSpriteFrame(long now)
    {
        var animation = ChooseAnimation();
        if (animation != SpriteAnimation)
        {
            SpriteAnimation = animation;
            ResetSpriteFrame();
        }

        var (texture, columns) = AnimationTexture();
        SpriteFrames = Math.Max(1, columns);

        // Debout sur la planche de marche : la première image.
        if (SpriteAnimation == SpriteAnimations.Normal && !IsMoving)
        {
            SpriteFrame = 0;
            _frameAt = now;

            return;
        }

        var duration = SpriteAnimation switch
        {
            SpriteAnimations.Normal or SpriteAnimations.Run => GetMovementTime() / SpriteFrames,
            SpriteAnimations.Attack => CalculateAttackTime() / (float)SpriteFrames,
            _ => Math.Max(1, Options.Instance.Sprites.IdleFrameDuration),
        };

        if (texture != null && now - _frameAt >= duration)
        {
            SpriteFrame = (SpriteFrame + 1) % SpriteFrames;
            _frameAt = now;
        }
    }

    /// <summary>La planche de l'animation en cours, et le nombre de ses colonnes.</summary>
    private (IGameTexture? Texture, int Columns) AnimationTexture()
    {
        var normalFrames = Math.Max(1, Options.Instance.Sprites.NormalFrames);

        if (SpriteAnimation != SpriteAnimations.Normal && AnimatedTextures.TryGetValue(SpriteAnimation, out var animated))
        {
            var frames = SpriteAnimation == SpriteAnimations.Idle ? Options.Instance.Sprites.IdleFrames : normalFrames;

            return (animated, Texture == null ? Math.Max(1, frames) : Math.Max(1, SheetColumns(animated, Texture, frames)));
        }

        return (Texture, normalFrames);
    }

    /// <summary>La planche et le cadre de l'image en cours, pour la rangée <paramref name="row"/>.</summary>
    public bool TryGetFrame(int row, out IGameTexture? texture, out FloatRect source)
    {
        source = default;
        var name = Transformation.TextureNameFor(Sprite, TransformedSprite);

        if (Texture != null && SpriteSheets.ForEntity(name) is { } sheet)
        {
            var band = sheet.For(SpriteAnimation.ToString()).FirstOrDefault() ?? sheet.For(nameof(SpriteAnimations.Normal)).FirstOrDefault();
            if (band != null)
            {
                var (x, y, width, height) = sheet.FrameRect(band, SpriteFrame % Math.Max(1, band.Frames), row);
                texture = Texture;
                source = new FloatRect(x, y, width, height);

                return true;
            }
        }

        var (current, columns) = AnimationTexture();
        texture = current;
        if (current == null)
        {
            return false;
        }

        var rows = Math.Max(1, Options.Instance.Sprites.Directions);
        var frameWidth = current.Width / Math.Max(1, columns);
        var frameHeight = current.Height / rows;
        source = new FloatRect(SpriteFrame % Math.Max(1, columns) * frameWidth, Math.Min(row, rows - 1) * frameHeight, frameWidth, frameHeight);

        return frameWidth > 0 && frameHeight > 0;
    }

    /// <summary>La taille d'une image de la planche, une case à défaut de planche.</summary>
    private (float Width, float Height) FrameSize()
    {
        if (TryGetFrame(SpriteRow(DirectionFacing), out _, out var source))
        {
            return (source.Width, source.Height);
        }

        return (Options.Instance.Map.TileWidth, Options.Instance.Map.TileHeight);
    }

    /// <summary>La profondeur du dessin : les pieds les plus bas passent devant.</summary>
    public virtual float SortY => Origin.Y;

    /// <summary>
    /// Dessine l'entité : sa planche à l'image en cours, puis l'équipement porté par-dessus, dans l'ordre de la
    /// direction.
    /// </summary>
    public virtual void Draw()
    {
        if (IsHidden || IsDisposed || DrawMap == null)
        {
            return;
        }

        var row = SpriteRow(DirectionFacing);
        if (!TryGetFrame(row, out var texture, out var source) || texture == null)
        {
            return;
        }

        var origin = Origin;
        var destination = new FloatRect(MathF.Round(origin.X - source.Width / 2f), MathF.Round(origin.Y - source.Height), source.Width, source.Height);
        var tint = Color;
        var drawn = false;

        OnDrawing(row, ref texture, ref source, ref destination, ref tint, ref drawn);
        OnKiDrawing(row, ref texture, ref source, ref destination, ref tint, ref drawn);
        if (drawn)
        {
            return;
        }

        OnDrawingLife(row, ref texture, ref source, ref destination);

        // Dans l'eau, le bas du corps se dessine immergé (Meteo), et chaque couche est retenue pour son reflet.
        _immersion = Meteo.DebutPersonnage(this, destination);

        var order = Options.Instance.Equipment.Paperdoll.Directions;
        var slots = row < order.Length ? order[row] : null;
        if (slots == null || !slots.Contains("Player"))
        {
            DrawLayer(texture, source, destination, tint);
        }

        foreach (var slot in slots ?? [])
        {
            if (slot == "Player")
            {
                DrawLayer(texture, source, destination, tint);

                continue;
            }

            DrawPaperdoll(slot, texture, source, destination);
        }

        Meteo.FinPersonnage(this, destination, _immersion);
        OnDrawn(row, texture, source, destination, tint);
        OnDrawnLife(texture, source, destination);
        OnKiDrawn(texture, source, destination, tint);
    }

    /// <summary>Les lignes du corps sous l'eau à l'image en cours.</summary>
    private int _immersion;

    /// <summary>Une couche du corps : immergée par la météo quand il le faut, retenue pour les reflets.</summary>
    private void DrawLayer(IGameTexture texture, FloatRect source, FloatRect destination, Color tint)
    {
        if (_immersion > 0)
        {
            Meteo.DessinerCouche(this, texture, source, destination, tint, _immersion);
            return;
        }

        Graphics.DrawGameTexture(texture, source, destination, tint);
        Meteo.RetenirCouche(this, texture, source, destination, tint);
    }

    /// <summary>
    /// Ce que les traits du monde changent au dessin d'une entité : la planche, le cadre, la teinte ; ou le
    /// dessin tout entier (<paramref name="drawn"/>).
    /// </summary>
    partial void OnDrawing(int row, ref IGameTexture texture, ref FloatRect source, ref FloatRect destination, ref Color tint, ref bool drawn);

    /// <summary>Ce que les traits du monde dessinent par-dessus l'entité, une fois son corps et ses tenues dessinés.</summary>
    partial void OnDrawn(int row, IGameTexture texture, FloatRect source, FloatRect destination, Color tint);

    /// <summary>
    /// Ce que la vie du monde change au dessin d'une entité (le geste d'un métier, ce qui se dessine derrière
    /// elle), puis ce qu'elle dessine devant.
    /// </summary>
    partial void OnDrawingLife(int row, ref IGameTexture texture, ref FloatRect source, ref FloatRect destination);

    partial void OnDrawnLife(IGameTexture texture, FloatRect source, FloatRect destination);

    /// <summary>Ce que le ki, le vol et les formes changent au dessin d'une entité, et ce qu'ils dessinent derrière elle.</summary>
    partial void OnKiDrawing(int row, ref IGameTexture texture, ref FloatRect source, ref FloatRect destination, ref Color tint, ref bool drawn);

    /// <summary>Ce que le ki, le vol et les formes dessinent devant l'entité, une fois son corps et ses tenues dessinés.</summary>
    partial void OnKiDrawn(IGameTexture texture, FloatRect source, FloatRect destination, Color tint);

    private void DrawPaperdoll(string slotName, IGameTexture body, FloatRect source, FloatRect destination)
    {
        var slot = Options.Instance.Equipment.Slots.IndexOf(slotName);
        if (slot < 0 || slot >= Equipment.Length || Equipment[slot] == Guid.Empty || !ItemDescriptor.TryGet(Equipment[slot], out var item))
        {
            return;
        }

        var paperdoll = Gender == Gender.Male ? item.MalePaperdoll : item.FemalePaperdoll;
        if (string.IsNullOrWhiteSpace(paperdoll) || Globals.ContentManager?.GetTexture(TextureType.Paperdoll, paperdoll) is not { } outfit)
        {
            return;
        }

        // La tenue suit la même grille que le corps : le cadre est pris à la même place, à l'échelle de sa
        // planche.
        var scaleX = outfit.Width / (float)body.Width;
        var scaleY = outfit.Height / (float)body.Height;
        var outfitSource = new FloatRect(source.X * scaleX, source.Y * scaleY, source.Width * scaleX, source.Height * scaleY);
        DrawLayer(outfit, outfitSource, destination, item.Color ?? Color.White);
    }

    #region Les bulles et le nom

    /// <summary>Les bulles de paroles au-dessus de la tête, la plus récente en dernier.</summary>
    public List<ChatBubble> ChatBubbles { get; } = [];

    /// <summary>Une bulle de paroles, six secondes au-dessus de la tête.</summary>
    public void AddChatBubble(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        ChatBubbles.Add(new ChatBubble(text, Timing.Global.Milliseconds + ChatBubbleMs));
        if (ChatBubbles.Count > 3)
        {
            ChatBubbles.RemoveAt(0);
        }
    }

    private const long ChatBubbleMs = 6000;

    public readonly record struct ChatBubble(string Text, long ExpiresAt);

    /// <summary>L'emote montrée au-dessus de la tête, et quand elle s'efface.</summary>
    public (EmoteDescriptor Emote, long ExpiresAt)? Emote { get; private set; }

    /// <summary>Une emote au-dessus de la tête, le temps qu'elle dure ; elle remplace la précédente.</summary>
    public void ShowEmote(EmoteDescriptor emote) => Emote = (emote, Timing.Global.Milliseconds + emote.DurationMs);

    /// <summary>Si le nom est écrit au-dessus de l'entité.</summary>
    protected virtual bool ShowsName => !IsHidden && !string.IsNullOrWhiteSpace(Name);

    /// <summary>La couleur du nom.</summary>
    protected virtual Color NameColor => Type == EntityType.Player ? Color.White : new Color(255, 255, 230, 140);

    /// <summary>
    /// Dessine ce qui flotte au-dessus de l'entité : son nom, sa barre de vie quand elle est blessée, ses
    /// bulles. Après toutes les entités, pour que rien ne les cache.
    /// </summary>
    public virtual void DrawOverhead()
    {
        if (IsHidden || IsDisposed || DrawMap == null || Graphics.Renderer is not { } renderer)
        {
            return;
        }

        var top = GetTop();
        var centerX = Origin.X;

        if (ShowsName)
        {
            var size = TexteMonde.Mesurer(Name, Graphics.ActionMsgFont, TexteMonde.Taille(NameFontSize));
            top -= size.Y + 2;
            TexteMonde.Ecrire(Name, Graphics.ActionMsgFont, TexteMonde.Taille(NameFontSize), centerX - size.X / 2f, top, NameColor, Color.Black);
        }

        var health = (int)Enums.Vital.Health;
        if (MaxVital.Length > health && MaxVital[health] > 0 && Vital[health] < MaxVital[health] && Vital[health] > 0)
        {
            const float width = 28f;
            const float height = 3f;
            top -= height + 2;
            var ratio = Math.Clamp(Vital[health] / (float)MaxVital[health], 0f, 1f);
            var pixel = renderer.WhitePixel;
            Graphics.DrawGameTexture(pixel, new FloatRect(0, 0, 1, 1), new FloatRect(centerX - width / 2f, top, width, height), new Color(200, 0, 0, 0));
            Graphics.DrawGameTexture(pixel, new FloatRect(0, 0, 1, 1), new FloatRect(centerX - width / 2f, top, width * ratio, height), new Color(255, 220, 40, 40));
        }

        foreach (var bubble in Enumerable.Reverse(ChatBubbles))
        {
            var size = TexteMonde.Mesurer(bubble.Text, Graphics.ActionMsgFont, TexteMonde.Taille(NameFontSize));
            top -= size.Y + 6;
            var box = new FloatRect(MathF.Round(centerX - size.X / 2f - 3), MathF.Round(top - 2), size.X + 6, size.Y + 4);
            Graphics.DrawGameTexture(renderer.WhitePixel, new FloatRect(0, 0, 1, 1), box, new Color(220, 255, 255, 255));
            TexteMonde.Ecrire(bubble.Text, Graphics.ActionMsgFont, TexteMonde.Taille(NameFontSize), box.X + 3, box.Y + 2, Color.Black);
        }

        // L'icône de l'emote, posée au-dessus de la tête à son décalage.
        if (Emote is ({ } emote, var expiresAt) && expiresAt > Timing.Global.Milliseconds &&
            Globals.ContentManager?.GetTexture(TextureType.Item, emote.Icon) is { } icon)
        {
            var head = GetTop() + emote.OffsetY;
            Graphics.DrawGameTexture(icon, new FloatRect(0, 0, icon.Width, icon.Height), new FloatRect(centerX + emote.OffsetX - icon.Width / 2f, head - icon.Height, icon.Width, icon.Height), Color.White);
        }
    }

    private const int NameFontSize = 8;

    #endregion
}
