/*
 * Lists the Office releases the code can tell apart, with Unknow as the zero default.
 */
namespace BraneRen.Enum
{
    public enum OfficeVersion
    {
        Unknow,
        Office11,
        Office12,
        Office14,
        Office15,
        Office16
    }
}
