namespace Intersect;

/// <summary>The colours the game gives to chat alerts, item rarities and names.</summary>
public static class CustomColors
{
    public static class Alerts
    {
        public static Color Accepted { get; set; } = new(255, 0, 255, 0);

        public static Color Declined { get; set; } = new(255, 255, 0, 0);

        public static Color Error { get; set; } = new(255, 255, 0, 0);

        public static Color Info { get; set; } = new(255, 255, 255, 0);
    }

    public static class Items
    {
        /// <summary>The colour of each rarity, by its number.</summary>
        public static Dictionary<int, Color> Rarities { get; set; } = new()
        {
            [0] = new Color(255, 255, 255, 255),
            [1] = new Color(255, 255, 255, 255),
            [2] = new Color(255, 30, 255, 0),
            [3] = new Color(255, 0, 112, 221),
            [4] = new Color(255, 163, 53, 238),
            [5] = new Color(255, 255, 128, 0),
        };
    }

    public static class Names
    {
        /// <summary>The name colours of players, by karma standing ("Normal", "Hero"...).</summary>
        public static Dictionary<string, LabelColor> Players { get; set; } = new()
        {
            ["Normal"] = new LabelColor(new Color(255, 255, 255, 255)),
            ["Hero"] = new LabelColor(new Color(255, 90, 200, 255)),
            ["Suspect"] = new LabelColor(new Color(255, 255, 165, 0)),
            ["Criminal"] = new LabelColor(new Color(255, 232, 64, 64)),
        };
    }
}
