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
    /// <summary>大眼夹Excel助手功能区（IxmeZo RibbonUI）</summary>
    Miravik,
    /// <summary>大眼夹Excel助手加载项（IxmeZo ThisAddIn，Token 刷新宿主）</summary>
    IxmeZo,
    /// <summary>大眼夹Word助手（PrireVex）；权限行与 Word 同为 "word"</summary>
    word,
    /// <summary>易造价标准版功能授权（EvvoTec IsLicence）</summary>
    Standard,
    /// <summary>易造价费率录入（EnterFormulaForm 以此判断走 Cost 配置）</summary>
    Rate,
    /// <summary>当前登录会话（智慧算量模型同步校验账号）</summary>
    Session,
    /// <summary>工程造价计量规则接口上下文（MelraTec）</summary>
    CostEngineering,
    /// <summary>易造价查询（MelraTec 定额目录）</summary>
    CAO,
}

/// <summary>权限准备结果。</summary>
public enum AuthorityPrepareResult
{
    /// <summary>未登录</summary>
    NotLoggedIn,
    /// <summary>已就绪</summary>
    Ready,
    /// <summary>超时或失败</summary>
    TimeoutOrFailed,
    /// <summary>已就绪（PrireVex 的写法，同 Ready）</summary>
    Success = Ready
}

/// <summary>缺失权限刷新结果。</summary>
public enum MissingPermissionRefreshResult
{
    /// <summary>已授权</summary>
    Granted,
    /// <summary>已刷新但仍无权限</summary>
    RefreshedButDenied,
    /// <summary>待处理或失败</summary>
    PendingOrFailed,
    /// <summary>已恢复权限（同 Granted）</summary>
    Recovered = Granted,
    /// <summary>刷新后有权限（同 Granted）</summary>
    RefreshedHasPermission = Granted,
    /// <summary>同步失败（同 PendingOrFailed）</summary>
    Failed = PendingOrFailed,
    /// <summary>仍在同步（同 PendingOrFailed）</summary>
    StillMissing = PendingOrFailed,
    /// <summary>上一次刷新仍在进行（同 PendingOrFailed）</summary>
    PreviousRefreshInProgress = PendingOrFailed,
    /// <summary>权限同步失败（同 PendingOrFailed）</summary>
    SyncFailed = PendingOrFailed
}

/// <summary>
/// 用户角色枚举（按位保存）。
/// <list type="bullet">
/// <item>00000000 = 订阅者</item>
/// <item>00000001 = 数据维护者（DataMaintainer）</item>
/// <item>00000010 = 代理商（Agent）</item>
/// <item>00000100 = 管理员（Administrator）</item>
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
    Agent = 2,
    /// <summary>管理员</summary>
    Administrator = 4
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
