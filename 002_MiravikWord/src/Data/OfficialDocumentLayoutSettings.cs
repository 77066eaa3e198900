using System;
using Newtonsoft.Json;

namespace Miravik.Word.Data {
  /// <summary>
  /// 公文格式版式配置（DefaultOfficialDocumentLayoutSettings.json / UserOfficialDocumentLayoutSettings.json 的根对象）
  /// </summary>
  public class OfficialDocumentLayoutSettings {
        /// <summary>
        /// 页面设置
        /// </summary>
        [JsonProperty("pageSetup")]
        public OfficialPageSetupSettings PageSetup { get; set; } = new OfficialPageSetupSettings();

        /// <summary>
        /// 最后修改时间
        /// </summary>
        [JsonProperty("lastModifiedTime")]
        public DateTime LastModifiedTime { get; set; }
  }
}
