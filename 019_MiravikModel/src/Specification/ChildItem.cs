/*
 * One specification entry in a catalogue group: its id, name and URL, all set by the constructor
 * and still settable later.
 */
namespace Miravik.Model.Specification
{
    /// <summary>
    /// 规范目录子项
    /// </summary>
    public class ChildItem
    {
        public ChildItem(int id, string ESName, string ESURL)
        {
            this.id = id;
            this.ESName = ESName;
            this.ESURL = ESURL;
        }

        public int id { get; set; }
        public string ESName { get; set; }
        public string ESURL { get; set; }
    }
}
