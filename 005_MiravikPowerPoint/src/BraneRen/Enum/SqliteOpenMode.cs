/*
 * Four open modes with fixed values 0 to 3, read-write with creation first.
 */
namespace BraneRen.Enum
{
    public enum SqliteOpenMode
    {
        ReadAndWriteCreation = 0,
        ReadAndWrite = 1,
        Readonly = 2,
        memory = 3
    }
}
