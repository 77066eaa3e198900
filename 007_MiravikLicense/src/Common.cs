namespace Miravik.License;

using System;

/// <summary>登录状态持久化槽位。</summary>
public enum StorageKey
{
    /// <summary>用户 Token</summary>
    Token,
    /// <summary>用户信息</summary>
    User,
    /// <summary>工程造价 SQLite 数据库</summary>
    Cost,
    /// <summary>Excel 列规则 SQLite 数据库</summary>
    Excel,
    /// <summary>Word 脱敏方案 SQLite 数据库</summary>
    Word,
    /// <summary>PPT 方案 SQLite 数据库</summary>
    Ppt,
}

/// <summary>权限准备结果。</summary>
public enum AuthorityPrepareResult
{
    /// <summary>未登录</summary>
    NotLoggedIn,
    /// <summary>已就绪</summary>
    Ready,
    /// <summary>超时或失败</summary>
    TimeoutOrFailed
}

/// <summary>缺失权限刷新结果。</summary>
public enum MissingPermissionRefreshResult
{
    /// <summary>已授权</summary>
    Granted,
    /// <summary>已刷新但仍无权限</summary>
    RefreshedButDenied,
    /// <summary>待处理或失败</summary>
    PendingOrFailed
}

/// <summary>
/// 用户角色枚举（按位保存）。
/// <list type="bullet">
/// <item>00000000 = 订阅者</item>
/// <item>00000001 = 数据维护者（DataMaintainer）</item>
/// <item>00000010 = 代理商（Agent）</item>
/// </list>
/// </summary>
[Flags]
public enum UserRole : byte
{
    /// <summary>订阅者</summary>
    None = 0,
    /// <summary>数据维护者</summary>
    DataMaintainer = 1,
    /// <summary>代理商</summary>
    Agent = 2
}

/// <summary>
/// 手机验证码类型。
/// </summary>
public enum MobileSendType
{
    /// <summary>
    /// The members are Chinese words; renaming them changes their names wherever they are written
    /// out as text.
    /// </summary>
    注册,
    修改密码
}
