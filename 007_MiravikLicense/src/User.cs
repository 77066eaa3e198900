using Newtonsoft.Json;
using System;
using System.Security.Principal;

namespace Miravik.License
{
    /// <summary>
    /// 用户信息类
    /// </summary>
    public class UserInfo
    {
        /// <summary>
        /// 用户主键ID
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// 用户账号
        /// </summary>
        public string Account { get; set; }
        /// <summary>
        /// 电子邮箱
        /// </summary>
        public string Email { get; set; }
        /// <summary>
        /// 用户名/昵称
        /// </summary>
        public string UserName { get; set; }
        /// <summary>
        /// 加密后的密码
        /// </summary>
        public string Password { get; set; }
        /// <summary>
        /// 密码盐值
        /// </summary>
        public string Salt { get; set; }
        /// <summary>
        /// 单位/工作单位
        /// </summary>
        public string WorkUnit { get; set; }
        /// <summary>
        /// 用户注册时间
        /// </summary>
        public DateTime RegisterTime { get; set; }
        /// <summary>
        /// 微信头像URL
        /// </summary>
        public string Wx_headimgurl { get; set; }
        /// <summary>
        /// 微信昵称
        /// </summary>
        public string Wx_nickname { get; set; }
        /// <summary>
        /// 免费试用次数
        /// </summary>
        public int FreeTimes { get; set; }
        /// <summary>
        /// 已使用次数
        /// </summary>
        public int UsedTimes { get; set; }
        /// <summary>
        /// 统一认证Token
        /// </summary>
        public Token UnifiedAuthToken { get; set; }
        /// <summary>
        /// 父账号ID（记录是谁创建的这个账号）
        /// </summary>
        public int ParentId { get; set; }
        /// <summary>
        /// 用户角色（位运算组合）
        /// </summary>
        public UserRole UserRole { get; set; }
        /// <summary>
        /// 体验到期时间
        /// </summary>
        public DateTime? ExperienceTime { get; set; }
        /// <summary>
        /// 是否记住密码（1=记住，0=不记住）
        /// </summary>
        public int IsRememberPwd { get; set; }
        /// <summary>
        /// 是否自动登录（1=自动，0=手动）
        /// </summary>
        public int IsAutoLogin { get; set; }

        /// <summary>
        /// 检查是否包含指定角色
        /// </summary>
        public bool HasRole(UserRole role)
        {
            // True only when every flag bit in role is set; passing UserRole with no bits set
            // (zero) always returns true, and a combined role requires all of its bits.
            return (this.UserRole & role) == role;
        }
    }
    /// <summary>
    /// Response envelope whose data carries the user profile; data is null unless the JSON supplies
    /// it, so callers should check status before reading it.
    /// </summary>
    public class ResultV2
    {
        /// <summary>
        /// Status code returned by the service; its meaning is not interpreted in this class.
        /// </summary>
        public int status;
        public string msg;
        public  UserInfo data;
    }
}
