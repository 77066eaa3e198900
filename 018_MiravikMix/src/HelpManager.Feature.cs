using Miravik.Mix.Common;

namespace Miravik.Mix
{
    public static partial class HelpManager
    {
        /// <summary>打开功能项自带的帮助地址。</summary>
        public static void ShowCtrlHelp(Feature feature)
        {
            WebPageHelper.ShowHelpPage(feature.name + "_帮助文档", feature.help_url);
        }
    }
}
