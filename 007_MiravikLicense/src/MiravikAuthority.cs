/*
 * JSON model of one product's permission group: product and group identifiers, its list of
 * Authority code and name pairs, and the certificate expiry time.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Miravik.License
{
    public class MiravikAuthority
    {
        /// <summary>
        /// 产品编码
        /// </summary>
        [JsonProperty("ProductCode")]
        public string ProductCode { get; set; }
        /// <summary>
        /// 产品权限组名称
        /// </summary>
        [JsonProperty("GroupName")]
        public string GroupName { get; set; }
        [JsonProperty("GroupCode")]
        public string GroupCode { get; set; }
        /// <summary>
        /// This is a public field, not a property, and Newtonsoft still maps it to "Authoritys". It
        /// stays null when the key is absent.
        /// </summary>
        [JsonProperty("Authoritys")]
        public List<Authority> Authoritys;
        /// <summary>
        /// 证书到期时间
        /// </summary>
        [JsonProperty("ExpireTime")]
        public DateTime ExpireTime { get; set; }
    }
    public class Authority
    {
        [JsonProperty("Code")]
        public string Code { get; set; }
        [JsonProperty("Name")]
        public string Name { get; set; }
    }
}
