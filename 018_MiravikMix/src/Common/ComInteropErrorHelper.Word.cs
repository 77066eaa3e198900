using System;
using System.Runtime.InteropServices;

namespace Miravik.Mix.Common
{
    /// <summary>
    /// 把 Office COM 调用的异常换成给用户看的说明。
    /// </summary>
    public static partial class ComInteropErrorHelper
    {
        private const int RPC_E_CALL_REJECTED = unchecked((int)0x80010001);
        private const int RPC_E_SERVERCALL_RETRYLATER = unchecked((int)0x8001010A);
        private const int RPC_E_DISCONNECTED = unchecked((int)0x80010108);
        private const int RPC_S_SERVER_UNAVAILABLE = unchecked((int)0x800706BA);
        private const int RPC_E_SERVERFAULT = unchecked((int)0x80010105);

        /// <summary>
        /// Office 正忙、已断开或不可用时给出对应提示；其他异常返回其原始消息。
        /// </summary>
        public static string ToFriendlyMessage(Exception ex)
        {
            if (ex == null)
            {
                return string.Empty;
            }

            Exception inner = ex;
            while (inner is AggregateException && inner.InnerException != null)
            {
                inner = inner.InnerException;
            }

            if (inner is COMException com)
            {
                switch (com.ErrorCode)
                {
                    case RPC_E_CALL_REJECTED:
                    case RPC_E_SERVERCALL_RETRYLATER:
                        return "Office 正忙（可能有对话框或正在编辑），请关闭对话框或结束编辑后重试。";
                    case RPC_E_DISCONNECTED:
                    case RPC_S_SERVER_UNAVAILABLE:
                        return "与 Office 的连接已断开，请重新打开文档后重试。";
                    case RPC_E_SERVERFAULT:
                        return "Office 处理请求时出错，请保存文档后重试。";
                }
            }

            if (inner is InvalidComObjectException)
            {
                return "文档对象已失效（文档可能已关闭），请重新选择后重试。";
            }

            return inner.Message;
        }
    }
}
