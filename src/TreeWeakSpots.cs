/*
 * Named option sets for spot color, crit number color and crit sound choices.
 */
namespace TreeWeakSpots
{
    public enum SpotColorOption
    {
        Blue,
        Gold,
        Green
    }

    public enum CritNumberColorOption
    {
        Yellow,
        Red,
        Normal
    }

    public enum CritSoundOption
    {
        All,
        File,
        Game,
        Mod,
        None
    }
}
