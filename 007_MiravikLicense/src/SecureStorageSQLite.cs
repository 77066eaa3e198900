/*
 * Keeps one signed-in session in a SQLite database under the machine-wide CommonApplicationData
 * folder: a token, a user profile and one authority record per product. Each record is serialized
 * to JSON and encrypted with DPAPI for the current user. Most entry points first call
 * EnsureInitialized, which checks the folder is writable, creates the encrypted database and its
 * tables, sets up the refresh-lock table and runs migration, once per process. The session methods
 * read the stored user and token inside one transaction and write only when they still match what
 * the caller expected; otherwise the transaction is disposed without a commit. The older keyed
 * Save/Load/Delete path uses a separate connection per table and reads authority writes back to
 * check them. When one of its calls fails and an integrity check confirms corruption, it moves the
 * file aside, rebuilds the database and retries once.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Miravik.SQLite; // 使用通用 SQLite 辅助类
namespace Miravik.License
{
    /// <summary>
    /// 凭据存储管理器
    /// 使用 SQLite + Windows DPAPI 加密技术存储凭据
    /// 特点：
    /// 1. 使用系统级公共数据目录 C:\ProgramData\Miravik\Storage\miravik.miravik
    /// 2. 确保所有进程（包括 loader 和 plugin）访问同一数据库实例
    /// 3. 使用 DPAPI（当前用户范围）加密敏感数据（Token、UserInfo、Authorities）
    /// 4. 需要时自动执行数据迁移
    /// 5. 统一使用 CommonApplicationData 路径，确保 Loader 和 Plugin 访问同一数据库
    /// 6. 包含锁机制，支持Token刷新的并发控制
    /// </summary>
    public static class SecureStorageSQLite
    {
        /// <summary>
        /// Machine-wide folder, so every process on the machine resolves the same directory. Rows
        /// are encrypted with DPAPI CurrentUser scope, so only the user who wrote a row can decrypt
        /// it.
        /// </summary>
        private static readonly string basePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Miravik", "Storage");
        /// <summary>
        /// The single database file used by every method. The journal checks and the corrupt-file
        /// backup derive their sibling file names by appending suffixes to this path.
        /// </summary>
        private static readonly string dbPath = Path.Combine(basePath, "miravik.miravik");
        /// <summary>
        /// Guards both first-time initialization and corruption recovery, so a rebuild cannot
        /// interleave with another thread's initialization.
        /// </summary>
        private static readonly object _initLock = new object();
        /// <summary>
        /// Set only after the tables and lock table exist. EnsureInitialized reads it without the
        /// lock as a fast path and checks it again inside the lock. Recovery resets it to false to
        /// force re-creation.
        /// </summary>
        private static bool _initialized = false;

        /// <summary>
        /// Thrown by ReplaceIdentity when the stored token no longer matches. It derives from
        /// InvalidOperationException, so TryReplaceIdentity passes its message through, while
        /// TryReplaceNativeIdentity tests for this exact type to choose its error text.
        /// </summary>
        private sealed class IdentitySnapshotChangedException : InvalidOperationException
        { internal IdentitySnapshotChangedException() : base("登录期间账户已变化，请重试。") { } }

        /// <summary>
        /// Mirrors a desktop identity into storage in one serializable transaction. A null or
        /// unavailable identity fails before the database is opened. A stored shared token from a
        /// newer generation is kept and the call fails with the changed-account error. A shared
        /// token that already agrees on generation, group, device and login flag, and on user id
        /// when logged in, succeeds with no write. Any other state is replaced. Example: stored
        /// generation 5 and identity generation 4 fails; 5 and 5 with all fields equal succeeds
        /// unchanged; 5 and 6 rewrites.
        /// </summary>
        internal static bool TrySynchronizeDesktopIdentity(Miravik.DesktopAccount.DesktopIdentity identity,out string error){
            if(identity==null||!identity.IsAvailable){error="本机账号状态尚未确认。";return false;}
            return ChangeSession(delegate(SQLiteConnection connection,SQLiteTransaction transaction){
                // With includeAuthority false, ReadSession skips the authority query, so the
                // product argument has no effect on this read; the same holds for every other Cost
                // read with false below.
                var current=ReadSession(connection,transaction,StorageKey.Cost,false);
                var token=current.Token;
                if(DesktopAccountBridge.IsShared(token)&&token.DesktopGeneration>identity.Generation)return false;
                if(DesktopAccountBridge.IsShared(token)&&token.DesktopGeneration==identity.Generation&&token.DesktopGroupId==identity.GroupId&&token.DesktopDeviceId==identity.DeviceId&&token.DesktopIsLoggedIn==identity.IsLoggedIn&&(!identity.IsLoggedIn||current.User?.Id==identity.UserId))return true;
                // All three tables are cleared before the new identity is written, so authorities
                // and profile data of the previous account cannot survive the switch.
                ExecuteSessionSql(connection,transaction,"DELETE FROM tokens; DELETE FROM user_info; DELETE FROM authorities;");
                var local=DesktopAccountBridge.LocalToken(identity);
                // A logged-out identity gets only a token row; a logged-in one also gets a user
                // built from the identity with an empty password, remember flag 0 and auto-login
                // 1, and WriteSessionUser attaches the local token to that user.
                if(identity.IsLoggedIn)WriteSessionUser(connection,transaction,new UserInfo{Id=identity.UserId,Account=identity.Account,UserName=identity.DisplayName,Password=string.Empty,IsRememberPwd=0,IsAutoLogin=1},local);
                WriteSessionToken(connection,transaction,local);
                return true;
            },out error);
        }
        /// <summary>
        /// Stores a product's authority and profile for the desktop identity. The profile id must
        /// equal the identity's user id before the database is opened. Inside the transaction, the
        /// stored token must pass both DesktopAccountBridge.Matches checks and the stored user must
        /// have the profile's id; otherwise nothing is written and the changed-account error is
        /// returned.
        /// </summary>
        internal static bool TrySaveDesktopMembership(Miravik.DesktopAccount.DesktopIdentity identity,StorageKey product,UserInfo profile,MiravikAuthority authority,out string error){
            if(identity==null||profile==null||profile.Id!=identity.UserId||authority==null){error="身份或产品权限不完整。";return false;}
            return ChangeSession(delegate(SQLiteConnection connection,SQLiteTransaction transaction){
                var current=ReadSession(connection,transaction,product,false);
                if(!DesktopAccountBridge.Matches(current.Token,identity)||current.User?.Id!=profile.Id||!DesktopAccountBridge.Matches(current.Token))return false;
                // The flag is set on the stored token object before both writes, so the copy
                // embedded in the user record and the token row carry the same value.
                current.Token.DesktopProfileReady=true;
                WriteSessionUser(connection,transaction,profile,current.Token);
                WriteSessionToken(connection,transaction,current.Token);
                WriteSessionAuthority(connection,transaction,product,authority);
                return true;
            },out error);
        }

        /// <summary>
        /// Returns an empty StoredSession on any failure and logs only the exception type name, so
        /// callers cannot tell an empty store from an unreadable one.
        /// </summary>
        public static StoredSession LoadSession(StorageKey product){
            try{
                EnsureInitialized();
                using(var connection=new SQLiteConnection(GetConnectionString(dbPath,GetDatabasePassword()))){
                    connection.Open();
                    // User, token and authority are read in one transaction, so they form one
                    // consistent snapshot even if another process writes between the reads.
                    using(var transaction=connection.BeginTransaction(System.Data.IsolationLevel.Serializable,true)){
                        var session=ReadSession(connection,transaction,product,true);
                        transaction.Commit();
                        return session;
                    }
                }
            }catch(Exception exception){Miravik.Common.LogHelper.Warn("[UserSession] 读取会话失败："+exception.GetType().Name);return new StoredSession();}
        }
        /// <summary>
        /// The user is the row with the latest UpdateTime, with the highest Id breaking ties; the
        /// token is the row with the lowest Id. The authority is queried only when requested and
        /// the session's UserId is positive. Crypto, JSON and format errors while decoding the
        /// authority leave it null, while the same errors for user or token propagate to the
        /// caller.
        /// </summary>
        internal static StoredSession ReadSession(SQLiteConnection connection,SQLiteTransaction transaction,StorageKey product,bool includeAuthority=true){
            var session=new StoredSession{
                User=ReadMembershipSessionValue<UserInfo>(connection,transaction,"SELECT EncryptedData FROM user_info ORDER BY UpdateTime DESC,Id DESC LIMIT 1"),
                Token=ReadMembershipSessionValue<Token>(connection,transaction,"SELECT EncryptedData FROM tokens ORDER BY Id LIMIT 1")};
            if(session.UserId>0&&includeAuthority){
                try{
                    // The product code is the enum name lowercased with the invariant culture, for
                    // example StorageKey.Cost becomes "cost", matching what WriteSessionAuthority
                    // stores.
                    session.Authority=LoadSnapshotObject<MiravikAuthority>(connection,transaction,"SELECT EncryptedData FROM authorities WHERE ProductCode=@product ORDER BY UpdateTime DESC,Id DESC LIMIT 1",product.ToString().ToLowerInvariant());
                }catch(Exception ex)when(ex is System.Security.Cryptography.CryptographicException||ex is Newtonsoft.Json.JsonException||ex is FormatException){session.Authority=null;}
            }
            return session;
        }
        /// <summary>
        /// A positive user id and a non-empty access token are checked before the database is
        /// opened. With expectedAccessToken null, the save does not compare against the stored
        /// session.
        /// </summary>
        public static bool TrySaveSession(UserInfo user,Token token,out string error,string expectedAccessToken=null){
            if(user==null||user.Id<=0||token==null||string.IsNullOrEmpty(token.AccessToken)){error="登录状态不完整";return false;}
            return ChangeSession(delegate(SQLiteConnection connection,SQLiteTransaction transaction){return SaveSession(connection,transaction,user,token,expectedAccessToken);},out error);
        }
        /// <summary>
        /// When an expected token is given, the stored session must belong to the same user and
        /// hold exactly that access token. Otherwise it returns false with nothing written.
        /// </summary>
        internal static bool SaveSession(SQLiteConnection connection,SQLiteTransaction transaction,UserInfo user,Token token,string expectedAccessToken){
            var current=ReadSession(connection,transaction,StorageKey.Cost,false);
            if(expectedAccessToken!=null&&!SessionMatches(current,user.Id,expectedAccessToken))return false;
            // A null stored user also counts as different, since null never equals an id, so a
            // first save into empty storage clears leftover authorities too.
            if(current.User?.Id!=user.Id)ExecuteSessionSql(connection,transaction,"DELETE FROM authorities");
            // The user is written before the token; both calls run in the caller's transaction, so
            // either both rows change or neither does.
            WriteSessionUser(connection,transaction,user,token);WriteSessionToken(connection,transaction,token);
            return true;
        }
        /// <summary>
        /// All four conditions must hold. Examples: userId 0 fails whatever is stored; an empty
        /// expected token fails; a missing stored token yields a null access token, which never
        /// equals a non-empty expected value.
        /// </summary>
        internal static bool SessionMatches(StoredSession current,int userId,string expectedToken){
            return userId>0&&current.UserId==userId&&!string.IsNullOrEmpty(expectedToken)&&string.Equals(current.Token?.AccessToken,expectedToken,StringComparison.Ordinal);
        }
        /// <summary>
        /// Rewrites the profile only when the caller's user id and access token still match
        /// storage. A null user also returns false inside the delegate, so it gets the same
        /// changed-account error.
        /// </summary>
        public static bool TrySaveUserProfile(UserInfo user,string expectedToken,out string error){
            return ChangeSession(delegate(SQLiteConnection connection,SQLiteTransaction transaction){
                var current=ReadSession(connection,transaction,StorageKey.Cost,false);
                if(user==null||!SessionMatches(current,user.Id,expectedToken))return false;
                // The stored token, not one from the caller, is attached to the rewritten user, so
                // the embedded copy stays in step with the token row.
                WriteSessionUser(connection,transaction,user,current.Token);return true;
            },out error);
        }
        /// <summary>
        /// Replaces the token for a matching session. The user record is rewritten with the new
        /// token as well, so the copy inside user_info agrees with the token row.
        /// </summary>
        public static bool TryReplaceSessionToken(int userId,string expectedToken,Token token,out string error){
            if(token==null||string.IsNullOrEmpty(token.AccessToken)){error="令牌不完整";return false;}
            return ChangeSession(delegate(SQLiteConnection connection,SQLiteTransaction transaction){
                var current=ReadSession(connection,transaction,StorageKey.Cost,false);
                if(!SessionMatches(current,userId,expectedToken))return false;
                WriteSessionUser(connection,transaction,current.User,token);WriteSessionToken(connection,transaction,token);return true;
            },out error);
        }
        /// <summary>
        /// Clears all three tables only while the caller's user id and access token are still the
        /// stored ones; a stale caller cannot wipe a newer login.
        /// </summary>
        public static bool TryClearSession(int userId,string expectedToken,out string error){
            return ChangeSession(delegate(SQLiteConnection connection,SQLiteTransaction transaction){
                if(!SessionMatches(ReadSession(connection,transaction,StorageKey.Cost,false),userId,expectedToken))return false;
                ExecuteSessionSql(connection,transaction,"DELETE FROM tokens; DELETE FROM user_info; DELETE FROM authorities;");return true;
            },out error);
        }
        /// <summary>
        /// Imports a session only into empty storage: a stored user or token, or a null user,
        /// returns false. The token is optional; without it the user is written with a null
        /// UnifiedAuthToken and no token row. A null authorities dictionary throws inside the
        /// delegate and is reported as a save failure, with nothing committed.
        /// </summary>
        internal static bool TryImportSession(UserInfo user,Token token,System.Collections.Generic.IDictionary<StorageKey,MiravikAuthority> authorities,out string error){
            return ChangeSession(delegate(SQLiteConnection connection,SQLiteTransaction transaction){
                var current=ReadSession(connection,transaction,StorageKey.Cost,false);
                if(current.User!=null||current.Token!=null||user==null)return false;
                WriteSessionUser(connection,transaction,user,token);if(token!=null)WriteSessionToken(connection,transaction,token);
                foreach(var pair in authorities)WriteSessionAuthority(connection,transaction,pair.Key,pair.Value);
                return true;
            },out error);
        }
        /// <summary>
        /// Upsert in two statements: the UPDATE rewrites every row with this product code, and the
        /// INSERT adds a row only when none exists. The expiry comes from authority.ExpireTime and
        /// both timestamps from local time.
        /// </summary>
        private static void WriteSessionAuthority(SQLiteConnection connection,SQLiteTransaction transaction,StorageKey product,MiravikAuthority authority){
            using(var cmd=new SQLiteCommand("UPDATE authorities SET EncryptedData=@data,\r\n                ExpireTime=@expiry,UpdateTime=@now WHERE ProductCode=@product;\r\n                INSERT INTO authorities(ProductCode,EncryptedData,ExpireTime,CreateTime,UpdateTime)\r\n                SELECT @product,@data,@expiry,@now,@now WHERE NOT EXISTS(SELECT 1 FROM authorities WHERE ProductCode=@product)",connection,transaction)){
                cmd.Parameters.AddWithValue("@product",product.ToString().ToLowerInvariant());
                cmd.Parameters.Add("@data",System.Data.DbType.Binary).Value=EncryptMembershipValue(authority);
                cmd.Parameters.AddWithValue("@expiry",authority.ExpireTime);
                cmd.Parameters.AddWithValue("@now",DateTime.Now);
                cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Shared frame for the session writers: a fresh connection, a serializable transaction and
        /// one delegate. A true result commits. A false result disposes the transaction without a
        /// commit and sets the changed-account message. Any exception, including failed
        /// initialization, returns false with a message naming only the exception type.
        /// </summary>
        private static bool ChangeSession(Func<SQLiteConnection,SQLiteTransaction,bool> change,out string error){
            error=null;
            try{
                EnsureInitialized();
                using(var connection=new SQLiteConnection(GetConnectionString(dbPath,GetDatabasePassword()))){
                    connection.Open();
                    using(var transaction=connection.BeginTransaction(System.Data.IsolationLevel.Serializable)){
                        // Every false from a delegate maps to this one message, including input
                        // checks made inside delegates, such as a null user in TrySaveUserProfile.
                        if(!change(connection,transaction)){error="登录账号已变化，请重试";return false;}
                        transaction.Commit();
                        return true;
                    }
                }
            }catch(Exception exception){error="本地登录状态保存失败："+exception.GetType().Name;return false;}
        }
        /// <summary>
        /// Runs possibly multi-statement SQL inside the caller's transaction. The wipe steps use it
        /// to clear several tables in one call.
        /// </summary>
        private static void ExecuteSessionSql(SQLiteConnection connection,SQLiteTransaction transaction,string sql){using(var cmd=new SQLiteCommand(sql,connection,transaction))cmd.ExecuteNonQuery();}
        /// <summary>
        /// Sets UnifiedAuthToken on the object passed in, so the caller's user carries the token
        /// afterwards. All user rows are deleted and one is inserted, leaving exactly one row,
        /// unlike SaveUserInfo, which keeps one row per account. A null Account is stored as
        /// "default".
        /// </summary>
        private static void WriteSessionUser(SQLiteConnection connection,SQLiteTransaction transaction,UserInfo user,Token token){
            user.UnifiedAuthToken=token;
            using(var cmd=new SQLiteCommand("DELETE FROM user_info;\r\n                INSERT INTO user_info(Account,EncryptedData,CreateTime,UpdateTime) VALUES(@account,@data,@now,@now)",connection,transaction)){
                cmd.Parameters.AddWithValue("@account",user.Account??"default");
                cmd.Parameters.Add("@data",System.Data.DbType.Binary).Value=EncryptMembershipValue(user);
                cmd.Parameters.AddWithValue("@now",DateTime.Now);cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Updates the lowest-Id token row and clears its locked_by and lock_time, releasing any
        /// refresh lock held on that row. It inserts only when the table is empty, so repeated
        /// calls never add rows. The expiry is stored as text in the yyyy-MM-dd HH:mm:ss pattern.
        /// </summary>
        private static void WriteSessionToken(SQLiteConnection connection,SQLiteTransaction transaction,Token token){
            using(var cmd=new SQLiteCommand("UPDATE tokens SET EncryptedData=@data,ExpiresAt=@expiry,\r\n                UpdateTime=@now,locked_by=NULL,lock_time=NULL WHERE Id=(SELECT MIN(Id) FROM tokens);\r\n                INSERT INTO tokens(EncryptedData,ExpiresAt,CreateTime,UpdateTime)\r\n                SELECT @data,@expiry,@now,@now WHERE NOT EXISTS(SELECT 1 FROM tokens)",connection,transaction)){
                cmd.Parameters.Add("@data",System.Data.DbType.Binary).Value=EncryptMembershipValue(token);
                cmd.Parameters.AddWithValue("@expiry",token.ExpiresAt.ToString("yyyy-MM-dd HH:mm:ss"));
                cmd.Parameters.AddWithValue("@now",DateTime.Now);cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns true even when nothing is stored, with null outputs. It returns false only on an
        /// exception, after resetting all three outputs to null. It uses a default-isolation
        /// transaction, unlike LoadSession.
        /// </summary>
        public static bool TryLoadIdentity(StorageKey product,out Token token,out UserInfo user,out MiravikAuthority authority){
            token=null;user=null;authority=null;
            try{
                EnsureInitialized();
                using(var connection=new SQLiteConnection(GetConnectionString(dbPath,GetDatabasePassword()))){
                    connection.Open();
                    using(var transaction=connection.BeginTransaction()){
                        var session=ReadSession(connection,transaction,product,true);
                        token=session.Token;user=session.User;authority=session.Authority;
                        transaction.Commit();
                    }
                }
                return true;
            }catch(Exception ex){token=null;user=null;authority=null;Miravik.Common.LogHelper.Warn("[SecureStorage] 身份快照读取失败："+ex.GetType().Name);return false;}
        }
        private static T LoadSnapshotObject<T>(SQLiteConnection connection,SQLiteTransaction transaction,string sql,string product){
            using(var command=new SQLiteCommand(sql,connection,transaction)){
                if(product!=null)command.Parameters.AddWithValue("@product",product);
                return DecodeSnapshotObject<T>(command.ExecuteScalar());
            }
        }
        /// <summary>
        /// Null or DBNull gives default(T). A byte array is treated as DPAPI ciphertext. Any other
        /// value is converted to a string and decoded as Base64, and a FormatException from that
        /// propagates. The decrypted bytes are read as UTF-8 JSON.
        /// </summary>
        private static T DecodeSnapshotObject<T>(object value){
            if(value==null||value==DBNull.Value)return default(T);
            // A column stored with text affinity comes back as a string rather than byte[], which
            // is why the string path decodes Base64 first.
            byte[] encrypted=value as byte[]??Convert.FromBase64String(Convert.ToString(value));
            byte[] bytes;
            try{
                bytes=ProtectedData.Unprotect(encrypted,null,DataProtectionScope.CurrentUser);
            }catch(CryptographicException)when(value is byte[]&&encrypted.Length!=0&&encrypted.Length%4==0&&System.Linq.Enumerable.All(encrypted,b=>(b>='A'&&b<='Z')||(b>='a'&&b<='z')||(b>='0'&&b<='9')||b=='+'||b=='/'||b=='=')){
                // 兼容旧版把 BLOB 写成 ASCII Base64 文本的情况。文本始终以 Base64
                // 样式解密；真实 SQLite BLOB 的原始密文形状与此不同，不会被当成旧文本。
                bytes=ProtectedData.Unprotect(Convert.FromBase64String(Encoding.ASCII.GetString(encrypted)),null,DataProtectionScope.CurrentUser);
            }
            // JSON text of null deserializes to default(T), the same result as a missing row.
            return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(bytes));
        }
        /// <summary>
        /// Replaces the whole identity after checking only the stored access token against
        /// expectedAccessToken. Invalid input throws an ArgumentException, which falls into the
        /// catch and gets the generic message. InvalidOperationException messages, including the
        /// snapshot-changed one and CheckWritable's unwritable-path one, are passed to the caller
        /// as they are.
        /// </summary>
        public static bool TryReplaceIdentity(UserInfo user,Token token,string expectedAccessToken,out string error)
        {
            error=null;
            try{
                if(user==null||user.Id<=0||token==null||string.IsNullOrWhiteSpace(token.AccessToken))throw new ArgumentException("身份凭据无效。");
                EnsureInitialized();
                using(var connection=new SQLiteConnection(GetConnectionString(dbPath,GetDatabasePassword()))){
                    connection.Open();
                    // ReplaceIdentity opens and commits its own transaction on this connection, so
                    // returning true here means the commit has already succeeded.
                    ReplaceIdentity(connection,user,token,expectedAccessToken);
                    return true;
                }
            }catch(Exception exception){
                // 身份替换需要验证旧凭据、清除权限并写入新身份，三步必须同提交。
                error=(exception is InvalidOperationException)?exception.Message:"身份凭据无法安全保存。";
                Miravik.Common.LogHelper.Warn("[SecureStorage] 身份事务未提交："+exception.GetType().Name);
                return false;
            }
        }
        /// <summary>浏览器登录完成后原子替换身份；当前 Token 或账号快照变化时整体回滚。</summary>
        public static bool TryReplaceNativeIdentity(UserInfo user,Token token,Token expected,out string error){
            error=null;
            try{
                // Invalid input returns false with error still null, so the caller gets no message
                // for it.
                if(user==null||user.Id<=0||!NativeSessionPolicy.HasValidCredential(token))return false;
                // The last argument selects the full snapshot comparison instead of the
                // access-token-only check used by TryReplaceIdentity.
                EnsureInitialized();using(var c=new SQLiteConnection(GetConnectionString(dbPath,GetDatabasePassword()))){c.Open();ReplaceIdentity(c,user,token,expected?.AccessToken,expected,true);return true;}
            }catch(Exception exception){
                // Only IdentitySnapshotChangedException counts as a concurrent change; every other
                // exception is logged as a storage failure together with its HResult.
                bool changed=exception is IdentitySnapshotChangedException;
                error=changed?"登录期间另一插件已更新登录状态，请重新登录。":"本机登录信息无法保存，请使用小助手检查运行组件和登录缓存。";
                Miravik.Common.LogHelper.Warn("[SecureStorage] 浏览器身份事务未提交："+exception.GetType().Name+" reason="+(changed?"IdentitySnapshotChanged":"StorageFailure")+" hresult="+exception.HResult);return false;
            }
        }
        /// <summary>
        /// Runs in its own transaction on the connection passed in. The match check comes first: a
        /// mismatch throws before any write, and a failure in a later step disposes the transaction
        /// without a commit. Then it wipes all three tables, inserts one token row and one user
        /// row, and resets the validation time. After the wipe, plain INSERTs are enough and no
        /// upsert is needed.
        /// </summary>
        private static void ReplaceIdentity(SQLiteConnection connection,UserInfo user,Token token,string expectedAccessToken,Token expectedSnapshot=null,bool compareSnapshot=false){
            using(var transaction=connection.BeginTransaction()){
                // Both checks accept an empty token table only when nothing is expected:
                // TokenMatches for a null or empty string, TokenSnapshotMatches for a null
                // snapshot. A first login into empty storage therefore passes no expected value.
                if(compareSnapshot?!TokenSnapshotMatches(connection,transaction,expectedSnapshot):!TokenMatches(connection,transaction,expectedAccessToken))throw new IdentitySnapshotChangedException();
                using(var clear=new SQLiteCommand("DELETE FROM tokens; DELETE FROM user_info; DELETE FROM authorities;",connection,transaction))clear.ExecuteNonQuery();
                using(var insert=new SQLiteCommand("INSERT INTO tokens(EncryptedData,ExpiresAt,CreateTime,UpdateTime) VALUES(@data,@expiry,@now,@now)",connection,transaction)){
                    // ProtectObject serializes with default Json.NET settings, unlike
                    // EncryptMembershipValue, which sets local time-zone handling; both encrypt
                    // with DPAPI CurrentUser.
                    insert.Parameters.Add("@data",System.Data.DbType.Binary).Value=ProtectObject(token);
                    insert.Parameters.AddWithValue("@expiry",token.ExpiresAt.ToString("yyyy-MM-dd HH:mm:ss"));
                    insert.Parameters.AddWithValue("@now",DateTime.Now);insert.ExecuteNonQuery();
                }
                using(var insert=new SQLiteCommand("INSERT INTO user_info(Account,EncryptedData,CreateTime,UpdateTime) VALUES(@account,@data,@now,@now)",connection,transaction)){
                    insert.Parameters.AddWithValue("@account",user.Account);insert.Parameters.Add("@data",System.Data.DbType.Binary).Value=ProtectObject(user);
                    insert.Parameters.AddWithValue("@now",DateTime.Now);insert.ExecuteNonQuery();
                }
                // No WHERE clause, so every row is updated; the table's CHECK (Id = 1) allows at
                // most one row. The value becomes DateTime.MinValue, the earliest representable
                // time.
                using(var reset=new SQLiteCommand("UPDATE token_validation_config SET LastValidationTime=@minimum,UpdateTime=@now",connection,transaction)){
                    reset.Parameters.AddWithValue("@minimum",DateTime.MinValue);reset.Parameters.AddWithValue("@now",DateTime.Now);reset.ExecuteNonQuery();
                }
                transaction.Commit();
            }
        }
        /// <summary>
        /// Writes one record only while the stored access token equals expectedAccessToken. A blank
        /// expected token, null data or a mismatch returns false with error null. The statement
        /// depends on both the key and the runtime type of the data. Example: key Token with
        /// UserInfo data matches no branch and throws ArgumentException, which is caught and
        /// reported as not saved.
        /// </summary>
        public static bool TrySaveForToken<T>(StorageKey key,T data,string expectedAccessToken,out string error){
            error=null;
            try{
                if(string.IsNullOrWhiteSpace(expectedAccessToken)||((object)data==null))return false;
                EnsureInitialized();
                using(var connection=new SQLiteConnection(GetConnectionString(dbPath,GetDatabasePassword()))){
                    connection.Open();using(var transaction=connection.BeginTransaction()){
                        if(!TokenMatches(connection,transaction,expectedAccessToken))return false;
                        var token=data as Token;var authority=data as MiravikAuthority;var user=data as UserInfo;
                        string sql;
                        // The token branch has no WHERE clause, so it updates every token row, and
                        // it clears the refresh-lock columns like WriteSessionToken does.
                        if(key==StorageKey.Token&&token!=null)sql="UPDATE tokens SET EncryptedData=@data,ExpiresAt=@expiry,UpdateTime=@now,locked_by=NULL,lock_time=NULL";
                        else if(key==StorageKey.User&&user!=null)sql="UPDATE user_info SET EncryptedData=@data,UpdateTime=@now WHERE Account=@account";
                        else if(authority!=null)sql="DELETE FROM authorities WHERE ProductCode=@product; INSERT INTO authorities(ProductCode,EncryptedData,ExpireTime,CreateTime,UpdateTime) VALUES(@product,@data,@expiry,@now,@now)";
                        else throw new ArgumentException("不支持此凭据关联的数据类型。");
                        // The user branch updates only the row whose Account equals the new
                        // profile's account. If no row has that account, nothing changes, yet the
                        // method still commits and returns true. The authority branch accepts any
                        // key and stores the record under that key's lowercased name.
                        using(var command=new SQLiteCommand(sql,connection,transaction)){
                            command.Parameters.Add("@data",System.Data.DbType.Binary).Value=ProtectObject(data);
                            // Expiry text is produced only for a token or an authority; the user
                            // branch binds null because its statement has no @expiry.
                            command.Parameters.AddWithValue("@expiry",token!=null?token.ExpiresAt.ToString("yyyy-MM-dd HH:mm:ss"):authority!=null?authority.ExpireTime.ToString("yyyy-MM-dd HH:mm:ss"):null);
                            command.Parameters.AddWithValue("@now",DateTime.Now);
                            command.Parameters.AddWithValue("@product",key.ToString().ToLowerInvariant());
                            command.Parameters.AddWithValue("@account",user==null?null:user.Account);
                            command.ExecuteNonQuery();
                        }
                        transaction.Commit();
                    }
                }
                return true;
            }catch(Exception exception){error="凭据关联的数据未保存。";Miravik.Common.LogHelper.Warn("[SecureStorage] 凭据关联事务未提交："+exception.GetType().Name);return false;}
        }
        /// <summary>强制覆盖授权成功后，只在令牌快照仍匹配时失效。</summary>
        public static bool TryRemoveIdentity(Token expected,out string error){
            // A null expected token or a blank access token returns false with no error. Otherwise
            // everything is wiped and the validation time reset in one command, and only while the
            // full stored snapshot still matches.
            error=null;if(expected==null||string.IsNullOrWhiteSpace(expected.AccessToken))return false;
            try{
                EnsureInitialized();
                using(var c=new SQLiteConnection(GetConnectionString(dbPath,GetDatabasePassword()))){
                    c.Open();using(var t=c.BeginTransaction()){
                        if(!TokenSnapshotMatches(c,t,expected))return false;
                        using(var command=new SQLiteCommand("DELETE FROM tokens; DELETE FROM user_info; DELETE FROM authorities; UPDATE token_validation_config SET LastValidationTime=@minimum,UpdateTime=@now",c,t)){
                            command.Parameters.AddWithValue("@minimum",DateTime.MinValue);command.Parameters.AddWithValue("@now",DateTime.Now);command.ExecuteNonQuery();
                        }
                        t.Commit();
                    }
                }
                return true;
            }catch(Exception ex){error="失效身份未能安全清除。";Miravik.Common.LogHelper.Warn("[SecureStorage] 身份清除事务未提交："+ex.GetType().Name);return false;}
        }
        /// <summary>
        /// Public form without a lock owner, so the refresh-lock check is skipped.
        /// </summary>
        public static bool TrySaveNativeToken(Token token,Token expected,out string error){
            return TrySaveNativeToken(token,expected,null,out error);
        }
        /// <summary>
        /// Replaces the stored token only when the stored token matches expected on all nine fields
        /// compared in MembershipTokenSnapshotMatches, ExpiresAt included. When
        /// expectedRefreshLockOwner is given, locked_by must also equal it exactly; a null
        /// locked_by never matches a non-null owner. The UPDATE has no WHERE and leaves the lock
        /// columns as they are, unlike WriteSessionToken.
        /// </summary>
        internal static bool TrySaveNativeToken(Token token,Token expected,string expectedRefreshLockOwner,out string error){
            error=null;
            if(expected==null||!NativeSessionPolicy.HasValidCredential(token))return false;
            try{
                // MembershipTokenSnapshotMatches is false when no token is stored, so this method
                // can replace a token but never create the first one.
                EnsureInitialized();using(var c=new SQLiteConnection(GetConnectionString(dbPath,GetDatabasePassword()))){c.Open();using(var t=c.BeginTransaction()){if(!MembershipTokenSnapshotMatches(LoadSnapshotObject<Token>(c,t,"SELECT EncryptedData FROM tokens LIMIT 1",null),expected))return false;
                if(expectedRefreshLockOwner!=null){using(var check=new SQLiteCommand("SELECT locked_by FROM tokens LIMIT 1",c,t)){if(!string.Equals(check.ExecuteScalar() as string,expectedRefreshLockOwner,StringComparison.Ordinal))return false;}}
                using(var cmd=new SQLiteCommand("UPDATE tokens SET EncryptedData=@data,ExpiresAt=@expiry,UpdateTime=@now",c,t)){cmd.Parameters.Add("@data",System.Data.DbType.Binary).Value=ProtectObject(token);cmd.Parameters.AddWithValue("@expiry",token.ExpiresAt.ToString("yyyy-MM-dd HH:mm:ss"));cmd.Parameters.AddWithValue("@now",DateTime.Now);cmd.ExecuteNonQuery();}
                t.Commit();return true;}}
            }catch(Exception ex){error="原生身份未安全保存。";Miravik.Common.LogHelper.Warn("[SecureStorage] 原生身份更新事务未提交："+ex.GetType().Name);return false;}
        }
        /// <summary>
        /// Both null counts as a match and exactly one null as a mismatch. If either token is
        /// native according to NativeSessionPolicy, all nine fields must match; otherwise only
        /// access token, refresh token and issuer. Example: two non-native tokens that differ only
        /// in ExpiresAt match here, but two native ones do not.
        /// </summary>
        private static bool TokenSnapshotMatches(SQLiteConnection connection,SQLiteTransaction transaction,Token expected)
        {
            var current=LoadSnapshotObject<Token>(connection,transaction,"SELECT EncryptedData FROM tokens LIMIT 1",null);
            if(current==null||expected==null)return current==null&&expected==null;
            if(NativeSessionPolicy.IsNative(current)||NativeSessionPolicy.IsNative(expected))return MembershipTokenSnapshotMatches(current,expected);
            return string.Equals(current.AccessToken,expected.AccessToken,StringComparison.Ordinal)&&string.Equals(current.RefreshToken,expected.RefreshToken,StringComparison.Ordinal)&&string.Equals(current.OidcIssuer,expected.OidcIssuer,StringComparison.Ordinal);
        }
        /// <summary>
        /// Serializes with default Json.NET settings and encrypts for the current user; DPAPI
        /// output differs on every call, so ciphertexts cannot be compared to test equality.
        /// </summary>
        private static byte[] ProtectObject(object value){return ProtectedData.Protect(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value)),null,DataProtectionScope.CurrentUser);}
        /// <summary>
        /// Compares only the access token of the first token row. A value stored as text is not a
        /// byte[], so it is treated like a missing token. DPAPI and JSON errors propagate to the
        /// caller's catch.
        /// </summary>
        private static bool TokenMatches(SQLiteConnection connection,SQLiteTransaction transaction,string expected){
            using(var cmd=new SQLiteCommand("SELECT EncryptedData FROM tokens LIMIT 1",connection,transaction)){
                var encrypted=cmd.ExecuteScalar() as byte[];
                if(encrypted==null)return string.IsNullOrEmpty(expected);
                var bytes=ProtectedData.Unprotect(encrypted,null,DataProtectionScope.CurrentUser);
                var token=JsonConvert.DeserializeObject<Token>(Encoding.UTF8.GetString(bytes));
                return string.Equals(token?.AccessToken,expected,StringComparison.Ordinal);
            }
        }
        /// <summary>
        /// Uses the configured database and password; the overload below takes an explicit path so
        /// the backup step can check a given file.
        /// </summary>
        private static bool IsConfirmedCorruptDatabase(string reason){return IsConfirmedCorruptDatabase(dbPath,GetDatabasePassword(),reason);}
        /// <summary>
        /// Returns true only when integrity_check's first row holds a non-blank value other than
        /// "ok", or when opening or checking throws a SQLiteException whose result code is Corrupt
        /// or the second numeric code tested here. Any other exception, or an empty or blank
        /// result, returns false, so recovery is never started on an unconfirmed failure.
        /// </summary>
        private static bool IsConfirmedCorruptDatabase(string databasePath,string password,string reason){
            try{
                using(var c=new SQLiteConnection(GetConnectionString(databasePath,password))){
                    c.Open();using(var cmd=new SQLiteCommand("PRAGMA integrity_check",c)){using(var r=cmd.ExecuteReader()){if(!r.Read())return false;string v=r.IsDBNull(0)?null:r.GetString(0);
                    if(string.IsNullOrWhiteSpace(v))return false;
                    if(string.Equals(v,"ok",StringComparison.OrdinalIgnoreCase))return false;Miravik.Common.LogHelper.Error("[SecureStorage][SQLite] 完整性检查确认数据库损坏("+reason+")："+v);return true;}}}
            }catch(SQLiteException ex) when(ex.ResultCode==SQLiteErrorCode.Corrupt||(int)ex.ResultCode==267){Miravik.Common.LogHelper.Error(string.Format("[SecureStorage][SQLite] 完整性检查确认数据库损坏({0})：{1}",reason,ex.ResultCode));return true;}
            catch(Exception ex){Miravik.Common.LogHelper.Warn("[SecureStorage][SQLite] 完整性检查未能确认损坏("+reason+")："+ex.Message);return false;}
        }
        /// <summary>
        /// Runs under the init lock. Corruption is confirmed again inside the backup step before
        /// anything is moved, so a caller that saw corruption earlier cannot trigger a rebuild of a
        /// file that has since been replaced. After the move, the flag is reset so
        /// EnsureInitialized creates a fresh empty database. An exception from either the backup or
        /// the rebuild reaches the caller.
        /// </summary>
        private static void RecoverCorruptDatabaseIfNeeded(string reason){
            lock(_initLock){
                if(!BackupConfirmedCorruptDatabase(dbPath,GetDatabasePassword(),reason))return;
                try{
                    _initialized=false;EnsureInitialized();Miravik.Common.LogHelper.Info("[SecureStorage][SQLite] 存储库已重建完成");
                }catch(Exception ex){
                    Miravik.Common.LogHelper.Error("[SecureStorage][SQLite] 存储库自愈失败："+ex.Message);
                    throw;
                }
            }
        }
        /// <summary>
        /// Moves a confirmed-corrupt file aside. If a -wal, -shm or -journal sibling exists it
        /// throws instead, since renaming only the main file would separate it from its SQLite
        /// journal content. A missing file returns false.
        /// </summary>
        private static bool BackupConfirmedCorruptDatabase(string databasePath,string password,string reason){
            if(!IsConfirmedCorruptDatabase(databasePath,password,reason+"/before-backup"))return false;
            if(File.Exists(databasePath+"-wal")||File.Exists(databasePath+"-shm")||File.Exists(databasePath+"-journal")){
                throw new IOException("授权库存在活动的 SQLite 日志文件，暂不能自动重建。");
            }
            if(!File.Exists(databasePath))return false;
            // The suffix is a timestamp down to milliseconds plus the first eight hex digits of a
            // new GUID, so two backups in the same millisecond still get different names.
            string suffix=DateTime.Now.ToString("yyyyMMdd-HHmmss-fff")+"-"+Guid.NewGuid().ToString("N").Substring(0,8);
            string backupPath=databasePath+".corrupt-"+suffix;
            File.Move(databasePath,backupPath);
            Miravik.Common.LogHelper.Error("[SecureStorage][SQLite] 检测到存储库损坏("+reason+")，已备份至: "+backupPath);return true;
        }
        /// <summary>
        /// The password comes from application settings on every call; GetConnectionString omits
        /// the Password clause when this value is null or empty.
        /// </summary>
        public static string GetDatabasePassword(){return Miravik.License.Properties.Settings.Default.DatabasePassword;}
        /// <summary>
        /// Creates the directory if needed, then writes and deletes a probe file. Any failure is
        /// logged and rethrown as an InvalidOperationException wrapping the original. The parameter
        /// hides the static dbPath field.
        /// </summary>
        private static void CheckWritable(string dbPath)
        {
            string dir = Path.GetDirectoryName(dbPath);
            string testFile = Path.Combine(dir, ".__write_test");
            try
            {
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                File.WriteAllText(testFile, "test");
                File.Delete(testFile);
                // 写路径确认属于诊断信息，只应在显式测试模式中生成。
                if (Miravik.Common.AiDiagnostics.IsTestMode())
                {
                    Miravik.Common.LogHelper.Info("存储路径可写性自检成功：" + dir);
                }
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Error("存储路径可写性自检失败：" + dir + "，错误：" + ex.Message);
                throw new InvalidOperationException("Storage path is not writable: " + dir, ex);
            }
        }

        /// <summary>
        /// Double-checked initialization in this order: writability probe, directory, encrypted
        /// database, tables, refresh-lock table, then the flag, then migration. Because the flag is
        /// set before migration and the lock is re-entrant on the same thread, a call back into
        /// EnsureInitialized from migration returns at once. A migration failure is rethrown but
        /// leaves the flag set, so later calls do not retry initialization or migration.
        /// </summary>
        private static void EnsureInitialized()
        {
            if (_initialized) return;
            lock (_initLock)
            {
                if (_initialized) return;
                try
                {
                    // 首次进入 miravik 运行环境（如浏览器强制覆盖）时即创建数据库与表，确保登录缓存可立即落盘
                    CheckWritable(dbPath);
                    Directory.CreateDirectory(basePath);

                    string dbPassword = GetDatabasePassword();
                    // Tables are created only after the encrypted file exists, because they are
                    // created through a connection that uses the same password.
                    Miravik.SQLite.SqliteHelper.CreateEncryptedDatabaseIfNotExists(dbPath, dbPassword);

                    CreateTablesIfNotExists(dbPassword);

                    // 初始化 Token 刷新锁表
                    TokenRefreshLockManager.InitializeLockTable(dbPassword);

                    _initialized = true;
                    
                    // 检查是否需要数据迁移
                    if (DataMigration.NeedsMigration())
                    {
                        DataMigration.Migrate();
                    }
                }
                catch (Exception ex)
                {
                    Miravik.Common.LogHelper.Error("初始化SQLite数据库失败：" + ex.Message);
                    throw;
                }
            }
        }

        /// <summary>
        /// Discards both the result and the error text; failures appear only in the log written by
        /// TrySave.
        /// </summary>
        public static void Save<T>(StorageKey key, T data)
        {
            string error;
            TrySave(key, data, out error);
        }
        public static bool TrySave<T>(StorageKey key, T data, out string error)
        {
            return TrySave(key, data, out error, true);
        }
        /// <summary>
        /// Serializes with local time-zone handling and encrypts once, then dispatches by key:
        /// Token, User, or any other key as a product authority. Authority writes are read back and
        /// decrypted, and the plaintext is compared byte for byte with the original; DPAPI gives
        /// different ciphertext each call, so only plaintext can be compared. On failure with
        /// recovery allowed, a confirmed-corrupt database is rebuilt and the save retried once.
        /// </summary>
        private static bool TrySave<T>(StorageKey key, T data, out string error, bool allowCorruptRecovery)
        {
            error=null;
            try
            {
                EnsureInitialized();
                string dbPassword = GetDatabasePassword();
                string json = JsonConvert.SerializeObject(data, new JsonSerializerSettings { DateTimeZoneHandling = DateTimeZoneHandling.Local });
                byte[] bytes = Encoding.UTF8.GetBytes(json);
                byte[] encryptedData = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);

                switch (key)
                {
                    case StorageKey.Token:
                        var tokenData = data as Token;
                        // Data that is not a Token gives a null expiry. SaveToken then keeps the
                        // stored expiry on update, or stores DateTime.MinValue when it inserts.
                        DateTime? tokenExpiresAt = tokenData?.ExpiresAt;
                        SaveToken(encryptedData, dbPassword, tokenExpiresAt);
                        break;
                    case StorageKey.User:
                        SaveUserInfo(encryptedData, dbPassword);
                        break;
                    default:
                        var authority = data as MiravikAuthority;
                        if (authority != null)
                        {
                            AuthorityDiagnostics.LogBeforeStorageSave(key, authority);
                        }
                        SaveAuthority(key, encryptedData, dbPassword);
                        
                        // 写后校验：重新读取并解密，验证数据完整性
                        byte[] verifyData = LoadAuthority(key, dbPassword);
                        // LoadAuthority returns null both for a missing row and for non-SQLite
                        // errors it logs, so either case fails the verification here.
                        if (verifyData == null)
                        {
                            throw new InvalidDataException("权限写入后校验失败，请重新登录。");
                        }
                        
                        try
                        {
                            byte[] verifyBytes = System.Security.Cryptography.ProtectedData.Unprotect(verifyData, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                            if (!verifyBytes.SequenceEqual(bytes))
                            {
                                throw new InvalidDataException("权限写入后解密校验失败，请重新登录。");
                            }
                        }
                        catch (System.Security.Cryptography.CryptographicException ex)
                        {
                            throw new InvalidDataException("权限写入后无法解密，请重新登录。", ex);
                        }
                        break;
                }
                return true;
            }
            catch (Exception ex)
            {
                // The integrity check runs only after a failure and only on the first attempt.
                // Errors that are not confirmed corruption go straight to the plain error path.
                if (allowCorruptRecovery && IsConfirmedCorruptDatabase("Save-" + key.ToString()))
                {
                    try
                    {
                        RecoverCorruptDatabaseIfNeeded("Save-" + key.ToString());
                        // Recovery is disabled on the retry, so at most one rebuild and one extra
                        // attempt happen per call.
                        return TrySave(key, data, out error, false);
                    }
                    catch (Exception recoverEx)
                    {
                        error = recoverEx.Message;
                        Miravik.Common.LogHelper.Error(string.Format("保存 {0} 异常（自愈重试失败）：{1}", key, recoverEx.Message));
                        return false;
                    }
                }
                error = ex.Message;
                Miravik.Common.LogHelper.Error(string.Format("保存 {0} 异常：{1}", key, ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Returns default(T) both when nothing is stored and when reading fails, so callers cannot
        /// tell the two apart.
        /// </summary>
        public static T Load<T>(StorageKey key)
        {
            T value;
            string error;
            TryLoad(key, out value, out error);
            return value;
        }
        public static bool TryLoad<T>(StorageKey key, out T value, out string error)
        {
            return TryLoad(key, out value, out error, true);
        }
        /// <summary>
        /// Reads the encrypted bytes for the key, then decrypts and deserializes them. A missing
        /// row or empty blob returns true with default(T). Authority diagnostics run only for
        /// product keys whose value is a MiravikAuthority. The corruption-recovery path matches
        /// TrySave's, with one retry at most.
        /// </summary>
        private static bool TryLoad<T>(StorageKey key, out T value, out string error, bool allowCorruptRecovery)
        {
            value=default(T);error=null;
            try
            {
                EnsureInitialized();
                string dbPassword = GetDatabasePassword();

                byte[] encryptedData = null;
                switch (key)
                {
                    case StorageKey.Token:
                        encryptedData = LoadToken(dbPassword);
                        break;
                    case StorageKey.User:
                        encryptedData = LoadUserInfo(dbPassword);
                        break;
                    default:
                        encryptedData = LoadAuthority(key, dbPassword);
                        break;
                }

                if (encryptedData == null || encryptedData.Length == 0)
                    return true;

                // DPAPI and JSON errors land in the catch below, where they trigger the integrity
                // check before being reported.
                var bytes = ProtectedData.Unprotect(encryptedData, null, DataProtectionScope.CurrentUser);
                var json = Encoding.UTF8.GetString(bytes);
                value = JsonConvert.DeserializeObject<T>(json);
                MiravikAuthority authorityValue;
                if (key != StorageKey.Token && key != StorageKey.User)
                {
                    authorityValue = value as MiravikAuthority;
                    if (authorityValue != null)
                    {
                        AuthorityDiagnostics.LogAfterStorageLoad(key, authorityValue);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                if (allowCorruptRecovery && IsConfirmedCorruptDatabase("Load-" + key.ToString()))
                {
                    try
                    {
                        RecoverCorruptDatabaseIfNeeded("Load-" + key.ToString());
                        return TryLoad(key, out value, out error, false);
                    }
                    catch (Exception recoverEx)
                    {
                        error = recoverEx.Message;
                        Miravik.Common.LogHelper.Error(string.Format("读取 {0} 异常（自愈重试失败）：{1}", key, recoverEx.Message));
                        return false;
                    }
                }
                error = ex.Message;
                Miravik.Common.LogHelper.Error(string.Format("读取 {0} 异常：{1}", key, ex.Message));
                return false;
            }
        }

        /// <summary>
        /// EnsureInitialized runs outside the try, so initialization failures reach the caller,
        /// while errors during the delete itself are only logged.
        /// </summary>
        public static void Delete(StorageKey key)
        {
            EnsureInitialized();
            try
            {
                string dbPassword = GetDatabasePassword();

                switch (key)
                {
                    case StorageKey.Token:
                        DeleteToken(dbPassword);
                        break;
                    case StorageKey.User:
                        DeleteUserInfo(dbPassword);
                        break;
                    default:
                        DeleteAuthority(key, dbPassword);
                        break;
                }
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Error(string.Format("删除 {0} 异常：{1}", key, ex.Message));
            }
        }

        /// <summary>
        /// Writes the token on its own connection with no transaction: a row count decides between
        /// INSERT and an UPDATE of the lowest-Id row. With no expiry given, an insert stores
        /// DateTime.MinValue in the same text pattern, while an update leaves ExpiresAt unchanged.
        /// Both UPDATE forms clear the refresh-lock columns. Errors are logged and rethrown so
        /// TrySave can run its corruption check.
        /// </summary>
        private static void SaveToken(byte[] encryptedData, string password, DateTime? expiresAt = null)
        {
            try
            {
                using (var conn = new SQLiteConnection(GetConnectionString(dbPath, password)))
                {
                    conn.Open();
                    using (var check = new SQLiteCommand("SELECT COUNT(*) FROM tokens", conn))
                    {
                        int tokenExists = Convert.ToInt32(check.ExecuteScalar());

                        DateTime expTime = expiresAt.HasValue ? expiresAt.Value : DateTime.MinValue;
                        string expTimeStr = expTime.ToString("yyyy-MM-dd HH:mm:ss");

                        if (tokenExists == 0)
                        {
                            using (var insert = new SQLiteCommand(
                                @"INSERT INTO tokens (EncryptedData, ExpiresAt, CreateTime, UpdateTime)
VALUES (@EncryptedData, @ExpiresAt, @CreateTime, @UpdateTime)", conn))
                            {
                                var p = new SQLiteParameter("@EncryptedData", System.Data.DbType.Binary) { Value = encryptedData };
                                insert.Parameters.Add(p);
                                insert.Parameters.AddWithValue("@ExpiresAt", expTimeStr);
                                insert.Parameters.AddWithValue("@CreateTime", DateTime.Now);
                                insert.Parameters.AddWithValue("@UpdateTime", DateTime.Now);
                                insert.ExecuteNonQuery();
                            }
                        }
                        else
                        {
                            string updateSql = expiresAt.HasValue
                                ? @"UPDATE tokens 
SET EncryptedData = @EncryptedData,
    ExpiresAt = @ExpiresAt,
    UpdateTime = @UpdateTime,
    locked_by = NULL,
    lock_time = NULL
WHERE Id = (SELECT MIN(Id) FROM tokens)"
                                : @"UPDATE tokens 
SET EncryptedData = @EncryptedData,
    UpdateTime = @UpdateTime,
    locked_by = NULL,
    lock_time = NULL
WHERE Id = (SELECT MIN(Id) FROM tokens)";
                            using (var update = new SQLiteCommand(updateSql, conn))
                            {
                                var p = new SQLiteParameter("@EncryptedData", System.Data.DbType.Binary) { Value = encryptedData };
                                update.Parameters.Add(p);
                                if (expiresAt.HasValue) update.Parameters.AddWithValue("@ExpiresAt", expTimeStr);
                                update.Parameters.AddWithValue("@UpdateTime", DateTime.Now);
                                update.ExecuteNonQuery();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Error("SaveToken异常: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Version=3 selects the SQLite 3 file format; the Password clause is added only for a
        /// non-empty password.
        /// </summary>
        private static string GetConnectionString(string databasePath, string password)
        {
            if (string.IsNullOrEmpty(password))
            {
                return string.Format("Data Source={0};Version=3;", databasePath);
            }
            else
            {
                return string.Format("Data Source={0};Password={1};Version=3;", databasePath, password);
            }
        }

        /// <summary>
        /// For each of the four tables, it looks in sqlite_master before running CREATE. An
        /// existing tokens table gains locked_by and lock_time if they are missing, so databases
        /// created before those columns existed keep working. The default validation row is added
        /// last.
        /// </summary>
        private static void CreateTablesIfNotExists(string password)
        {
            using (var conn = new SQLiteConnection(GetConnectionString(dbPath, password)))
            {
                conn.Open();

                // 创建tokens表
                string tokenSql = @"
                    CREATE TABLE IF NOT EXISTS tokens (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        EncryptedData BLOB NOT NULL,
                        ExpiresAt TEXT NOT NULL,
                        CreateTime TEXT NOT NULL,
                        UpdateTime TEXT NOT NULL,
                        locked_by TEXT,
                        lock_time TEXT
                    )";

                using (var cmd = new SQLiteCommand(tokenSql, conn))
                {
                    // 检查表是否已存在
                    bool tableExists = false;
                    using (var checkCmd = new SQLiteCommand("SELECT name FROM sqlite_master WHERE type='table' AND name='tokens'", conn))
                    {
                        tableExists = checkCmd.ExecuteScalar() != null;
                    }

                    if (!tableExists)
                    {
                        if (cmd.ExecuteNonQuery() > 0)
                        {
                            Miravik.Common.LogHelper.Info("tokens表创建成功（EncryptedData为BLOB类型，包含锁字段）");
                        }
                    }
                    else
                    {
                        // 检查并添加locked_by列
                        bool hasLockedBy = false;
                        bool hasLockTime = false;

                        using (var checkCmd = new SQLiteCommand("PRAGMA table_info(tokens)", conn))
                        {
                            using (var reader = checkCmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    string colName = reader.GetString(1);
                                    if (colName == "locked_by") hasLockedBy = true;
                                    if (colName == "lock_time") hasLockTime = true;
                                }
                            }
                        }

                        if (!hasLockedBy)
                        {
                            using (var alterCmd = new SQLiteCommand("ALTER TABLE tokens ADD COLUMN locked_by TEXT", conn))
                            {
                                alterCmd.ExecuteNonQuery();
                                Miravik.Common.LogHelper.Info("tokens表添加locked_by字段成功");
                            }
                        }

                        if (!hasLockTime)
                        {
                            using (var alterCmd = new SQLiteCommand("ALTER TABLE tokens ADD COLUMN lock_time TEXT", conn))
                            {
                                alterCmd.ExecuteNonQuery();
                                Miravik.Common.LogHelper.Info("tokens表添加lock_time字段成功");
                            }
                        }
                    }
                }

                // 创建user_info表
                string userSql = @"
                    CREATE TABLE IF NOT EXISTS user_info (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        Account TEXT NOT NULL,
                        EncryptedData BLOB NOT NULL,
                        CreateTime TEXT NOT NULL,
                        UpdateTime TEXT NOT NULL
                    )";

                using (var cmd = new SQLiteCommand(userSql, conn))
                {
                    bool userTableExists = false;
                    using (var checkCmd = new SQLiteCommand("SELECT name FROM sqlite_master WHERE type='table' AND name='user_info'", conn))
                    {
                        userTableExists = checkCmd.ExecuteScalar() != null;
                    }

                    if (!userTableExists && cmd.ExecuteNonQuery() > 0)
                    {
                        Miravik.Common.LogHelper.Info("user_info表创建成功（EncryptedData为BLOB类型）");
                    }
                }

                // 创建authorities表
                string authoritySql = @"
                    CREATE TABLE IF NOT EXISTS authorities (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        ProductCode TEXT NOT NULL,
                        EncryptedData BLOB NOT NULL,
                        ExpireTime TEXT NOT NULL,
                        CreateTime TEXT NOT NULL,
                        UpdateTime TEXT NOT NULL
                    )";

                using (var cmd = new SQLiteCommand(authoritySql, conn))
                {
                    bool authTableExists = false;
                    using (var checkCmd = new SQLiteCommand("SELECT name FROM sqlite_master WHERE type='table' AND name='authorities'", conn))
                    {
                        authTableExists = checkCmd.ExecuteScalar() != null;
                    }

                    if (!authTableExists && cmd.ExecuteNonQuery() > 0)
                    {
                        Miravik.Common.LogHelper.Info("authorities表创建成功（EncryptedData为BLOB类型）");
                    }
                }

                // 创建token_validation_config表
                string validationConfigSql = @"
                    CREATE TABLE IF NOT EXISTS token_validation_config (
                        Id INTEGER PRIMARY KEY CHECK (Id = 1),
                        LastValidationTime TEXT NOT NULL,
                        UpdateTime TEXT NOT NULL
                    )";

                // CHECK (Id = 1) allows a single row; the UPDATE statements on this table
                // elsewhere have no WHERE clause and so touch exactly that row.
                using (var cmd = new SQLiteCommand(validationConfigSql, conn))
                {
                    bool configTableExists = false;
                    using (var checkCmd = new SQLiteCommand("SELECT name FROM sqlite_master WHERE type='table' AND name='token_validation_config'", conn))
                    {
                        configTableExists = checkCmd.ExecuteScalar() != null;
                    }

                    if (!configTableExists && cmd.ExecuteNonQuery() > 0)
                    {
                        Miravik.Common.LogHelper.Info("token_validation_config表创建成功");
                    }
                }

                // 插入默认验证配置（如果表为空）
                string insertDefaultConfigSql = @"
                    INSERT OR IGNORE INTO token_validation_config (Id, LastValidationTime, UpdateTime)
                    VALUES (1, '1970-01-01 00:00:00', datetime('now'))";

                // When row 1 already exists, the primary-key conflict is ignored, so a stored
                // LastValidationTime survives re-initialization. SQLite's datetime('now') yields
                // UTC text, whereas the C# writers use DateTime.Now.
                using (var cmd = new SQLiteCommand(insertDefaultConfigSql, conn))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns the lowest-Id token blob. A string value is decoded as Base64, or, if that
        /// fails, its raw UTF-8 bytes are returned and TryLoad passes them to DPAPI as they are.
        /// Other value types return null. SQLiteException is rethrown so the caller can check for
        /// corruption; other errors are logged and return null.
        /// </summary>
        private static byte[] LoadToken(string password)
        {
            try
            {
                using (var conn = new SQLiteConnection(GetConnectionString(dbPath, password)))
                {
                    conn.Open();
                    // SELECT BLOB 时使用 byte[] 接收，Base64 字符串仅用于兼容旧数据。
                    using (var cmd = new SQLiteCommand("SELECT EncryptedData FROM tokens ORDER BY Id LIMIT 1", conn))
                    {
                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read() && !reader.IsDBNull(0))
                            {
                                var value = reader[0];
                                byte[] encryptedData = null;
                                if (value is byte[])
                                {
                                    encryptedData = (byte[])value;
                                }
                                else if (value is string)
                                {
                                    string base64String = (string)value;
                                    try
                                    {
                                        encryptedData = System.Convert.FromBase64String(base64String);
                                    }
                                    catch
                                    {
                                        encryptedData = System.Text.Encoding.UTF8.GetBytes(base64String);
                                    }
                                }
                                return encryptedData;
                            }
                        }
                    }
                }
                return null;
            }
            catch (SQLiteException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Error("LoadToken异常: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Removes every token row, which also drops any refresh-lock state held in its columns.
        /// </summary>
        private static void DeleteToken(string password)
        {
            Miravik.SQLite.SqliteHelper.ExecuteNonQuery(dbPath, "DELETE FROM tokens", password);
        }

        /// <summary>
        /// Decrypts the data it was just given to read Account, or UserName, falling back to
        /// "default". It then updates that account's row or inserts a new one, so rows accumulate
        /// per account; LoadUserInfo later returns the most recently updated row. Errors are logged
        /// and rethrown.
        /// </summary>
        private static void SaveUserInfo(byte[] encryptedData, string password)
        {
            try
            {
                // ✅ 从解密后的数据中提取Account字段
                string account = "default";
                try
                {
                    // 先解密再反序列化（SaveUserInfo接收的是已加密数据）
                    byte[] decryptedBytes = System.Security.Cryptography.ProtectedData.Unprotect(encryptedData, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                    dynamic dataObj = JsonConvert.DeserializeObject(System.Text.Encoding.UTF8.GetString(decryptedBytes));
                    account = dataObj?.Account ?? dataObj?.UserName ?? "default";
                }
                catch (Exception ex)
                {
                    Miravik.Common.LogHelper.Warn("SaveUserInfo: 解析账号失败, 使用默认值, 异常=" + ex.Message);
                }

                using (var conn = new SQLiteConnection(GetConnectionString(dbPath, password)))
                {
                    conn.Open();

                    // 检查是否已存在user_info
                    string checkSql = "SELECT Id FROM user_info WHERE Account = @Account LIMIT 1";
                    int? existingId = null;

                    using (var check = new SQLiteCommand(checkSql, conn))
                    {
                        check.Parameters.AddWithValue("@Account", account);
                        using (var reader = check.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                existingId = reader.GetInt32(0);
                            }
                        }
                    }

                    if (existingId == null)
                    {
                        // INSERT
                        using (var insert = new SQLiteCommand(
                            @"INSERT INTO user_info (Account, EncryptedData, CreateTime, UpdateTime)
VALUES (@Account, @EncryptedData, @CreateTime, @UpdateTime)", conn))
                        {
                            insert.Parameters.AddWithValue("@Account", account);
                            var p = new SQLiteParameter("@EncryptedData", System.Data.DbType.Binary) { Value = encryptedData };
                            insert.Parameters.Add(p);
                            insert.Parameters.AddWithValue("@CreateTime", DateTime.Now);
                            insert.Parameters.AddWithValue("@UpdateTime", DateTime.Now);
                            insert.ExecuteNonQuery();
                        }
                    }
                    else
                    {
                        // UPDATE
                        using (var update = new SQLiteCommand(
                            @"UPDATE user_info 
SET EncryptedData = @EncryptedData, UpdateTime = @UpdateTime
WHERE Id = @Id", conn))
                        {
                            var p = new SQLiteParameter("@EncryptedData", System.Data.DbType.Binary) { Value = encryptedData };
                            update.Parameters.Add(p);
                            update.Parameters.AddWithValue("@UpdateTime", DateTime.Now);
                            update.Parameters.AddWithValue("@Id", existingId.Value);
                            update.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Error("SaveUserInfo异常: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Picks the row with the latest UpdateTime, without the Id tie-breaker that ReadSession
        /// uses. The Account column is selected but never read. Conversion and error handling match
        /// LoadToken.
        /// </summary>
        private static byte[] LoadUserInfo(string password)
        {
            try
            {
                using (var conn = new SQLiteConnection(GetConnectionString(dbPath, password)))
                {
                    conn.Open();
                    // SELECT BLOB 时使用 byte[] 接收，Base64 字符串仅用于兼容旧数据。
                    using (var cmd = new SQLiteCommand("SELECT EncryptedData, Account FROM user_info ORDER BY UpdateTime DESC LIMIT 1", conn))
                    {
                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read() && !reader.IsDBNull(0))
                            {
                                var value = reader[0]; // 只获取加密数据
                                byte[] encryptedData = null;
                                if (value is byte[])
                                {
                                    encryptedData = (byte[])value;
                                }
                                else if (value is string)
                                {
                                    string base64String = (string)value;
                                    try
                                    {
                                        encryptedData = System.Convert.FromBase64String(base64String);
                                    }
                                    catch
                                    {
                                        encryptedData = System.Text.Encoding.UTF8.GetBytes(base64String);
                                    }
                                }
                                return encryptedData;
                            }
                        }
                    }
                }
                return null;
            }
            catch (SQLiteException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Error("LoadUserInfo异常: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Removes every user row, whatever its account.
        /// </summary>
        private static void DeleteUserInfo(string password)
        {
            Miravik.SQLite.SqliteHelper.ExecuteNonQuery(dbPath, "DELETE FROM user_info", password);
        }

        /// <summary>
        /// String form: checks only the user id, access token and change-signal version, with no
        /// snapshot comparison.
        /// </summary>
        internal static bool TrySaveMembershipAuthority(StorageKey product, int userId, string expectedToken, MiravikAuthority authority, Token refreshedToken, MembershipChangeSignal signal, long expectedVersion)
        {
            return TrySaveMembershipAuthorityCore(product, userId, expectedToken, null, authority, refreshedToken, signal, expectedVersion);
        }
        /// <summary>
        /// Token form: a null expected token returns false; otherwise the snapshot checks in the
        /// core also run.
        /// </summary>
        internal static bool TrySaveMembershipAuthority(StorageKey product, int userId, Token expectedToken, MiravikAuthority authority, Token refreshedToken, MembershipChangeSignal signal, long expectedVersion)
        {
            if (expectedToken == null) return false;
            return TrySaveMembershipAuthorityCore(product, userId, expectedToken.AccessToken, expectedToken, authority, refreshedToken, signal, expectedVersion);
        }
        /// <summary>
        /// Saves a product authority and, optionally, a refreshed token in one serializable
        /// transaction, with no try block, so exceptions reach the caller.
        /// MembershipRefreshCoordinator.MatchesSession must accept the stored user id, stored
        /// access token and current signal version. With a snapshot, the stored token must match it
        /// fully, pass HasValidIdentity, have a subject equal to the user id in invariant digits
        /// when native, and accept the refreshed token. Example: userId 42 requires OidcSubject
        /// "42".
        /// </summary>
        private static bool TrySaveMembershipAuthorityCore(StorageKey product, int userId, string expectedToken, Token expectedSnapshot, MiravikAuthority authority, Token refreshedToken, MembershipChangeSignal signal, long expectedVersion)
        {
            if (userId <= 0 || string.IsNullOrEmpty(expectedToken) || authority == null || signal == null) return false;
            EnsureInitialized();
            using (var connection = new SQLiteConnection(GetConnectionString(dbPath, GetDatabasePassword())))
            {
                connection.Open();
                using (var transaction = connection.BeginTransaction(System.Data.IsolationLevel.Serializable))
                {
                    var session = ReadSession(connection, transaction, product, false);
                    var user = session.User;
                    var token = session.Token;
                    if (!MembershipRefreshCoordinator.MatchesSession(userId, expectedToken, user?.Id ?? 0, token?.AccessToken, expectedVersion, signal.ReadVersion())) return false;
                    if (expectedSnapshot != null)
                    {
                        if (!MembershipTokenSnapshotMatches(token, expectedSnapshot) || !NativeSessionPolicy.HasValidIdentity(token)) return false;
                        if (NativeSessionPolicy.IsNative(token) && !string.Equals(token.OidcSubject, userId.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal)) return false;
                        if (refreshedToken != null && !IsMembershipRefreshCompatible(token, refreshedToken)) return false;
                    }
                    // The authority is written before the token, but in the same transaction, so
                    // the order has no visible effect outside it.
                    WriteSessionAuthority(connection, transaction, product, authority);
                    if (refreshedToken != null)
                    {
                        // The user row is rewritten with the refreshed token so its embedded copy
                        // agrees with the token row.
                        WriteSessionUser(connection, transaction, user, refreshedToken);
                        if (expectedSnapshot != null && NativeSessionPolicy.IsNative(token))
                        {
                            // For a native stored token on the snapshot path, every token row is
                            // updated and the lock columns are left untouched. Otherwise
                            // WriteSessionToken updates the lowest-Id row and clears the locks.
                            using (var cmd = new SQLiteCommand("UPDATE tokens SET EncryptedData=@data,ExpiresAt=@expiry,UpdateTime=@now", connection, transaction))
                            {
                                cmd.Parameters.Add("@data", System.Data.DbType.Binary).Value = ProtectObject(refreshedToken);
                                cmd.Parameters.AddWithValue("@expiry", refreshedToken.ExpiresAt.ToString("yyyy-MM-dd HH:mm:ss"));
                                cmd.Parameters.AddWithValue("@now", DateTime.Now); cmd.ExecuteNonQuery();
                            }
                        }
                        else WriteSessionToken(connection, transaction, refreshedToken);
                    }
                    transaction.Commit(); return true;
                }
            }
        }

        /// <summary>
        /// False when either token is null. Strings compare ordinally, and all nine fields must be
        /// equal, ExpiresAt included, so a token refreshed by another process no longer matches an
        /// older snapshot.
        /// </summary>
        private static bool MembershipTokenSnapshotMatches(Token current, Token expected)
        {
            return current != null && expected != null && string.Equals(current.AccessToken, expected.AccessToken, StringComparison.Ordinal)
                && string.Equals(current.RefreshToken, expected.RefreshToken, StringComparison.Ordinal)
                && string.Equals(current.AuthenticationProtocol, expected.AuthenticationProtocol, StringComparison.Ordinal)
                && string.Equals(current.OidcIssuer, expected.OidcIssuer, StringComparison.Ordinal)
                && string.Equals(current.OidcSubject, expected.OidcSubject, StringComparison.Ordinal)
                && current.RememberSession == expected.RememberSession
                && current.SessionExpiresUtc == expected.SessionExpiresUtc
                && string.Equals(current.SessionPolicy, expected.SessionPolicy, StringComparison.Ordinal)
                && current.ExpiresAt == expected.ExpiresAt;
        }

        /// <summary>
        /// The next token must pass HasValidCredential and be native exactly when the previous one
        /// was. A non-native pair needs nothing more. A native pair must keep issuer, subject and
        /// remember flag, pass AllowsExpiryChange, and expire no later than SessionExpiresUtc.
        /// ExpiresAt with Kind Utc is compared as it is; Local or Unspecified is taken at the
        /// machine's local offset.
        /// </summary>
        private static bool IsMembershipRefreshCompatible(Token previous, Token next)
        {
            if (!NativeSessionPolicy.HasValidCredential(next)
                || NativeSessionPolicy.IsNative(previous) != NativeSessionPolicy.IsNative(next)) return false;
            if (!NativeSessionPolicy.IsNative(previous)) return true;
            return string.Equals(previous.OidcIssuer, next.OidcIssuer, StringComparison.Ordinal)
                && string.Equals(previous.OidcSubject, next.OidcSubject, StringComparison.Ordinal)
                && previous.RememberSession == next.RememberSession
                && NativeSessionPolicy.AllowsExpiryChange(previous, next)
                && new DateTimeOffset(next.ExpiresAt) <= next.SessionExpiresUtc;
        }

        /// <summary>
        /// Local time-zone handling makes DateTime values serialize with the machine's offset
        /// before DPAPI encryption; the session writers use this, while the identity writers use
        /// ProtectObject.
        /// </summary>
        private static byte[] EncryptMembershipValue(object value)
        {
            string json = JsonConvert.SerializeObject(value, new JsonSerializerSettings { DateTimeZoneHandling = DateTimeZoneHandling.Local });
            return ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
        }
        /// <summary>
        /// Runs a query without parameters and decodes its first scalar, falling back to Base64
        /// text through DecodeSnapshotObject.
        /// </summary>
        private static T ReadMembershipSessionValue<T>(SQLiteConnection connection, SQLiteTransaction transaction, string sql)
        {
            using (var command = new SQLiteCommand(sql, connection, transaction)) return DecodeSnapshotObject<T>(command.ExecuteScalar());
        }

        /// <summary>
        /// Upserts a product authority on its own connection. The expiry defaults to one year from
        /// now and is replaced by ExpireTime from the decrypted JSON when that field is present. A
        /// decryption, parse or conversion failure is logged and keeps the default. The first row
        /// with the product code is updated; otherwise a new row is inserted. Errors are logged and
        /// rethrown.
        /// </summary>
        private static void SaveAuthority(StorageKey key, byte[] encryptedData, string password)
        {
            try
            {
                string productCode = key.ToString().ToLower();
                DateTime expireTime = DateTime.Now.AddYears(1);
                try
                {
                    var decryptedBytes = System.Security.Cryptography.ProtectedData.Unprotect(encryptedData, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                    dynamic authData = JsonConvert.DeserializeObject(System.Text.Encoding.UTF8.GetString(decryptedBytes));
                    if (authData?.ExpireTime != null)
                        expireTime = authData.ExpireTime;
                }
                catch (Exception ex)
                {
                    Miravik.Common.LogHelper.Warn("SaveAuthority: 解析过期时间失败, 使用默认值, 异常=" + ex.Message);
                }

                using (var conn = new SQLiteConnection(GetConnectionString(dbPath, password)))
                {
                    conn.Open();
                    string checkSql = "SELECT Id FROM authorities WHERE ProductCode = @ProductCode LIMIT 1";
                    int? existingId = null;

                    using (var check = new SQLiteCommand(checkSql, conn))
                    {
                        check.Parameters.AddWithValue("@ProductCode", productCode);
                        using (var reader = check.ExecuteReader())
                        {
                            if (reader.Read())
                                existingId = reader.GetInt32(0);
                        }
                    }

                    if (existingId == null)
                    {
                        using (var insert = new SQLiteCommand(
                            @"INSERT INTO authorities (ProductCode, EncryptedData, ExpireTime, CreateTime, UpdateTime)
VALUES (@ProductCode, @EncryptedData, @ExpireTime, @CreateTime, @UpdateTime)", conn))
                        {
                            var p = new SQLiteParameter("@EncryptedData", System.Data.DbType.Binary) { Value = encryptedData };
                            insert.Parameters.Add(p);
                            insert.Parameters.AddWithValue("@ProductCode", productCode);
                            insert.Parameters.AddWithValue("@ExpireTime", expireTime);
                            insert.Parameters.AddWithValue("@CreateTime", DateTime.Now);
                            insert.Parameters.AddWithValue("@UpdateTime", DateTime.Now);
                            insert.ExecuteNonQuery();
                        }
                    }
                    else
                    {
                        using (var update = new SQLiteCommand(
                            @"UPDATE authorities 
SET EncryptedData = @EncryptedData, ExpireTime = @ExpireTime, UpdateTime = @UpdateTime
WHERE Id = @Id", conn))
                        {
                            var p = new SQLiteParameter("@EncryptedData", System.Data.DbType.Binary) { Value = encryptedData };
                            update.Parameters.Add(p);
                            update.Parameters.AddWithValue("@Id", existingId.Value);
                            update.Parameters.AddWithValue("@ExpireTime", expireTime);
                            update.Parameters.AddWithValue("@UpdateTime", DateTime.Now);
                            update.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Error("SaveAuthority异常: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns the UpdateTime of the first row for the product, parsed with DateTime.TryParse.
        /// Null means no row, an unparseable value or any exception, which is logged as a warning.
        /// The password is read straight from settings, the same source as GetDatabasePassword.
        /// </summary>
        internal static DateTime? GetAuthorityUpdateTime(StorageKey key)
        {
            try
            {
                string productCode = key.ToString().ToLower();
                string password = Miravik.License.Properties.Settings.Default.DatabasePassword;

                using (var conn = new SQLiteConnection(GetConnectionString(dbPath, password)))
                {
                    conn.Open();
                    string sql = "SELECT UpdateTime FROM authorities WHERE ProductCode = @ProductCode LIMIT 1";
                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@ProductCode", productCode);
                        var result = cmd.ExecuteScalar();
                        if (result != null && result != DBNull.Value)
                        {
                            DateTime parsed;
                            if (DateTime.TryParse(result.ToString(), out parsed))
                            {
                                return parsed;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Warn("[SecureStorage] GetAuthorityUpdateTime 读取失败: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Reads the first authority row for the product, without ordering, and converts the value
        /// like LoadToken does. SQLiteException is rethrown so TrySave and TryLoad can run their
        /// corruption check.
        /// </summary>
        private static byte[] LoadAuthority(StorageKey key, string password)
        {
            try
            {
                string productCode = key.ToString().ToLower();
                using (var conn = new SQLiteConnection(GetConnectionString(dbPath, password)))
                {
                    conn.Open();
                    string sql = "SELECT EncryptedData FROM authorities WHERE ProductCode = @ProductCode LIMIT 1";
                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@ProductCode", productCode);
                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read() && !reader.IsDBNull(0))
                            {
                                var value = reader[0];
                                byte[] encryptedData = null;
                                if (value is byte[])
                                {
                                    encryptedData = (byte[])value;
                                }
                                else if (value is string)
                                {
                                    string base64String = (string)value;
                                    try
                                    {
                                        encryptedData = System.Convert.FromBase64String(base64String);
                                    }
                                    catch
                                    {
                                        encryptedData = System.Text.Encoding.UTF8.GetBytes(base64String);
                                    }
                                }
                                return encryptedData;
                            }
                        }
                    }
                }
                return null;
            }
            catch (SQLiteException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Error("LoadAuthority异常: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Deletes every row for the product, with the code bound as a parameter through the shared
        /// SqliteHelper.
        /// </summary>
        private static void DeleteAuthority(StorageKey key, string password)
        {
            string productCode = key.ToString().ToLower();
            Miravik.SQLite.SqliteHelper.ExecuteNonQuery(
                dbPath,
                "DELETE FROM authorities WHERE ProductCode = @ProductCode",
                password,
                new SQLiteParameter("@ProductCode", productCode));
        }

        /// <summary>
        /// Only checks that the file exists; it neither initializes the database nor opens it, so a
        /// corrupt or empty file still counts.
        /// </summary>
        public static bool DatabaseExists()
        {
            return File.Exists(dbPath);
        }
    }
}
