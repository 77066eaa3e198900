/*
 * Keeps one shared instance, created lazily under a lock, through which callers request a menu
 * refresh. RefreshMenu invokes the subscribed handlers and returns true, or returns false when no
 * handler is subscribed.
 */
namespace Miravik.Controls
{
    public class ExcelInterface
    {
        private static ExcelInterface _instance = null;

        public delegate void RefreshMenuDelegate();

        private static readonly object _lock = new object();

        public static ExcelInterface GetInstance()
        {
            if (_instance == null)
            {
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance = new ExcelInterface();
                    }
                }
            }
            return _instance;
        }

        public event RefreshMenuDelegate RefreshMenuEvent;

        public bool RefreshMenu()
        {
            if (RefreshMenuEvent != null)
            {
                RefreshMenuEvent();
                return true;
            }

            return false;
        }
    }
}
