/*
 * Plays the transformation effects around characters as one show per entity, kept in Shows, plus
 * shared pools of particles, marks and screen overlays. OnSpriteChanged starts a show through
 * Begin when a character takes his own effigy or an Ultra Instinct form, and ends it through End
 * when he takes any other sprite. Draw runs once a frame: it measures dt, resets the frame's
 * screen requests and updates every show, which dispatches by Kind to a build, burst and hold
 * sequence; that sequence spawns particles and raises the veil, border, grey, stars, camera push
 * and silence, and Draw then eases the last two. DrawGround, DrawAura, DrawGlow, DrawSky, DrawVeil
 * and DrawFlash read that state and prune expired items, so the overlays show what the latest Draw
 * asked for. Anything laid on the ground is stored relative to the show's anchor map, which is set
 * once the character stands on the ground.
 */
using Intersect.Client.Core;
using Intersect.Client.Core.Sounds;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.Entities;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Client.Maps;
using Intersect.Enums;
using Intersect.GameObjects;

using Timing = Intersect.Framework.Core.Timing;

namespace Intersect.Client.Entities;

/// <summary>
/// The Super Galvoria, Kaioken and Ultra Instinct effects, in sight of their
/// owner and everybody around him.
///
/// An aura of light rooted to the character, drawn from band sheets picked
/// by its height, with a halo behind the silhouette and a glow on the ground.
///
/// When it bursts, the view comes to a short standstill, the rocks lift,
/// bolts snap off the body, sky bolts slam down beside it, and the screen
/// flashes, with a veil before and after: the world darkens as he builds and
/// comes back slowly once the light is up.
/// </summary>
public static partial class Transformation
{
    /// <summary>
    /// Which of the three sequences a show runs. Begin picks it from the form's name, and a name
    /// that reads as both Kaioken and Ultra is run as Kaioken.
    /// </summary>
    private enum Kind
    {
        SuperGalvoria,

        Kaioken,

        UltraInstinct,
    }

    /// <summary>
    /// How long he holds the light once it has come up, before it falls.
    /// </summary>
    private const long AuraHoldMs = 5000;

    /// <summary>
    /// How long the light takes to come back down.
    /// </summary>
    private const long AuraSettleMs = 700;

    /// <summary>
    /// How long the Super Galvoria aura takes to shrink away in Look once the form has ended,
    /// starting from the height and alpha frozen by End.
    /// </summary>
    private const long SuperGalvoriaCollapseMs = 320;

    /// <summary>
    /// Kaioken's collapse time in Look. The same 260 ms is also the window of Pulse, the delay of
    /// the second violet flash, the base life of a gust and the span of the post-burst white
    /// outline.
    /// </summary>
    private const long KaiokenCollapseMs = 260;

    /// <summary>
    /// How long what he broke lasts on the ground.
    /// </summary>
    private const long MarksLifeMs = 6000;

    /// <summary>
    /// The last part of MarksLifeMs, over which a mark fades. DrawGround keeps a mark fully opaque
    /// until only this much of its life is left.
    /// </summary>
    private const long MarksFadeMs = 1500;

    /// <summary>
    /// How long a crack takes to draw out from its first segment to its last, in DrawGround and
    /// DrawUltraCrackLight alike.
    /// </summary>
    private const long CracksGrowMs = 700;

    /// <summary>
    /// Beyond this distance in tiles from the local player, Dose returns zero and another
    /// character's show no longer touches the screen.
    /// </summary>
    private const float NearbyTiles = 12f;

    /// <summary>
    /// Shake uses it to scale the shake from another character's show. The same 0.4 also appears as
    /// a plain factor in FlickersGold, Look, DrawAura and Blow.
    /// </summary>
    private const float NearbyShake = 0.4f;

    /// <summary>
    /// How long the Ultra Instinct impact holds the screen.
    /// </summary>
    private const long UltraImpactMs = 230;

    /// <summary>
    /// How long before the Ultra Instinct burst everything is drawn in.
    /// </summary>
    private const long UltraVoidMs = 350;

    /// <summary>
    /// The time of the previous Draw, from which dt is measured. It is zero before the first frame,
    /// which makes the first dt zero.
    /// </summary>
    private static long _lastUpdate;

    /// <summary>
    /// The one-way veil held right now, drawn over the whole screen, above
    /// the world and under whatever is drawn on top of it.
    /// </summary>
    private static float _veilAlpha;

    /// <summary>
    /// Where that veil is brightest, in world-space.
    /// </summary>
    private static float _veilX;

    /// <summary>
    /// The vertical part of that point. Veil sets it 40 pixels above the feet of the show that
    /// asked for the strongest veil.
    /// </summary>
    private static float _veilY;

    /// <summary>
    /// The red band around the edge of the screen, lit while Kaioken builds.
    /// </summary>
    private static float _borderAlpha;

    /// <summary>
    /// How many pixels at the foot of a band fade out while he is in the air.
    /// </summary>
    private const int AirFade = 22;

    /// <summary>
    /// Whether anybody showing a form is in the air this frame, in which case
    /// the particles are drawn with the sky instead of with the bodies.
    /// </summary>
    private static bool _enVol;

    /// <summary>
    /// Strength of the grey wash over the world. It is reset to zero each frame and rebuilt as the
    /// largest value asked for by the local player's Ultra Instinct show.
    /// </summary>
    private static float _ultraDull;

    /// <summary>
    /// Strength of the star field. It is rebuilt each frame in the same way, may reach 2, and is
    /// drawn clamped to 1.4.
    /// </summary>
    private static float _ultraStars;

    /// <summary>
    /// The local player's show whose impact frame DrawUltraVeil draws. It is cleared at the start
    /// of every frame and set again only while that impact lasts.
    /// </summary>
    private static Show? _impactShow;

    /// <summary>
    /// The camera push asked for this frame. The largest request wins, and 1 means nothing is
    /// pushed.
    /// </summary>
    private static float _pushTarget = 1f;

    /// <summary>
    /// The world sound level asked for this frame. The smallest request wins, with 0.08 as the
    /// lowest any show asks for.
    /// </summary>
    private static float _silenceTarget = 1f;

    /// <summary>
    /// The push actually applied. EndUltraFrame eases it towards _pushTarget, so a request never
    /// takes effect in a single frame.
    /// </summary>
    private static float _cameraPush = 1f;

    /// <summary>
    /// The neutral palette. It is shown while a Super Galvoria build has its colour flickered off,
    /// and it colours the arcs thrown during that build.
    /// </summary>
    private static readonly Palette Base = new(
        C(96, 128, 186), C(168, 196, 236), C(222, 236, 255),
        C(255, 255, 255), C(200, 228, 255), C(150, 200, 255), C(170, 205, 255)
    );

    /// <summary>
    /// The form palettes. PaletteOf picks one of them from the form's name.
    /// </summary>
    private static readonly Palette Gold = new(
        C(196, 116, 20), C(255, 196, 60), C(255, 232, 130),
        C(255, 252, 225), C(255, 236, 150), C(200, 230, 255), C(255, 205, 90)
    );

    private static readonly Palette Red = new(
        C(110, 0, 12), C(255, 36, 24), C(255, 112, 72),
        C(255, 232, 212), C(255, 160, 90), C(255, 210, 190), C(255, 60, 40)
    );

    private static readonly Palette Blue = new(
        C(20, 96, 170), C(70, 180, 255), C(170, 232, 255),
        C(240, 252, 255), C(150, 225, 255), C(190, 240, 255), C(90, 190, 255)
    );

    private static readonly Palette God = new(
        C(160, 30, 70), C(250, 90, 140), C(255, 170, 200),
        C(255, 236, 244), C(255, 190, 215), C(255, 210, 230), C(255, 120, 170)
    );

    private static readonly Palette Ultra = new(
        C(64, 40, 150), C(120, 200, 255), C(214, 222, 255),
        C(255, 255, 255), C(200, 240, 255), C(210, 180, 255), C(150, 160, 255)
    );

    private static readonly Color White = C(255, 255, 255);

    private static readonly Color Dust = C(232, 218, 184);

    private static readonly Color SkyGlow = C(150, 200, 255);

    /// <summary>
    /// The dark tint of the world veil. DrawVeil takes its alpha from _veilAlpha.
    /// </summary>
    private static readonly Color VeilColor = C(10, 12, 30);

    /// <summary>
    /// The colour of Kaioken's screen border. DrawVeil takes its alpha from _borderAlpha.
    /// </summary>
    private static readonly Color BorderColor = C(110, 8, 8);

    private static readonly Color KaiokenBody = C(255, 60, 40);

    private static readonly Color UltraSilver = C(226, 232, 255);

    private static readonly Color UltraCyan = C(120, 200, 255);

    private static readonly Color UltraViolet = C(150, 110, 255);

    private static readonly Color UltraDull = C(112, 112, 118);

    // Each band sheet: the height in its name, the frame width and height,
    // and how far above the feet the top of a frame sits.
    private static readonly (int Band, int Fw, int Fh, int Ox)[] Bands =
    [
        ( 40, 52,  61, 53), ( 45, 54,  67, 59), ( 50, 58, 73,  65),
        ( 56, 60,  81, 73), ( 63, 64,  89, 81), ( 71, 68, 99,  91),
        ( 80, 72, 110,102), ( 90, 78, 122,114), (101, 84,136, 128),
        (113, 90, 150,142), (127, 98, 167,159), (142,108,186, 178),
        (159,118, 206,198),
    ];

    /// <summary>
    /// Animation frames per row of a band sheet. FrameAt cycles through them, and the frame index
    /// picks the column.
    /// </summary>
    private const int Frames = 12;

    /// <summary>
    /// The rows of a band sheet. DrawAura draws the back four in this order, from edge to core, the
    /// last one additively.
    /// </summary>
    private const int RowEdge = 0;

    private const int RowOuter = 1;

    private const int RowMid = 2;

    private const int RowCore = 3;

    /// <summary>
    /// The rows drawn in front of the sprite.
    /// </summary>
    private const int RowFrontOuter = 4;

    /// <summary>
    /// The front core row. DrawGlow draws it additively over the sprite, after the front outer row.
    /// </summary>
    private const int RowFrontCore = 5;

    /// <summary>
    /// When the Ultra Instinct heartbeats fall, on a 3.2 second build and on
    /// a 500 ms one.
    /// </summary>
    private static readonly long[] UltraBeatsFull = [300, 1300, 1900, 2300, 2550, 2730];

    /// <summary>
    /// The two beats of the short build. UpdateUltra scales both tables to the actual build length,
    /// so they mark proportions of the build and not fixed times.
    /// </summary>
    private static readonly long[] UltraBeatsShort = [0, 260];

    /// <summary>
    /// One show per entity id. Begin replaces any previous show after stopping its sounds, and Draw
    /// removes a show whose entity can no longer be found.
    /// </summary>
    private static readonly Dictionary<System.Guid, Show> Shows = [];

    /// <summary>
    /// These pools are shared by every show. Each is pruned by its own draw method once an item's
    /// life is over, and Clear empties them all at once.
    /// </summary>
    private static readonly List<Streak> Streaks = [];

    private static readonly List<Spark> Sparks = [];

    private static readonly List<Bolt> Bolts = [];

    private static readonly List<SkyBolt> SkyBolts = [];

    private static readonly List<Glow> Glows = [];

    private static readonly List<Gust> Gusts = [];

    private static readonly List<Heat> Heats = [];

    private static readonly List<Smoke> Smokes = [];

    private static readonly List<Mark> Marks = [];

    private static readonly List<ScreenFlash> Flashes = [];

    private static readonly List<UltraRing> UltraRings = [];

    private static readonly List<Mote> Motes = [];

    private static readonly List<Glint> Glints = [];

    /// <summary>
    /// Cracks from the Ultra Instinct blast that also get a light. They are the same Mark objects
    /// that sit in Marks, and each is dropped as soon as its mark leaves Marks.
    /// </summary>
    private static readonly List<Mark> GlowingCracks = [];

    /// <summary>
    /// The shared random source for every jitter, angle and pick in the effects.
    /// </summary>
    private static readonly System.Random Noise = new();

    /// <summary>
    /// Texture names queued by Begin. Draw loads one per frame, so no single frame has to load them
    /// all.
    /// </summary>
    private static readonly Queue<string> Preload = [];

    /// <summary>
    /// Fixed star positions given as fractions of the view, built once by MakeStars.
    /// </summary>
    private static readonly (float X, float Y, float Phase, float Speed, bool Cross, int Hue)[] UltraStars = MakeStars();

    /// <summary>
    /// The colours of one form. Edge, Outer, Mid and Core tint the band rows and the halo, Spark is
    /// the tail of a streak, Bolt colours arcs, and Ground tints the glow under the feet.
    /// </summary>
    private sealed record Palette(
        Color Edge,
        Color Outer,
        Color Mid,
        Color Core,
        Color Spark,
        Color Bolt,
        Color Ground
    );

    /// <summary>
    /// A stone around the anchor, positioned in pixels relative to it. State picks its motion: 0
    /// rising, 1 thrown, 2 dropped, 3 landed, 4 orbiting, 5 drawn in.
    /// </summary>
    private sealed class Rock
    {
        /// <summary>
        /// Horizontal offset from the anchor. Its sign decides which way the burst throws the
        /// stone.
        /// </summary>
        public float X;

        /// <summary>
        /// Where the stone rests on the ground, below the anchor.
        /// </summary>
        public float Ground;

        /// <summary>
        /// How far above its ground point the stone is drawn; zero means it rests on the ground.
        /// </summary>
        public float Height;

        /// <summary>
        /// The height that a rising or orbiting stone eases towards.
        /// </summary>
        public float Target;

        /// <summary>
        /// Horizontal speed in pixels per second, used while the stone is thrown.
        /// </summary>
        public float Vx;

        /// <summary>
        /// Vertical speed, positive downward, so Fall adds gravity to it and subtracts it from
        /// Height.
        /// </summary>
        public float Vy;

        /// <summary>
        /// Turns of the stone. Its integer part's low bit picks between the two frames of its
        /// shape.
        /// </summary>
        public float Spin;

        /// <summary>
        /// Picks a pair of frames in the stones sheet: 0 to 3 from Noise.Next(4), or 4 to 6.
        /// </summary>
        public int Shape;

        /// <summary>
        /// Drives the switch in UpdateRocks. States 4 and 5 are handed to UpdateUltraRock.
        /// </summary>
        public int State;

        /// <summary>
        /// The time from which the stone moves and is drawn. It is later for stones raised one
        /// after another, and a burst pulls it back to the burst time.
        /// </summary>
        public long At;

        /// <summary>
        /// When the stone reached state 3. It fades between 1000 and 1400 ms after this, and
        /// UpdateRocks then removes it.
        /// </summary>
        public long LandedAt;

        /// <summary>
        /// Position on the orbit for states 4 and 5, in radians. UpdateUltraRock rebuilds X and
        /// Ground from it and from Radius.
        /// </summary>
        public float Angle;

        /// <summary>
        /// Distance from the anchor on the orbit. It shrinks towards 4 while the stone is drawn in.
        /// </summary>
        public float Radius;

        /// <summary>
        /// Angular speed in radians per second. The build raises it above BaseOrbit.
        /// </summary>
        public float Orbit;

        /// <summary>
        /// The orbit speed the stone was given, kept so the build can add to it without
        /// compounding.
        /// </summary>
        public float BaseOrbit;

        /// <summary>
        /// An extra fade, lowered only after the Ultra Instinct blast, and multiplied into the
        /// landing fade.
        /// </summary>
        public float Alpha = 1;
    }

    /// <summary>
    /// A dust grain placed relative to the anchor. Its start speed decays as it goes, and it lives
    /// for Life milliseconds at a size of 1 or more.
    /// </summary>
    private readonly record struct Speck(
        float X,
        float Y,
        float Vx,
        float Vy,
        long At,
        long Life,
        int Size
    );

    /// <summary>
    /// What is playing over one entity. Kept once it has ended, so the dust
    /// and the stones left behind can be carried to their end instead of
    /// stopping with it.
    /// </summary>
    private sealed class Show
    {
        /// <summary>
        /// Chosen once in Begin. It decides which update, burst and look the show gets.
        /// </summary>
        public Kind Kind;

        /// <summary>
        /// Set from the form's name alone, independently of Kind; BurstSuperGalvoria uses it to
        /// choose between two sets of strengths.
        /// </summary>
        public bool Ultra;

        /// <summary>
        /// When Begin created the show. The build runs from here to BurstAt.
        /// </summary>
        public long StartedAt;

        /// <summary>
        /// StartedAt plus the sequence. Begin moves it into the past for an established show, so
        /// Look already sees the aura as settled.
        /// </summary>
        public long BurstAt;

        /// <summary>
        /// Zero while the show runs. End sets it, after which only the end effects and the leftover
        /// dust and stones are carried on.
        /// </summary>
        public long EndedAt;

        public bool Burst;

        /// <summary>
        /// Whether the first dust and cracks of the Super Galvoria build have been laid. That
        /// happens on the first anchored update.
        /// </summary>
        public bool Opened;

        /// <summary>
        /// Makes ShowEnd's dust and sparks run only once, on the first anchored update after the
        /// end.
        /// </summary>
        public bool EndShown;

        /// <summary>
        /// Whether the stones have been raised. It is set once for each kind that raises them
        /// during the build.
        /// </summary>
        public bool RocksLifted;

        /// <summary>
        /// Whether the second, longer set of Super Galvoria cracks has been laid past half the
        /// build.
        /// </summary>
        public bool MoreCracks;

        /// <summary>
        /// Set when the form had already been running for longer than its
        /// sequence when it was first seen, so it is shown as it is instead
        /// of being built again.
        /// </summary>
        public bool Established;

        /// <summary>
        /// Whether what is drawn has been pinned to a place in the world yet.
        /// Held back while he is in the air, so the dust and the stones are
        /// laid where he stands on the ground.
        /// </summary>
        public bool Anchored;

        public Guid MapId;

        public float AnchorX;

        public float AnchorY;

        public float EndHeight;

        public float EndAlpha;

        /// <summary>
        /// Until this time the stones stand still and the aura keeps the frame it had at the burst.
        /// </summary>
        public long FrozenUntil;

        /// <summary>
        /// Start of the last pulse or beat. Starting far in the past keeps Pulse and Heart at zero,
        /// and halving the minimum keeps now minus PulseAt from overflowing.
        /// </summary>
        public long PulseAt = long.MinValue / 2;

        /// <summary>
        /// These are the times of the next repeated effect of each kind. Zero makes an effect due
        /// on the first update that checks it.
        /// </summary>
        public long NextPulseAt;

        public long NextSkyBoltAt;

        public long NextSparkAt;

        public long NextStreakAt;

        public long NextDustAt;

        public long NextShakeAt;

        public long NextBurstAt;

        public long NextHeatAt;

        /// <summary>
        /// How many of Kaioken's three build beats have fired so far.
        /// </summary>
        public int Beats;

        /// <summary>
        /// The short Ultra Instinct variant, used when its build lasts less
        /// than a second and a half.
        /// </summary>
        public bool Short;

        /// <summary>
        /// Whether this is the local player's own show.
        /// </summary>
        public bool Mine;

        /// <summary>
        /// Whether the emptying step of the Ultra Instinct build has run. It runs once, when the
        /// build reaches VoidAt.
        /// </summary>
        public bool Emptied;

        /// <summary>
        /// Whether the Ultra Instinct blast has run. The blast follows the burst after the impact
        /// is held.
        /// </summary>
        public bool Blown;

        /// <summary>
        /// The spell name called out at the burst. An empty name means no callout is made.
        /// </summary>
        public string Name = string.Empty;

        /// <summary>
        /// The form's colours, picked by PaletteOf in Begin.
        /// </summary>
        public Palette Palette = Gold;

        /// <summary>
        /// The last Ultra Instinct heartbeat. The body light, the ground glow and the ki pose fade
        /// over 260 ms from it.
        /// </summary>
        public long BeatAt = long.MinValue / 2;

        /// <summary>
        /// Index of the next heartbeat in the beat table.
        /// </summary>
        public int UltraBeats;

        /// <summary>
        /// When the next mote is due, during the build and again during the hold after the burst.
        /// </summary>
        public long NextMoteAt;

        /// <summary>
        /// When the next glint is due after the blast.
        /// </summary>
        public long NextGlintAt;

        /// <summary>
        /// The feet position from the last update. Motes are pulled towards it and the impact is
        /// drawn around it, both outside the update.
        /// </summary>
        public float Fx;

        public float Fy;

        /// <summary>
        /// The body as it was last drawn, kept to draw it again into the
        /// Ultra Instinct impact.
        /// </summary>
        public IGameTexture? LastTexture;

        /// <summary>
        /// The source rectangle of that last body drawing.
        /// </summary>
        public FloatRect LastSource;

        /// <summary>
        /// Where that body was last drawn on screen. The impact draws its mask there.
        /// </summary>
        public FloatRect LastDestination;

        /// <summary>
        /// The stones of this show. They keep falling and landing after the end until UpdateRocks
        /// removes the last of them.
        /// </summary>
        public readonly List<Rock> Rocks = [];

        /// <summary>
        /// The dust grains of this show, capped at 400 by BlowDust.
        /// </summary>
        public readonly List<Speck> Dust = [];

        /// <summary>
        /// Sounds started for this show. StopSounds stops them together when the show is replaced,
        /// ended or dropped.
        /// </summary>
        public readonly List<MapSound> Sounds = [];
    }

    /// <summary>
    /// A streak rising off the body. It moves in a straight line at its speed and is drawn as a
    /// vertical run of Length plus 2 pixels, from the Head colour to the Tail colour.
    /// </summary>
    private readonly record struct Streak(
        float X,
        float Y,
        float Vx,
        float Vy,
        long At,
        long Life,
        int Length,
        Color Head,
        Color Tail
    );

    /// <summary>
    /// A dot whose speed decays as it goes. Gravity then pulls it down with the square of its age.
    /// </summary>
    private readonly record struct Spark(
        float X,
        float Y,
        float Vx,
        float Vy,
        long At,
        long Life,
        Color Color,
        float Gravity
    );

    /// <summary>
    /// A short arc off the body. DrawBolts rebuilds Points as a new zigzag every 34 ms until Until
    /// is reached.
    /// </summary>
    private sealed class Bolt
    {
        public float X;

        public float Y;

        public float Angle;

        public float Length;

        public long Until;

        public Color Glow;

        /// <summary>
        /// Set to -1 until the arc's first zigzag has been made.
        /// </summary>
        public long JitteredAt = -1;

        public (float X, float Y)[] Points = [];
    }

    /// <summary>
    /// A bolt from the top of the view down to the ground, with one fork, all given in world
    /// pixels.
    /// </summary>
    private sealed record SkyBolt((float X, float Y)[] Points, (float X, float Y)[] Branch, long At);

    /// <summary>
    /// A soft glow where a sky bolt lands. It widens as it fades.
    /// </summary>
    private readonly record struct Glow(float X, float Y, long At, long Life);

    /// <summary>
    /// A line sweeping outward from a centre along Angle. It starts Radius out, moves at Speed, and
    /// is flattened vertically when drawn.
    /// </summary>
    private readonly record struct Gust(
        float X,
        float Y,
        float Angle,
        float Radius,
        float Speed,
        float Length,
        long At,
        long Life,
        Color Color
    );

    /// <summary>
    /// A wavering column of dots rising off the body.
    /// </summary>
    private readonly record struct Heat(float X, float Y, long At, long Life, float Phase, float Height);

    /// <summary>
    /// A puff of smoke. At may lie in the future, so puffs appear one after another.
    /// </summary>
    private readonly record struct Smoke(float X, float Y, float Speed, long At, long Life, float Phase);

    /// <summary>
    /// A crack, given as a polyline, or a stain of kind 1 or 2. It is placed relative to the origin
    /// of the map named by MapId, or in world pixels when MapId is empty.
    /// </summary>
    private sealed record Mark(Guid MapId, float X, float Y, (float X, float Y)[]? Crack, int Stain, long At);

    /// <summary>
    /// A full-screen colour, held for Hold and then faded over Fade, starting at At.
    /// </summary>
    private readonly record struct ScreenFlash(long At, long Hold, long Fade, Color Color, float Alpha);

    /// <summary>
    /// An expanding flattened ring on the ground. Shock rings are drawn 2 pixels thick, with an
    /// inner cyan ring.
    /// </summary>
    private sealed record UltraRing(
        Guid MapId,
        float X,
        float Y,
        long At,
        long Life,
        float Speed,
        Color Color,
        bool Shock
    );

    /// <summary>
    /// An Ultra Instinct particle tied to the show that made it. A SuckAt of zero or more means it
    /// is being pulled into the owner.
    /// </summary>
    private sealed class Mote
    {
        public Show Owner = null!;

        public Guid MapId;

        public float X;

        public float Y;

        public float Rise;

        public float Phase;

        public long At;

        public long Life;

        public Color Color;

        public long SuckAt = -1;
    }

    /// <summary>
    /// A cross of light that grows and shrinks over its life.
    /// </summary>
    private readonly record struct Glint(float X, float Y, long At, long Life);

    /// <summary>
    /// How far the camera is pushed in right now.
    /// </summary>
    public static float CameraPush => _cameraPush;

    /// <summary>
    /// An opaque colour. Color takes its alpha first, as Tint's call shows.
    /// </summary>
    private static Color C(int r, int g, int b)
    {
        return new Color(255, r, g, b);
    }

    /// <summary>
    /// The same colour with its alpha given from 0 to 1 and clamped; for example, 0.5 gives an
    /// alpha of 127.
    /// </summary>
    private static Color Tint(Color color, float alpha)
    {
        return new Color((int)Math.Clamp(alpha * 255, 0f, 255f), color.R, color.G, color.B);
    }

    /// <summary>
    /// A uniform value from 0 up to 1, drawn from the shared Noise.
    /// </summary>
    private static float R()
    {
        return (float)Noise.NextDouble();
    }

    /// <summary>
    /// How long the sequence of a form lasts: the one the server sent with
    /// the status, or the one configured for that form.
    /// </summary>
    public static int SequenceOf(Entity entity, string form)
    {
        // The first transform status that carries its own positive sequence wins. When none does,
        // the value falls back to the configured duration for the form.
        foreach (var status in entity.Status.OfType<Status>())
        {
            if (status.Type == SpellEffect.Transform && status.Sequence > 0)
            {
                return status.Sequence;
            }
        }

        return Options.Instance.Transformation.SequenceDurationFor(form, false);
    }

    /// <summary>
    /// How much of the form is shown right now while Ultra Instinct builds;
    /// full for everything else.
    /// </summary>
    public static float FormAuraStrength(Entity entity, long now)
    {
        // Anything other than an Ultra Instinct show that is still building returns full strength,
        // including an established show, an ended one, or an entity without a show.
        if (!Shows.TryGetValue(entity.Id, out var show) ||
            show.Kind != Kind.UltraInstinct ||
            show.Burst ||
            show.EndedAt > 0 ||
            show.Established)
        {
            return 1f;
        }

        var (start, ready, _) = UltraProgress(show, now);

        // A short build goes from 0.2 to 0.8 as ready grows. A full build rises with start up to
        // 0.35, then with ready up to 0.95, and never drops below 0.05; for example, start 1 and
        // ready 0.5 give 0.65.
        return show.Short
            ? 0.2f + 0.6f * ready
            : Math.Clamp(0.35f * start + 0.6f * ready, 0.05f, 1f);
    }

    /// <summary>
    /// The same test that FormAuraStrength makes. SpriteTexture uses it to keep the ki pose during
    /// an Ultra Instinct build.
    /// </summary>
    private static bool IsUltraBuilding(Entity entity)
    {
        return Shows.TryGetValue(entity.Id, out var show) &&
               show.Kind == Kind.UltraInstinct &&
               !show.Burst &&
               show.EndedAt == 0 &&
               !show.Established;
    }

    /// <summary>
    /// Whether the character keeps his paperdolls: only while the form shown
    /// is his own effigy.
    /// </summary>
    public static bool KeepsPaperdolls(Entity entity)
    {
        return IsOwnForm(entity.Sprite, entity.TransformedSprite);
    }

    /// <summary>
    /// The texture the body is drawn with: the form, except for Kaioken on
    /// his own effigy, which keeps his own sprite.
    /// </summary>
    public static string TextureNameFor(string sprite, string? transformed)
    {
        // No form: he is drawn with his own sprite.
        if (string.IsNullOrEmpty(transformed))
        {
            return sprite;
        }

        // Any form other than Kaioken on his own effigy is drawn as the form itself.
        if (!IsKaioken(transformed) || !IsOwnForm(sprite, transformed))
        {
            return transformed;
        }

        return sprite;
    }

    /// <summary>
    /// Whether a form is his own effigy, matched by name: the form's file is
    /// named after his sprite followed by an underscore.
    /// </summary>
    private static bool IsOwnForm(string sprite, string? transformed)
    {
        // An empty name never matches, so an entity without a sprite never keeps his paperdolls.
        if (string.IsNullOrEmpty(sprite) || string.IsNullOrEmpty(transformed))
        {
            return false;
        }

        // Directories and extensions are ignored and the case does not matter. For example,
        // hero.png and Hero_ssj.png match, while hero2_ssj does not match hero.
        var mortal = Path.GetFileNameWithoutExtension(sprite);
        var god = Path.GetFileNameWithoutExtension(transformed);

        return god.StartsWith($"{mortal}_", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsKaioken(string? form)
    {
        // A case-insensitive substring test, in which null counts as not Kaioken.
        return form?.Contains("kaioken", StringComparison.OrdinalIgnoreCase) == true;
    }

    internal static bool IsUltraForm(string? form)
    {
        return IsUltra(form);
    }

    internal static bool IsKaiokenForm(string? form)
    {
        // An empty name counts as not Kaioken, like a null one.
        return !string.IsNullOrEmpty(form) && IsKaioken(form);
    }

    /// <summary>
    /// Where Kaioken is in its beat: the show's own heart once it exists,
    /// and before that a steady beat of its own.
    /// </summary>
    internal static float KaiokenBeat(Entity entity, long now)
    {
        if (Shows.TryGetValue(entity.Id, out var show) &&
            show.Kind == Kind.Kaioken &&
            show.EndedAt == 0)
        {
            return Heart(show, now);
        }

        // Without a running Kaioken show, the beat follows the global clock on a 900 ms cycle: a
        // full thump falls to zero over 110 ms, then a 0.7 rebound runs from 180 to 290 ms. For
        // example, a phase of 235 gives 0.7 times 0.5, which is 0.35.
        var phase = now % 900;

        return phase switch
        {
            < 110 => 1 - phase / 110f,
            >= 180 and < 290 => 0.7f * (1 - (phase - 180) / 110f),
            _ => 0f,
        };
    }

    private static bool IsUltra(string? form)
    {
        if (form == null)
        {
            return false;
        }

        // A form is Ultra when its file name ends in _ui, or when the name contains ultra
        // anywhere, ignoring case in both tests.
        return Path.GetFileNameWithoutExtension(form)
            .EndsWith("_ui", StringComparison.OrdinalIgnoreCase)
               || form.Contains("ultra", StringComparison.OrdinalIgnoreCase);
    }

    public static Color KiColorOf(string? transformed)
    {
        // The Mid colour of the form's palette, or of Base when there is no form.
        return !string.IsNullOrEmpty(transformed) ? PaletteOf(transformed).Mid : Base.Mid;
    }

    public static Color KiEdgeColorOf(string? transformed)
    {
        // The Edge colour of the form's palette, or of Base when there is no form.
        return !string.IsNullOrEmpty(transformed) ? PaletteOf(transformed).Edge : Base.Edge;
    }

    private static Palette PaletteOf(string form)
    {
        // The checks below run in order, so an Ultra name wins over blue, blue over god, and god
        // over Kaioken. Any name left unmatched gets Gold.
        var name = form.ToLowerInvariant();

        if (IsUltra(form))
        {
            return Ultra;
        }

        if (name.Contains("blue") || name.Contains("ssb") || name.Contains("ssgss"))
        {
            return Blue;
        }

        if (name.Contains("god") || name.Contains("ssg") || name.Contains("rose"))
        {
            return God;
        }

        return name.Contains("kaioken") ? Red : Gold;
    }

    // --- Effects running on him -----------------------------------------

    public static void OnSpriteChanged(Entity entity, string previous, string next)
    {
        // A show counts as building when one exists and has not ended. Taking an own-effigy or
        // Ultra form starts a show only when none is building, and any other non-empty sprite or
        // an empty one ends a building show.
        var building = Shows.TryGetValue(entity.Id, out var show) && show.EndedAt == 0;

        if (!string.IsNullOrEmpty(next) && (IsOwnForm(entity.Sprite, next) || IsUltra(next)))
        {
            if (!building)
            {
                Begin(entity, next);
            }
        }
        else if (building)
        {
            End(entity, show!);
        }
    }

    /// <summary>
    /// Creates a fresh show for the entity, replacing any previous one after stopping its sounds.
    /// The build ends sequence milliseconds from now.
    /// </summary>
    private static void Begin(Entity entity, string form)
    {
        if (Shows.TryGetValue(entity.Id, out var previous))
        {
            StopSounds(previous);
        }

        var now = Timing.Global.Milliseconds;

        // A negative sequence counts as zero, which makes the burst due on the first anchored
        // update.
        var sequence = Math.Max(0, SequenceOf(entity, form));

        var kaioken = IsKaioken(form);
        var ultra = IsUltra(form) && !kaioken;

        var show = new Show
        {
            Kind =
                kaioken ? Kind.Kaioken : ultra ? Kind.UltraInstinct : Kind.SuperGalvoria,
            Palette = PaletteOf(form),
            Ultra = IsUltra(form),
            Name = FormName(entity),
            StartedAt = now,
            BurstAt = now + sequence,
            MapId = entity.MapId,
        };

        // The show is registered before the established check, so even a show that skips its build
        // is tracked and drawn.
        Shows[entity.Id] = show;

        // This status is used only to tell how long the form has already been on.
        var status = entity
            .Status.OfType<Status>()
            .FirstOrDefault(status => status.Type == SpellEffect.Transform);

        // Elapsed time is the status's total duration minus what remained when it was received,
        // plus the time since it was received. For example, a total of 60000 with 50000 remaining,
        // received 2000 ms ago, gives 12000 ms; that exceeds 4500 for a 3000 ms sequence, so the
        // show is established.
        if (
            status != null
            && status.TotalDuration > 1
            && status.TotalDuration - status.TimeRemaining
                    + (now - status.TimeRecevied)
                > sequence + 1500
        )
        {
            // Already running for longer than its sequence: shown settled,
            // as if the light had already come up and gone down.
            show.Established = show.Burst = show.Blown = show.Opened = show.RocksLifted = show.MoreCracks = true;
            // Puts the burst 5700 ms back, so Look finds the settle already finished and returns
            // no aura, while the flags set above stop every build step from running.
            show.BurstAt = now - AuraHoldMs - AuraSettleMs;
            return;
        }

        // Only a show that will actually build sets the transforming time and restarts the sprite
        // animation.
        entity.TransformingUntil = now + sequence;
        entity.ResetSpriteFrame();

        // Loaded one per frame ahead of use, so the first band drawn does not
        // stall the frame it is needed in.
        foreach (
            var name in new[] { "transfo_rochers.png", "transfo_voile.png", "pv_bord_cote.png" }
                .Concat(Bands.Reverse().Select(band => $"transfo_aura_{band.Band}.png"))
        )
        {
            // Each name is queued once, and names already waiting are not repeated. The band
            // sheets are queued from the largest down.
            if (!Preload.Contains(name))
            {
                Preload.Enqueue(name);
            }
        }

        // Ultra Instinct plays its own opening sounds and returns here.
        if (ultra)
        {
            BeginUltra(entity, show);

            return;
        }

        // Kaioken plays one sound and Super Galvoria two. Play keeps them all in show.Sounds, so
        // End can stop them.
        Play(entity, show, kaioken ? "kaioken.wav" : "ssj_aura.wav", 16);

        if (!kaioken)
        {
            Play(entity, show, "ssj_montee.wav", 16);
        }
    }

    /// <summary>
    /// Records how the aura looked at this moment, so Look can collapse it from there instead of
    /// from nothing.
    /// </summary>
    private static void End(Entity entity, Show show)
    {
        var now = Timing.Global.Milliseconds;

        var (height, alpha, _, _) = Look(show, now);

        // An aura too faint to see, at alpha 0.05 or less, collapses from a height of 70 and an
        // alpha of 0.8 instead, so the collapse still shows.
        show.EndHeight = alpha > 0.05f ? height : 70f;
        show.EndAlpha = alpha > 0.05f ? alpha : 0.8f;
        show.EndedAt = now;

        StopSounds(show);
        entity.TransformingUntil = 0;

        // kaioken_fin falls back to fin_transfo when it is missing. The result is not added to
        // show.Sounds, so later calls to StopSounds leave it playing.
        Sound(
            entity,
            show.Kind == Kind.Kaioken ? "kaioken_fin.wav" : "fin_transfo.wav",
            "fin_transfo.wav",
            false,
            16
        );

        // Ends them where they are instead of dropping them, so what has
        // already risen comes back down under the character.
        foreach (var rock in show.Rocks.Where(rock => rock.State is 0 or 4 or 5))
        {
            // State 2 makes UpdateRocks drop these stones with gravity from their current height.
            // Stones already thrown or landed keep their state.
            rock.State = 2;
            rock.Vy = 0;
        }
    }

    private static void StopSounds(Show show)
    {
        // Stops every sound kept for the show. Clearing the list afterwards makes a second call do
        // nothing.
        foreach (var sound in show.Sounds)
        {
            sound.Stop();
        }

        show.Sounds.Clear();
    }

    private static void Play(Entity entity, Show show, string name, int distance)
    {
        // Only a sound that was found and started is kept for stopping later.
        var sound = Sound(entity, name, null, false, distance);

        if (sound != null)
        {
            show.Sounds.Add(sound);
        }
    }

    public static void Clear()
    {
        // Drops every show and particle at once, stops the shows' sounds, and resets the veil, the
        // border and, through ClearUltra, the Ultra Instinct screen state.
        foreach (var show in Shows.Values)
        {
            StopSounds(show);
        }

        Shows.Clear();
        Streaks.Clear();
        Sparks.Clear();
        Bolts.Clear();
        SkyBolts.Clear();
        Glows.Clear();
        Gusts.Clear();
        Heats.Clear();
        Smokes.Clear();
        Marks.Clear();
        Flashes.Clear();

        _veilAlpha = 0;
        _borderAlpha = 0;

        ClearUltra();
    }

    // --- The sounds -----------------------------------------------------

    private static MapSound? Sound(
        Entity entity,
        string name,
        string? fallback,
        bool loop,
        int distance
    )
    {
        // The sound is looked up by its name without extension. When it is missing the fallback is
        // tried, and with neither available the method returns null and no map sound is created.
        if (Globals.ContentManager.GetSound(Path.GetFileNameWithoutExtension(name)) == null)
        {
            if (
                fallback == null
                || Globals.ContentManager.GetSound(
                    Path.GetFileNameWithoutExtension(fallback)
                ) == null
            )
            {
                return null;
            }

            name = fallback;
        }

        // The sound is placed at the entity's tile on its map, with the entity passed along.
        // Update later moves it along with him.
        return Audio.AddMapSound(name, entity.X, entity.Y, entity.MapId, loop, 0, distance, entity);
    }

    /// <summary>
    /// The name of the spell behind the transformation, called out at the
    /// burst.
    /// </summary>
    private static string FormName(Entity entity)
    {
        // The first transform status whose spell is known gives the name. A null spell name
        // becomes empty, which suppresses the callout.
        foreach (var status in entity.Status)
        {
            if (
                status.Type == SpellEffect.Transform
                && SpellDescriptor.TryGet(status.SpellId, out var spell)
            )
            {
                return spell.Name ?? string.Empty;
            }
        }

        return string.Empty;
    }

    // --- The light: bodies ----------------------------------------------

    private static float EaseOut(float x)
    {
        // A cubic ease-out on values clamped to 0 to 1, fast at first; for example, 0.5 gives
        // 0.875.
        var clamped = Math.Clamp(x, 0f, 1f);

        return 1 - (1 - clamped) * (1 - clamped) * (1 - clamped);
    }

    private static float EaseInOut(float x)
    {
        // A cubic ease-in-out on values clamped to 0 to 1; 0.25 gives 0.0625, 0.5 gives 0.5 and
        // 0.75 gives 0.9375.
        x = Math.Clamp(x, 0f, 1f);

        return x < 0.5f ? 4 * x * x * x : 1 - MathF.Pow(-2 * x + 2, 3) / 2;
    }

    /// <summary>
    /// Where the build is between being opened and its burst.
    /// </summary>
    private static float Build(Show show, long now)
    {
        // The floor of 1 avoids dividing by zero for a zero-length build, which is then at 1 at
        // once. For example, 1000 ms into a 4000 ms build gives 0.25.
        return Math.Clamp(
            (float)(now - show.StartedAt)
                / Math.Max(1, show.BurstAt - show.StartedAt),
            0f,
            1f
        );
    }

    /// <summary>
    /// The Super Galvoria pulse: a sharp swell that dies away quickly.
    /// </summary>
    private static float Pulse(Show show, long now)
    {
        // Decays with a 90 ms time constant and is cut to zero after 260 ms; for example, 90 ms
        // after the pulse it is about 0.37.
        var age = now - show.PulseAt;

        return age is >= 0 and < KaiokenCollapseMs
            ? MathF.Exp(-age / 90f)
            : 0f;
    }

    /// <summary>
    /// How hard the Kaioken beat is going right now: a sharp thump, then a
    /// quick rebound.
    /// </summary>
    private static float Heart(Show show, long now)
    {
        // The same thump-and-rebound shape as the fallback in KaiokenBeat, but dated from the
        // show's own PulseAt.
        var age = now - show.PulseAt;

        return age is >= 0 and < 110
            ? 1 - age / 110f
            : age is >= 180 and < 290
                ? (1 - (age - 180) / 110f) * 0.7f
                : 0f;
    }

    /// <summary>
    /// Whether the form's colour is shown right now: always once it has
    /// burst, and before that flickering on, faster as the build grows.
    /// </summary>
    private static bool FlickersGold(Show show, long now)
    {
        if (show.Burst)
        {
            return true;
        }

        var build = Build(show, now);

        // The colour is shown only past 0.4 of the build, and it toggles every 220 minus 170 times
        // build milliseconds. For example, at build 0.6 it turns on and off every 118 ms, and at
        // build 1 every 50 ms.
        return build > NearbyShake && (now / (long)(220 - 170f * build)) % 2 == 1;
    }

    /// <summary>
    /// How much of an effect reaches the screen: all of it for his own,
    /// some of it for somebody nearby, nothing for anybody far away.
    /// </summary>
    private static float Dose(Entity entity)
    {
        // Without a local player nothing reaches the screen.
        if (Globals.Me == null)
        {
            return 0;
        }

        if (entity == Globals.Me)
        {
            return 1;
        }

        // The distance is measured between the two sprite centres and converted to tiles. For
        // example, 300 pixels with 32-pixel tiles is about 9.4 tiles, which gives 0.5.
        var me = Globals.Me.WorldPos;
        var them = entity.WorldPos;

        var cx = them.X + them.Width / 2f;
        var cy = them.Y + them.Height / 2f;

        var dx = cx - (me.X + me.Width / 2f);
        var dy = cy - (me.Y + me.Height / 2f);

        var tiles = MathF.Sqrt(dx * dx + dy * dy) / Options.Instance.Map.TileWidth;

        return tiles > NearbyTiles ? 0 : 0.5f;
    }

    /// <summary>
    /// Shakes the camera, more for his own transformation than for somebody
    /// else's.
    /// </summary>
    private static void Shake(Entity entity, float dose, float strength, long durationMs)
    {
        // The dose only decides whether the shake happens. Its strength is full for the local
        // player and 0.4 of it for anybody else.
        if (dose > 0)
        {
            CombatFeedback.StartShake(entity == Globals.Me ? strength : strength * NearbyShake, durationMs, 0, 0);
        }
    }

    private static void AddFlash(float dose, long at, long hold, long fade, Color color, float alpha)
    {
        // The alpha is scaled by the dose, so a nearby show flashes at half strength and a distant
        // one not at all.
        if (dose > 0)
        {
            Flashes.Add(new ScreenFlash(at, hold, fade, color, alpha * dose));
        }
    }

    /// <summary>
    /// Where the rocks are, while he is on a map that is loaded.
    /// </summary>
    private static (float X, float Y)? AnchorOf(Show show)
    {
        // Returns null until the show is anchored, and again while the anchor's map is not loaded.
        if (!show.Anchored)
        {
            return null;
        }

        return ToWorld(show.MapId, show.AnchorX, show.AnchorY);
    }

    private static (float X, float Y)? ToWorld(Guid mapId, float x, float y)
    {
        // An empty map id means the coordinates are already in world pixels.
        if (mapId == Guid.Empty)
        {
            return (x, y);
        }

        if (!MapInstance.TryGet(mapId, out var map))
        {
            return null;
        }

        return (map.X + x, map.Y + y);
    }

    /// <summary>
    /// Pins what is laid down to where his feet are, relative to the map he
    /// is on when there is one.
    /// </summary>
    private static void Anchor(Show show, Guid mapId, float fx, float fy)
    {
        // Stores the feet relative to the map's origin, so ToWorld follows that map's position.
        // Without the map loaded it keeps world pixels and an empty id.
        show.Anchored = true;

        if (MapInstance.TryGet(mapId, out var map))
        {
            show.MapId = mapId;
            show.AnchorX = fx - map.X;
            show.AnchorY = fy - map.Y;
        }
        else
        {
            show.MapId = Guid.Empty;
            show.AnchorX = fx;
            show.AnchorY = fy;
        }
    }

    /// <summary>
    /// The aura's height, how solid it is, which animation frame it is
    /// showing and how strongly its bands are drawn, at one moment.
    /// </summary>
    private static (float Height, float Alpha, int Frame, float Look) Look(Show show, long now)
    {
        // Ultra Instinct draws its own light instead.
        if (show.Kind == Kind.UltraInstinct)
        {
            return (0, 0, 0, 1);
        }

        var kaioken = show.Kind == Kind.Kaioken;

        // A factor that DrawAura applies to the back rows, making Kaioken's bands stronger.
        var look = kaioken ? 1.25f : 1f;

        // Frame length in milliseconds after the burst. Kaioken's flame animates faster.
        var launch = kaioken ? 38 : 50;

        // After the end, the height shrinks from the frozen height to 0.4 of it while the alpha
        // falls to zero over the collapse time. For example, half way through a 320 ms Super
        // Galvoria collapse from 120, the height is 84 at half the alpha.
        if (show.EndedAt > 0)
        {
            var scale =
                1 - (now - show.EndedAt) / (float)(kaioken ? KaiokenCollapseMs : SuperGalvoriaCollapseMs);

            return scale <= 0
                ? (0, 0, 0, look)
                : (show.EndHeight * (NearbyShake + 0.6f * scale), show.EndAlpha * scale, FrameAt(now, 45), look);
        }

        if (!show.Burst)
        {
            // Kaioken shows no aura until it bursts.
            if (kaioken)
            {
                return (0, 0, 0, look);
            }

            // The Super Galvoria build grows from a height of 50 to 105, and from an alpha of 0.3
            // up to fully solid once the build reaches 0.35.
            var strength = Build(show, now);

            return (
                50 + 55 * strength,
                Math.Min(1, 0.3f + strength * 2),
                FrameAt(now, 45),
                look
            );
        }

        var portion = now - show.BurstAt;

        // Held on the burst's frame while everything is frozen.
        var frame = now < show.FrozenUntil
            ? FrameAt(show.BurstAt, launch)
            : FrameAt(now, launch);

        // During the hold, Kaioken starts at 140 and eases to 106 over 600 ms, flickers between
        // 1.07 and 0.95 every 76 ms, and swells by up to 25% on each beat. Super Galvoria starts
        // at 160, eases to 96 over 1500 ms, and swells by up to 28% on each pulse.
        if (portion < AuraHoldMs)
        {
            return kaioken
                ? (
                    (140 - 34 * EaseOut(portion / 600f))
                    * (now / 76 % 2 == 1 ? 1.07f : 0.95f)
                    * (1 + 0.25f * Heart(show, now)),
                    1,
                    frame,
                    look
                )
                : ((160 - 64 * EaseOut(portion / 1500f)) * (1 + 0.28f * Pulse(show, now)), 1, frame, 1);
        }

        // After the hold, the aura settles over 700 ms: the height falls from the resting 106 or
        // 96 to 0.4 of it while the alpha falls from 1 to 0.
        var age = (portion - AuraHoldMs) / (float)AuraSettleMs;

        return age >= 1
            ? (0, 0, 0, look)
            : (
                (kaioken ? 106 : 96) * (NearbyShake + 0.6f * (1 - age)),
                1 - age,
                frame,
                look
            );
    }

    /// <summary>
    /// Based on the global clock, so every show with the same frame length animates in step. For
    /// example, a time of 1000 at 45 ms frames gives 22 modulo 12, which is frame 10.
    /// </summary>
    private static int FrameAt(long now, long frameMs)
    {
        return (int)(now / frameMs % Frames);
    }

    /// <summary>
    /// How wide a band is at a height.
    /// </summary>
    private static float HalfWidth(float height)
    {
        // Two straight pieces that meet near 96: at a height of 50 the half width is 10, at 96
        // about 16, and at 160 about 25.9.
        return height < 96 ? 10 + (height - 50) * 0.13f : 16 + (height - 96) * 0.155f;
    }

    private static int BandOf(float height)
    {
        // Picks the nearest sheet on a scale of 1.12 steps from 40. For example, a height of 100
        // gives ln 2.5 over ln 1.12, about 8.09, which is band 8, the 101 sheet. Heights below 1
        // count as 1, and the result is clamped to the 13 sheets.
        return Math.Clamp(
            (int)MathF.Round(
                MathF.Log(Math.Max(1, height) / 40) / MathF.Log(1.12f)
            ),
            0,
            Bands.Length - 1
        );
    }

    // --- The form's own parts -------------------------------------------

    private static Entity? FindEntity(Guid id)
    {
        // Looks at the local player first, then at the entity table. Null when neither holds the
        // id, which makes Draw drop the show.
        if (Globals.Me != null && Globals.Me.Id == id)
        {
            return Globals.Me;
        }

        return Globals.Entities != null && Globals.Entities.TryGetValue(id, out var entity)
            ? entity
            : null;
    }

    /// <summary>
    /// Runs once per show per frame from Draw. It follows the sounds, anchors when it can, moves
    /// the stones and dust, and once anchored hands over to the update for the form.
    /// </summary>
    private static void Update(Entity entity, Show show, long now, float dt)
    {
        var world = entity.WorldPos;
        // fx and fy are the middle of the sprite's bottom edge, 2 pixels up: where the feet stand.
        var fx = world.X + world.Width / 2f;
        var fy = world.Y + world.Height - 2;

        foreach (var sound in show.Sounds)
        {
            // Keeps every sound of the show following the entity's tile and map.
            sound.UpdatePosition(entity.X, entity.Y, entity.MapId);
        }

        // Only once he is on the ground: the ground he is standing on then is
        // what the dust and the stones are laid on.
        if (!show.Anchored && world.Width > 0 && !Flight.IsAirborne(entity))
        {
            Anchor(show, entity.MapId, fx, fy);
        }

        // The stones keep still during the burst's freeze, then carry on from where they were.
        if (now >= show.FrozenUntil)
        {
            UpdateRocks(show, now, dt);
        }

        // Dust expires even before the show is anchored and after it has ended.
        show.Dust.RemoveAll(speck => now - speck.At >= speck.Life);

        // Nothing else happens until there is ground to lay it on. The build's clock keeps running
        // meanwhile, so a show anchored late can burst on its first update.
        if (!show.Anchored)
        {
            return;
        }

        // What it does on the rest of the screen is decided once, by how
        // close he is, rather than separately for each thing it changes.
        var dose = Dose(entity);

        // An ended show shows its end only once. Its stones and dust finish through the steps
        // above.
        if (show.EndedAt > 0)
        {
            if (!show.EndShown)
            {
                show.EndShown = true;
                ShowEnd(show, fx, fy, now);
            }

            return;
        }

        if (show.Kind == Kind.Kaioken)
        {
            UpdateKaioken(entity, show, now, fx, fy, dose);

            return;
        }

        if (show.Kind == Kind.UltraInstinct)
        {
            UpdateUltra(entity, show, now, fx, fy, dose);

            return;
        }

        UpdateSuperGalvoria(entity, show, now, fx, fy, dose);
    }

    /// <summary>
    /// Before the burst every effect scales with amount, the build from 0 to 1. After it comes a
    /// hold of 5000 ms with pulses, then a quieter afterglow for as long as the form is kept.
    /// </summary>
    private static void UpdateSuperGalvoria(Entity entity, Show show, long now, float fx, float fy, float dose)
    {
        var palette = show.Palette;

        if (!show.Burst)
        {
            var build = now - show.StartedAt;
            var amount = Build(show, now);

            // On the first anchored update: a ring of dust and four short cracks.
            if (!show.Opened)
            {
                show.Opened = true;

                BlowDust(show, 0, 0, now, 20, 20, 60, 0.3f, 2, 600);
                AddCracks(show, now, 4, 18);
            }

            // The stones rise once 15% of the build has passed; for example, at 600 ms of a 4000
            // ms build.
            if (!show.RocksLifted && build >= (show.BurstAt - show.StartedAt) * 0.15f)
            {
                show.RocksLifted = true;
                LiftRocks(show, now);
            }

            // A second set of longer cracks is laid once past half the build.
            if (!show.MoreCracks && amount > 0.5f)
            {
                show.MoreCracks = true;
                AddCracks(show, now, 4, 30);
            }

            // Sky bolts start at a build of 0.22, each 520 minus 380 times amount, plus up to 120
            // ms, after the last. They land 18 to 60 pixels to either side. For example, at 0.5
            // they fall every 330 to 450 ms.
            if (amount > 0.22f && now >= show.NextSkyBoltAt)
            {
                show.NextSkyBoltAt = now + (long)(520 - 380 * amount + R() * 120);

                StrikeSky(entity, show, now, (R() < 0.5f ? -1 : 1) * (18 + R() * 42), dose);
            }

            // Past 0.55, arcs flick off the body every 90 to 210 ms, in the neutral bolt colour.
            if (amount > 0.55f && now >= show.NextSparkAt)
            {
                show.NextSparkAt = now + 90 + (long)(R() * 120);

                var angle = R() * MathF.PI * 2;

                Bolts.Add(
                    NewBolt(
                        fx + MathF.Cos(angle) * 12,
                        fy - 22 + MathF.Sin(angle) * 16,
                        R() * MathF.PI * 2,
                        10 + R() * 12,
                        now,
                        Base.Bolt
                    )
                );
            }

            // Catches up on every streak that is due, but never on more than
            // a quarter of a second of them.
            if (now - show.NextStreakAt > 250)
            {
                // After a stall longer than 250 ms, the backlog is dropped and streaks restart
                // from now.
                show.NextStreakAt = now;
            }

            // One step per 17 ms. Each step throws 1 to 3 streaks, for example 2 once amount
            // reaches 0.5, each in Base or the form palette at random.
            while (show.NextStreakAt <= now)
            {
                show.NextStreakAt += 17;

                for (var n = 0; n < 1 + (int)(amount * 2); n++)
                {
                    Jet(fx, fy, now, R() < 0.5f ? Base : palette, 80 + 80 * amount, 160 + 160 * amount);
                }
            }

            // A little dust every 55 ms.
            if (now >= show.NextDustAt)
            {
                show.NextDustAt = now + 55;

                BlowDust(show, 0, 0, now, 1, 10, 30, 0.3f, 1, 500);
            }

            // A shake every 80 ms, of strength 0.4 to 2.6 with the build. Each lasts 130 ms, so
            // they overlap into a steady tremor.
            if (now >= show.NextShakeAt)
            {
                show.NextShakeAt = now + 80;

                Shake(entity, dose, NearbyShake + 2.2f * amount, 130);
            }

            // The veil deepens to 0.58 at the full build, half of that for a nearby show.
            Veil(0.58f * amount * dose, fx, fy);

            // The burst runs on the first update at or after BurstAt, using this frame's feet and
            // dose.
            if (now >= show.BurstAt)
            {
                BurstSuperGalvoria(entity, show, now, fx, fy, dose);
            }

            return;
        }

        var portion = now - show.BurstAt;

        // The veil lifts over 1400 ms after the burst.
        if (portion < 1400)
        {
            Veil(0.58f * (1 - EaseOut(portion / 1400f)) * dose, fx, fy);
        }

        if (portion < AuraHoldMs)
        {
            // A pulse every 650 ms swells the aura through Pulse and blows dust from where he
            // stands now, measured from the anchor.
            if (now >= show.NextPulseAt)
            {
                show.NextPulseAt = now + 650;
                show.PulseAt = now;

                if (AnchorOf(show) is var (ax, ay))
                {
                    BlowDust(show, fx - ax, fy - ay, now, 12, 20, 60, 0.35f, 2, 600);
                }
            }

            // A chance every 33 ms, so about one streak every 66 ms.
            if (now >= show.NextStreakAt)
            {
                show.NextStreakAt = now + 33;

                if (R() < 0.5f)
                {
                    Jet(fx, fy, now, palette, 90, 170);
                }
            }

            // After the first 900 ms the arcs return, much sparser, every 380 to 1080 ms.
            if (portion > 900 && now >= show.NextSparkAt)
            {
                show.NextSparkAt = now + 380 + (long)(R() * 700);

                var angle = R() * MathF.PI * 2;

                Bolts.Add(
                    NewBolt(
                        fx + MathF.Cos(angle) * 10,
                        fy - 34 + MathF.Sin(angle) * 8,
                        R() * MathF.PI * 2,
                        8 + R() * 8,
                        now,
                        palette.Bolt
                    )
                );
            }

            return;
        }

        // After the hold, the form is kept with a streak every 160 to 320 ms and an arc every 900
        // to 2200 ms.
        if (now >= show.NextStreakAt)
        {
            show.NextStreakAt = now + 160 + (long)(R() * 160);

            Jet(fx, fy, now, palette, 50, 110);
        }

        if (now >= show.NextSparkAt)
        {
            show.NextSparkAt = now + 900 + (long)(R() * 1300);

            var angle = R() * MathF.PI * 2;

            Bolts.Add(
                NewBolt(
                    fx + MathF.Cos(angle) * 10,
                    fy - 30 + MathF.Sin(angle) * 10,
                    R() * MathF.PI * 2,
                    7 + R() * 7,
                    now,
                    palette.Bolt
                )
            );
        }
    }

    /// <summary>
    /// The Super Galvoria burst: everything else freezes for a moment, the
    /// screen flashes and the stones are thrown off.
    /// </summary>
    private static void BurstSuperGalvoria(Entity entity, Show show, long now, float fx, float fy, float dose)
    {
        // Setting Burst first means the build branch stops from the next update.
        show.Burst = true;
        var ultra = show.Ultra;
        // The freeze lasts as long as the hit stop given to the local player.
        show.FrozenUntil = now + (ultra ? 170 : 90);

        var palette = show.Palette;

        Play(entity, show, "ssj_cri.wav", ultra ? 24 : 18);

        // Hit stop and zoom only for the local player's own show; everybody nearby gets the shake
        // and the flash, scaled by dose.
        if (entity == Globals.Me)
        {
            CombatFeedback.HitStop(ultra ? 170 : 90);
            CombatFeedback.PunchZoom(ultra ? 0.2f : 0.12f, ultra ? 800 : 520);
        }

        Shake(entity, dose, ultra ? 8 : 5, ultra ? 1000 : 650);

        AddFlash(dose, now, ultra ? 150 : 80, ultra ? 800 : 480, ultra ? C(236, 244, 255) : C(255, 246, 214), ultra ? 1f : 0.95f);

        if (ultra)
        {
            // A second, violet veil right after the first.
            AddFlash(dose, now + KaiokenCollapseMs, 60, 520, C(150, 110, 255), 0.45f);
        }

        // A wide ring of dust thrown hard and flattened, with the larger count and speed when
        // Ultra is set.
        BlowDust(show, 0, 0, now, ultra ? 170 : 110, 110, ultra ? 320 : 240, 0.33f, 2, 900);

        if (AnchorOf(show) is var (ax, ay))
        {
            Blow(ax, ay, now, ultra ? 34 : 22, ultra ? C(236, 244, 255) : C(255, 250, 230), ultra ? 360 : 280);
            Blow(ax, ay, now, ultra ? 20 : 12, ultra ? C(150, 200, 255) : C(255, 214, 120), ultra ? 260 : 200);
        }

        // A fountain of fast streaks off the body, together with sparks scattered all round.
        for (var n = 0; n < (ultra ? 100 : 50); n++)
        {
            Jet(fx, fy, now, palette, 180, ultra ? 420 : 320);
        }

        Scatter(fx, fy, now, ultra ? 80 : 40, palette, 90, ultra ? 260 : 200);

        // More and longer cracks than during the build, and a brown stain under the feet.
        AddCracks(show, now, ultra ? 12 : 7, ultra ? 64 : 44);
        AddStain(show, now, 1);

        // Stones already up are thrown outward, harder the further out they sit: the horizontal
        // speed is four times the offset, plus 60 to 150 away from the centre. For example, a
        // stone at X 20 leaves at 140 to 230 pixels per second.
        foreach (var rock in show.Rocks)
        {
            var sign = MathF.Sign(rock.X) == 0 ? 1 : MathF.Sign(rock.X);

            rock.State = 1;

            // Stones still waiting to rise start moving now, from wherever they are.
            rock.At = Math.Min(rock.At, now);
            rock.Vx = rock.X * 4 + sign * (60 + R() * 90);
            rock.Vy = -(40 + R() * 60);
        }

        // Ten more stones are kicked up from right around the feet, each thrown up from a height
        // of 1.
        if (show.Anchored)
        {
            // Close enough to be part of the burst.
            const int extra = 10;

            for (var n = 0; n < extra; n++)
            {
                var angle = R() * MathF.PI * 2;
                var dist = 8 + R() * 12;
                var x = MathF.Cos(angle) * dist;

                show.Rocks.Add(
                    new Rock
                    {
                        X = x,
                        Ground = MathF.Sin(angle) * dist * 0.32f,
                        Height = 1,
                        State = 1,
                        Vx = x * 6 + (R() - 0.5f) * 60,
                        Vy = -(80 + R() * 70),
                        Shape = R() < 0.5f ? Noise.Next(4) : 4 + Noise.Next(3),
                        At = now,
                    }
                );
            }
        }

        // The pulses and arcs that follow the burst wait 900 ms.
        show.NextPulseAt = now + 900;
        show.NextSparkAt = now + 900;

        // An empty spell name gets no callout.
        if (show.Name.Length > 0)
        {
            CombatFeedback.Callout(
                entity.Id,
                show.Name.ToUpperInvariant(),
                show.Ultra
                    ? new Color(255, 200, 240, 255)
                    : new Color(255, 255, 214, 80),
                show.Ultra ? 18 : 14
            );
        }
    }

    /// <summary>
    /// Kaioken: three beats while it builds and a red band around the
    /// screen, then a burst and a red flame that keeps beating while it is
    /// held.
    /// </summary>
    private static void UpdateKaioken(Entity entity, Show show, long now, float fx, float fy, float dose)
    {
        if (!show.Burst)
        {
            var build = now - show.StartedAt;
            // The beats fall at 0, 30.7% and 61.4% of the sequence, and the while loop fires more
            // than one of them if a frame skipped past. For example, a 3000 ms sequence beats at
            // 0, 921 and 1842 ms.
            var sequence = Math.Max(1, show.BurstAt - show.StartedAt);

            // Three beats, dated from how much of the sequence has passed.
            while (show.Beats < 3 && build >= sequence * show.Beats * 0.307f)
            {
                // Each beat hits harder: shakes of 1, 1.5 and 2, with 6, 10 and 14 red sparks.
                var beat = show.Beats++;

                show.PulseAt = now;

                Shake(entity, dose, 1 + beat * 0.5f, 120);

                for (var n = 0; n < 6 + beat * 4; n++)
                {
                    Sparks.Add(
                        new Spark(
                            fx + (R() - 0.5f) * 14,
                            fy - R() * 30,
                            (R() - 0.5f) * 30,
                            -20 - R() * 40,
                            now,
                            250 + (long)(R() * 200),
                            Red.Outer,
                            0
                        )
                    );
                }
            }

            // The red border grows to 0.34 with the build, halved for a nearby show. The largest
            // request of any show this frame wins.
            _borderAlpha = Math.Max(_borderAlpha, 0.34f * Build(show, now) * dose);

            if (now >= show.BurstAt)
            {
                BurstKaioken(entity, show, now, fx, fy, dose);
            }

            return;
        }

        var held = now - show.BurstAt;
        var hold = held < AuraHoldMs;

        // A beat every 900 ms for as long as the form is kept, but the shake, sound and dust come
        // only during the hold.
        if (now >= show.NextPulseAt)
        {
            show.NextPulseAt = now + 900;

            show.PulseAt = now;

            if (hold)
            {
                Shake(entity, dose, 1, 70);

                Sound(entity, "kaioken_coeur.wav", null, false, 12);

                if (AnchorOf(show) is var (ax, ay))
                {
                    BlowDust(show, fx - ax, fy - ay, now, 6, 14, 40, 0.3f, 1, 400);
                }
            }
        }

        if (now >= show.NextStreakAt)
        {
            // During the hold a chance every 22 ms, three in four of which throw a streak. After
            // it, one streak every 120 to 240 ms.
            show.NextStreakAt = now + (hold ? 22 : 120 + (long)(R() * 120));

            if (!hold || R() < 0.75f)
            {
                Jet(fx, fy, now, Red, hold ? 140 : 90, hold ? 240 : 160);
            }
        }

        if (now >= show.NextBurstAt)
        {
            // A small scatter of sparks every 600 to 1100 ms during the hold, and every 1200 to
            // 2200 ms after.
            show.NextBurstAt = now + (hold ? 600 + (long)(R() * 500) : 1200 + (long)(R() * 1000));

            Scatter(fx, fy, now, hold ? 10 : 6, Red, 40, 110);
        }

        // Heat rising off the body while the form is kept.
        if (now >= show.NextHeatAt)
        {
            // Heat rises every 70 ms during the hold and every 160 ms after, spread 36 pixels
            // wide.
            show.NextHeatAt = now + (hold ? 70 : 160);

            Heats.Add(
                new Heat(
                    fx + (R() - 0.5f) * 36,
                    fy - 30 - R() * 30,
                    now,
                    700,
                    R() * 6,
                    10 + R() * 12
                )
            );
        }
    }

    /// <summary>
    /// The Kaioken burst freezes for 60 ms, matching the hit stop given to the local player.
    /// </summary>
    private static void BurstKaioken(Entity entity, Show show, long now, float fx, float fy, float dose)
    {
        show.Burst = true;
        show.FrozenUntil = now + 60;

        Play(entity, show, "kaioken_cri.wav", 18);

        if (entity == Globals.Me)
        {
            // Hits harder than Super Galvoria, and so shorter.
            CombatFeedback.HitStop(60);
            CombatFeedback.PunchZoom(0.09f, 420);
        }

        Shake(entity, dose, 4.5f, 550);

        // A short pale flash, then a red one that fades over 400 ms, starting as the first ends.
        AddFlash(dose, now, 60, 0, C(255, 235, 220), 0.9f);
        AddFlash(dose, now + 60, 0, 400, C(255, 30, 20), 0.6f);

        BlowDust(show, 0, 0, now, 50, 90, 200, 0.33f, 2, 700);

        if (AnchorOf(show) is var (ax, ay))
        {
            Blow(ax, ay, now, 20, C(255, 120, 90), 300);
        }

        // Thrown in every direction, not just up, so the burst reads as an
        // explosion.
        Scatter(fx, fy, now, 70, Red, 110, 260);

        for (var n = 0; n < 36; n++)
        {
            Jet(fx, fy, now, Red, 200, 340);
        }

        AddCracks(show, now, 5, 26);
        AddStain(show, now, 2);

        // The first post-burst beat comes 700 ms later.
        show.NextPulseAt = now + 700;

        if (show.Name.Length > 0)
        {
            CombatFeedback.Callout(entity.Id, show.Name.ToUpperInvariant(), new Color(255, 255, 90, 70), 14);
        }
    }

    private static void ShowEnd(Show show, float fx, float fy, long now)
    {
        // Dust blows from where he stands now, measured from the anchor.
        if (AnchorOf(show) is var (ax, ay))
        {
            BlowDust(show, fx - ax, fy - ay, now, 16, 18, 44, 0.3f, 2, 600);
        }

        if (show.Kind == Kind.Kaioken)
        {
            // Kaioken goes out in smoke.
            for (var n = 0; n < 26; n++)
            {
                // Puffs start 30 ms apart, so the smoke trails out over 750 ms and each puff lasts
                // 900 to 1500 ms.
                Smokes.Add(
                    new Smoke(
                        fx + (R() - 0.5f) * 18,
                        fy - 10 - R() * 30,
                        12 + R() * 22,
                        now + n * 30,
                        900 + (long)(R() * 600),
                        R() * 6
                    )
                );
            }

            return;
        }

        // The others shed the last of their light in sparks.
        for (var n = 0; n < 18; n++)
        {
            // Sparks in the form's middle colour, falling at a gravity of 80.
            Sparks.Add(
                new Spark(
                    fx + (R() - 0.5f) * 20,
                    fy - 20 - R() * 20,
                    (R() - 0.5f) * 40,
                    -20 - R() * 30,
                    now,
                    500 + (long)(R() * 400),
                    show.Palette.Mid,
                    80
                )
            );
        }
    }

    /// <summary>
    /// Darkens the world around him; the strongest veil asked for this frame
    /// wins.
    /// </summary>
    private static void Veil(float alpha, float fx, float fy)
    {
        // Only a stronger request records the point, so the clear hole follows the show that asked
        // for the deepest veil.
        if (alpha > _veilAlpha)
        {
            // About his chest, a little above where the feet are.
            _veilAlpha = alpha;
            _veilX = fx;
            _veilY = fy - 40;
        }
    }

    // --- The stones -----------------------------------------------------

    /// <summary>
    /// A ring of stones around his feet, coming up one after the other.
    /// </summary>
    private static void LiftRocks(Show show, long now)
    {
        // Nothing is raised until the show is anchored, and RocksLifted stays set, so an
        // unanchored build gets no stones.
        if (!show.Anchored)
        {
            return;
        }

        const int count = 16;

        // Sixteen stones around a ring, each angle jittered by up to 0.5 rad and 12 to 34 pixels
        // out, with the vertical offset flattened to 0.32 so the ring lies on the ground. They
        // start rising 45 ms apart.
        for (var n = 0; n < count; n++)
        {
            var angle = n / (float)count * MathF.PI * 2 + R() * 0.5f;
            var radius = 12 + R() * 22;

            show.Rocks.Add(
                new Rock
                {
                    X = MathF.Cos(angle) * radius,
                    Ground = MathF.Sin(angle) * radius * 0.32f,
                    Target = 10 + R() * 24,
                    Shape = Noise.Next(4),
                    At = now + n * 45,
                }
            );
        }
    }

    private static void UpdateRocks(Show show, long now, float dt)
    {
        foreach (var rock in show.Rocks)
        {
            // Stones not yet due neither move nor draw.
            if (now < rock.At)
            {
                continue;
            }

            switch (rock.State)
            {
                // Rising to its height and turning on the spot.
                case 0:
                    // Eases towards Target, closing 2.4 times the remaining gap per second.
                    rock.Height += (rock.Target - rock.Height) * Math.Min(1, dt * 2.4f);
                    rock.Spin += dt * 3;
                    break;

                // Thrown off by the burst.
                case 1:
                    // Horizontal speed decays by a factor of e to the -1.2 each second.
                    rock.X += rock.Vx * dt;
                    rock.Vx *= MathF.Exp(-dt * 1.2f);

                    Fall(rock, now, dt, 300, 60, 9);
                    break;

                // Dropped where it was when the form ended.
                case 2:
                    Fall(rock, now, dt, 260, 45, 4);
                    break;

                // States 4 and 5 are moved by UpdateUltraRock; a landed stone in state 3 does
                // nothing there.
                default:
                    UpdateUltraRock(rock, dt);
                    break;
            }
        }

        // Left on the ground a moment once landed, then gone.
        show.Rocks.RemoveAll(rock => rock.State == 3 && now - rock.LandedAt >= 1400);
    }

    /// <summary>
    /// Height counts upward and Vy downward, so gravity adds to Vy. On touching the ground, a stone
    /// falling faster than bounce comes back up at 35% of its speed, and a slower one lands; for
    /// example, with bounce 60, a hit at 100 rebounds at 35, and the next hit, below 60, lands it.
    /// </summary>
    private static void Fall(Rock rock, long now, float dt, float gravity, float bounce, float spin)
    {
        rock.Vy += gravity * dt;
        rock.Height -= rock.Vy * dt;
        rock.Spin += dt * spin;

        if (rock.Height > 0)
        {
            return;
        }

        if (rock.Vy > bounce)
        {
            rock.Vy = -rock.Vy * 0.35f;
            // Set just above zero so the next step does not find the stone on the ground again.
            rock.Height = 0.01f;
        }
        else
        {
            rock.Height = 0;
            rock.State = 3;
            rock.LandedAt = now;
        }
    }

    /// <summary>
    /// Grains in a flattened ring around x and y, relative to the anchor. Half of them take the
    /// given size and the rest size 1, and their lives vary from 0.6 to 1.4 of life.
    /// </summary>
    private static void BlowDust(Show show, float x, float y, long now, int count, float minSpeed, float maxSpeed, float flatten, int size, long life)
    {
        for (var n = 0; n < count; n++)
        {
            var angle = R() * MathF.PI * 2;
            var speed = minSpeed + R() * (maxSpeed - minSpeed);

            show.Dust.Add(
                new Speck(
                    x + MathF.Cos(angle) * 4,
                    y + MathF.Sin(angle) * 1.5f,
                    MathF.Cos(angle) * speed,
                    MathF.Sin(angle) * speed * flatten,
                    now,
                    (long)(life * (0.6f + 0.8f * R())),
                    R() < 0.5f ? size : 1
                )
            );
        }

        // Never more than this much in flight at once.
        if (show.Dust.Count > 400)
        {
            // Over the cap, the oldest grains are dropped first.
            show.Dust.RemoveRange(0, show.Dust.Count - 400);
        }
    }

    /// <summary>
    /// Each crack starts at 0 and 1 under the feet and walks outward in 6 to 8 steps near its share
    /// of the circle. Each step bends by up to 0.45 rad and is flattened to 0.35 vertically, and
    /// the steps add up to the given length on average.
    /// </summary>
    private static void AddCracks(Show show, long now, int count, float length)
    {
        if (!show.Anchored)
        {
            return;
        }

        for (var n = 0; n < count; n++)
        {
            var angle = n / (float)count * MathF.PI * 2 + (R() - 0.5f) * 0.6f;

            var steps = 6 + Noise.Next(3);
            var points = new (float X, float Y)[steps + 1];

            float px = 0, py = 1;
            points[0] = (px, py);

            for (var i = 1; i <= steps; i++)
            {
                var step = length / steps * (0.7f + 0.6f * R());
                var bend = angle + (R() - 0.5f) * 0.9f;

                px += MathF.Cos(bend) * step;
                py += MathF.Sin(bend) * step * 0.35f;

                points[i] = (px, py);
            }

            // Stored against the anchor, so the crack follows the same map as the show's stones.
            Marks.Add(new Mark(show.MapId, show.AnchorX, show.AnchorY, points, 0, now));
        }
    }

    /// <summary>
    /// A scorch mark under his feet: 1 for Super Galvoria, 2 for Kaioken.
    /// </summary>
    private static void AddStain(Show show, long now, int stain)
    {
        // Needs the anchor, like the cracks.
        if (show.Anchored)
        {
            Marks.Add(new Mark(show.MapId, show.AnchorX, show.AnchorY, null, stain, now));
        }
    }

    // --- The sparks: sky bolts, arcs, jets ------------------------------

    private static void StrikeSky(Entity entity, Show show, long now, float offsetX, float dose)
    {
        // No bolt strikes before the show is anchored.
        if (AnchorOf(show) is not (var ax, var ay))
        {
            return;
        }

        var bx = ax + offsetX;
        // The bolt lands on the ground line, from 2 pixels above the anchor to 6 below it.
        var fallY = ay - 2 + R() * 8;

        const float skyLen = 320;

        // From just above the top of the view, but never longer than skyLen
        // nor shorter than 90 pixels.
        var top = Math.Clamp(Graphics.CurrentView.Y - 4, fallY - skyLen, fallY - 90);

        // For example, with the ground at 500 and the top of the view at 100, the top clamps to
        // 180, so the bolt is 320 pixels tall.
        var bodyHeight = fallY - top;

        // The sideways jitter grows with the bolt's length, from 9 up to 18 pixels; at 320 tall it
        // would be about 24.8, clamped to 18.
        var segment = Math.Clamp(9 * bodyHeight / 116, 9f, 18f);

        // At 320 pixels tall that gives 12 plus 5, which is 17 steps.
        var steps = 12 + (int)(bodyHeight / 60);
        var points = new (float X, float Y)[steps + 1];

        var x = bx + (R() - 0.5f) * 20;
        points[0] = (x, top);

        // The last point lands exactly on bx, whatever the jitter, so the bolt meets the glow and
        // the dust.
        for (var n = 1; n <= steps; n++)
        {
            x += (R() - 0.5f) * segment;

            points[n] = (
                n == steps ? bx : x,
                top + bodyHeight * n / steps
            );
        }

        // One short fork off it.
        var split = 4 + Noise.Next(5);

        // The fork leaves from point 4 to 8, always inside the 13 or more points, and runs for
        // four steps to one side, longer on taller bolts.
        var branch = new (float X, float Y)[5];
        branch[0] = points[split];

        var forkSign = R() < 0.5f ? -1 : 1;
        var forkScale = Math.Max(1, bodyHeight / 116f);

        for (var n = 1; n < branch.Length; n++)
        {
            branch[n] = (
                branch[n - 1].X + forkSign * (3 + R() * 4) * forkScale,
                branch[n - 1].Y + (3 + R() * 4) * forkScale
            );
        }

        SkyBolts.Add(new SkyBolt(points, branch, now));

        // A glow where it lands, for 260 ms.
        Glows.Add(new Glow(bx, fallY - 2, now, 260));

        // A little ground broken where it lands.
        BlowDust(show, offsetX, fallY - ay, now, 12, 20, 60, 0.35f, 2, 500);
        // A faint blue flash, only scaled by dose.
        AddFlash(dose, now, 0, 80, C(200, 220, 255), 0.18f);

        Sound(entity, "eclair.wav", null, false, 20);
    }

    /// <summary>
    /// The arc lives 70 to 140 ms. Its shape is made when it is first drawn.
    /// </summary>
    private static Bolt NewBolt(float x, float y, float angle, float length, long now, Color glow)
    {
        return new Bolt
        {
            X = x,
            Y = y,
            Angle = angle,
            Length = length,
            Until = now + 70 + (long)(R() * 70),
            Glow = glow,
        };
    }

    /// <summary>
    /// A streak rising off the body.
    /// </summary>
    private static void Jet(float fx, float fy, long now, Palette palette, float minSpeed, float maxSpeed)
    {
        // The start is spread over 18 pixels either side, weighted to the middle by summing two
        // randoms. The sideways speed pulls back towards the centre line, so the streaks converge
        // as they rise.
        var x = fx + (R() + R() - 1) * 18;

        Streaks.Add(
            new Streak(
                x,
                fy - R() * 20,
                -(x - fx) * 0.6f + (R() - 0.5f) * 40,
                -(minSpeed + R() * (maxSpeed - minSpeed)),
                now,
                300 + (long)(R() * 300),
                4 + Noise.Next(6),
                palette.Core,
                palette.Spark
            )
        );

        // Capped at 700, with the oldest dropped first.
        if (Streaks.Count > 700)
        {
            Streaks.RemoveRange(0, Streaks.Count - 700);
        }
    }

    /// <summary>
    /// Sparks thrown out all round, falling once they are going.
    /// </summary>
    private static void Scatter(float fx, float fy, long now, int count, Palette palette, float minSpeed, float maxSpeed)
    {
        // Thrown in a sideways ellipse, with a start of 20 pixels per second upward and a gravity
        // of 90 in DrawSparks. The colours are 30% core, 30% mid and 40% outer.
        for (var n = 0; n < count; n++)
        {
            var angle = R() * MathF.PI * 2;
            var speed = minSpeed + R() * (maxSpeed - minSpeed);
            var pick = R();

            Sparks.Add(
                new Spark(
                    fx + MathF.Cos(angle) * 6,
                    fy - 16 + MathF.Sin(angle) * 10,
                    MathF.Cos(angle) * speed,
                    MathF.Sin(angle) * speed * 0.55f - 20,
                    now,
                    300 + (long)(R() * 350),
                    pick < 0.3f ? palette.Core : pick < 0.6f ? palette.Mid : palette.Outer,
                    90
                )
            );
        }
    }

    /// <summary>
    /// Gusts live 260 to 380 ms and move at 0.8 to 1.2 times the given speed.
    /// </summary>
    private static void Blow(float ax, float ay, long now, int count, Color color, float speed)
    {
        // Spaced out all round instead of at random.
        for (var n = 0; n < count; n++)
        {
            Gusts.Add(
                new Gust(
                    ax,
                    ay,
                    n / (float)count * MathF.PI * 2 + R() * 0.2f,
                    10 + R() * 6,
                    speed * (0.8f + NearbyShake * R()),
                    8 + R() * 8,
                    now,
                    KaiokenCollapseMs + (long)(R() * 120),
                    color
                )
            );
        }
    }

    // --- Ultra Instinct -------------------------------------------------

    /// <summary>
    /// How far the Ultra Instinct build is: how much of the gathering is
    /// done, how much of the emptying before the burst, and when the
    /// emptying starts.
    /// </summary>
    private static (float Start, float Ready, long VoidAt) UltraProgress(Show show, long now)
    {
        // For a full build, start runs from StartedAt to VoidAt, the last 350 ms before the burst,
        // and ready runs over those 350 ms. For example, in a 3200 ms build start reaches 1 at
        // 2850 ms and ready is 0.5 at 3025 ms. A short build has no gathering: start is 1 and
        // ready spans the whole build.
        var sequence = Math.Max(1, show.BurstAt - show.StartedAt);
        var voidAt = show.Short ? show.StartedAt : show.BurstAt - Math.Min(UltraVoidMs, sequence);

        var start = show.Short
            ? 1f
            : Math.Clamp((float)(now - show.StartedAt) / Math.Max(1, voidAt - show.StartedAt), 0f, 1f);

        var ready = Math.Clamp((float)(now - voidAt) / Math.Max(1, show.BurstAt - voidAt), 0f, 1f);

        return (start, ready, voidAt);
    }

    /// <summary>
    /// Short below 1500 ms. Mine decides whose show drives the screen effects, and motes are due at
    /// once.
    /// </summary>
    private static void BeginUltra(Entity entity, Show show)
    {
        show.Short = show.BurstAt - show.StartedAt < 1500;
        show.Mine = entity == Globals.Me;
        show.NextMoteAt = show.StartedAt;

        PlayUltra(entity, show, show.Short ? "ui_eveil_court.wav" : "ui_eveil.wav", 16);
    }

    /// <summary>
    /// A sound that is still heard while the rest of the world is silenced.
    /// </summary>
    private static void PlayUltra(Entity entity, Show show, string name, int distance)
    {
        var sound = Sound(entity, name, null, false, distance);

        if (sound != null)
        {
            // The sound keeps playing while the world is silenced.
            sound.IgnoresSilence = true;
            show.Sounds.Add(sound);
        }
    }

    /// <summary>
    /// Also resets the screen state, including the world sound level back to full.
    /// </summary>
    private static void ClearUltra()
    {
        UltraRings.Clear();
        Motes.Clear();
        Glints.Clear();
        GlowingCracks.Clear();

        _ultraDull = _ultraStars = 0;
        _cameraPush = _silenceTarget = _pushTarget = 1f;
        _impactShow = null;

        Audio.Silence = 1f;
    }

    /// <summary>
    /// The build raises stones, fires heartbeats, gathers motes and then empties; the local
    /// player's show also drives the screen. After the burst the impact is held, the blast fires at
    /// 230 ms, and glints and motes follow for the hold.
    /// </summary>
    private static void UpdateUltra(Entity entity, Show show, long now, float fx, float fy, float dose)
    {
        // Kept for the mote pull and the impact drawing, which both run outside this update.
        show.Fx = fx;
        show.Fy = fy;

        if (!show.Burst)
        {
            var (start, ready, voidAt) = UltraProgress(show, now);
            var emptying = now >= voidAt;

            // The full build raises orbiting stones once 350 ms have passed.
            if (!show.Short && !show.RocksLifted && now >= show.StartedAt + UltraVoidMs)
            {
                show.RocksLifted = true;
                LiftUltraRocks(show, now, 4);
            }

            // The stones orbit faster as the build goes on.
            foreach (var rock in show.Rocks)
            {
                // The orbit speeds up by as much as 0.9 rad per second as the gathering goes on.
                if (rock.State == 4)
                {
                    rock.Orbit = rock.BaseOrbit + 0.9f * start;
                }
            }

            // The beat times stretch with the build: a 6400 ms build doubles them, so the last
            // full beat falls at 5460 ms.
            var beats = show.Short ? UltraBeatsShort : UltraBeatsFull;
            var scale = (show.BurstAt - show.StartedAt) / (show.Short ? 500f : 3200f);

            // Every beat that is due fires, even several in one frame.
            while (show.UltraBeats < beats.Length && now >= show.StartedAt + (long)(beats[show.UltraBeats] * scale))
            {
                UltraHeartbeat(entity, show, now, fx, fy, dose, show.UltraBeats);
                show.UltraBeats++;
            }

            // Motes rising around him while it gathers, more as it goes on.
            if (!show.Short && !emptying)
            {
                // A backlog older than 250 ms is dropped.
                if (now - show.NextMoteAt > 250)
                {
                    show.NextMoteAt = now;
                }

                // The rate grows with start from 14 to 64 motes a second: one every 71 ms at
                // first, every 15 ms at the end.
                while (show.NextMoteAt <= now)
                {
                    show.NextMoteAt += (long)(1000f / (14 + 50 * start));

                    var angle = R() * MathF.PI * 2;
                    var dist = 10 + R() * 70;

                    AddMote(show, MathF.Cos(angle) * dist, MathF.Sin(angle) * dist * 0.35f, 5 + R() * 12, now, 1500 + (long)(R() * 1200), -1);
                }
            }

            // The emptying runs once, on the first update at or after VoidAt, which for a short
            // build is its start.
            if (emptying && !show.Emptied)
            {
                show.Emptied = true;

                // The short build raises its stones straight into state 5 and adds 110 motes,
                // pulled in 60 to 200 ms later, whose life is long enough never to end first.
                if (show.Short)
                {
                    LiftUltraRocks(show, now, 5);

                    for (var n = 0; n < 110; n++)
                    {
                        var angle = R() * MathF.PI * 2;
                        var dist = 16 + R() * 64;

                        AddMote(show, MathF.Cos(angle) * dist, MathF.Sin(angle) * dist * 0.35f - R() * 30, 0, now, 99999, now + 60 + (long)(R() * 140));
                    }

                    BlowDust(show, 0, 0, now, 40, 60, 160, 0.33f, 2, 500);
                }
                else
                {
                    // Everything gathered is drawn into him, from where it is.
                    foreach (var mote in Motes)
                    {
                        // Each mote is frozen where its drift has brought it, so the pull starts
                        // from where it is seen.
                        if (mote.Owner == show && mote.SuckAt < 0)
                        {
                            var age = now - mote.At;

                            mote.Y -= mote.Rise * age / 1000f;
                            mote.X += MathF.Sin(age / 400f + mote.Phase) * 2;
                            mote.Rise = 0;
                            mote.SuckAt = now;
                        }
                    }

                    // The orbiting stones are switched to being drawn in.
                    foreach (var rock in show.Rocks)
                    {
                        if (rock.State == 4)
                        {
                            rock.State = 5;
                        }
                    }
                }
            }

            // Only the local player's own show changes the whole screen. Each value keeps the
            // strongest request of the frame: the largest, or for silence the smallest.
            if (show.Mine)
            {
                // The grey: for a short build it rises to 0.5 over the first third; for a full one
                // it rises to 0.45 with start and holds at 0.5 while emptying.
                _ultraDull = Math.Max(_ultraDull, show.Short ? 0.5f * EaseOut(ready * 3) : emptying ? 0.5f : 0.45f * EaseOut(start * 1.6f));

                Veil(show.Short ? 0.85f * EaseOut(ready * 2) : emptying ? 0.42f + 0.45f * ready : 0.12f + 0.3f * start, fx, fy);

                _ultraStars = Math.Max(_ultraStars, show.Short ? 2 * ready : emptying ? 1 + ready : EaseOut((start - 0.1f) / 0.5f));
                _pushTarget = Math.Max(_pushTarget, 1 + (show.Short ? 0.06f * ready : emptying ? 0.1f + 0.04f * ready : 0.1f * EaseInOut(start)));
                // The world goes quiet over 600 ms from the start, down to 0.08. A short build
                // mutes it at once.
                _silenceTarget = Math.Min(_silenceTarget, show.Short ? 0.08f : Math.Max(0.08f, 1 - (now - show.StartedAt) / 600f));
            }

            if (now >= show.BurstAt)
            {
                // The burst runs on the first update at or after BurstAt.
                BurstUltra(entity, show, now, fx, fy);
            }

            return;
        }

        var portion = now - show.BurstAt;

        // The blast waits until the impact has been held for 230 ms.
        if (!show.Blown && portion >= UltraImpactMs)
        {
            BlowUltra(entity, show, now, fx, fy, dose);
        }

        foreach (var rock in show.Rocks)
        {
            // Stones thrown by the blast fade over 625 ms after it. Once a stone has started
            // fading, it keeps following the same clock.
            if (rock.Alpha < 1 || rock.State == 1 && show.Blown)
            {
                rock.Alpha = Math.Clamp(1 - (portion - UltraImpactMs) / 625f, 0f, 1f);
            }
        }

        if (show.Blown && portion < AuraHoldMs)
        {
            if (now >= show.NextGlintAt)
            {
                // A glint every 700 to 1600 ms while the hold lasts.
                show.NextGlintAt = now + 700 + (long)(R() * 900);

                Glints.Add(new Glint(fx + (R() - 0.5f) * 22, fy - 30 - R() * 20, now, 260));
            }

            if (now >= show.NextMoteAt)
            {
                // A mote close round the body every 50 ms while the hold lasts.
                show.NextMoteAt = now + 50;

                if (R() < 1.05f)
                {
                    var angle = R() * MathF.PI * 2;
                    var dist = 6 + R() * 22;

                    AddMote(show, MathF.Cos(angle) * dist, MathF.Sin(angle) * dist * 0.35f - 4, 10 + R() * 16, now, 900 + (long)(R() * 700), -1);
                }
            }
        }

        // The local player's screen comes back after the burst.
        if (show.Mine)
        {
            var sinceImpact = portion - UltraImpactMs;

            // The grey lifts over 1800 ms from the impact. Before the impact ends the time is
            // negative, EaseOut clamps it to 0, and the grey stays full.
            _ultraDull = Math.Max(_ultraDull, 0.5f * (1 - EaseOut(sinceImpact / 1800f)));

            if (sinceImpact < 1400)
            {
                Veil(0.5f * (1 - EaseOut(sinceImpact / 1400f)), fx, fy);
            }

            // The stars stay full until the impact, then go over 1500 ms.
            _ultraStars = Math.Max(_ultraStars, 1 - Math.Clamp(sinceImpact / 1500f, 0f, 1f));

            if (portion < 1600)
            {
                // The push peaks at 1.14 at the burst and eases back over 1600 ms.
                _pushTarget = Math.Max(_pushTarget, 1 + 0.14f * (1 - EaseOut(portion / 1600f)));
            }

            // World sound returns over 1500 ms after the impact, from 0.08.
            _silenceTarget = Math.Min(_silenceTarget, Math.Clamp(sinceImpact / 1500f, 0.08f, 1f));

            // Held as the impact show for the 230 ms of the impact.
            if (portion < UltraImpactMs)
            {
                _impactShow = show;
            }
        }
    }

    /// <summary>
    /// Each beat dates the body light, sends out a ring, shakes harder than the last and, from the
    /// third beat or on any short beat, throws a violet arc off the body.
    /// </summary>
    private static void UltraHeartbeat(Entity entity, Show show, long now, float fx, float fy, float dose, int beat)
    {
        show.BeatAt = now;

        var strength = show.Short ? 4 : beat;

        // Rings speed up with each beat, at 70 plus 12 times the beat pixels per second, or 118
        // for any short beat. The first three full beats are silver and the rest cyan.
        AddUltraRing(show, 0, 1, now, 900, 70 + strength * 12, beat < 3 && !show.Short ? UltraSilver : UltraCyan, false);

        Shake(entity, dose, 0.8f + strength * 0.45f, 140);

        if (beat >= 2 || show.Short)
        {
            var angle = R() * MathF.PI * 2;

            Bolts.Add(NewBolt(fx + MathF.Cos(angle) * 10, fy - 26 + MathF.Sin(angle) * 12, R() * MathF.PI * 2, 8 + R() * 8, now, UltraViolet));
        }
    }

    /// <summary>
    /// Stones around him: orbiting as they rise (state 4), or drawn straight
    /// into him (state 5).
    /// </summary>
    private static void LiftUltraRocks(Show show, long now, int state)
    {
        if (!show.Anchored)
        {
            return;
        }

        // Short builds get 14 stones and full ones 16. Short stones come up 12 ms apart and full
        // ones 90 ms apart, and state 5 stones start a few pixels up already.
        var count = show.Short ? 14 : 16;

        for (var n = 0; n < count; n++)
        {
            var angle = n / (float)count * MathF.PI * 2 + R() * 0.4f;
            var radius = 14 + R() * 34;
            var orbit = 0.15f + R() * 0.2f;

            show.Rocks.Add(
                new Rock
                {
                    Angle = angle,
                    Radius = radius,
                    X = MathF.Cos(angle) * radius,
                    Ground = MathF.Sin(angle) * radius * 0.32f,
                    Height = state == 5 ? 2 + R() * 4 : 0,
                    Target = 12 + R() * 34,
                    BaseOrbit = orbit,
                    Orbit = orbit,
                    Spin = R() * 2,
                    Shape = R() < 0.45f ? Noise.Next(4) : 4 + Noise.Next(3),
                    State = state,
                    At = now + n * (show.Short ? 12 : 90),
                }
            );
        }
    }

    private static void UpdateUltraRock(Rock rock, float dt)
    {
        switch (rock.State)
        {
            case 4:
                // Orbiting: climbs slowly to Target, at 0.9 of the gap per second, while circling
                // at Orbit.
                rock.Height += (rock.Target - rock.Height) * Math.Min(1, dt * 0.9f);
                rock.Angle += dt * rock.Orbit;
                rock.Spin += dt * 0.8f;
                break;

            case 5:
                // Drawn in: the radius shrinks towards 4 and the height climbs towards 26, both
                // fast, while the stone spins quickly round him.
                rock.Radius += (4 - rock.Radius) * Math.Min(1, dt * 6);
                rock.Height += (26 - rock.Height) * Math.Min(1, dt * 6);
                rock.Angle += dt * 4;
                rock.Spin += dt * 8;
                break;

            // Other states leave X and Ground as they are.
            default:
                return;
        }

        // Ground is the depth of the orbit, flattened to 0.32 like the raised ring.
        rock.X = MathF.Cos(rock.Angle) * rock.Radius;
        rock.Ground = MathF.Sin(rock.Angle) * rock.Radius * 0.32f;
    }

    /// <summary>
    /// The moment of the burst: everything freezes and the screen is held on
    /// the impact until the blast.
    /// </summary>
    private static void BurstUltra(Entity entity, Show show, long now, float fx, float fy)
    {
        show.Burst = true;
        show.FrozenUntil = now + UltraImpactMs;

        // The gathering motes vanish at the burst.
        Motes.RemoveAll(mote => mote.Owner == show);

        PlayUltra(entity, show, "ui_explosion.wav", 24);

        if (show.Mine)
        {
            // Only the local player gets the hit stop and the impact frame.
            CombatFeedback.HitStop(UltraImpactMs);
            _impactShow = show;
        }

        // Glints begin 900 ms after the burst, and motes right after the impact.
        show.NextGlintAt = now + 900;
        show.NextMoteAt = now + UltraImpactMs;

        if (show.Name.Length > 0)
        {
            CombatFeedback.Callout(entity.Id, show.Name.ToUpperInvariant(), new Color(255, 200, 240, 255), 18);
        }
    }

    /// <summary>
    /// The flashes here are only for the local player. Other shows get the shake, scaled by
    /// distance, and the rings, gusts, dust and sparks.
    /// </summary>
    private static void BlowUltra(Entity entity, Show show, long now, float fx, float fy, float dose)
    {
        show.Blown = true;

        if (show.Mine)
        {
            CombatFeedback.PunchZoom(0.24f, 1000);
            AddFlash(1, now, 120, 700, C(236, 244, 255), 1);
            AddFlash(1, now + KaiokenCollapseMs, 60, 520, UltraViolet, 0.5f);
        }

        Shake(entity, dose, 8, 1100);

        AddUltraRing(show, 0, 1, now, 950, 300, White, true);
        AddUltraRing(show, 0, 1, now + 130, 950, 220, UltraViolet, true);

        if (AnchorOf(show) is var (ax, ay))
        {
            Blow(ax, ay, now, 36, C(236, 244, 255), 380);
            Blow(ax, ay, now, 22, UltraCyan, 280);
        }

        BlowDust(show, 0, 0, now, 150, 110, 320, 0.33f, 2, 900);

        var colors = new[] { White, UltraSilver, UltraCyan, UltraViolet };

        // 140 sparks all round in the four Ultra colours, at 80 to 300 pixels per second.
        for (var n = 0; n < 140; n++)
        {
            var angle = R() * MathF.PI * 2;
            var speed = 80 + R() * 220;

            Sparks.Add(
                new Spark(
                    fx + MathF.Cos(angle) * 6,
                    fy - 20 + MathF.Sin(angle) * 10,
                    MathF.Cos(angle) * speed,
                    MathF.Sin(angle) * speed * 0.55f - 20,
                    now,
                    300 + (long)(R() * 450),
                    colors[Noise.Next(colors.Length)],
                    40
                )
            );
        }

        // The cracks of the blast glow for a while.
        var first = Marks.Count;

        AddCracks(show, now, 14, 70);

        // AddCracks appends, so the new marks are those past first. None are added while the show
        // is not anchored.
        for (var i = first; i < Marks.Count; i++)
        {
            GlowingCracks.Add(Marks[i]);
        }

        // Every stone is thrown outward from near the centre at 140 to 260 pixels per second,
        // starting at least 12 pixels up.
        foreach (var rock in show.Rocks)
        {
            var angle = R() * MathF.PI * 2;

            rock.X = MathF.Cos(angle) * 6;
            rock.Ground = MathF.Sin(angle) * 2;
            rock.Height = Math.Max(rock.Height, 12);
            rock.Vx = MathF.Cos(angle) * (140 + R() * 120);
            rock.Vy = -(60 + R() * 90);
            rock.State = 1;
            rock.At = Math.Min(rock.At, now);
        }
    }

    private static void AddUltraRing(Show show, float dx, float dy, long at, long life, float speed, Color color, bool shock)
    {
        if (show.Anchored)
        {
            // Needs the anchor, and is stored against its map like the marks.
            UltraRings.Add(new UltraRing(show.MapId, show.AnchorX + dx, show.AnchorY + dy, at, life, speed, color, shock));
        }
    }

    private static void AddMote(Show show, float dx, float dy, float rise, long now, long life, long suckAt)
    {
        // Capped at about 900 motes, and needs the anchor. Positions are relative to its map, like
        // the marks.
        if (!show.Anchored || Motes.Count > 900)
        {
            return;
        }

        // 55% silver, 25% cyan and 20% violet.
        var pick = R();

        Motes.Add(
            new Mote
            {
                Owner = show,
                MapId = show.MapId,
                X = show.AnchorX + dx,
                Y = show.AnchorY + dy,
                Rise = rise,
                Phase = R() * 6,
                At = now,
                Life = life,
                SuckAt = suckAt,
                Color = pick < 0.55f ? UltraSilver : pick < 0.8f ? UltraCyan : UltraViolet,
            }
        );
    }

    private static (float Glow, Color GlowColor, float WhiteGlow) UltraBodyLight(Show show, long now)
    {
        if (!show.Burst)
        {
            var (start, _, _) = UltraProgress(show, now);
            // Each heartbeat lights the body, fading over 260 ms on top of a glow that grows with
            // start.
            var beat = Math.Max(0f, 1 - (now - show.BeatAt) / 260f);

            return (0.15f * start + 0.35f * beat, UltraCyan, 0);
        }

        var portion = now - show.BurstAt;

        // The white outline. For the local player it stays full through the impact and fades over
        // 200 ms after it, gone by 430 ms; for anybody else it fades from the burst over 260 ms.
        var white = show.Mine
            ? portion < 430 ? Math.Clamp(1 - (portion - UltraImpactMs) / 200f, 0f, 1f) : 0f
            : portion < KaiokenCollapseMs ? 1 - portion / 260f : 0f;

        return (portion < AuraHoldMs ? 0.12f : 0.06f, UltraCyan, white);
    }

    /// <summary>
    /// How wide the beam of light falling on him is.
    /// </summary>
    private static float BeamWidth(Show show, long now)
    {
        // No beam for an ended or established show.
        if (show.EndedAt > 0 || show.Established)
        {
            return 0;
        }

        if (!show.Burst)
        {
            var (start, ready, voidAt) = UltraProgress(show, now);

            if (now < voidAt)
            {
                // A full build shows the beam past 35% of the gathering, widening from 1 to 6.
                return show.Short || start <= 0.35f ? 0 : 1 + 5 * EaseInOut((start - 0.35f) / 0.65f);
            }

            if (!show.Short)
            {
                // It then narrows to 1 over the first two thirds of the emptying.
                return 6 - 5 * EaseOut(ready * 1.5f);
            }

            // A short build opens to 6 over the first fifth, then narrows to 1.
            return ready < 0.2f ? 6 * ready / 0.2f : 6 - 5 * EaseOut((ready - 0.2f) / 0.8f);
        }

        var portion = now - show.BurstAt;

        // 42 pixels wide through the impact, then closing over 670 ms and gone at 900 ms.
        if (portion < UltraImpactMs)
        {
            return 42;
        }

        return portion >= 900 ? 0 : 42 * (1 - EaseOut((portion - UltraImpactMs) / 670f));
    }

    /// <summary>
    /// Resets the per-frame requests before the shows are updated; EndUltraFrame then eases towards
    /// them.
    /// </summary>
    private static void BeginUltraFrame()
    {
        _ultraDull = 0;
        _ultraStars = 0;
        _pushTarget = 1;
        _silenceTarget = 1;
        _impactShow = null;
    }

    /// <summary>
    /// Eases the camera push and the world's silence towards what this frame
    /// asked for.
    /// </summary>
    private static void EndUltraFrame(float dt)
    {
        // Closes 6 times the gap per second, never more than the whole gap; at 60 frames a second
        // that is a tenth of the way each frame. Snaps once close, so it settles exactly.
        _cameraPush += (_pushTarget - _cameraPush) * Math.Min(1, dt * 6);

        if (Math.Abs(_cameraPush - _pushTarget) < 0.0005f)
        {
            _cameraPush = _pushTarget;
        }

        // The world sound level is eased the same way, at 8 per second.
        Audio.Silence += (_silenceTarget - Audio.Silence) * Math.Min(1, dt * 8);

        if (Math.Abs(Audio.Silence - _silenceTarget) < 0.005f)
        {
            Audio.Silence = _silenceTarget;
        }
    }

    private static (float X, float Y, float Phase, float Speed, bool Cross, int Hue)[] MakeStars()
    {
        // A fixed seed, so the sky is the same every time.
        var random = new System.Random(7);
        // Seventy stars, all in the upper 88% of the view. About 14% draw a cross, and the hues
        // are 60% silver, 20% cyan and 20% violet.
        var stars = new (float X, float Y, float Phase, float Speed, bool Cross, int Hue)[70];

        for (var n = 0; n < stars.Length; n++)
        {
            var hue = random.NextDouble();

            stars[n] = (
                (float)random.NextDouble(),
                (float)random.NextDouble() * 0.88f,
                (float)random.NextDouble() * 6,
                1.5f + (float)random.NextDouble() * 3,
                random.NextDouble() < 0.14,
                hue < 0.6 ? 0 : hue < 0.8 ? 1 : 2
            );
        }

        return stars;
    }

    // --- Drawing --------------------------------------------------------

    /// <summary>
    /// His own ki pose, shown while a form builds.
    /// </summary>
    public static IGameTexture? BaseKiPose(Entity entity)
    {
        // Only while a show builds. The pose is the sprite's name with _ki.png, and null when that
        // texture is missing.
        if (!Shows.TryGetValue(entity.Id, out var show) ||
            show.Burst ||
            show.EndedAt > 0 ||
            string.IsNullOrEmpty(entity.Sprite))
        {
            return null;
        }

        return Globals.ContentManager.GetTexture(
            TextureType.Entity,
            Path.GetFileNameWithoutExtension(entity.Sprite) + "_ki.png"
        );
    }

    /// <summary>
    /// The texture the body is drawn with: the ki pose while a form builds,
    /// and his own sprite while the Super Galvoria colour flickers off.
    /// </summary>
    public static IGameTexture? SpriteTexture(
        Entity entity,
        IGameTexture? texture,
        bool oneImageSheet,
        bool ownKiPose
    )
    {
        if (texture != null && !oneImageSheet)
        {
            // During an attack animation, the ki pose replaces the body while any show builds,
            // unless the caller has its own pose. An Ultra Instinct build uses this pose either
            // way.
            if ((!ownKiPose || IsUltraBuilding(entity)) &&
                entity.SpriteAnimation == SpriteAnimations.Attack &&
                BaseKiPose(entity) is { } pose)
            {
                return pose;
            }
        }

        // Otherwise only a Super Galvoria build in its normal animation swaps: while the colour
        // flickers off, his own sprite is drawn instead of the form.
        if (texture == null ||
            oneImageSheet ||
            !Shows.TryGetValue(entity.Id, out var show) ||
            show.Kind != Kind.SuperGalvoria ||
            show.EndedAt > 0 ||
            entity.SpriteAnimation != SpriteAnimations.Normal ||
            FlickersGold(show, Timing.Global.Milliseconds) ||
            string.IsNullOrEmpty(entity.Sprite))
        {
            return texture;
        }

        // Used only when it has the same size as the form's sheet, so the frame rectangles still
        // fit.
        var baseTexture = Globals.ContentManager.GetTexture(TextureType.Entity, entity.Sprite);

        return baseTexture != null &&
               baseTexture.Width == texture.Width &&
               baseTexture.Height == texture.Height
            ? baseTexture
            : texture;
    }

    /// <summary>
    /// Ultra rings first, then the marks, then the light on the Ultra cracks on top of them.
    /// </summary>
    public static void DrawGround()
    {
        DrawUltraGround();

        var pixel = Graphics.Renderer?.WhitePixel;

        if (Marks.Count == 0 || pixel == null)
        {
            return;
        }

        var now = Timing.Global.Milliseconds;

        // Walks backwards so expired marks can be removed in place.
        for (var n = Marks.Count - 1; n >= 0; n--)
        {
            var mark = Marks[n];
            var age = now - mark.At;

            if (age >= MarksLifeMs)
            {
                Marks.RemoveAt(n);

                continue;
            }

            var x = mark.X;
            var y = mark.Y;

            // Marks on a map that is not loaded are skipped but kept.
            if (mark.MapId != Guid.Empty)
            {
                if (!MapInstance.TryGet(mark.MapId, out var map))
                {
                    continue;
                }

                x += map.X;
                y += map.Y;
            }

            var remaining = MarksLifeMs - age;

            // Steady at first, and only fading for what is left of it.
            var alpha = remaining >= MarksFadeMs ? 1f : remaining / 1500f;

            if (mark.Crack is { } crack)
            {
                // Cracks grow segment by segment over 700 ms. At 350 ms, an 8-point crack shows 3
                // of its 7 segments.
                var grown = Math.Clamp(age / (float)CracksGrowMs, 0f, 1f);
                var count = Math.Max(1, (int)((crack.Length - 1) * grown));

                for (var i = 0; i < count; i++)
                {
                    var (x1, y1) = crack[i];
                    var (x2, y2) = crack[i + 1];

                    // A lighter edge above and a dark core below.
                    Line(pixel, x + x1, y + y1 - 1, x + x2, y + y2 - 1, Tint(C(242, 194, 153), 0.55f * alpha), GameBlendModes.None);
                    Line(pixel, x + x1, y + y1, x + x2, y + y2, Tint(C(48, 28, 16), 0.9f * alpha), GameBlendModes.None);
                }

                continue;
            }

            // Stain 1 is one wide brown ellipse, and any other stain a redder pair.
            if (mark.Stain == 1)
            {
                Ellipse(pixel, x, y + 1, 24, 7, Tint(C(40, 24, 14), 0.35f * alpha));
            }
            else
            {
                Ellipse(pixel, x, y + 1, 18, 5.5f, Tint(C(60, 14, 10), 0.45f * alpha));
                Ellipse(pixel, x, y + 1, 10, 3, Tint(C(30, 8, 6), 0.35f * alpha));
            }
        }

        DrawUltraCrackLight(pixel, now);
    }

    /// <summary>
    /// What is drawn behind the character: the halo, the glow on the ground,
    /// the dust, the stones behind him and the back rows of the aura.
    /// </summary>
    public static void DrawAura(Entity entity, FloatRect bounds)
    {
        if (!Shows.TryGetValue(entity.Id, out var show))
        {
            return;
        }

        var now = Timing.Global.Milliseconds;
        // The feet are taken from the drawn bounds, rounded to whole pixels.
        var fx = MathF.Round(bounds.X + bounds.Width / 2f);
        var fy = MathF.Round(bounds.Y + bounds.Height - 2);

        var airborne = Flight.IsAirborne(entity);

        // Anchors here too, so a show can be anchored on the frame it is first drawn.
        if (!show.Anchored && !airborne)
        {
            Anchor(show, entity.MapId, fx, fy);
        }

        if (show.Kind == Kind.UltraInstinct)
        {
            DrawUltraBehind(entity, show, fx, fy, now, airborne);
        }

        var (height, alpha, column, look) = Look(show, now);

        var kaioken = show.Kind == Kind.Kaioken;

        // The form's colour while it shows, the neutral one while it flickers
        // off.
        var palette = kaioken || FlickersGold(show, now) || show.EndedAt > 0
            ? show.Palette
            : Base;

        // Kaioken swells with its beat, the others with their pulse.
        var heart = kaioken ? Heart(show, now) : Pulse(show, now);

        if (alpha > 0)
        {
            // Two additive halos: a wide outer one centred 0.4 of the height up, and a tighter
            // core at 0.3.
            var half = HalfWidth(height);

            if (Globals.ContentManager.GetTexture(TextureType.Misc, "ki_halo.png") is { } halo)
            {
                DrawCentered(
                    halo,
                    fx,
                    fy - height * NearbyShake,
                    half * (kaioken ? 4.4f : 4.2f),
                    height * (kaioken ? 1.28f : 1.24f),
                    Tint(palette.Outer, (kaioken ? 0.28f : 0.22f) * alpha * (1 + heart)),
                    GameBlendModes.Add
                );

                DrawCentered(
                    halo,
                    fx,
                    fy - height * 0.3f,
                    half * 2.2f,
                    height * 0.84f,
                    Tint(palette.Core, (kaioken ? 0.16f : 0.18f) * alpha * (1 + heart)),
                    GameBlendModes.Add
                );
            }

            // The light on the ground under his feet, only while he stands
            // on it.
            if (!airborne &&
                Globals.ContentManager.GetTexture(TextureType.Misc, "ki_charge_sol.png") is { } ground)
            {
                var groundWidth = (kaioken ? 36 : 34) + half;
                // Kaioken has a fixed 12; the Super Galvoria glow grows with the aura.
                var groundHeight = kaioken ? 12 : 11 + half * 0.2f;

                DrawCentered(
                    ground,
                    fx,
                    fy + 1,
                    groundWidth * 2 * 64f / 60,
                    groundHeight * 2 * 24f / 20,
                    Tint(
                        palette.Ground,
                        (kaioken ? 0.42f : NearbyShake) * alpha * (1 + 0.6f * heart)
                    ),
                    GameBlendModes.Add
                );
            }
        }

        // Dust and the stones behind him are drawn even after the aura has gone.
        if (AnchorOf(show) is var (ax, ay))
        {
            DrawDust(show, ax, ay, now);
            DrawRocks(show, ax, ay, now, false);
        }

        // No band while the aura is invisible or while its sheet is not loaded yet.
        if (alpha <= 0 || Sheet(height) is not ({ } sheet, var band))
        {
            return;
        }

        var strength = alpha * look;

        DrawLayer(sheet, band, column, RowEdge, fx, fy, Tint(palette.Edge, 0.45f * strength), GameBlendModes.None, airborne);
        DrawLayer(sheet, band, column, RowOuter, fx, fy, Tint(palette.Outer, 0.55f * strength), GameBlendModes.None, airborne);
        DrawLayer(sheet, band, column, RowMid, fx, fy, Tint(palette.Mid, 0.62f * strength), GameBlendModes.None, airborne);
        DrawLayer(sheet, band, column, RowCore, fx, fy, Tint(palette.Core, 0.5f * strength), GameBlendModes.Add, airborne);
    }

    /// <summary>
    /// What is drawn over the sprite: the light on the body, the front rows
    /// of the aura and the stones in front of him.
    /// </summary>
    public static void DrawGlow(Entity entity, IGameTexture texture, FloatRect source, FloatRect destination)
    {
        if (!Shows.TryGetValue(entity.Id, out var show))
        {
            return;
        }

        var now = Timing.Global.Milliseconds;
        var fx = MathF.Round(destination.X + destination.Width / 2f);
        var fy = MathF.Round(destination.Y + destination.Height - 2);

        // Light on the body itself, drawn before the front rows of the aura.
        var (bodyGlow, bodyGlowColor, whiteGlow) = BodyLight(show, now);

        // The body's mask, tinted in the glow colour and added on top.
        if (bodyGlow > 0.01f &&
            KiCharge.MaskOf(texture, source, 0) is { } mask)
        {
            Graphics.DrawGameTexture(
                mask,
                new FloatRect(0, 0, mask.Width, mask.Height),
                destination,
                Tint(bodyGlowColor, MathF.Min(1, bodyGlow)),
                null,
                GameBlendModes.Add
            );
        }

        // The white outline uses the other mask, drawn one pixel larger on every side.
        if (whiteGlow > 0.01f &&
            KiCharge.MaskOf(texture, source, 1) is { } whiteMask)
        {
            Graphics.DrawGameTexture(
                whiteMask,
                new FloatRect(0, 0, whiteMask.Width, whiteMask.Height),
                new FloatRect(
                    destination.X - 1,
                    destination.Y - 1,
                    destination.Width + 2,
                    destination.Height + 2
                ),
                Tint(White, whiteGlow),
                null,
                GameBlendModes.Add
            );
        }

        var (height, alpha, column, _) = Look(show, now);

        var kaioken = show.Kind == Kind.Kaioken;

        // The same palette choice as in DrawAura, so the front and back rows agree.
        var palette = kaioken || FlickersGold(show, now) || show.EndedAt > 0
            ? show.Palette
            : Base;

        if (alpha > 0 &&
            Sheet(height) is ({ } sheet, var band))
        {
            var airborne = Flight.IsAirborne(entity);

            DrawLayer(sheet, band, column, RowFrontOuter, fx, fy, Tint(palette.Outer, 0.45f * alpha), GameBlendModes.None, airborne);
            DrawLayer(sheet, band, column, RowFrontCore, fx, fy, Tint(palette.Core, 0.45f * alpha), GameBlendModes.Add, airborne);
        }

        if (show.Kind == Kind.UltraInstinct)
        {
            DrawUltraFront(entity, show, texture, source, destination, now);
        }

        // Stones in front of the feet, with Ground 0 or more, are drawn over the body.
        if (AnchorOf(show) is var (ax, ay))
        {
            DrawRocks(show, ax, ay, now, true);
        }
    }

    /// <summary>
    /// How much the body is lit, in which colour, and how much of a white
    /// outline it gets.
    /// </summary>
    private static (float Glow, Color GlowColor, float WhiteGlow) BodyLight(Show show, long now)
    {
        // No light at all once the form has ended.
        if (show.EndedAt > 0)
        {
            return (0, White, 0);
        }

        if (show.Kind == Kind.UltraInstinct)
        {
            return UltraBodyLight(show, now);
        }

        if (show.Kind == Kind.SuperGalvoria)
        {
            // During the build, the body glows from 0.3 to 0.65 in the form colour while the
            // colour flickers on, and from 0.1 to 0.3 in the neutral colour otherwise.
            if (!show.Burst)
            {
                return FlickersGold(show, now)
                    ? (0.3f + 0.35f * Build(show, now), show.Palette.Mid, 0)
                    : (0.1f + 0.2f * Build(show, now), Base.Mid, 0);
            }

            var since = now - show.BurstAt;
            // After the burst a white outline fades over 260 ms while the glow pulses. Past the
            // hold it breathes gently around 0.07.
            var outline = since < KaiokenCollapseMs ? 0.9f * (1 - since / 260f) : 0f;

            return since >= AuraHoldMs
                ? (0.07f + 0.04f * MathF.Sin(now / 110f), show.Palette.Mid, 0)
                : (0.12f + 0.2f * Pulse(show, now), show.Palette.Mid, outline);
        }

        if (!show.Burst)
        {
            var glow = 0f;
            var sequence = Math.Max(1, show.BurstAt - show.StartedAt);

            // One flash per beat, falling off over the next.
            for (var i = 0; i < 3; i++)
            {
                // The same beat times as UpdateKaioken, each flash fading over 220 ms.
                var flash = now - (show.StartedAt + (long)(sequence * i * 0.307f));

                if (flash is >= 0 and < 220)
                {
                    glow = Math.Max(glow, 1 - flash / 220f);
                }
            }

            return (glow, KaiokenBody, 0);
        }

        // After the burst: a red glow of 0.32 plus up to 0.4 on each beat, with the outline over
        // the first 160 ms.
        var portion = now - show.BurstAt;

        var glowFade = portion < 160 ? 1 - portion / 160f : 0f;
        var heart = Heart(show, now);

        return portion < AuraHoldMs
            ? (0.32f + NearbyShake * heart, KaiokenBody, glowFade)
            : (0.14f + 0.22f * heart, KaiokenBody, 0);
    }

    /// <summary>
    /// The band sheet for a height, once it is loaded.
    /// </summary>
    private static (IGameTexture Sheet, int Band)? Sheet(float height)
    {
        // The sheet is looked up by the band's height in its name.
        var band = BandOf(height);

        var sheet = Globals.ContentManager.GetTexture(TextureType.Misc, $"transfo_aura_{Bands[band].Band}.png");

        if (sheet == null)
        {
            return null;
        }

        return (sheet, band);
    }

    private static void DrawLayer(IGameTexture sheet, int band, int frame, int row, float fx, float fy, Color color, GameBlendModes blend, bool inAir = false)
    {
        if (color.A <= 0)
        {
            return;
        }

        // origin is the distance from the frame's top down to the feet, so the frame's top is
        // placed that far above fy.
        var (_, width, height, origin) = Bands[band];

        if (!inAir)
        {
            Graphics.DrawGameTexture(
                sheet,
                new FloatRect(frame * width, row * height, width, height),
                new FloatRect(fx - width / 2, fy - origin, width, height),
                color,
                null,
                blend
            );

            return;
        }

        // In the air, the foot of the band fades out instead of standing on
        // nothing.
        var solid = Math.Max(0, origin - AirFade);

        // The upper part is drawn whole, down to 22 pixels above the feet.
        Graphics.DrawGameTexture(
            sheet,
            new FloatRect(frame * width, row * height, width, solid),
            new FloatRect(fx - width / 2, fy - origin, width, solid),
            color,
            null,
            blend
        );

        // The rest is drawn in 2-pixel strips that fade with the square of their depth; half way
        // into the faded part, a strip draws at a quarter of the colour's alpha.
        for (var y = solid; y < origin; y += 2)
        {
            var strip = Math.Min(2, origin - y);
            var fade = 1 - (y + strip / 2f - solid) / (origin - solid);

            Graphics.DrawGameTexture(
                sheet,
                new FloatRect(frame * width, row * height + y, width, strip),
                new FloatRect(fx - width / 2, fy - origin + y, width, strip),
                Tint(color, color.A / 255f * fade * fade),
                null,
                blend
            );
        }
    }

    private static void DrawCentered(IGameTexture texture, float x, float y, float width, float height, Color color, GameBlendModes blend)
    {
        if (color.A <= 0)
        {
            return;
        }

        Graphics.DrawGameTexture(
            texture,
            new FloatRect(0, 0, texture.Width, texture.Height),
            new FloatRect(x - width / 2f, y - height / 2f, width, height),
            color,
            null,
            blend
        );
    }

    private static void DrawDust(Show show, float ax, float ay, long now)
    {
        var pixel = Graphics.Renderer?.WhitePixel;

        if (pixel == null)
        {
            return;
        }

        foreach (var speck in show.Dust)
        {
            var age = now - speck.At;

            if (age < 0 || age >= speck.Life)
            {
                continue;
            }

            var t = age / (float)speck.Life;
            // Travel is 1 minus e to the -4s, over 4, so a grain covers at most a quarter of its
            // start speed in pixels; at 100 pixels per second it stops near 25 out. It also drifts
            // up 3 pixels over its life.
            var travel = (1 - MathF.Exp(-4f * age / 1000f)) / 4f;

            Graphics.DrawGameTexture(
                pixel,
                new FloatRect(0, 0, 1, 1),
                new FloatRect(
                    MathF.Round(ax + speck.X + speck.Vx * travel),
                    MathF.Round(ay + speck.Y + speck.Vy * travel - 3 * t),
                    speck.Size + 1,
                    speck.Size
                ),
                Tint(Dust, 0.85f * (1 - t * t)),
                null,
                GameBlendModes.None
            );
        }
    }

    /// <summary>
    /// The stones behind his feet or in front of them, with their shadows.
    /// </summary>
    private static void DrawRocks(Show show, float ax, float ay, long now, bool front)
    {
        if (show.Rocks.Count == 0)
        {
            return;
        }

        var sheet = Globals.ContentManager.GetTexture(TextureType.Misc, "transfo_rochers.png");
        var pixel = Graphics.Renderer?.WhitePixel;

        var building = !show.Burst && show.EndedAt == 0;

        foreach (var rock in show.Rocks)
        {
            // front selects the stones with Ground 0 or more, in front of the feet; the others are
            // drawn behind.
            if (now < rock.At || rock.Ground >= 0 != front)
            {
                continue;
            }

            // Landed stones fade between 1000 and 1400 ms after landing, times any blast fade.
            var alpha = (rock.State == 3 ? Math.Clamp(1 - (now - rock.LandedAt - 1000) / 400f, 0f, 1f) : 1f) * rock.Alpha;

            // Trembling while they hang in the field.
            var x = MathF.Round(ax + rock.X) + (building && rock.State == 0 || rock.State == 5 ? Noise.Next(3) - 1 : 0);
            var y = MathF.Round(ay + rock.Ground);

            // A small shadow on the ground, lighter as the stone rises and gone at 40 pixels up.
            if (pixel != null && rock.Height > 0)
            {
                Graphics.DrawGameTexture(
                    pixel,
                    new FloatRect(0, 0, 1, 1),
                    new FloatRect(x - 1, y + 1, 4, 1),
                    Tint(C(20, 18, 14), 0.45f * Math.Max(0, 1 - rock.Height / 40) * alpha),
                    null,
                    GameBlendModes.None
                );
            }

            if (sheet != null)
            {
                // A sheet of 6 by 6 frames, two for each shape.
                var frame = rock.Shape * 2 + ((int)rock.Spin & 1);

                Graphics.DrawGameTexture(
                    sheet,
                    new FloatRect(frame * 6, 0, 6, 6),
                    new FloatRect(x - 1, MathF.Round(y - rock.Height) - 1, 6, 6),
                    new Color((int)(255 * alpha), 255, 255, 255),
                    null,
                    GameBlendModes.None
                );
            }
        }
    }

    /// <summary>
    /// Updates every show once a frame and draws what goes around the bodies.
    /// </summary>
    public static void Draw()
    {
        var now = Timing.Global.Milliseconds;
        // dt is capped at 0.1 s, so a long pause does not throw things far. It is zero on the
        // first frame.
        var dt = _lastUpdate == 0 ? 0f : Math.Clamp((now - _lastUpdate) / 1000f, 0f, 0.1f);

        _lastUpdate = now;

        // Without a local player everything is dropped.
        if (Globals.Me == null)
        {
            if (Shows.Count > 0 || Streaks.Count > 0 || Marks.Count > 0)
            {
                Clear();
            }

            return;
        }

        // One preloaded texture per frame.
        if (Preload.TryDequeue(out var name))
        {
            Globals.ContentManager.GetTexture(TextureType.Misc, name)?.GetTexture();
        }

        // The screen values start from zero each frame. The updates below raise them, and DrawVeil
        // reads them.
        _veilAlpha = 0;
        _borderAlpha = 0;
        _enVol = false;

        BeginUltraFrame();

        // Iterates over a copy, so shows can be removed during the loop.
        foreach (var (id, show) in Shows.ToArray())
        {
            var entity = FindEntity(id);

            if (entity == null)
            {
                StopSounds(show);
                Shows.Remove(id);

                continue;
            }

            // A single airborne character moves every show's particles into the sky pass.
            _enVol |= Flight.IsAirborne(entity);

            Update(entity, show, now, dt);

            // An ended show is forgotten 600 ms after its end, once its stones and dust are gone.
            if (show.EndedAt > 0 && now - show.EndedAt > 600 && show.Rocks.Count == 0 && show.Dust.Count == 0)
            {
                Shows.Remove(id);
            }
        }

        EndUltraFrame(dt);

        // Drawn here only while nobody is in the air; otherwise DrawSky draws them.
        if (!_enVol && Graphics.Renderer?.WhitePixel is { } pixel)
        {
            DrawAroundBodies(pixel, now);
        }
    }

    private static void DrawAroundBodies(IGameTexture pixel, long now)
    {
        // Shared particle pools; each draw also prunes its expired items.
        DrawGlows(now);
        DrawGusts(pixel, now);
        DrawStreaks(pixel, now);
        DrawSparks(pixel, now);
        DrawBolts(pixel, now);
        DrawHeat(pixel, now);
        DrawSmoke(pixel, now);
        DrawUltraMotes(pixel, now);
    }

    /// <summary>
    /// What is drawn with the sky: the sky bolts, and the particles too while
    /// somebody is in the air.
    /// </summary>
    public static void DrawSky()
    {
        // Nothing without a local player or a white pixel to draw with.
        if (Globals.Me == null || Graphics.Renderer?.WhitePixel is not { } pixel)
        {
            return;
        }

        var now = Timing.Global.Milliseconds;

        DrawSkyBolts(pixel, now);

        if (_enVol)
        {
            DrawAroundBodies(pixel, now);
        }
    }

    private static void DrawSkyBolts(IGameTexture pixel, long now)
    {
        // A sky bolt lives 190 ms.
        SkyBolts.RemoveAll(bolt => now - bolt.At >= 190);

        foreach (var bolt in SkyBolts)
        {
            var age = now - bolt.At;

            // Goes out for a moment, then strikes again dimmer.
            if (age is >= 60 and <= 95)
            {
                continue;
            }

            // Full strength before the gap, 0.7 after it.
            var strength = age < 60 ? 1f : 0.7f;

            for (var i = 0; i < bolt.Points.Length - 1; i++)
            {
                var (x1, y1) = bolt.Points[i];
                var (x2, y2) = bolt.Points[i + 1];

                // A soft glow on each side, then the white core over it.
                Line(pixel, x1 - 1, y1, x2 - 1, y2, Tint(SkyGlow, 0.55f * strength), GameBlendModes.Add);
                Line(pixel, x1 + 1, y1, x2 + 1, y2, Tint(SkyGlow, 0.55f * strength), GameBlendModes.Add);
                Line(pixel, x1, y1, x2, y2, Tint(White, strength), GameBlendModes.Add);
            }

            for (var i = 0; i < bolt.Branch.Length - 1; i++)
            {
                var (x1, y1) = bolt.Branch[i];
                var (x2, y2) = bolt.Branch[i + 1];

                Line(pixel, x1, y1, x2, y2, Tint(C(220, 235, 255), 0.8f * strength), GameBlendModes.Add);
            }
        }
    }

    private static void DrawGlows(long now)
    {
        // Each glow widens to twice its size over its life while fading out.
        Glows.RemoveAll(glow => now - glow.At >= glow.Life);

        if (Glows.Count == 0 ||
            Globals.ContentManager.GetTexture(TextureType.Misc, "ki_halo.png") is not { } halo)
        {
            return;
        }

        foreach (var glow in Glows)
        {
            var t = (now - glow.At) / (float)glow.Life;

            DrawCentered(halo, glow.X, glow.Y, 28 * (1 + t), 12 * (1 + t), Tint(C(210, 230, 255), 0.9f * (1 - t)), GameBlendModes.Add);
        }
    }

    private static void DrawGusts(IGameTexture pixel, long now)
    {
        Gusts.RemoveAll(gust => now - gust.At >= gust.Life);

        foreach (var gust in Gusts)
        {
            var t = (now - gust.At) / (float)gust.Life;
            // Moves out at its speed; for example, at 300 pixels per second it is 10 to 16 plus 60
            // out after 200 ms.
            var reach = gust.Radius + gust.Speed * (now - gust.At) / 1000f;
            var cos = MathF.Cos(gust.Angle);
            // Vertical reach flattened to 0.42, and raised 6 pixels above the anchor.
            var sin = MathF.Sin(gust.Angle) * 0.42f;

            Line(
                pixel,
                gust.X + cos * reach,
                gust.Y - 6 + sin * reach,
                gust.X + cos * (reach - gust.Length),
                gust.Y - 6 + sin * (reach - gust.Length),
                Tint(gust.Color, 0.75f * (1 - t)),
                GameBlendModes.Add
            );
        }
    }

    private static void DrawStreaks(IGameTexture pixel, long now)
    {
        Streaks.RemoveAll(streak => now - streak.At >= streak.Life);

        foreach (var streak in Streaks)
        {
            var seconds = (now - streak.At) / 1000f;
            var t = (now - streak.At) / (float)streak.Life;
            var x = MathF.Round(streak.X + streak.Vx * seconds);
            var y = MathF.Round(streak.Y + streak.Vy * seconds);
            // Drawn downward from its head: two head pixels, then the tail, fading along the
            // length and over the life.
            var length = streak.Length + 2;

            for (var i = 0; i < length; i++)
            {
                Graphics.DrawGameTexture(
                    pixel,
                    new FloatRect(0, 0, 1, 1),
                    new FloatRect(x, y + i, 1, 1),
                    Tint(i < 2 ? streak.Head : streak.Tail, (1 - t) * (1 - i / (float)length)),
                    null,
                    GameBlendModes.Add
                );
            }
        }
    }

    private static void DrawSparks(IGameTexture pixel, long now)
    {
        Sparks.RemoveAll(spark => now - spark.At >= spark.Life);

        // Capped at 900, with the oldest dropped first.
        if (Sparks.Count > 900)
        {
            Sparks.RemoveRange(0, Sparks.Count - 900);
        }

        foreach (var spark in Sparks)
        {
            var seconds = (now - spark.At) / 1000f;
            var t = (now - spark.At) / (float)spark.Life;
            // Speed decays as e to the -3s, gravity adds Gravity times the square of the seconds,
            // and sparks are 2 pixels in the first half of their life.
            var travel = (1 - MathF.Exp(-3 * seconds)) / 3;
            var size = t < 0.5f ? 2 : 1;

            Graphics.DrawGameTexture(
                pixel,
                new FloatRect(0, 0, 1, 1),
                new FloatRect(
                    MathF.Round(spark.X + spark.Vx * travel),
                    MathF.Round(spark.Y + spark.Vy * travel + spark.Gravity * seconds * seconds),
                    size,
                    size
                ),
                Tint(spark.Color, 1 - t),
                null,
                GameBlendModes.Add
            );
        }
    }

    private static void DrawBolts(IGameTexture pixel, long now)
    {
        Bolts.RemoveAll(bolt => now >= bolt.Until);

        foreach (var bolt in Bolts)
        {
            // A new zigzag every couple of frames.
            if (bolt.JitteredAt < 0 || now - bolt.JitteredAt > 34)
            {
                bolt.JitteredAt = now;

                // Five to seven segments.
                var steps = 5 + Noise.Next(3);
                var cos = MathF.Cos(bolt.Angle);
                var sin = MathF.Sin(bolt.Angle);

                bolt.Points = new (float X, float Y)[steps + 1];

                for (var i = 0; i <= steps; i++)
                {
                    var along = bolt.Length * i / steps;
                    // The ends stay on the line, and the inner points jitter by up to 2.5 pixels
                    // across it.
                    var side = i == 0 || i == steps ? 0 : (R() - 0.5f) * 5;

                    bolt.Points[i] = (bolt.X + cos * along - sin * side, bolt.Y + sin * along + cos * side);
                }
            }

            for (var i = 0; i < bolt.Points.Length - 1; i++)
            {
                var (x1, y1) = bolt.Points[i];
                var (x2, y2) = bolt.Points[i + 1];

                Line(pixel, x1 + 1, y1, x2 + 1, y2, Tint(bolt.Glow, 0.45f), GameBlendModes.Add);
                Line(pixel, x1 - 1, y1, x2 - 1, y2, Tint(bolt.Glow, 0.45f), GameBlendModes.Add);
                Line(pixel, x1, y1, x2, y2, White, GameBlendModes.Add);
            }
        }
    }

    private static void DrawHeat(IGameTexture pixel, long now)
    {
        Heats.RemoveAll(heat => now - heat.At >= heat.Life);

        foreach (var heat in Heats)
        {
            var age = now - heat.At;
            var t = age / (float)heat.Life;

            // Dots every 2 pixels up the column, waving sideways and rising 30 pixels over the
            // life, fainter towards the top.
            for (var y = 0; y < heat.Height; y += 2)
            {
                var px = MathF.Round(heat.X + MathF.Sin(y / 3f + age / 90f + heat.Phase) * 1.6f);
                var py = MathF.Round(heat.Y - y - 30 * t);

                Graphics.DrawGameTexture(
                    pixel,
                    new FloatRect(0, 0, 1, 1),
                    new FloatRect(px, py, 1, 1),
                    Tint(C(255, 120, 80), 0.22f * (1 - t) * (1 - y / heat.Height)),
                    null,
                    GameBlendModes.Add
                );
            }
        }
    }

    private static void DrawSmoke(IGameTexture pixel, long now)
    {
        Smokes.RemoveAll(smoke => now - smoke.At >= smoke.Life);

        foreach (var smoke in Smokes)
        {
            var age = now - smoke.At;

            // Delayed puffs wait until their time.
            if (age < 0)
            {
                continue;
            }

            var t = age / (float)smoke.Life;
            var x = MathF.Round(smoke.X + MathF.Sin(age / 180f + smoke.Phase) * 3);
            var y = MathF.Round(smoke.Y - smoke.Speed * age / 1000f);

            Graphics.DrawGameTexture(
                pixel,
                new FloatRect(0, 0, 1, 1),
                new FloatRect(x, y, 2, 2),
                Tint(C(210, 210, 215), 0.5f * (1 - t)),
                null,
                GameBlendModes.None
            );
        }
    }

    /// <summary>
    /// The veil over the world, the red band of Kaioken and the Ultra
    /// Instinct overlay.
    /// </summary>
    public static void DrawVeil()
    {
        var pixel = Graphics.Renderer?.WhitePixel;

        if (pixel == null || Globals.Me == null)
        {
            return;
        }

        var view = Graphics.WorldViewport;

        // The veil is drawn only above a small threshold.
        if (_veilAlpha > 0.005f)
        {
            var color = Tint(VeilColor, _veilAlpha);

            if (Globals.ContentManager.GetTexture(TextureType.Misc, "transfo_voile.png") is { } veil)
            {
                // The soft hole around him, and the plain veil everywhere
                // else.
                var x = MathF.Round(_veilX - 110);
                // The veil texture covers 220 by 260 pixels around the point, 110 to the left and
                // 130 up; four fills cover the rest of the view.
                var y = MathF.Round(_veilY - 130);

                Graphics.DrawGameTexture(
                    veil,
                    new FloatRect(0, 0, veil.Width, veil.Height),
                    new FloatRect(x, y, 220, 260),
                    color,
                    null,
                    GameBlendModes.None
                );

                // Above, below, left and right of it. Fill skips any rectangle that comes out
                // empty.
                Fill(pixel, view.X, view.Y, view.Width, y - view.Y, color);
                Fill(pixel, view.X, y + 260, view.Width, view.Y + view.Height - y - 260, color);
                Fill(pixel, view.X, y, x - view.X, 260, color);
                Fill(pixel, x + 220, y, view.X + view.Width - x - 220, 260, color);
            }
            else
            {
                Fill(pixel, view.X, view.Y, view.Width, view.Height, color);
            }
        }

        if (_borderAlpha > 0.005f &&
            Globals.ContentManager.GetTexture(TextureType.Misc, "pv_bord_cote.png") is { } border)
        {
            // The edge width is 30% of the view's shorter side.
            LowHealth.DrawSoftEdges(border, view, MathF.Min(view.Width, view.Height) * 0.3f, Tint(BorderColor, _borderAlpha));
        }

        DrawUltraVeil(pixel, view);
    }

    public static void DrawFlash()
    {
        var pixel = Graphics.Renderer?.WhitePixel;
        var now = Timing.Global.Milliseconds;

        // Expired flashes are dropped even when nothing can be drawn.
        Flashes.RemoveAll(flash => now - flash.At >= flash.Hold + flash.Fade);

        if (pixel == null)
        {
            return;
        }

        foreach (var flash in Flashes)
        {
            var age = now - flash.At;

            // Flashes dated in the future wait.
            if (age < 0)
            {
                continue;
            }

            // For example, hold 80, fade 480 and alpha 0.95 give, at 320 ms, 0.95 times 1 minus
            // 240 over 480, which is 0.475. A zero fade ends the flash when the hold ends.
            var alpha = age < flash.Hold
                ? flash.Alpha
                : flash.Alpha * (1 - (age - flash.Hold) / (float)Math.Max(1, flash.Fade));

            Fill(
                pixel,
                Graphics.CurrentView.X,
                Graphics.CurrentView.Y,
                Graphics.CurrentView.Width,
                Graphics.CurrentView.Height,
                Tint(flash.Color, alpha)
            );
        }
    }

    private static void Fill(IGameTexture pixel, float x, float y, float width, float height, Color color)
    {
        if (width <= 0 || height <= 0 || color.A <= 0)
        {
            return;
        }

        Graphics.DrawGameTexture(
            pixel,
            new FloatRect(0, 0, 1, 1),
            new FloatRect(x, y, width, height),
            color,
            null,
            GameBlendModes.None
        );
    }

    private static void FillAdd(IGameTexture pixel, float x, float y, float width, float height, Color color)
    {
        // Rounds the corner and rounds the size up, so a thin beam still covers at least a pixel.
        if (width <= 0 || height <= 0 || color.A <= 0)
        {
            return;
        }

        Graphics.DrawGameTexture(
            pixel,
            new FloatRect(0, 0, 1, 1),
            new FloatRect(MathF.Round(x), MathF.Round(y), MathF.Ceiling(width), MathF.Ceiling(height)),
            color,
            null,
            GameBlendModes.Add
        );
    }

    /// <summary>
    /// A filled ellipse, one row of pixels at a time.
    /// </summary>
    private static void Ellipse(IGameTexture pixel, float cx, float cy, float rx, float ry, Color color)
    {
        if (color.A <= 0)
        {
            return;
        }

        for (var dy = -(int)ry; dy <= (int)ry; dy++)
        {
            // The half width of each row comes from the ellipse equation; for example, rx 24, ry 7
            // and row 3 give 24 times the root of 1 minus 9 over 49, which is about 22.
            var half = MathF.Round(rx * MathF.Sqrt(Math.Max(0, 1 - dy * dy / (ry * ry))));

            if (half <= 0)
            {
                continue;
            }

            Graphics.DrawGameTexture(
                pixel,
                new FloatRect(0, 0, 1, 1),
                new FloatRect(MathF.Round(cx) - half, MathF.Round(cy) + dy, half * 2, 1),
                color,
                null,
                GameBlendModes.None
            );
        }
    }

    /// <summary>
    /// A one-pixel line, never longer than 512 pixels.
    /// </summary>
    private static void Line(IGameTexture pixel, float fromX, float fromY, float toX, float toY, Color color, GameBlendModes blend)
    {
        if (color.A <= 0)
        {
            return;
        }

        // Bresenham's integer line between the rounded ends, one pixel per step.
        var x = (int)MathF.Round(fromX);
        var y = (int)MathF.Round(fromY);
        var endX = (int)MathF.Round(toX);
        var endY = (int)MathF.Round(toY);

        var dx = Math.Abs(endX - x);
        var dy = -Math.Abs(endY - y);
        var stepX = x < endX ? 1 : -1;
        var stepY = y < endY ? 1 : -1;
        var error = dx + dy;

        // Stops after 512 pixels even if the end is not reached.
        for (var n = 0; n < 512; n++)
        {
            Graphics.DrawGameTexture(
                pixel,
                new FloatRect(0, 0, 1, 1),
                new FloatRect(x, y, 1, 1),
                color,
                null,
                blend
            );

            if (x == endX && y == endY)
            {
                break;
            }

            var doubled = 2 * error;

            if (doubled >= dy)
            {
                error += dy;
                x += stepX;
            }

            if (doubled <= dx)
            {
                error += dx;
                y += stepY;
            }
        }
    }

    /// <summary>
    /// The glow on the ground and the beam of light falling on him, drawn
    /// behind the body.
    /// </summary>
    private static void DrawUltraBehind(Entity entity, Show show, float fx, float fy, long now, bool inAir)
    {
        var pixel = Graphics.Renderer?.WhitePixel;

        if (pixel == null)
        {
            return;
        }

        // The last heartbeat brightens the ground glow for 260 ms.
        var beat = Math.Max(0f, 1 - (now - show.BeatAt) / 260f);
        var ground = 0f;

        if (!show.Established && show.EndedAt == 0)
        {
            if (!show.Burst)
            {
                var (start, ready, voidAt) = UltraProgress(show, now);

                // The ground glow grows with the gathering and fades through the emptying, with
                // short builds keeping 0.2. It flares to 1.1 at the burst and eases back to 0.3
                // until the hold ends.
                ground = now < voidAt
                    ? 0.12f + 0.25f * start
                    : show.Short ? 0.4f * (1 - ready) + 0.2f : 0.4f * (1 - ready);
            }
            else
            {
                var portion = now - show.BurstAt;

                ground = portion >= AuraHoldMs
                    ? 0
                    : portion < 1400
                        ? 0.8f * (1 - EaseOut((portion - UltraImpactMs) / 1200f)) + 0.3f
                        : 0.3f;
            }
        }

        if (ground > 0 && !inAir &&
            Globals.ContentManager.GetTexture(TextureType.Misc, "ki_charge_sol.png") is { } glow)
        {
            var width = 30 + 20 * ground;
            var height = 10 + 3 * ground;

            DrawCentered(
                glow,
                fx,
                fy + 1,
                width * 2 * 64f / 60,
                height * 2 * 24f / 20,
                Tint(C(150, 170, 255), Math.Min(1, ground * (1 + 0.8f * beat))),
                GameBlendModes.Add
            );
        }

        var beam = BeamWidth(show, now);

        if (beam <= 0.2f)
        {
            return;
        }

        // The beam falls from just above the view to his feet, or stops 24 pixels above them while
        // he is in the air.
        var top = Graphics.WorldViewport.Y - 8;
        var bottom = inAir ? fy - 24 : fy + 2;
        var sway = MathF.Sin(now / 37f) * 0.4f;

        // Three nested additive columns: a wide, faint violet one, then cyan, then a white core
        // half as wide, all swaying by 0.4 of a pixel.
        FillAdd(pixel, fx - beam - 4 + sway, top, beam * 2 + 8, bottom - top, Tint(UltraViolet, 0.16f));
        FillAdd(pixel, fx - beam - 1 + sway, top, beam * 2 + 2, bottom - top, Tint(UltraCyan, 0.45f));
        FillAdd(pixel, fx - beam * 0.5f + sway, top, Math.Max(1, beam), bottom - top, Tint(White, 0.9f));

        if (Globals.ContentManager.GetTexture(TextureType.Misc, "ki_halo.png") is { } halo)
        {
            // A splash where it lands.
            DrawCentered(halo, fx, bottom, (beam * 2 + 12) * 2, (5 + beam * 0.3f) * 2, Tint(UltraCyan, 0.8f), GameBlendModes.Add);
        }
    }

    /// <summary>
    /// The ki pose flashing in on each heartbeat, and the beam over the body.
    /// </summary>
    private static void DrawUltraFront(Entity entity, Show show, IGameTexture texture, FloatRect source, FloatRect destination, long now)
    {
        // Remembered for the impact drawing in DrawUltraVeil.
        show.LastTexture = texture;
        show.LastSource = source;
        show.LastDestination = destination;

        if (!show.Burst && show.EndedAt == 0 && !show.Established && entity.SpriteAnimation == SpriteAnimations.Attack)
        {
            var (start, _, _) = UltraProgress(show, now);
            var beat = Math.Max(0f, 1 - (now - show.BeatAt) / 260f);

            // On a heartbeat during the attack pose, the form's own ki pose flashes over the body
            // once the gathering passes 0.2, or at any point of a short build.
            if (beat > 0.15f && (start > 0.2f || show.Short) && !string.IsNullOrEmpty(entity.TransformedSprite))
            {
                var name = Path.GetFileNameWithoutExtension(TextureNameFor(entity.Sprite, entity.TransformedSprite)) + "_ki.png";

                // Drawn only when it has the same size as the body's sheet.
                if (Globals.ContentManager.GetTexture(TextureType.Entity, name) is { } pose &&
                    pose.Width == texture.Width &&
                    pose.Height == texture.Height)
                {
                    Graphics.DrawGameTexture(pose, source, destination, Tint(White, beat), null, GameBlendModes.None);
                }
            }
        }

        var beam = BeamWidth(show, now);
        var pixel = Graphics.Renderer?.WhitePixel;

        if (beam <= 0.2f || pixel == null)
        {
            return;
        }

        var cx = MathF.Round(destination.X + destination.Width / 2f);
        var sway = MathF.Sin(now / 37f) * 0.4f;
        // Over the body the beam dims as it widens: full up to 8 pixels wide, a fifth at 40.
        var strength = Math.Min(1, 8 / Math.Max(beam, 1f));
        var top = destination.Y;
        var bottom = destination.Y + destination.Height;

        FillAdd(pixel, cx - beam - 1 + sway, top, beam * 2 + 2, bottom - top, Tint(UltraCyan, 0.3f * strength));
        FillAdd(pixel, cx - beam * 0.5f + sway, top, Math.Max(1, beam), bottom - top, Tint(White, 0.55f * strength));
    }

    private static void DrawUltraGround()
    {
        var pixel = Graphics.Renderer?.WhitePixel;

        if (UltraRings.Count == 0 || pixel == null)
        {
            return;
        }

        var now = Timing.Global.Milliseconds;

        UltraRings.RemoveAll(ring => now - ring.At >= ring.Life);

        foreach (var ring in UltraRings)
        {
            if (now < ring.At || ToWorld(ring.MapId, ring.X, ring.Y) is not (var x, var y))
            {
                continue;
            }

            var t = (now - ring.At) / (float)ring.Life;
            // The radius grows from 6 at the ring's speed; for example, at 300 after 500 ms it is
            // 156, drawn 56 tall.
            var radius = 6 + ring.Speed * (now - ring.At) / 1000f;

            DrawRing(pixel, x, y, radius, radius * 0.36f, Tint(ring.Color, (ring.Shock ? 1f : 0.7f) * (1 - t)), ring.Shock ? 2 : 1);

            if (ring.Shock)
            {
                DrawRing(pixel, x, y, radius - 3, (radius - 3) * 0.36f, Tint(UltraCyan, 0.5f * (1 - t)), 1);
            }
        }
    }

    private static void DrawRing(IGameTexture pixel, float x, float y, float rx, float ry, Color color, int size)
    {
        if (color.A <= 0 || rx < 1)
        {
            return;
        }

        // At least 24 dots, about three per pixel of radius.
        var count = Math.Max(24, (int)(rx * 3));

        for (var n = 0; n < count; n++)
        {
            var angle = n / (float)count * MathF.PI * 2;

            Graphics.DrawGameTexture(
                pixel,
                new FloatRect(0, 0, 1, 1),
                new FloatRect(MathF.Round(x + MathF.Cos(angle) * rx), MathF.Round(y + MathF.Sin(angle) * ry), size, size),
                color,
                null,
                GameBlendModes.Add
            );
        }
    }

    private static void DrawUltraCrackLight(IGameTexture pixel, long now)
    {
        // Dropped together with their marks, or at the end of the mark's life.
        GlowingCracks.RemoveAll(mark => now - mark.At >= MarksLifeMs || !Marks.Contains(mark));

        foreach (var mark in GlowingCracks)
        {
            if (mark.Crack is not { } crack || ToWorld(mark.MapId, mark.X, mark.Y) is not (var x, var y))
            {
                continue;
            }

            var age = now - mark.At;
            // Full for 1500 ms, then fading over 2500 ms; at 2750 ms it is half.
            var fade = Math.Clamp(1 - (age - MarksFadeMs) / 2500f, 0f, 1f);

            if (fade <= 0)
            {
                continue;
            }

            var grown = Math.Clamp(age / (float)CracksGrowMs, 0f, 1f);
            var count = Math.Max(1, (int)((crack.Length - 1) * grown));

            for (var i = 0; i < count; i++)
            {
                var (x1, y1) = crack[i];
                var (x2, y2) = crack[i + 1];

                Line(pixel, x + x1, y + y1, x + x2, y + y2, Tint(UltraCyan, 0.9f * fade * (0.8f + 0.2f * MathF.Sin(now / 90f + i))), GameBlendModes.Add);
                Line(pixel, x + x1, y + y1 + 1, x + x2, y + y2 + 1, Tint(UltraViolet, 0.35f * fade), GameBlendModes.Add);
            }
        }
    }

    private static void DrawUltraMotes(IGameTexture pixel, long now)
    {
        // A pulled mote goes 360 ms after its pull starts; any other mote at the end of its life.
        Motes.RemoveAll(mote => mote.SuckAt >= 0 ? now - mote.SuckAt > 360 : now - mote.At >= mote.Life);

        foreach (var mote in Motes)
        {
            if (ToWorld(mote.MapId, mote.X, mote.Y) is not (var wx, var wy))
            {
                continue;
            }

            var age = now - mote.At;
            float x, y, alpha;

            if (mote.SuckAt >= 0)
            {
                // Drawn into his chest.
                var pull = EaseOut(Math.Max(0, now - mote.SuckAt) / 340f);

                // Pulled from its resting spot to 24 pixels above the owner's feet.
                x = wx + (mote.Owner.Fx - wx) * pull;
                y = wy + (mote.Owner.Fy - 24 - wy) * pull;
                alpha = 1;
            }
            else
            {
                var t = age / (float)mote.Life;

                x = wx + MathF.Sin(age / 400f + mote.Phase) * 2;
                y = wy - mote.Rise * age / 1000f;
                // Fades in over the first fifth of its life and out over the rest.
                alpha = Math.Min(1, t * 5) * (1 - t);
            }

            Graphics.DrawGameTexture(
                pixel,
                new FloatRect(0, 0, 1, 1),
                new FloatRect(MathF.Round(x), MathF.Round(y), 1, 1),
                Tint(mote.Color, alpha),
                null,
                GameBlendModes.Add
            );
        }

        Glints.RemoveAll(glint => now - glint.At >= glint.Life);

        foreach (var glint in Glints)
        {
            var t = (now - glint.At) / (float)glint.Life;
            // Grows to 4 pixels each way and back over its life.
            var size = 1 + (int)MathF.Round(3 * MathF.Sin(t * MathF.PI));

            for (var i = -size; i <= size; i++)
            {
                var alpha = (1 - t) * (1 - Math.Abs(i) / (float)(size + 1));

                Graphics.DrawGameTexture(
                    pixel,
                    new FloatRect(0, 0, 1, 1),
                    new FloatRect(MathF.Round(glint.X + i), MathF.Round(glint.Y), 1, 1),
                    Tint(White, alpha),
                    null,
                    GameBlendModes.Add
                );

                Graphics.DrawGameTexture(
                    pixel,
                    new FloatRect(0, 0, 1, 1),
                    new FloatRect(MathF.Round(glint.X), MathF.Round(glint.Y + i), 1, 1),
                    Tint(White, alpha),
                    null,
                    GameBlendModes.Add
                );
            }
        }
    }

    /// <summary>
    /// The dulled world, the stars over it, and the impact: the whole screen
    /// white with him in black, then black with him in white.
    /// </summary>
    private static void DrawUltraVeil(IGameTexture pixel, FloatRect view)
    {
        var now = Timing.Global.Milliseconds;

        if (_ultraDull > 0.005f)
        {
            Fill(pixel, view.X, view.Y, view.Width, view.Height, Tint(UltraDull, _ultraDull));
        }

        if (_ultraStars > 0.005f)
        {
            var colors = new[] { UltraSilver, UltraCyan, UltraViolet };
            // Stars twinkle at their own speed, from 0.35 to the full strength.
            var strength = Math.Clamp(_ultraStars, 0f, 1.4f);

            foreach (var star in UltraStars)
            {
                var alpha = strength * (0.35f + 0.65f * MathF.Abs(MathF.Sin(now / 1000f * star.Speed + star.Phase)));
                var x = MathF.Round(view.X + star.X * view.Width);
                var y = MathF.Round(view.Y + star.Y * view.Height);
                var color = colors[star.Hue];

                FillAdd(pixel, x, y, 1, 1, Tint(color, Math.Min(1, alpha)));

                // Crossed stars get four dimmer arms when bright.
                if (star.Cross && alpha > 0.6f)
                {
                    var arm = Tint(color, Math.Min(1, alpha * 0.5f));

                    FillAdd(pixel, x - 1, y, 1, 1, arm);
                    FillAdd(pixel, x + 1, y, 1, 1, arm);
                    FillAdd(pixel, x, y - 1, 1, 1, arm);
                    FillAdd(pixel, x, y + 1, 1, 1, arm);
                }
            }
        }

        var show = _impactShow;

        if (show == null || show.EndedAt != 0)
        {
            return;
        }

        var age = now - show.BurstAt;

        // Only during the 230 ms of the impact.
        if (age < 0 || age >= UltraImpactMs)
        {
            return;
        }

        // White for the first 115 ms with him in dark, then dark with him in white.
        var white = age < 115;

        Fill(pixel, view.X, view.Y, view.Width, view.Height, white ? C(244, 246, 255) : C(5, 6, 12));

        var ink = white ? C(8, 8, 16) : White;

        if (white)
        {
            // A dark column down to his feet stands for the beam in the white half.
            Fill(pixel, show.Fx - 3, view.Y, 6, show.Fy + 2 - view.Y, ink);
        }

        if (show.LastTexture is { } texture &&
            KiCharge.MaskOf(texture, show.LastSource, 0) is { } mask)
        {
            Graphics.DrawGameTexture(
                mask,
                new FloatRect(0, 0, mask.Width, mask.Height),
                show.LastDestination,
                ink,
                null,
                GameBlendModes.None
            );
        }

        if (!white)
        {
            DrawRing(pixel, show.Fx, show.Fy, 22, 8, UltraCyan, 1);
            DrawRing(pixel, show.Fx, show.Fy, 34, 12, Tint(UltraViolet, 0.8f), 1);
        }
    }
}
