/*
 * Wraps the account endpoints of a remote service in static calls, most of them blocking: sign-in,
 * registration, SMS verification codes, password reset, invitation-code checks, event state,
 * free-use counters and OCR quota. Public methods check their inputs and hand off to private
 * workers, which build form-encoded bodies, post them through CloundUrlMethod and read a JSON
 * Result whose status field decides the outcome. Sign-in is the only path that touches stored
 * state: on success it saves the user and token through SecureStorage, and when the service is
 * unreachable or gives no answer it checks the credentials against the cached UserInfo under
 * StorageKey.User. Login counts status 0 as success, while the other endpoints here expect status
 * 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Duende.IdentityModel.OidcClient;
using System.Net.Http;
using System.Security.Cryptography;
using System.Management;
using Duende.IdentityModel.OidcClient.Results;
using Duende.IdentityModel.Client;
using Miravik.SQLite;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using Miravik.Model;
using Miravik.Common;
using System.Data;
using Microsoft.Extensions.Logging;
using System.IO.Compression;

namespace Miravik.License
{
    public static class Users
    {
        /// <summary>
        ///用户登陆
        /// </summary>
        /// <param name="strUserID"></param>
        /// <param name="strPassWord"></param>
        /// <param name="strError"></param>
        public static bool Login(string strUserID, string strPassWord, string Wx_openid, string Wx_headimgurl, string Wx_sex, string Wx_nickname, int isautoLogin, int isRememberPwd,string Version,
           out string strError, bool bShowMessageBox = false, StorageKey? productKeyOverride = null)
        {
            bool bResult = false;
            strError = string.Empty;
            // When BrowserIdentityPolicy reports a unified account center, password sign-in is
            // refused outright, before any network call or cache lookup.
            if (Common.BrowserIdentityPolicy.IsAccountCenterConfigured)
            {
                strError = "请通过统一登录中心登录；当前客户端已停用旧密码登录。";
                return false;
            }

            // A blank account or password never reaches UserLogin, so no request is sent and the
            // method returns false with an empty strError.
            if (!string.IsNullOrWhiteSpace(strUserID) &&
                !string.IsNullOrWhiteSpace(strPassWord))
            {
                // UserLogin returns a status string, and only "0" means signed in. That covers a
                // server status of 0 and an accepted offline cache match; "1", "5" and other
                // server codes all give false here.
                if (UserLogin(strUserID, strPassWord, Wx_openid, Wx_headimgurl, Wx_sex, Wx_nickname, isautoLogin, isRememberPwd, Version, out strError, bShowMessageBox, productKeyOverride) == "0")
                {
                    bResult = true;
                }
            }
            return bResult;
        }

        /// <summary>
        /// 用户注册
        /// </summary>
        /// <param name="LoginName"></param>
        /// <param name="Password"></param>
        /// <param name="FullName"></param>
        /// <param name="strPhoneNo"></param>
        /// <param name="strPhoneCode"></param>
        /// <param name="strEmail"></param>
        /// <param name="strError"></param>
        public static bool Register(string LoginName, string Password, string Wx_openid, string Wx_headimgurl, string Wx_sex, string Wx_nickname, string FullName, string strPhoneNo, string strPhoneCode, string strEmail,
            out string strError, bool bShowMessageBox = false, string invitedCode = "")
        {
            bool bResult = false;
            strError = string.Empty;
            // Only the login name and password are checked here; the phone, code, email and
            // invitation fields go to the server as they are, and the server decides whether they
            // are valid.
            if (!string.IsNullOrWhiteSpace(LoginName) &&
                !string.IsNullOrWhiteSpace(Password))
            {
                bResult = UserRegister(LoginName, Password, Wx_openid, Wx_headimgurl, Wx_sex, Wx_nickname, FullName, strPhoneNo, strPhoneCode, strEmail, out strError, bShowMessageBox, invitedCode);
            }
            return bResult;
        }

        /// <summary>
        /// 发送验证码
        /// </summary>
        /// <param name="strPhoneNo"></param>
        /// <param name="strError"></param>
        /// <returns></returns>
        public static bool SendPhoneVerificCode(string strPhoneNo, MobileSendType mobileSendType, out string strError, bool bShowMessageBox = false)
        {
            bool bResult = false;
            strError = string.Empty;
            // The server tells the SMS purposes apart by this Sendtype value: "UpdateMsg" for a
            // password change, and "usercode" for every other MobileSendType.
            string strType = "usercode";
            if (mobileSendType == MobileSendType.修改密码)
            {
                strType = "UpdateMsg";
            }
            // A blank phone number skips the request, so the method returns false with an empty
            // strError.
            if (!string.IsNullOrWhiteSpace(strPhoneNo))
            {
                bResult = SendPhoneMassage(strPhoneNo, strType, out strError, bShowMessageBox);
            }
            return bResult;
        }

        /// <summary>
        /// 忘记密码更新密码
        /// </summary>
        /// <param name="Password"></param>
        /// <param name="strPhoneNo"></param>
        /// <param name="strPhoneCode"></param>
        /// <param name="strMessage"></param>
        /// <returns></returns>
        public static bool UpdatePassword(string Password, string strPhoneNo, string strPhoneCode, out string strError, bool bShowMessageBox = false)
        {
            bool bResult = false;
            strError = string.Empty;
            // Only the phone number is checked locally. The new password and the SMS code are
            // passed to the server unchecked.
            if (!string.IsNullOrWhiteSpace(strPhoneNo))
            {
                bResult = UserUpdatePWD(Password, strPhoneNo, strPhoneCode, out strError, bShowMessageBox);
            }
            return bResult;
        }

        // 辅助方法：构建表单数据
        private static string BuildLoginFormData(IDictionary<string, string> values)
        {
            return string.Join("&", values.Select(item => Uri.EscapeDataString(item.Key) + "=" + Uri.EscapeDataString(item.Value ?? string.Empty)));
        }

        /// <summary>
        /// Signs in again with the account and password held in an existing UserInfo, using blank
        /// WeChat fields and an explicit product key. expectedToken is passed on to
        /// SecureStorage.TrySaveSession when the new session is saved. Returns true only when
        /// UserLogin yields "0", and error carries the server or local message.
        /// </summary>
        internal static bool ReloginSession(UserInfo user, string expectedToken, string version, StorageKey product, out string error)
        {
            return UserLogin(
                user.Account,
                user.Password,
                "",
                "",
                "",
                "",
                user.IsAutoLogin,
                user.IsRememberPwd,
                version,
                out error,
                productKeyOverride: product,
                expectedAccessToken: expectedToken) == "0";
        }

        /// <summary>
        /// Returns a status string rather than a bool, so callers compare it with "0". Online, it
        /// posts the credentials and device details to user_login and saves the returned user and
        /// token. If the post yields "0" or a blank reply, or there is no connection at all, it
        /// compares the arguments with the cached UserInfo. The password is kept on the entity, so
        /// a later offline sign-in can compare it.
        /// </summary>
        private static string UserLogin(string LoginName, string Password, string Wx_openid, string Wx_headimgurl, string Wx_sex, string Wx_nickname, int isautoLogin, int isRememberPwd, string Version,
            out string strError, bool bShowMessageBox = false, StorageKey? productKeyOverride = null, string expectedAccessToken = null)
        {
            var result = "0";
            strError = string.Empty;
            UserInfo entity = new UserInfo();
            //如果连接正常
            if (CloundUrlMethod.isConnected())
            {
                string strUrl = "/serve/AuthAPI.ashx?action=user_login";
                // 使用表单格式构建数据
                var keyToUse = productKeyOverride ?? License.productKey;
                var formData = BuildLoginFormData(new Dictionary<string, string>
                {
                    ["username"] = LoginName,
                    ["password"] = Password,
                    ["Wx_openid"] = Wx_openid,
                    ["Wx_headimgurl"] = Wx_headimgurl,
                    ["Wx_sex"] = Wx_sex,
                    ["Wx_nickname"] = Wx_nickname,
                    ["DeviceName"] = Environment.MachineName,
                    ["ComputerMac"] = GetMac(),
                    ["Version"] = Version,
                    ["Product"] = keyToUse.ToString().ToLowerInvariant()
                });

                // SetCloundV2 returns a string that is either the JSON body or a failure marker;
                // "0" and blank values are handled below as no usable reply.
                result = CloundUrlMethod.SetCloundV2(strUrl, formData);
                //如果返回结果正常
                if (!string.IsNullOrWhiteSpace(result) && result != "0")
                {
                    Result message = JsonConvert.DeserializeObject<Result>(result);
                    //如果登陆成功
                    if (message.status == 0)
                    {
                        //如果查询到结果
                        if (message.data != null)
                        {
                            entity.Id = message.data.Id;
                            entity.UserName = message.data.UserName;
                            entity.Password = Password;
                            entity.Account = message.data.Account;
                            entity.Email = message.data.email;
                            entity.Salt = message.data.Salt;
                            entity.IsAutoLogin = isautoLogin;
                            entity.IsRememberPwd = isRememberPwd;
                            entity.Wx_headimgurl = message.data.Wx_headimgurl;
                            entity.Wx_nickname = message.data.Wx_nickname;
                            entity.FreeTimes = message.data.FreeTimes;
                            entity.UsedTimes = message.data.UsedTimes;
                            entity.ParentId = message.data.ParentId;
                            entity.UserRole = (UserRole)message.data.UserRole;
                            entity.ExperienceTime = message.data.ExperienceTime;
                            entity.UnifiedAuthToken = message.data.UnifiedAuthToken;
                            // Without a unified token the session cannot be saved, so the method
                            // throws instead of returning a code. The exception is not caught
                            // here, so it propagates through Login and ReloginSession to their
                            // callers.
                            if (entity.UnifiedAuthToken == null)
                                throw new Exception("登录失败");

                            // 测试模式日志
                            if (Miravik.Common.AiDiagnostics.IsTestMode())
                            {
                                // This log line is written only when AiDiagnostics.IsTestMode is
                                // true, so account names do not reach the normal log.
                                LogHelper.Info($"用户登录成功: Account={entity.Account}, UserName={entity.UserName}, {keyToUse}");
                            }

                            // The server has already accepted the login at this point. If saving
                            // the session fails, "1" is returned so the caller treats the sign-in
                            // as failed. The strError and log message make clear that only the
                            // local save went wrong. expectedAccessToken is null unless the call
                            // came from ReloginSession.
                            if (!SecureStorage.TrySaveSession(
                                    entity,
                                    entity.UnifiedAuthToken,
                                    out var sessionPersistError,
                                    expectedAccessToken))
                            {
                                strError = "登录成功，但本地登录状态保存失败，请重试。";
                                LogHelper.Error($"[UserSession] 登录状态保存失败: {sessionPersistError}");
                                return "1";
                            }
                        }
                    }
                    else if(bShowMessageBox)
                    {
                        // This message box appears only for a non-zero status. On success nothing
                        // is shown even when bShowMessageBox is true.
                        MessageBox.Show(message.msg);
                    }
                   
                    // The server status becomes the return code, so status 0 gives "0" and
                    // success. strError takes the server message on both success and failure, so
                    // it may be non-empty after a successful login.
                    result = message.status.ToString();
                    strError = message.msg;
                }
                else
                {
                    //从本地读取登陆信息
                    entity = SecureStorage.Load<UserInfo>(StorageKey.User);
                    if (entity != null)
                    {
                        // The login name may match either the cached Account or the cached
                        // UserName, and the password must match the stored one exactly.
                        if (entity.Account == LoginName || entity.UserName == LoginName)
                        {
                            if (entity.Password == Password)
                            {
                                result = "0";
                                strError = string.Empty;
                                // This log line records that the login was accepted offline after
                                // the online request failed, along with the current
                                // License.productKey rather than the override.
                                LogHelper.Info($"在线登录无响应，已使用本地缓存登录: Account={entity.Account}, {License.productKey}");
                            }
                            else if (bShowMessageBox)
                            {
                                MessageBox.Show("登录时遇到未知错误，请联系管理员");
                            }
                        }
                        else if (bShowMessageBox)
                        {
                            MessageBox.Show("登录时遇到未知错误，请联系管理员");
                        }
                    }
                    else
                    {
                        if (bShowMessageBox)
                        {
                            MessageBox.Show("登录时遇到未知错误，请联系管理员");
                        }
                    }
                   
                }
            }
            else
            {
                //从本地加载登陆信息
                entity = SecureStorage.Load<UserInfo>(StorageKey.User);
                //如果不为空
                if (entity != null)
                {
                    if (entity.Account == LoginName || entity.UserName == LoginName)
                    {
                        if (entity.Password == Password)
                        {
                            result = "0";
                        }
                        else
                        {
                            strError = "用户名称或者密码错误！，请重新登录！";
                            result = "1";
                            if (bShowMessageBox)
                            {
                                MessageBox.Show("用户名称或者密码错误！，请重新登录");
                            }
                        }
                    }
                    else
                    {
                        strError = "用户名称或者密码错误！，请重新登录！";
                        result = "1";
                        if (bShowMessageBox)
                        {
                            MessageBox.Show("用户名称或者密码错误！，请重新登录");
                        }
                    }
                }
                else
                {
                    result = "5";
                    // This prompt is shown whether or not bShowMessageBox is set, and it tells the
                    // user to connect and sign in again.
                    MessageBox.Show("请连接网络后重新登录");
                }
            }
            return result;
        }

        public static bool IsLicenceExprie(bool bShowMessageBox = false)
        {
            return true;
        }

        /// <summary>
        /// 用户注册
        /// </summary>
        /// <param name="LoginName"></param>
        /// <param name="Password"></param>
        /// <param name="FullName"></param>
        /// <param name="strPhoneNo"></param>
        /// <param name="strPhoneCode"></param>
        /// <param name="strEmail"></param>
        /// <param name="strError"></param>
        /// <param name="bShowMessageBox"></param>
        private static bool UserRegister(string LoginName, string Password, string Wx_openid, string Wx_headimgurl, string Wx_sex, string Wx_nickname, string FullName, string strPhoneNo, string strPhoneCode, string strEmail,
            out string strError, bool bShowMessageBox = false, string invitedCode = "")
        {
            bool bResult = false;
            strError = string.Empty;
            //如果连接正常
            if (CloundUrlMethod.isConnected())
            {
                string strUrl = "/serve/AuthAPI.ashx?action=user_register";
                string strParams = $"username={LoginName}&password={Password}&nickname={FullName}";
                strParams += $"&code={strPhoneCode}&mobile={strPhoneNo}";
                strParams += $"&email={strEmail}";
                strParams += $"&invitedCode={invitedCode}";
                strParams += $"&DeviceName={Environment.MachineName}";
                strParams += $"&Wx_openid={Wx_openid}";
                strParams += $"&Wx_headimgurl={Wx_headimgurl}";
                strParams += $"&Wx_sex={Wx_sex}";
                strParams += $"&Wx_nickname={Wx_nickname}";
                // The product key is lower-cased so that it matches the form used by the other
                // account requests.
                strParams += $"&product={License.productKey.ToString().ToLower()}";
                string result = CloundUrlMethod.SetClound(strUrl, strParams);

                //如果返回结果正常
                Result message = JsonConvert.DeserializeObject<Result>(result);
                if (!string.IsNullOrWhiteSpace(result) && result != "0")
                {
                    strError = message.msg;
                    if (bShowMessageBox)
                    {
                        MessageBox.Show(strError);
                    }
                    // Registration, SMS sending and password change report success as status 1,
                    // unlike login, which uses 0.
                    if (message.status == 1)
                    {
                        bResult = true;//为正确
                    }
                }
                else
                {
                    if (bShowMessageBox)
                    {
                        MessageBox.Show(message.msg);
                    }
                }
            }
            else
            {
                MessageBox.Show("请连接网络后重试");
            }
            return bResult;
        }

        /// <summary>
        /// 发送手机验证码
        /// </summary>
        /// <param name="strPhoneNo"></param>
        /// <param name="strMessage"></param>
        /// <returns></returns>
        private static bool SendPhoneMassage(string strPhoneNo, string strType, out string strError, bool bShowMessageBox = false)
        {
            bool bResult = false;
            strError = string.Empty;
            //如果连接正常
            if (CloundUrlMethod.isConnected())
            {
                string strUrl = "/serve/AuthAPI.ashx?action=user_verify_token";
                string strParams = $"product={License.productKey.ToString().ToLower()}";
                string result = CloundUrlMethod.SetClound(strUrl, strParams);

                //如果返回结果正常
                if (!string.IsNullOrWhiteSpace(result) && result != "0")
                {
                    Result messageToken = JsonConvert.DeserializeObject<Result>(result);
                    // Here msg carries the token itself, not a readable message, so it is used
                    // only as a request value and never shown.
                    if (messageToken.status == 1)
                    {
                        string strToken = messageToken.msg;
                        if (string.IsNullOrWhiteSpace(strToken))
                        {
                            return bResult;
                        }
                        strUrl = "/serve/AuthAPI.ashx?action=user_verify_smscode";
                        strParams = $"token={strToken}&mobile={strPhoneNo}&Sendtype={strType}&product={License.productKey.ToString().ToLower()}";
                        result = CloundUrlMethod.SetClound(strUrl, strParams);

                        //如果返回结果正常

                        if (!string.IsNullOrWhiteSpace(result) && result != "0")
                        {
                            // strError takes the server text from the send step, so the caller can
                            // show why the SMS was refused or confirm that it was sent.
                            messageToken = JsonConvert.DeserializeObject<Result>(result);
                            strError = messageToken.msg;
                            if (bShowMessageBox)
                            {
                                MessageBox.Show(strError);
                            }
                            if (messageToken.status == 1)
                            {
                                bResult = true;//为正确
                            }
                        }
                    }
                }
            }
            else
            {
                // The method does not try to reach the server when there is no connection, and the
                // caller receives this message.
                strError = "您没有注册或者网络没有链接！，请链接网络后重新登录";
                if (bShowMessageBox)
                { 
                    MessageBox.Show("您没有注册或者网络没有链接！，请链接网络后重新登录");
                }
            }
            return bResult;
        }

        /// <summary>
        /// 用户修改密码
        /// </summary>
        /// <param name="Password"></param>
        /// <param name="strPhoneNo"></param>
        /// <param name="strPhoneCode"></param>
        /// <param name="strError"></param>
        /// <param name="bShowMessageBox"></param>
        /// <returns></returns>
        private static bool UserUpdatePWD(string Password, string strPhoneNo, string strPhoneCode, out string strError, bool bShowMessageBox = false)
        {
            bool bResult = false;
            strError = string.Empty;
            //如果连接正常
            if (CloundUrlMethod.isConnected())
            {
                string strUrl = "/serve/AuthAPI.ashx?action=user_password_edit";
                string strParams = $"password={Password}";
                strParams += $"&code={strPhoneCode}&mobile={strPhoneNo}&product={License.productKey.ToString().ToLower()}";
                string result = CloundUrlMethod.SetClound(strUrl, strParams);

                //如果返回结果正常
                if (!string.IsNullOrWhiteSpace(result) && result != "0")
                {
                    Result message = JsonConvert.DeserializeObject<Result>(result);
                    strError = message.msg;
                    if (bShowMessageBox)
                    {
                        MessageBox.Show(strError);
                    }
                    if (message.status == 1)
                    {
                        bResult = true;
                    }

                }
                else
                {
                    strError = "您没有注册用户！，请先注册！";
                    if (bShowMessageBox)
                    {
                        MessageBox.Show("您没有注册用户！，请先注册！");
                    }
                }
            }
            else
            {
                strError = "您没有注册或者网络没有链接！，请链接网络后重新登录";
                if (bShowMessageBox)
                {
                    MessageBox.Show("您没有注册或者网络没有链接！，请链接网络后重新登录");
                }
            }
            return bResult;
        }

        /// <summary>
        /// 获取MAC地址
        /// </summary>
        public static string GetMac()
        {
            // The returned value comes from UUIDHelper.GetUUID, and the login form sends it as
            // ComputerMac.
            return UUIDHelper.GetUUID();
        }

        /// <summary>
        /// 验证邀请码是否可用
        /// </summary>
        /// <param name="invitedCode"></param>
        /// <param name="strError"></param>
        /// <returns></returns>
        public static bool CheckInvitedCode(string invitedCode, out string strError)
        {
            bool result = false;
            strError = string.Empty;

            string url = $"/serve/AuthAPI.ashx?action=CheckInvitedCode";
            string postData = $"InvitedCode={invitedCode}";
            string returnStr = CloundUrlMethod.SetClound(url, postData);

            if (!string.IsNullOrWhiteSpace(returnStr) && returnStr != "0")
            {
                Result returnData = JsonConvert.DeserializeObject<Result>(returnStr);

                strError = returnData.msg;

                if (returnData.status == 1)
                {
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// 获取活动状态
        /// </summary>
        /// <returns></returns>
        public static bool GetEventsState(int uid)
        {
            bool result = false;

            string url = $"/serve/AuthAPI.ashx?action=MiravikEventsState&uid={uid}";
            string postData = $"";
            string returnStr = CloundUrlMethod.SetClound(url, postData);

            if (!string.IsNullOrWhiteSpace(returnStr) && returnStr != "0")
            {
                Result returnData = JsonConvert.DeserializeObject<Result>(returnStr);
                if (returnData.status == 1)
                {
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// 更新每月免费次数
        /// </summary>
        /// <param name="uid"></param>
        /// <returns></returns>
        public static async Task UpdateFreeUseTimes(int uid, int usedTimes)
        {
            await Task.Run(() =>
            {
                string url = $"/serve/AuthAPI.ashx?action=UpdateFreeUseTimes";
                string postData = $"uid={uid}&usedTimes={usedTimes}";
                string returnStr = CloundUrlMethod.SetClound(url, postData);

                if (!string.IsNullOrWhiteSpace(returnStr) && returnStr != "0")
                {
                    Result returnData = JsonConvert.DeserializeObject<Result>(returnStr);
                    if (returnData.status != 1)
                    {
                        LogHelper.Info(returnData.msg);
                    }
                }
            });
        }

        /// <summary>
        /// 获取OCR用量
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="userOCRTotal"></param>
        /// <returns></returns>
        public static string GetUserOCRTotal(int userId, out UserOCRTotal userOCRTotal)
        {
            string result = string.Empty;
            userOCRTotal = new UserOCRTotal();

            // 请求服务
            string url = $"/serve/OCRApi.ashx?action=GetUserOCRTotal";
            string strParams = $"userId={userId}";
            try
            {
                // TryGetBaseUri checks the configured domain first; when it fails, no request is
                // made and a configuration message is returned.
                if (!Common.BrowserIdentityPolicy.TryGetBaseUri(Common.MiravikInfo.Domain, Common.BrowserIdentityPolicy.AllowLocalHttpTest, out var businessBaseUri))
                {
                    return "OCR 次数查询需要配置安全的 HTTPS 业务平台地址。";
                }

                // Automatic redirects are turned off, so a redirect response is not followed;
                // EnsureSuccessStatusCode then throws for it and the catch block below handles it.
                using var handler = new HttpClientHandler { AllowAutoRedirect = false };
                using var client = new HttpClient(handler);
                using var request = BusinessApiRequest.Create(
                    HttpMethod.Post,
                    new Uri(businessBaseUri, url.TrimStart('/')).AbsoluteUri,
                    userId);
                // The 15-second timeout is set before SendAsync. A timeout surfaces as an
                // exception that is caught below like any other failure.
                client.Timeout = TimeSpan.FromSeconds(15);
                request.Content = new StringContent(strParams, Encoding.UTF8, "application/x-www-form-urlencoded");

                // The async calls are waited on synchronously because this method returns its
                // result directly instead of as a Task.
                using var response = client.SendAsync(request).GetAwaiter().GetResult();
                response.EnsureSuccessStatusCode();
                result = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // Only the exception type is logged, and the caller gets a general message about
                // login state and network.
                LogHelper.Warn($"查询 OCR 次数失败：{ex.GetType().Name}");
                return "无法获取 OCR 次数，请检查登录状态和网络连接。";
            }

            if (!string.IsNullOrWhiteSpace(result) && result != "0")
            {
                try
                {
                    // The reply is parsed as a dynamic object, so a missing field or a wrong type
                    // only shows up when the fields are read. Any such error lands in the general
                    // catch block below as text.
                    dynamic resultObj = JsonConvert.DeserializeObject(result);//服务器返回的结果

                    // A code of 1 marks success. The four counters are copied and result is
                    // cleared, so an empty return value signals success to the caller.
                    if (resultObj.code == 1)//代表成功
                    {
                        userOCRTotal = new UserOCRTotal();
                        userOCRTotal.freeTotal = resultObj.freeTotal;
                        userOCRTotal.freeUsed = resultObj.freeUsed;
                        userOCRTotal.purchasedTotal = resultObj.purchasedTotal;
                        userOCRTotal.purchasedUsed = resultObj.purchasedUsed;
                        result = string.Empty;
                    }
                    else
                    {
                        result = resultObj.msg;
                    }
                }
                catch (JsonException jsonEx)
                {
                    result = $"JSON 解析错误: {jsonEx.Message}";
                }
                catch (Exception ex)
                {
                    result = $"发生错误: {ex.Message}";
                }
            }
            else
            {
                // A blank or "0" body is treated as an unknown failure, and userOCRTotal keeps the
                // empty instance created at the start.
                result = $"加载时遇到未知错误，请联系管理员";
            }

            return result;
        }
    }
}
