using System;

namespace Miravik.Model
{
    /// <summary>
    /// 企业业务功能使用事件（离线队列中的一条记录，上传到 Api/UserEngagement/Collect）。
    /// </summary>
    public class BusinessUsageEvent
    {
        /// <summary>事件 Id（去重用）</summary>
        public Guid EventId { get; set; }

        /// <summary>所属操作 Id</summary>
        public Guid OperationId { get; set; }

        /// <summary>功能标识，如 table/btnBeautify</summary>
        public string FeatureId { get; set; }

        /// <summary>产品：cost、table、word、ppt</summary>
        public string Product { get; set; }

        /// <summary>渠道</summary>
        public string Channel { get; set; }

        /// <summary>宿主：excel、wps、word、powerpoint</summary>
        public string Host { get; set; }

        /// <summary>动作</summary>
        public string Action { get; set; }

        /// <summary>结果：opened、attempted、succeeded、failed、cancelled、blocked</summary>
        public string Outcome { get; set; }

        /// <summary>客户端版本</summary>
        public string Version { get; set; }

        /// <summary>发生时间</summary>
        public DateTimeOffset OccurredAt { get; set; }

        /// <summary>耗时（毫秒）</summary>
        public long? DurationMs { get; set; }

        /// <summary>处理条数</summary>
        public int? ItemCount { get; set; }
    }
}
