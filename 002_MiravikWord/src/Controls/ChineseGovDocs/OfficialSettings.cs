/*
 * Supplies cached System.Drawing fonts for each part of an official Chinese document, built from
 * application settings. Each property passes its own static cache field by ref to GetFont, or to
 * GetTitleFont for the title, and the font is built only while that field is null. GetFont takes
 * the settings Font and rebuilds it through FormatFontSize. The title font is instead made from
 * separate name and size settings and is not rounded. ReloadSettings empties all ten fields, so
 * the next property read builds each font again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Miravik.Word.Controls.ChineseGovDocs
{
    /// <summary>
    /// 公文格式字体配置类
    /// 用于统一管理中国党政机关公文格式要求的各种字体
    /// </summary>
    public static class OfficialSettings
    {
        #region 字体缓存字段

        /// <summary>
        /// Cache fields shared by all callers; each stays null until its property is first read or
        /// after ReloadSettings.
        /// </summary>
        private static Font _titleFont;
        private static Font _title1Font;
        private static Font _title2Font;
        private static Font _title3Font;
        private static Font _title4Font;
        private static Font _normalFont;
        private static Font _headFont;
        private static Font _nameFont;
        private static Font _footFont;
        private static Font _pageNumberFont;

        #endregion

        #region 字体属性

        /// <summary>
        /// 公文标题字体
        /// </summary>
        public static Font TitleFont
        {
            get { return GetTitleFont(ref _titleFont); }
        }

        /// <summary>
        /// 一级标题字体
        /// </summary>
        public static Font Title1Font
        {
            get { return GetFont(ref _title1Font, () => Properties.Settings.Default.一级标题); }
        }

        /// <summary>
        /// 二级标题字体
        /// </summary>
        public static Font Title2Font
        {
            get { return GetFont(ref _title2Font, () => Properties.Settings.Default.二级标题); }
        }

        /// <summary>
        /// 三级标题字体
        /// </summary>
        public static Font Title3Font
        {
            get { return GetFont(ref _title3Font, () => Properties.Settings.Default.三级标题); }
        }

        /// <summary>
        /// 四级标题字体
        /// </summary>
        public static Font Title4Font
        {
            get { return GetFont(ref _title4Font, () => Properties.Settings.Default.四级标题); }
        }

        /// <summary>
        /// 正文字体
        /// </summary>
        public static Font NormalFont
        {
            get { return GetFont(ref _normalFont, () => Properties.Settings.Default.正文); }
        }

        /// <summary>
        /// 版头字体
        /// </summary>
        public static Font HeadFont
        {
            get { return GetFont(ref _headFont, () => Properties.Settings.Default.版头); }
        }

        /// <summary>
        /// 签发人姓名字体
        /// </summary>
        public static Font NameFont
        {
            get { return GetFont(ref _nameFont, () => Properties.Settings.Default.签发人姓名); }
        }

        /// <summary>
        /// 版记字体
        /// </summary>
        public static Font FootFont
        {
            get { return GetFont(ref _footFont, () => Properties.Settings.Default.版记); }
        }

        /// <summary>
        /// 页码字体
        /// </summary>
        public static Font PageNumberFont
        {
            get { return GetFont(ref _pageNumberFont, () => Properties.Settings.Default.页码); }
        }

        #endregion

        #region 公共方法

        /// <summary>
        /// 获取公文标题字体（支持缓存）
        /// </summary>
        /// <param name="fontField">字体缓存字段</param>
        /// <returns>公文标题字体，如果指定字体不存在则返回宋体</returns>
        public static Font GetTitleFont(ref Font fontField)
        {
            if (fontField == null)
            {
                // The title is built from a name setting and a size setting rather than a Font
                // setting. The size is used as given, in points, with no rounding.
                string fontName = Properties.Settings.Default.公文标题FontName;
                float fontSize = Properties.Settings.Default.公文标题FontSize;

                // 尝试创建指定字体，如果字体不存在会自动降级处理
                fontField = new Font(fontName, fontSize);

                // 验证字体创建是否成功
                if (fontField.Name != fontName)
                {
                    // 字体不存在，使用默认字体
                    fontField = new Font("宋体", fontSize);
                }
            }
            // Because the field is passed by ref, the caller's cache field itself holds the built
            // font. Later calls return it without reading settings.
            return fontField;
        }

        /// <summary>
        /// 通用字体获取方法（内部使用）
        /// </summary>
        /// <param name="fontField">字体缓存字段</param>
        /// <param name="fontFactory">字体创建工厂方法</param>
        /// <returns>配置的字体</returns>
        private static Font GetFont(ref Font fontField, Func<Font> fontFactory)
        {
            // The factory, and with it the settings read, runs only while the field is null. A
            // cached font is returned unchanged.
            if (fontField == null)
            {
                // 调用工厂方法创建字体，并立即转换磅值
                fontField = FormatFontSize(fontFactory());
            }
            return fontField; // 返回已格式化的字体
        }

        /// <summary>
        /// Rebuilds the font with the same family name and style, but with a whole-point size. A
        /// size within 0.01 of 10.5 is kept as it is.
        /// </summary>
        private static Font FormatFontSize(Font font)
        {

            // A null settings font gives null. The cache field then stays null, so every later
            // read calls the factory again.
            if (font == null)

                return null;

            string fontName = font.Name;

            // SizeInPoints converts any unit to points, so a setting stored in pixels also ends up
            // in points.
            float fontPoints = font.SizeInPoints;

            // Math.Round rounds halves to even. So 15.8 becomes 16, 12.5 becomes 12 and 13.5
            // becomes 14, while 10.5 and 10.504 keep their values.
            FontStyle style = font.Style;

            // 处理特殊点值映射

            if (Math.Abs(fontPoints - 10.5f) > 0.01f)

            {

                // 确保10.5磅直接保留，其他值正确取整

                fontPoints = (float)Math.Round(fontPoints);

            }



            // This constructor uses points as its unit, which matches the converted size.
            return new Font(fontName, fontPoints, style);

        }



        /// <summary>
        /// 重新加载所有字体配置
        /// </summary>
        public static void ReloadSettings()
        {
            // 清空缓存字体，强制重新加载
            _titleFont = null;
            // Setting the fields to null is enough, since the getters check only for null. The
            // title cache is cleared as well, so it is rebuilt on its next read.
            _title1Font = null;
            _title2Font = null;
            _title3Font = null;
            _title4Font = null;
            _normalFont = null;
            _headFont = null;
            _nameFont = null;
            _footFont = null;
            _pageNumberFont = null;
        }

        /// <summary>
        /// 获取所有字体配置
        /// </summary>
        /// <returns>包含所有字体配置的字典</returns>
        public static Dictionary<string, Font> GetAllFonts()
        {
            // Each call returns a new dictionary. Reading every property here fills any empty
            // caches. A value can be null when its settings font is null.
            return new Dictionary<string, Font>
            {
                { "公文标题", TitleFont },
                { "一级标题", Title1Font },
                { "二级标题", Title2Font },
                { "三级标题", Title3Font },
                { "四级标题", Title4Font },
                { "正文", NormalFont },
                { "版头", HeadFont },
                { "签发人姓名", NameFont },
                { "版记", FootFont },
                { "页码", PageNumberFont }
            };
        }

        #endregion
    }

}
