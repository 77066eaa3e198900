// Stand-in for SunnyUI's UIDropDownStyle enum (SunnyUI is not served on NuGet for this build).
// Only the values the code names are listed.
namespace Sunny.UI
{
    public enum UIDropDownStyle
    {
        DropDown = 0,
        DropDownList
    }
}
