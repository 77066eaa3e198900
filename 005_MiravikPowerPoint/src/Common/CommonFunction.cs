/*
 * An empty class that holds only a parameterless constructor.
 */
namespace Miravik.PowerPoint.Common
{
    public class CommonFunction
    {
        public CommonFunction()
        {
        }

    }
}
