/*
 * Holds a server reply's status, message and UserVO payload as public fields.
 */
namespace Miravik.License
{
    public class Result
    {
        public int status;
        public string msg;
        public UserVO data;
    }
}
