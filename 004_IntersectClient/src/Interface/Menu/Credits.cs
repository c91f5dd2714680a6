using Newtonsoft.Json;

namespace Intersect.Client.Interface.Menu;

/// <summary>The lines of <c>credits.json</c>, as the credits panel reads them.</summary>
internal sealed class Credits
{
    [JsonProperty("Lines")]
    public List<CreditsLine> Lines { get; set; } = [];

    internal sealed class CreditsLine
    {
        public string Text { get; set; } = string.Empty;

        /// <summary>The font's name; a name holding "refuel" makes a heading.</summary>
        public string Font { get; set; } = string.Empty;

        public int Size { get; set; } = 12;

        /// <summary>left, center or right.</summary>
        public string Alignment { get; set; } = "left";

        public Color? TextColor { get; set; }
    }
}
