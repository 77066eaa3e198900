/*
 * A serializable property bag for an older user record used in list queries, holding identity,
 * login, profile, quota and token data. Each property is a plain get and set over a field, or an
 * auto-property, with no validation or conversion. The empty constructor leaves strings and
 * Authoritys null, numbers zero and flags false.
 */
using System;
using System.Collections.Generic;
namespace Miravik.License
{
    /// <summary>
    /// UserInfo2  旧用户字段（列表查询）
    /// </summary>
    [Serializable]
    public class UserInfo2
    {
        /// <summary>
        /// The class is marked Serializable, so field-based serializers persist the private fields.
        /// Renaming a field changes the serialized form.
        /// </summary>
        public UserInfo2()
        { }
        /// <summary>
        /// 机器码
        /// </summary>
        public string LockNO { get => _LockNO; set => _LockNO = value; }
        /// <summary>
        /// LockNO and IsInternet are stored as given and carry no logic in this class.
        /// </summary>
        private string _LockNO;
        public bool IsInternet { get => _IsInternet; set => _IsInternet = value; }
        private bool _IsInternet;

        #region Model
        /// <summary>
        /// These private fields back the properties below one to one. A getter returns exactly what
        /// its setter last stored.
        /// </summary>
        private int _userid;
        private string _username;
        private string _loginname;
        private string _departmentid;
        private string _roleid;
        private string _groupid;
        private string _groupName;
        /// <summary>
        /// The password is held exactly as assigned. This class neither hashes nor compares it, and
        /// Salt is a separate, unrelated property.
        /// </summary>
        private string _password;
        private string _email;
        private string _phone;
        private string _address;
        private string _qqno;
        private string _sourceuserid;
        /// <summary>
        /// UserID is an int, while the department, role and group ids are strings. Comparing them
        /// to numeric ids needs a conversion in the caller.
        /// </summary>
        public int UserID
        {
            set { _userid = value; }
            get { return _userid; }
        }
        public string UserName
        {
            set { _username = value; }
            get { return _username; }
        }

        public string LoginName
        {
            set { _loginname = value; }
            get { return _loginname; }
        }
        /// <summary>
        /// DepartmentID and DepartmentName are set independently, and nothing here keeps them
        /// consistent.
        /// </summary>
        public string DepartmentID
        {
            set { _departmentid = value; }
            get { return _departmentid; }
        }
        /// <summary>
        /// 角色ID,这个是系统管理员部分
        /// </summary>
        public string RoleID
        {
            set { _roleid = value; }
            get { return _roleid; }
        }
        /// <summary>
        /// 用户组ID
        /// </summary>
        public string GroupID
        {
            set { _groupid = value; }
            get { return _groupid; }
        }
        /// <summary>
        /// 用户组Name
        /// </summary>
        public string GroupName
        {
            set { _groupName = value; }
            get { return _groupName; }
        }
        public string PassWord
        {
            set { _password = value; }
            get { return _password; }
        }
        public string Email
        {
            set { _email = value; }
            get { return _email; }
        }
        public string Phone
        {
            set { _phone = value; }
            get { return _phone; }
        }
        public string Address
        {
            set { _address = value; }
            get { return _address; }
        }
        public string QQNO
        {
            set { _qqno = value; }
            get { return _qqno; }
        }
        /// <summary>
        /// 当被禁用了，可以指定被禁用用户名
        /// </summary>
        public string SourceUserID
        {
            set { _sourceuserid = value; }
            get { return _sourceuserid; }
        }
        /// <summary>
        /// Remark is free text with no length or format rule.
        /// </summary>
        private string _remark;
        public string Remark
        {
            set { _remark = value; }
            get { return _remark; }
        }

        /// <summary>
        /// 是否为系统默认
        /// </summary>
        public bool IsSystem
        {
            set { _issystem = value; }
            get { return _issystem; }
        }
        private bool _issystem;

        /// <summary>
        /// 已登录
        /// </summary>
        public bool IsLogin
        {
            set { _isLogin = value; }
            get { return _isLogin; }
        }
        private bool _isLogin;
        /// <summary>
        /// 头像
        /// </summary>
        public string ImgAvatar
        {
            set { _imgAvatar = value; }
            get { return _imgAvatar; }
        }
        private string _imgAvatar;

        public string DepartmentName
        {
            set { _departmentName = value; }
            get { return _departmentName; }
        }
        private string _departmentName;

        /// <summary>
        /// The setter stores the caller's list reference as is. The property stays null until
        /// assigned, so callers must check for null before enumerating.
        /// </summary>
        public List<Authority> Authoritys
        {
            set { _authority = value; }
            get { return _authority; }
        }
        private List<Authority> _authority;

        /// <summary>
        /// 是否记住密码
        /// </summary>
        public int IsRememberPwd
        {
            // IsRememberPwd, IsAutoLogin and IsDefault are ints rather than bools, and the class
            // puts no range on their values.
            set { _IsRememberPwd = value; }
            get { return _IsRememberPwd; }
        }
        private int _IsRememberPwd;

        /// <summary>
        /// 是否自动登录
        /// </summary>
        public int IsAutoLogin
        {
            set { _IsAutoLogin = value; }
            get { return _IsAutoLogin; }
        }
        private int _IsAutoLogin;

        /// <summary>
        /// 是否缺省用户
        /// </summary>
        public int IsDefault
        {
            set { _IsDefault = value; }
            get { return _IsDefault; }
        }
        private int _IsDefault;

        /// <summary>
        /// 用户到期时间，到期后用户会被禁用
        /// </summary>
        public string EndTime
        {
            // EndTime, RegisterTime, RemainTime and UserDeadline are kept as strings. No date
            // parsing or expiry check happens in this class.
            set { _endtime = value; }
            get { return _endtime; }
        }
        private string _endtime;

        /// <summary>
        /// 盐
        /// </summary>
        public string Salt { get; set; }

        /// <summary>
        /// pc端id
        /// </summary>
        public string PC_loginID { get => _PC_loginID; set => _PC_loginID = value; }
        private string _PC_loginID;

        /// <summary>
        /// 电脑id条数
        /// </summary>
        public int PC_loginID_size { get => _PC_loginID_size; set => _PC_loginID_size = value; }
        /// <summary>
        /// PC_loginID_size is an independent int, and nothing here keeps it in step with
        /// PC_loginID.
        /// </summary>
        private int _PC_loginID_size;

        /// <summary>
        /// 当前用户版本（基础或企业
        /// </summary>
        public bool VersionNumber { get => _VersionNumber; set => _VersionNumber = value; }
        /// <summary>
        /// VersionNumber is a bool, so it holds exactly two states.
        /// </summary>
        private bool _VersionNumber;

        /// <summary>
        /// 微信头像
        /// </summary>
        public string Wx_headimgurl { get => _Wx_headimgurl; set => _Wx_headimgurl = value; }
        private string _Wx_headimgurl;

        /// <summary>
        /// 微信昵称
        /// </summary>
        public string Wx_nickname { get => _Wx_nickname; set => _Wx_nickname = value; }
        private string _Wx_nickname;

        /// <summary>
        /// RegisterTime's backing field sits after RemainTime's property, but each pair still maps
        /// one field to one property.
        /// </summary>
        public string RegisterTime
        {
            set { _RegisterTime = value; }
            get { return _RegisterTime; }
        }
        public string RemainTime
        {
            set { _RemainTime = value; }
            get { return _RemainTime; }
        }
        private string _RegisterTime;
        private string _RemainTime;

        /// <summary>
        /// 输入的邀请码
        /// </summary>
        public string InvitedCode { get; set; }

        /// <summary>
        /// 我的邀请码
        /// </summary>
        public string MyInvitedCode { get; set; }

        /// <summary>
        /// 免费使用次数
        /// </summary>
        public int FreeTimes { get; set; }
        /// <summary>
        /// FreeTimes and UsedTimes are independent counters. Nothing here stops UsedTimes from
        /// exceeding FreeTimes or going negative.
        /// </summary>
        public int UsedTimes { get; set; }//已使用次数
        /// <summary>
        /// UserDeadline is stored separately from EndTime, and the class links neither to the
        /// other.
        /// </summary>
        public string UserDeadline
        {
            set { _UserDeadline = value; }
            get { return _UserDeadline; }
        }
        private string _UserDeadline;

        /// <summary>
        /// API 校验 token（后端鉴权用）
        /// </summary>
        public string ApiToken { get; set; }

        /// <summary>
        /// 统一认证中心 accessToken
        /// </summary>
        public Token UnifiedAuthToken { get; set; }

        /// <summary>
        /// 系统模型根目录（管理员配置的绝对路径）
        /// </summary>
        public string ModelFilePath { get; set; }

        /// <summary>
        /// 上次使用的造价分类名称（对应 ModelClass.Name）
        /// </summary>
        public string LastClass { get; set; }

        /// <summary>
        /// 上次使用的模型名称（对应 ModelInfo.ModelName）
        /// </summary>
        public string LastModel { get; set; }

        #endregion Model
    }
}
