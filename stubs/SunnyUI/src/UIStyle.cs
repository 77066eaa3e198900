// Stand-in for SunnyUI's UIStyle enum (SunnyUI is not served on NuGet for this build).
// Only the values the code names are listed.
namespace Sunny.UI
{
    public enum UIStyle
    {
        Custom = 0,
        Red,
        LayuiGreen
    }
}
