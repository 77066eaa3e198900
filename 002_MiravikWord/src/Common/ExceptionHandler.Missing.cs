/*
 * Adds the location and module fields to the ErrorInfo error record.
 */
namespace Miravik.Word.Common
{
    public partial class ErrorInfo
    {
        public string ErrorCode { get; set; }     // 出错的位置（方法或功能名）
        public string Module { get; set; }        // 所属模块（功能说明）
    }
}
