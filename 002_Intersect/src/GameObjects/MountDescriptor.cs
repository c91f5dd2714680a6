using Intersect.Models;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations.Schema;

namespace Intersect.GameObjects;

/// <summary>
/// Template for a rideable mount: sprite, speed, rider placement per direction and frame, and
/// combat limits while riding.
/// </summary>
public class MountDescriptor : DatabaseObject<MountDescriptor>, IFolderable
{
    /// <summary>
    /// Parsed form of FrameDataJson; cleared whenever the JSON changes so the next read reparses.
    /// </summary>
    private MountFrameData[]? _frameDataCached;
    [JsonConstructor]
    public MountDescriptor(Guid id) : base(id)
    {
        Name = "New Mount";
    }

    public MountDescriptor()
    {
        Name = "New Mount";
    }

    /// <summary>
    /// Animated sprite for the mount.
    /// </summary>
    public string Sprite { get; set; } = string.Empty;

    /// <summary>
    /// Movement speed multiplier when riding this mount. 1.0 = normal, 1.5 = 50% faster.
    /// </summary>
    public float SpeedMultiplier { get; set; } = 1.5f;

    /// <summary>
    /// Whether to render the player sprite on top of the mount sprite.
    /// </summary>
    public bool ShowRider { get; set; } = true;

    /// <summary>
    /// Offset for the player sprite when mounted (negative = up/left, positive = down/right).
    /// </summary>
    public int RiderOffsetX { get; set; } = 0;
    /// <summary>
    /// Default rider offset; it also fills every frame when FrameDataJson is missing, malformed or
    /// short.
    /// </summary>
    public int RiderOffsetY { get; set; } = -8;

    /// <summary>
    /// Whether the player can attack while mounted.
    /// </summary>
    public bool CanAttackMounted { get; set; } = false;

    /// <summary>
    /// Whether the player can cast spells while mounted.
    /// </summary>
    public bool CanCastMounted { get; set; } = false;

    public string Folder { get; set; } = string.Empty;

    /// <summary>
    /// JSON-serialized per-direction and per-frame rider offsets and depth (16 entries).
    /// </summary>
    private string _frameDataJson = string.Empty;
    /// <summary>
    /// Raw JSON is the persisted form; FrameData is the parsed view.
    /// </summary>
    public string FrameDataJson
    {
        get => _frameDataJson;
        set
        {
            _frameDataJson = value;
            // Dropping the cache makes FrameData reflect the new JSON on its next read.
            _frameDataCached = null;
        }
    }

    [NotMapped]
    [JsonIgnore]
    public MountFrameData[] FrameData
    {
        get
        {
            // Once parsed, the array is reused until FrameDataJson is set again.
            if (_frameDataCached != null)
            {
                return _frameDataCached;
            }

            MountFrameData[]? parsed = null;
            if (!string.IsNullOrEmpty(FrameDataJson))
            {
                // Malformed JSON is swallowed and treated like no data, so the defaults below are
                // used.
                try { parsed = JsonConvert.DeserializeObject<MountFrameData[]>(FrameDataJson); } catch { }
            }

            // 16 entries are needed for 4 directions times 4 frames; anything shorter is replaced
            // entirely, not padded.
            if (parsed == null || parsed.Length < 16)
            {
                var def = new MountFrameData[16];
                for (var i = 0; i < 16; i++)
                {
                    // Defaults are built from the rider offsets at the time of parsing and cached,
                    // so later edits to RiderOffsetX/Y do not reach them until FrameDataJson
                    // changes.
                    def[i] = new MountFrameData { OffsetX = RiderOffsetX, OffsetY = RiderOffsetY, RiderBehind = false };
                }
                _frameDataCached = def;
                return def;
            }

            _frameDataCached = parsed;
            return parsed;
        }
        set
        {
            // Goes through FrameDataJson so the cache is invalidated along with the stored text.
            FrameDataJson = JsonConvert.SerializeObject(value);
        }
    }

    public MountFrameData GetFrameData(int direction, int frame)
    {
        var fd = FrameData;
        // Four frames per direction: direction 2, frame 1 gives index 9.
        var idx = direction * 4 + frame;
        // Out-of-range direction or frame returns a fresh default entry instead of throwing.
        if (idx < 0 || idx >= fd.Length)
        {
            return new MountFrameData { OffsetX = RiderOffsetX, OffsetY = RiderOffsetY };
        }

        return fd[idx];
    }
}

/// <summary>
/// Rider placement for one direction and frame; RiderBehind draws the rider under the mount sprite.
/// </summary>
public class MountFrameData
{
    public int OffsetX { get; set; }
    public int OffsetY { get; set; }
    public bool RiderBehind { get; set; } = false;
}
