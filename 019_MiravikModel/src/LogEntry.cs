namespace Miravik.Model
{
    /// <summary>
    /// 离线功能使用足迹（user.jsonl 中每行加密前的内容）。
    /// </summary>
    public class LogEntry
    {
        /// <summary>用户 Id</summary>
        public int UserId { get; set; }

        /// <summary>用户账号</summary>
        public string UserName { get; set; }

        /// <summary>功能名称，如“【工具】导出”</summary>
        public string Function { get; set; }

        /// <summary>记录时间</summary>
        public string TimeStamp { get; set; }
    }
}
