/*
 * Builds the creatable classes from menu content and unlocked game class descriptors, turns clicks
 * and key presses on the selection and creation screens into slot, class, outfit and turn changes,
 * and sends select, new, create and delete requests through PacketSender. Each request sets
 * Globals.WaitingOnServer, and most request handlers return early while it is set.
 * UpdateCharacters runs each frame: it eases the stage position, fades the turn buttons and the
 * "coming" subtitle, and falls back to the main menu if the connection drops. The Draw methods
 * render the stage, the header and the turn buttons, and register hit zones whose ids
 * OnCharacterClick parses.
 */
using Intersect.Client.Core;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.Chat;
using Intersect.Client.Localization;
using Intersect.Client.Networking;
using Intersect.Enums;
using Intersect.Framework.Core.GameObjects.PlayerClass;
using Intersect.Models;
using Intersect.Network;
using Intersect.Network.Packets.Client;
using Intersect.Network.Packets.Server;
using Intersect.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Intersect.Client.Interface.Menu;

/// <summary>
/// La scène personnages de l'interface du jeu : choisir un personnage, en créer un, ou en supprimer un
/// après confirmation.
/// </summary>
internal sealed partial class MenuScene : IDisposable
{
    // Les classes du contenu du menu, reliées aux classes du jeu par leur nom, puis les classes restantes.
    // Quand une classe a un créateur, elle seule est proposée.
    private static List<CreationClass> BuildClasses()
    {
        // Only unlocked descriptors are candidates, and OfType also drops any null or differently
        // typed values from the lookup.
        var available = Intersect.Models.DatabaseObject<ClassDescriptor>.Lookup.Values.OfType<ClassDescriptor>().Where(descriptor => !descriptor.Locked).ToList();
        var used = new HashSet<Guid>();
        var entries = new List<CreationClass>();
        // Every descriptor that matches any of a menu class's ClassNames is marked used, but only
        // the first match becomes that entry's descriptor, so a menu class with no match gets a
        // null descriptor.
        foreach (var info in MenuContent.Current.Classes)
        {
            ClassDescriptor descriptor = null;
            foreach (var name in info.ClassNames)
            {
                foreach (var candidate in available.Where(candidate => MenuClassInfo.SameName(candidate.Name, name)))
                {
                    // The ??= keeps the first match, while later matches are still recorded in
                    // used so they don't come back as extra entries below.
                    descriptor ??= candidate;
                    used.Add(candidate.Id);
                }
            }

            entries.Add(Describe(info, descriptor));
        }

        // Unlocked descriptors that no menu class claimed are appended after all menu classes,
        // each with a MenuClassInfo built from its own name.
        foreach (var candidate in available.Where(candidate => !used.Contains(candidate.Id)))
        {
            entries.Add(Describe(new MenuClassInfo { Name = Traduction.Contenu(candidate.Name), ClassName = candidate.Name }, candidate));
        }

        // If any entry has creator bodies, the list collapses to the first such entry; for example
        // [A, B (2 bodies), C (1 body)] gives [B].
        var validEntry = entries.FirstOrDefault(entry => entry.Bodies.Count > 0);
        return validEntry is null ? entries : [validEntry];
    }

    private static CreationClass Describe(MenuClassInfo info, ClassDescriptor descriptor)
    {
        // An entry with creator bodies takes the first body's index and sprite and gets no
        // outfits; the rest of the method only handles classes without bodies.
        var bodies = CreatorBodies(descriptor);
        if (bodies is not null && bodies.Count > 0)
        {
            return new CreationClass(info, descriptor, bodies[0].Index, bodies[0].Sprite, Array.Empty<(int, string)>(), bodies);
        }

        var index = -1;
        if (descriptor is not null)
        {
            // The sprite index is the first male sprite with a non-empty name, else 0 if the
            // descriptor has any sprites, else -1.
            index = descriptor.Sprites.FindIndex(sprite => sprite.Gender == Gender.Male && !string.IsNullOrEmpty(sprite.Sprite));
            if (index < 0 && descriptor.Sprites.Count > 0) index = 0;
        }

        var sprite2 = index >= 0 ? descriptor.Sprites[index].Sprite : null;
        // If the descriptor gives no sprite name, the menu content's own sprite is used; a name
        // whose entity texture can't be loaded is then treated as no sprite at all.
        if (string.IsNullOrEmpty(sprite2) && !string.IsNullOrWhiteSpace(info.Sprite)) sprite2 = info.Sprite;
        if (string.IsNullOrEmpty(sprite2) || GameContentManager.Current.GetTexture(TextureType.Entity, sprite2) is null) sprite2 = null;

        // Les teintes : une image par teinte, nommée d'après l'image de base (« -c1 », « -c2 »…).
        var colored = new List<(int, string)>();
        // Outfits are only built when there is a descriptor, an index and a loadable sprite; the
        // base sprite is always outfit 0.
        if (descriptor is not null && index >= 0 && sprite2 is not null)
        {
            colored.Add((index, sprite2));
            var stem = System.IO.Path.GetFileNameWithoutExtension(sprite2);
            var extension = System.IO.Path.GetExtension(sprite2);
            // Outfits start at colour 1. With a base of "mage.png" and three colours, the loop
            // looks for "mage-c1.png" and then "mage-c2.png", and it stops at the first one
            // missing from the descriptor or from the textures, so a gap cuts off every later
            // colour. The name is built from the file name without its folder.
            for (var color = 1; color < info.Colors.Count; color++)
            {
                var name = $"{stem}-c{color}{extension}";
                // The match ignores case, and the ?. operator skips null sprite entries.
                var colorIndex = descriptor.Sprites.FindIndex(candidate => string.Equals(candidate?.Sprite, name, StringComparison.OrdinalIgnoreCase));
                if (colorIndex < 0 || GameContentManager.Current.GetTexture(TextureType.Entity, name) is null) break;
                colored.Add((colorIndex, name));
            }
        }

        return new CreationClass(info, descriptor, index, sprite2, colored, Array.Empty<CreatorBody>());
    }

    private (int Index, string Sprite)? CurrentOutfit(CreationClass entry)
    {
        // _outfitIndex is clamped into range, so an index left over from another class can't go
        // out of bounds; an entry with no outfits gives null.
        return entry.Outfits.Count > 0 ? entry.Outfits[Math.Clamp(_outfitIndex, 0, entry.Outfits.Count - 1)] : null;
    }

    private (int Index, string Sprite)? CurrentLook(CreationClass entry)
    {
        // A creator body takes priority over an outfit.
        if (CurrentBody(entry) is { } body) return (body.Index, body.Sprite);
        return CurrentOutfit(entry);
    }

    private string ClassSmallText(CreationClass entry)
        => !entry.HasSprite
            ? Strings.MenuScene.SpriteComing
            : entry.Available
                ? entry.Info.Technique
                : Strings.MenuScene.ClassComing;

    // sound : le premier cadrage du menu ne salue pas, celui que le joueur choisit, si.
    private void SelectClass(int index, long now, bool sound, bool force = false)
    {
        if (_classes.Count == 0) return;
        // La liste boucle : après la dernière classe, on revient à la première.
        var clamped = ((index % _classes.Count) + _classes.Count) % _classes.Count;
        // Reselecting the current class does nothing unless force is set, and force re-runs the
        // band move or the creator start for the same class.
        if (clamped == _classIndex && !force) return;
        _classIndex = clamped;
        // The outfit is reset because each class has its own outfit list.
        _outfitIndex = 0;
        var entry = _classes[clamped];
        if (entry.Bodies.Count > 0) StartCreator(now, force);
        else MoveBand(clamped, entry.Info.Name, ClassSmallText(entry), now, force);

        // An unavailable class shows its error as soon as it is selected, not only on submit.
        _creationError = entry.Available ? string.Empty : Strings.MenuScene.ClassComingError;
        Materialize(now);
        if (sound) Sound("menu_hover.wav");
    }

    // Déplace et redimensionne le cadre lumineux sur la classe choisie ; sans animation quand l'écran de création est encore caché.
    private void MoveBand(int row, string name, string small, long now, bool force)
    {
        // The chosen row slides 10 px over 220 ms, and every other row slides back to 0.
        for (var index = 0; index < _classShift.Length; index++) _classShift[index].Set(index == row ? 10f : 0f, now, 220f, 0f, MenuDraw.EaseSlide);
        var nameWidth = MenuDraw.Measure(MenuDraw.Upper(name), MenuFont.Saira, 34f, 0.01f).Item1;
        var smallWidth = MenuDraw.Measure(MenuDraw.Upper(small), MenuFont.Chakra, 13f, 0.14f).Item1;
        // The band is centred vertically on the row's swatch.
        var y = row * ClassRowHeight + (ClassRowHeight - SwatchSize) / 2f;
        // The band is wide enough for the wider of the upper-cased name and small text, plus the
        // swatch gap and 64 px.
        var width = SwatchGap + MathF.Max(nameWidth, smallWidth) + 64f;
        _classBandY.Set(y, now, 220f, 0f, MenuDraw.EaseSlide);
        _classBandWidth.Set(width, now, 220f, 0f, MenuDraw.EaseSlide);
        // When forced while the creation screen is still nearly invisible, every tween jumps to
        // its target, so the band is already in place when the screen fades in.
        if (force && _creationAlpha.Value(now) < 0.01f) { _classBandY.Snap(y); _classBandWidth.Snap(width); foreach (var tween in _classShift) tween.Snap(tween.Target); }
    }

    private void SelectOutfit(int index, long now)
    {
        if (_classes.Count == 0) return;
        var entry = _classes[_classIndex];
        // An out-of-range index or the current index is ignored without a sound.
        if (index < 0 || index >= entry.Outfits.Count || index == _outfitIndex) return;
        _outfitIndex = index;
        // _materializedAt is passed to _stage.Draw, so setting it to now restarts that timing for
        // the new outfit.
        _materializedAt = now;
        Sound("menu_hover.wav");
    }

    private void Turn(int sense)
    {
        _stage.Turn(sense);
        Sound("menu_hover.wav");
    }

    private void CyclePreview(int sense, long now)
    {
        // With zero or one preview there is nothing to cycle; otherwise the index wraps, so with 3
        // previews and sense -1, index 0 becomes 2.
        if (_previews.Length <= 1) return;
        _previewIndex = ((_previewIndex + sense) % _previews.Length + _previews.Length) % _previews.Length;
        Materialize(now);
        Sound("menu_hover.wav");
    }

    private void SelectSlot(int index, long now)
    {
        if (index < 0 || index >= _previews.Length || Globals.WaitingOnServer) return;
        // Clicking an empty slot (Guid.Empty id) asks the server to start a creation instead of
        // selecting the slot.
        if (_previews[index].Id == Guid.Empty) { _previewIndex = index; RequestCreation(now); return; }
        if (index != _previewIndex) { _previewIndex = index; Materialize(now); Sound("menu_hover.wav"); }
    }

    private void Play(long now)
    {
        // Needs a selected character, no pending request and no loading screen already shown.
        if (CurrentPreview is not { } preview || Globals.WaitingOnServer || MenuLoadingScreen.IsActive) return;
        Sound("menu_open.wav");
        // The loading screen starts before the packet is sent, using the character's last known
        // place.
        MenuLoadingScreen.Start(MenuLastPlaces.Get(preview.Id), RandomTip());
        ChatboxMsg.ClearMessages();
        PacketSender.SendSelectCharacter(preview.Id);
        Globals.WaitingOnServer = true;
    }

    private void RequestCreation(long now)
    {
        if (Globals.WaitingOnServer) return;
        Sound("menu_click.wav");
        StartBusy(MenuScreen.Selection, now, Strings.MenuScene.CreateWarrior, 900f);
        PacketSender.SendNewCharacter();
        Globals.WaitingOnServer = true;
    }

    private void ConfirmDelete(long now)
    {
        // The modal closes and the back sound plays even when the request is then refused.
        CloseModal(now, false);
        Sound("menu_back.wav");
        if (CurrentPreview is not { } preview || Globals.WaitingOnServer) return;
        // The name and id of the character being deleted are recorded and any earlier delete
        // message is cleared before sending.
        _pendingDeleteName = preview.Name;
        _pendingDeleteId = preview.Id;
        _deleteMessage = null;
        PacketSender.SendDeleteCharacter(preview.Id);
        Globals.WaitingOnServer = true;
    }

    private void Logout(long now)
    {
        Sound("menu_back.wav");
        // Logout does not check WaitingOnServer; it clears the session, the previews, the pending
        // action and the busy state before Main.Logout.
        _pendingToast = Strings.MenuScene.LoggedOut;
        _sessionActive = false;
        _bienvenueFaite = false;
        _previews = Array.Empty<CharacterSelectionPreviewMetadata>();
        _pendingAction = null;
        ClearBusy();
        Main.Logout(false, true);
    }

    // Sans sélection où revenir (aucun personnage, ou création imposée), le retour déconnecte.
    private void BackFromCreation(long now)
    {
        // The check is on ids, so a list that holds only empty slots also counts as having no
        // character.
        if (_forceCreation || !_previews.Any(preview => preview.Id != Guid.Empty))
        {
            Logout(now);
            return;
        }

        Sound("menu_back.wav");
        ClearBusy();
        Go(MenuScreen.Selection, now, false);
    }

    // Le clic passe le nom, la classe et l'apparence au serveur.
    private void SubmitCreation(long now)
    {
        // Ignored while busy, while a request is pending, or when there is no class.
        if (_busyScreen is not null || Globals.WaitingOnServer || _classes.Count == 0) return;
        var entry = _classes[_classIndex];
        // A null field becomes an empty name, which then fails the username check.
        var name = _characterName.Text?.Trim() ?? string.Empty;

        // Availability is checked before the name, so an unavailable class reports that error
        // first.
        if (!entry.Available)
        {
            FailCreation(Strings.MenuScene.ClassComingError, now);
            return;
        }

        if (!FieldChecking.IsValidUsername(name, Strings.Regex.Username))
        {
            FailCreation(Strings.MenuScene.CharacterNameInvalid, now);
            return;
        }

        _creationError = string.Empty;
        Sound("menu_click.wav");
        StartBusy(MenuScreen.Creation, now, "…", 1300f);
        // Le nouveau héros arrive en jeu sur un chat vide.
        ChatboxMsg.ClearMessages();
        // The appearance index sent is the current body's or outfit's index, falling back to the
        // entry's SpriteIndex.
        PacketSender.SendCreateCharacter(name, entry.Descriptor.Id, CurrentLook(entry)?.Index ?? entry.SpriteIndex);
        Globals.WaitingOnServer = true;
    }

    private void FailCreation(string message, long now)
    {
        // Recording the time in _creationShakeAt gives the failure a start time; the busy state is
        // cleared so the form can be used again.
        _creationError = message;
        _creationShakeAt = now;
        ClearBusy();
        Sound("menu_back.wav");
    }

    private void UpdateCharacters(long now)
    {
        // dt is in seconds and capped at 0.1 so a long pause doesn't jump the stage; the first
        // frame uses 0.
        var dt = _stageLastUpdate == 0 ? 0f : Math.Min(0.1f, (now - _stageLastUpdate) / 1000f);
        _stageLastUpdate = now;
        var targetX = _screen == MenuScreen.Creation ? 960f : 760f;
        // Exponential easing toward 960 px on creation or 760 px otherwise; at dt = 0.1 the stage
        // covers 1 − e^−0.6 ≈ 45% of the remaining distance.
        _stageX += (targetX - _stageX) * (1f - MathF.Exp(-dt * 6f));

        // While joining, the session ends and a loading screen starts if none is shown; the last
        // place is used only when a character is selected on the selection screen.
        if (Globals.JoiningGame)
        {
            _sessionActive = false;
            if (!MenuLoadingScreen.IsActive)
            {
                var place = _screen == MenuScreen.Selection && CurrentPreview is { } preview
                    ? MenuLastPlaces.Get(preview.Id)
                    : string.Empty;
                MenuLoadingScreen.Start(place, RandomTip());
            }
        }
        else if (_screen is MenuScreen.Selection or MenuScreen.Creation
            && !Networking.Network.IsConnected && !MenuLoadingScreen.IsActive)
        {
            // Coupure réseau hors chargement : retour au menu principal.
            _sessionActive = false;
            _bienvenueFaite = false;
            _previews = Array.Empty<CharacterSelectionPreviewMetadata>();
            ClearBusy();
            Go(MenuScreen.Main, now, false);
        }

        // classShown guards the _classes[_classIndex] reads below.
        var classShown = _classes.Count > 0 && _classIndex < _classes.Count;
        // Turn buttons show for a selected character on the selection screen, or for a class with
        // a sprite on the creation screen.
        var turnShown = _screen switch
        {
            MenuScreen.Selection => CurrentPreview is not null,
            MenuScreen.Creation => classShown && _classes[_classIndex].HasSprite,
            _ => false,
        };
        _turnAlpha.Set(turnShown ? 1f : 0f, now, 300f, 0f);
        _comingAlpha.Set(_screen == MenuScreen.Creation && classShown && !_classes[_classIndex].HasSprite ? 1f : 0f, now, 250f, 0f);
    }

    private bool OnCharacterClick(string id, long now)
    {
        // Each prefixed id returns true even on the wrong screen, so the click is consumed; an id
        // whose number fails to parse falls through to the later checks.
        if (id.StartsWith("slot:", StringComparison.Ordinal) && int.TryParse(id["slot:".Length..], out var slot))
        {
            if (_screen == MenuScreen.Selection) SelectSlot(slot, now);
            return true;
        }

        if (id.StartsWith("class:", StringComparison.Ordinal) && int.TryParse(id["class:".Length..], out var entry))
        {
            if (_screen == MenuScreen.Creation) SelectClass(entry, now, true);
            return true;
        }

        if (id.StartsWith("outfit:", StringComparison.Ordinal) && int.TryParse(id["outfit:".Length..], out var outfit))
        {
            if (_screen == MenuScreen.Creation) SelectOutfit(outfit, now);
            return true;
        }

        // Creator clicks are tried before the fixed ids below.
        if (OnCreatorClick(id, now)) return true;

        switch (id)
        {
            case "select:play": Play(now); return true;
            case "select:create": RequestCreation(now); return true;
            // Delete only opens the confirmation modal; ConfirmDelete sends the request.
            case "select:delete": if (CurrentPreview is not null && !Globals.WaitingOnServer) OpenModal(ModalKind.Delete, now, true); return true;
            case "select:logout": Logout(now); return true;
            case "turn:left": Turn(-1); return true;
            case "turn:right": Turn(1); return true;
            case "create:submit": SubmitCreation(now); return true;
            case "create:back": BackFromCreation(now); return true;
            default: return false;
        }
    }

    private bool OnCharacterKey(Keys key, long now)
    {
        if (_screen == MenuScreen.Selection)
        {
            switch (key)
            {
                case Keys.Left:
                case Keys.Right:
                    // Left and Right are consumed even when no character is selected.
                    if (CurrentPreview is not null) Turn(key == Keys.Left ? -1 : 1);
                    return true;
                case Keys.Up:
                case Keys.Down:
                    // Down moves forward through the slots and Up moves back.
                    CyclePreview(key == Keys.Down ? 1 : -1, now);
                    return true;
                case Keys.Enter:
                    // With no character selected, Enter asks for a new one.
                    if (CurrentPreview is not null) Play(now);
                    else RequestCreation(now);
                    return true;
                case Keys.Escape:
                    Logout(now);
                    return true;
            }
            return false;
        }

        if (_screen != MenuScreen.Creation) return false;
        var typing = AnyFieldFocused;
        var creator = CreatorMode;
        // Les chiffres 1 à 4, en haut du clavier ou au pavé numérique.
        var numpad = key is Keys.NumPad1 or Keys.NumPad2 or Keys.NumPad3 or Keys.NumPad4
            ? key - Keys.NumPad1
            : (int?)null;
        var digit = key is Keys.D1 or Keys.D2 or Keys.D3 or Keys.D4
            ? key - Keys.D1
            : (int?)null;
        var index = digit ?? numpad;
        // Au créateur, les chiffres choisissent la peau ; sinon, la tenue.
        if (index is >= 0 && !typing)
        {
            if (creator) Choose(ref _skin, index.Value, CreatorSkins.Length, now);
            else SelectOutfit(index.Value, now);
            return true;
        }
        switch (key)
        {
            case Keys.Escape:
                BackFromCreation(now);
                return true;
            // Pas de raccourcis quand le curseur est dans le champ (la touche s'y tape), mais
            // Entrée valide toujours.
            case Keys.Enter:
                SubmitCreation(now);
                return true;
            // C moves to the next hair colour, only in creator mode and when not typing.
            case Keys.C when creator && !typing:
                Choose(ref _hairColor, _hairColor + 1, CreatorHairColors.Length, now);
                return true;
            case Keys.Up or Keys.Down when !typing:
                // Down moves forward; in creator mode it changes the hairstyle, otherwise the
                // class, which wraps through SelectClass.
                if (creator) SelectHairstyle(_hairstyle + (key == Keys.Down ? 1 : -1), now);
                else SelectClass(_classIndex + (key == Keys.Down ? 1 : -1), now, true);
                return true;
            case Keys.Left or Keys.Right when !typing:
                // The stage only turns for a class with a sprite, but the key is consumed either
                // way.
                if (_classes.Count > 0 && _classes[_classIndex].HasSprite) Turn(key == Keys.Left ? -1 : 1);
                return true;
        }
        return false;
    }

    private void DrawStage(long now)
    {
        var alpha = _stageAlpha.Value(now);

        // Le personnage montré : celui choisi à la sélection, la classe à la création.
        if (_screen == MenuScreen.Selection)
        {
            if (CurrentPreview is { } preview)
            {
                // The look is rebuilt every frame from the current state.
                _stageLook = LookOf(preview);
                // The green aura is on when the class info's Aura equals "verte", ignoring case.
                _stageGreen = string.Equals(ClassInfoFor(preview.Class)?.Aura, "verte", StringComparison.OrdinalIgnoreCase);
            }
            else _stageLook = null;
        }
        else if (_screen == MenuScreen.Creation && _classes.Count > 0)
        {
            var entry = _classes[_classIndex];
            // Sprite fallback order: the current body or outfit, then the entry's sprite, then an
            // empty string.
            _stageLook = new MenuCharacterLook(CurrentLook(entry)?.Sprite ?? entry.Sprite ?? string.Empty, Array.Empty<(string, Color)>());
            _stageGreen = string.Equals(entry.Info.Aura, "verte", StringComparison.OrdinalIgnoreCase);
        }

        // When the stage is faded out or has no look, the coming subtitle is skipped too.
        if (alpha <= 0.001f || _stageLook is null) return;
        _stage.Draw(now, _stageX, StageGround + Middle, _stageLook, alpha, _materializedAt, _stageGreen);

        // Un sous-titre doux pour les classes qui n'ont pas encore d'apparence.
        var comingAlpha = _comingAlpha.Value(now) * alpha;
        if (comingAlpha <= 0.001f) return;
        MenuDraw.Text(MenuDraw.Upper(Strings.MenuScene.SpriteComing), MenuFont.Saira, 44f, 960f, 610f + Middle, MenuDraw.Alpha(MenuDraw.White, comingAlpha), MenuAlign.Center, 0.12f, 44f);
        MenuDraw.Text(Strings.MenuScene.SpriteComingText, MenuFont.ChakraMedium, 19f, 960f, 664f + Middle, MenuDraw.Alpha(MenuDraw.Mist, comingAlpha), MenuAlign.Center, 0f, 26.6f);
    }

    private void DrawCharacters(long now)
    {
        DrawCharacterHeader(now);
        DrawTurnButtons(now);
        DrawSelection(now);
        DrawCreation(now);
        // _hitsEnabled is restored after all drawing, whatever the sub-draws left it as.
        _hitsEnabled = true;
    }

    // L'en-tête : un kicker, le grand titre de l'écran et, à la création, un paragraphe d'aide.
    private void DrawCharacterHeader(long now)
    {
        var alpha = _headerAlpha.Value(now);
        if (alpha <= 0.001f) return;
        // The header slides in from −30 px to 0 as _headerSlide goes from 0 to 1.
        var slide = (1f - _headerSlide.Value(now)) * -30f;
        var x = 96f + slide;
        // Uses _lastCharacterScreen rather than _screen to pick between the creation and selection
        // texts.
        var creating = _lastCharacterScreen == MenuScreen.Creation;
        // Creation shows the new-character kicker; otherwise the login kicker without a username,
        // or a welcome-back with it.
        var kicker = creating
            ? Strings.MenuScene.NewCharacter.ToString()
            : string.IsNullOrWhiteSpace(_sessionUsername)
                ? Strings.MenuScene.LoginKicker.ToString()
                : Strings.MenuScene.WelcomeBack.ToString(_sessionUsername);
        Kicker(kicker, x, 64f, alpha);
        MenuDraw.Text(
            MenuDraw.Upper(creating ? Strings.MenuScene.ChooseWarrior : Strings.MenuScene.SelectionTitle),
            MenuFont.Saira, 64f, x, 88f,
            MenuDraw.Alpha(MenuDraw.White, alpha), MenuAlign.Left, 0.01f, 60.8f);
        if (creating) MenuDraw.Paragraph(Strings.MenuScene.CreationText, MenuFont.ChakraMedium, 20f, x, 162.8f, 660f, 29f, MenuDraw.Alpha(MenuDraw.Mist, alpha));
    }

    private void DrawTurnButtons(long now)
    {
        var alpha = _turnAlpha.Value(now);
        if (alpha <= 0.001f) return;
        // The turn buttons' hit zones are only enabled on the two character screens, and hits are
        // switched back on afterwards.
        _hitsEnabled = _screen is MenuScreen.Selection or MenuScreen.Creation;
        var y = 650f + Middle;
        // Both buttons are placed relative to _stageX, so they follow the stage as it eases.
        RoundButton("turn:left", _stageX - 270f, y, true, alpha);
        RoundButton("turn:right", _stageX + 214f, y, false, alpha);
        _hitsEnabled = true;
    }

    private void RoundButton(string id, float x, float y, bool left, float alpha)
    {
        var hovered = IsHovered(id);
        MenuDraw.Bevel(x, y, MenuScene.FieldHeight, MenuScene.FieldHeight, SwatchCut, MenuDraw.Rgba(10, 13, 22, 0.55f * alpha));
        // The button is a square FieldHeight wide, and its outline turns orange while hovered.
        MenuDraw.BevelOutline(x, y, MenuScene.FieldHeight, MenuScene.FieldHeight, SwatchCut, hovered ? MenuDraw.Rgba(255, 172, 82, 0.6f * alpha) : MenuDraw.Rgba(255, 255, 255, 0.2f * alpha), 1f);
        Chevron(x + 28f, y + 28f, 22f, left, MenuDraw.Alpha(hovered ? MenuDraw.KiLight : MenuDraw.White, alpha), 2.4f);
        Hit(id, x, y, MenuScene.FieldHeight, MenuScene.FieldHeight);
    }

    // Un fait : un trait d'accent, un libellé et sa valeur ; renvoie la largeur occupée.
    private static float Fact(string label, string value, float x, float y, float alpha)
    {
        MenuDraw.Rect(x, y, 2f, 48.2f, MenuDraw.Rgba(255, 172, 82, 0.7f * alpha));
        var labelWidth = MenuDraw.Measure(MenuDraw.Upper(label), MenuFont.Chakra, LabelPx, 0.18f).Item1;
        Label(label, x + LabelPx, y, alpha, null, 0.18f);
        var valueWidth = MenuDraw.Text(value, MenuFont.Chakra, 21f, x + LabelPx, y + 23f, MenuDraw.Alpha(MenuDraw.White, alpha), MenuAlign.Left, 0f, 25.2f);
        // Returns LabelPx plus the wider of the label width + 2.88 and the value width; a 100 px
        // label and an 80 px value give LabelPx + 102.88.
        return LabelPx + MathF.Max(labelWidth + 2.88f, valueWidth);
    }
}
