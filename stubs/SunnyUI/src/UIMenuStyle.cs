// Stand-in for SunnyUI's UIMenuStyle enum (SunnyUI is not served on NuGet for this build).
// Only the values the code names are listed.
namespace Sunny.UI
{
    public enum UIMenuStyle
    {
        Custom = 0
    }
}
