/*
 * Plain data holders for a user account record and for OCR usage counts. They have no logic of
 * their own, so any rules on the values live in the code that fills them.
 */
using Miravik.Common;
using Miravik.Model;
using Miravik.SQLite;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Management;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace Miravik.License
{
    public class UserVO
    {
        public int Id { get; set; }
        public string Account { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string Salt { get; set; }
        public string email { get; set; }
        public string WorkUnit { get; set; }
        public DateTime? ExpireTime { get; set; }
        public DateTime? RegisterTime { get; set; }
        public string Group_Code { get; set; }
        public string Group_Name { get; set; }
        public string PC_loginID { get; set; }
        public bool VersionNumber { get; set; }
        public string Wx_headimgurl { get; set; }
        public string Wx_nickname { get; set; }
        public int FreeTimes { get; set; }
        public int UsedTimes { get; set; }
        public string ApiToken { get; set; }
        public Token UnifiedAuthToken { get; set; }
        public int ParentId { get; set; }
        public byte UserRole { get; set; }

        /// <summary>
        /// authoritys is a public field, not a property, so GetProperty-based copying such as
        /// FillDataRowValueToOjbect never sets it; it starts as null.
        /// </summary>
        public List<Authority> authoritys;

        public DateTime? ExperienceTime { get; set; }
    }

    /// <summary>
    /// Four counters: free and purchased totals, each with its used amount. Nothing here keeps a
    /// used value at or below its total.
    /// </summary>
    public class UserOCRTotal
    {
        public int freeTotal { get; set; }
        public int freeUsed { get; set; }
        public int purchasedTotal { get; set; }
        public int purchasedUsed { get; set; }
    }
}
