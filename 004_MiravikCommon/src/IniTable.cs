/*
 * Stores one of twenty fixed table color schemes as INI entries in section TableBeautiful of the
 * file named by IniFunction.FileName. SetCurrentTableBeautify matches a string key "1" to "20" and
 * makes ten IniFunction.writeString calls for it, each replacing one named entry, so the file, not
 * any field, holds the chosen scheme afterwards. Styles 1 to 8 store fixed numeric strings exactly
 * as written. Styles 9 to 20 pass hex RGB strings to ColorHelper.GetExcelColorFromRGBStr and store
 * what it returns. The only value returned is a flag telling whether the key named a known style.
 */
using Miravik.Common;
using System.Windows.Forms;


namespace Miravik.Common
{
    /// <summary>
    /// Has no fields and no instance members; the one static method writes straight to the INI file
    /// on every call, so repeating a call with the same key just rewrites identical values.
    /// </summary>
    public class IniTable
    {
        #region 设置excel样式
        /// <summary>
        /// Returns true after writing the ten entries of a known style, or false with nothing
        /// written. The key must equal a case label exactly: "1" to "20" match, while "0", "21",
        /// "01", " 1" or "one" fall through the switch. Example: key "3" writes Style=3 and nine
        /// color entries, then returns true; key "21" returns false and leaves the file as it was.
        /// </summary>
        public static bool SetCurrentTableBeautify(string key)
        {
            // Starts false and is only set inside a matched case, so null, empty and unknown keys
            // all report false through the same return.
            bool result = false;

            // Null and empty keys skip the switch; an empty string would match no label anyway, so
            // both give false without touching the file.
            if (!string.IsNullOrEmpty(key))
            {
                // Labels are compared as whole strings, not as parsed numbers. Every case writes
                // the same ten entry names in the same order, so switching styles overwrites every
                // value the previous style left; a new case that skipped an entry would leave the
                // old style's color in place. There is no default branch, so an unknown key
                // changes nothing.
                switch (key)
                {
                    // Style 1. The Style entry is written first in every case and always equals
                    // the key, so reading Style back returns the exact string passed in here.
                    case "1":
                        // Each call passes section "TableBeautiful", an entry name, the value and
                        // IniFunction.FileName, which is evaluated anew on every call.
                        IniFunction.writeString("TableBeautiful", "Style", "1", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleInteriorColor", "13998939", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleBordersColor", "12632256", IniFunction.FileName);
                        // TableTitleFontColor gets 16777215 in every style from 1 to 8, so that
                        // entry never varies across this first group.
                        IniFunction.writeString("TableBeautiful", "TableTitleFontColor", "16777215", IniFunction.FileName);
                        // All four range interior entries share 16777215 here, so the first
                        // column, even columns and even rows get no value distinct from the rest
                        // of the range.
                        IniFunction.writeString("TableBeautiful", "RangeInteriorColor", "16777215", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorFirstColumnColor", "16777215", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorEvenColumnColor", "16777215", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorEvenRowColor", "16777215", IniFunction.FileName);
                        // Style 1 is the only style from 1 to 8 whose RangeBordersColor (16760576)
                        // differs from its TableTitleBordersColor (12632256); styles 2 to 8 write
                        // one value to both.
                        IniFunction.writeString("TableBeautiful", "RangeBordersColor", "16760576", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeFontColor", "0", IniFunction.FileName);
                        // The flag records only that the key matched a style; nothing here
                        // inspects the writes, so true does not show that the INI file actually
                        // changed.
                        result = true;
                        break;
                    // Style 2: title borders and range borders share 12558893, and all four range
                    // interior entries share 16115392, so each group has to be edited together to
                    // keep the scheme consistent.
                    case "2":
                        IniFunction.writeString("TableBeautiful", "Style", "2", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleInteriorColor", "9337122", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleBordersColor", "12558893", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleFontColor", "16777215", IniFunction.FileName);
                        // The four range interior entries all get 16115392, matching each other
                        // but not the 16777215 used by styles 1 and 4 to 7.
                        IniFunction.writeString("TableBeautiful", "RangeInteriorColor", "16115392", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorFirstColumnColor", "16115392", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorEvenColumnColor", "16115392", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorEvenRowColor", "16115392", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeBordersColor", "12558893", IniFunction.FileName);
                        // RangeFontColor is "0" in styles 1 to 7; only style 8 writes a different
                        // value.
                        IniFunction.writeString("TableBeautiful", "RangeFontColor", "0", IniFunction.FileName);
                        result = true;
                        break;
                    // Style 3 uses 12069888 for title interior, title borders and range borders
                    // alike, so one accent value appears three times, and the range interior
                    // entries share 14671869.
                    case "3":
                        IniFunction.writeString("TableBeautiful", "Style", "3", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleInteriorColor", "12069888", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleBordersColor", "12069888", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleFontColor", "16777215", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorColor", "14671869", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorFirstColumnColor", "14671869", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorEvenColumnColor", "14671869", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorEvenRowColor", "14671869", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeBordersColor", "12069888", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeFontColor", "0", IniFunction.FileName);
                        result = true;
                        break;
                    // Style 4: the range interior entries get 16777215, the same string as the
                    // title font, while 12611584 serves both border entries.
                    case "4":
                        IniFunction.writeString("TableBeautiful", "Style", "4", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleInteriorColor", "16489843", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleBordersColor", "12611584", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleFontColor", "16777215", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorColor", "16777215", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorFirstColumnColor", "16777215", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorEvenColumnColor", "16777215", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorEvenRowColor", "16777215", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeBordersColor", "12611584", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeFontColor", "0", IniFunction.FileName);
                        result = true;
                        break;
                    // Style 5 follows the layout of style 4: its own title interior (4479482), one
                    // shared border value (12568062) and 16777215 for every range interior entry.
                    case "5":
                        IniFunction.writeString("TableBeautiful", "Style", "5", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleInteriorColor", "4479482", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleBordersColor", "12568062", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleFontColor", "16777215", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorColor", "16777215", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorFirstColumnColor", "16777215", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorEvenColumnColor", "16777215", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorEvenRowColor", "16777215", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeBordersColor", "12568062", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeFontColor", "0", IniFunction.FileName);
                        result = true;
                        break;
                    // Style 6 repeats that layout with title interior 5396072 and border value
                    // 12566463; only those two values set it apart from style 5.
                    case "6":
                        IniFunction.writeString("TableBeautiful", "Style", "6", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleInteriorColor", "5396072", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleBordersColor", "12566463", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleFontColor", "16777215", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorColor", "16777215", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorFirstColumnColor", "16777215", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorEvenColumnColor", "16777215", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorEvenRowColor", "16777215", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeBordersColor", "12566463", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeFontColor", "0", IniFunction.FileName);
                        result = true;
                        break;
                    // Style 7 writes 2386713 to title interior, title borders and range borders,
                    // the same three-way sharing as style 3, with 16777215 for the range
                    // interiors.
                    case "7":
                        IniFunction.writeString("TableBeautiful", "Style", "7", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleInteriorColor", "2386713", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleBordersColor", "2386713", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleFontColor", "16777215", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorColor", "16777215", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorFirstColumnColor", "16777215", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorEvenColumnColor", "16777215", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorEvenRowColor", "16777215", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeBordersColor", "2386713", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeFontColor", "0", IniFunction.FileName);
                        result = true;
                        break;
                    // Style 8 departs from styles 1 to 7: both border entries are "0", the range
                    // interiors share 6439187, and RangeFontColor is 16777215, the value the
                    // others use only for the title font.
                    case "8":
                        IniFunction.writeString("TableBeautiful", "Style", "8", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleInteriorColor", "11239956", IniFunction.FileName);
                        // The "0" stored for both border entries here is the same string styles 1
                        // to 7 use for RangeFontColor.
                        IniFunction.writeString("TableBeautiful", "TableTitleBordersColor", "0", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleFontColor", "16777215", IniFunction.FileName);
                        // All four range interior entries share 6439187, so style 8 has no
                        // striping value distinct from the rest of the range.
                        IniFunction.writeString("TableBeautiful", "RangeInteriorColor", "6439187", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorFirstColumnColor", "6439187", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorEvenColumnColor", "6439187", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorEvenRowColor", "6439187", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeBordersColor", "0", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeFontColor", "16777215", IniFunction.FileName);
                        result = true;
                        break;

                    // From style 9 on, each color is a hex RGB string converted by
                    // ColorHelper.GetExcelColorFromRGBStr at the moment of writing, so the stored
                    // text is whatever that helper returns and would change with it, while styles
                    // 1 to 8 store their literals unchanged. The helper runs once per entry, even
                    // when the same hex appears several times in one case.
                    case "9":
                        //9.标题 - #004A7C，文字#E8F1F5。样式-边框。
                        IniFunction.writeString("TableBeautiful", "Style", "9", IniFunction.FileName);
                        // Title interior and title borders get the same hex in every style from 9
                        // to 20, so a new accent has to be entered on both lines, and on
                        // RangeBordersColor where that matches too.
                        IniFunction.writeString("TableBeautiful", "TableTitleInteriorColor", ColorHelper.GetExcelColorFromRGBStr("#004A7C"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleBordersColor", ColorHelper.GetExcelColorFromRGBStr("#004A7C"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleFontColor", ColorHelper.GetExcelColorFromRGBStr("#E8F1F5"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorColor", ColorHelper.GetExcelColorFromRGBStr("#FFFFFF"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorFirstColumnColor", ColorHelper.GetExcelColorFromRGBStr("#FFFFFF"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorEvenColumnColor", ColorHelper.GetExcelColorFromRGBStr("#FFFFFF"), IniFunction.FileName);
                        // Only the even-row entry differs from the #FFFFFF range body in this
                        // style, and it reuses #E8F1F5, this style's title font color.
                        IniFunction.writeString("TableBeautiful", "RangeInteriorEvenRowColor", ColorHelper.GetExcelColorFromRGBStr("#E8F1F5"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeBordersColor", ColorHelper.GetExcelColorFromRGBStr("#004A7C"), IniFunction.FileName);
                        // RangeFontColor is #000000 in every style from 9 to 20, so the range text
                        // value never changes within this group.
                        IniFunction.writeString("TableBeautiful", "RangeFontColor", ColorHelper.GetExcelColorFromRGBStr("#000000"), IniFunction.FileName);
                        result = true;
                        break;
                    // Style 10 stripes by column: RangeInteriorEvenColumnColor is #EEEEEE while
                    // the even-row and first-column entries stay #FFFFFF.
                    case "10":
                        //10.标题 - #1C3879，文字#FFFFFF。样式-边框。
                        IniFunction.writeString("TableBeautiful", "Style", "10", IniFunction.FileName);
                        // Style 10's title uses #1C3879 for interior and borders and #FFFFFF for
                        // text; style 17 starts from these same three values.
                        IniFunction.writeString("TableBeautiful", "TableTitleInteriorColor", ColorHelper.GetExcelColorFromRGBStr("#1C3879"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleBordersColor", ColorHelper.GetExcelColorFromRGBStr("#1C3879"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleFontColor", ColorHelper.GetExcelColorFromRGBStr("#FFFFFF"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorColor", ColorHelper.GetExcelColorFromRGBStr("#FFFFFF"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorFirstColumnColor", ColorHelper.GetExcelColorFromRGBStr("#FFFFFF"), IniFunction.FileName);
                        // The only entry of style 10 that is not #FFFFFF, #000000 or the #1C3879
                        // accent, so this one line controls the column stripe.
                        IniFunction.writeString("TableBeautiful", "RangeInteriorEvenColumnColor", ColorHelper.GetExcelColorFromRGBStr("#EEEEEE"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorEvenRowColor", ColorHelper.GetExcelColorFromRGBStr("#FFFFFF"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeBordersColor", ColorHelper.GetExcelColorFromRGBStr("#1C3879"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeFontColor", ColorHelper.GetExcelColorFromRGBStr("#000000"), IniFunction.FileName);
                        result = true;
                        break;
                    // Style 11 sets every range interior entry to #FFFFFF, so only the #064420
                    // title and border values vary; style 15 uses the same body with #674188.
                    case "11":
                        //11.标题 - #064420，文字#FFFFFF。样式-边框。
                        IniFunction.writeString("TableBeautiful", "Style", "11", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleInteriorColor", ColorHelper.GetExcelColorFromRGBStr("#064420"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleBordersColor", ColorHelper.GetExcelColorFromRGBStr("#064420"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleFontColor", ColorHelper.GetExcelColorFromRGBStr("#FFFFFF"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorColor", ColorHelper.GetExcelColorFromRGBStr("#FFFFFF"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorFirstColumnColor", ColorHelper.GetExcelColorFromRGBStr("#FFFFFF"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorEvenColumnColor", ColorHelper.GetExcelColorFromRGBStr("#FFFFFF"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorEvenRowColor", ColorHelper.GetExcelColorFromRGBStr("#FFFFFF"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeBordersColor", ColorHelper.GetExcelColorFromRGBStr("#064420"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeFontColor", ColorHelper.GetExcelColorFromRGBStr("#000000"), IniFunction.FileName);
                        result = true;
                        break;
                    // Style 12 stripes by row with #F5EEE6; style 18 keeps its title values but
                    // also colors the first column (#F3D7CA) and uses #6A4647 for range borders.
                    case "12":
                        //12.标题 - #A34343，文字#FFFFFF。样式-边框。
                        IniFunction.writeString("TableBeautiful", "Style", "12", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleInteriorColor", ColorHelper.GetExcelColorFromRGBStr("#A34343"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleBordersColor", ColorHelper.GetExcelColorFromRGBStr("#A34343"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleFontColor", ColorHelper.GetExcelColorFromRGBStr("#FFFFFF"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorColor", ColorHelper.GetExcelColorFromRGBStr("#FFFFFF"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorFirstColumnColor", ColorHelper.GetExcelColorFromRGBStr("#FFFFFF"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorEvenColumnColor", ColorHelper.GetExcelColorFromRGBStr("#FFFFFF"), IniFunction.FileName);
                        // #F5EEE6 is shared with the even rows of style 18.
                        IniFunction.writeString("TableBeautiful", "RangeInteriorEvenRowColor", ColorHelper.GetExcelColorFromRGBStr("#F5EEE6"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeBordersColor", ColorHelper.GetExcelColorFromRGBStr("#A34343"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeFontColor", ColorHelper.GetExcelColorFromRGBStr("#000000"), IniFunction.FileName);
                        result = true;
                        break;
                    // Style 13 writes #000000 as the title font, unlike the #FFFFFF most styles
                    // from 9 on use, and colors both the first column (#F9E4C8) and the even rows
                    // (#FAEEE0).
                    case "13":
                        //13.标题 - #F98404，文字#000000。样式-边框。
                        IniFunction.writeString("TableBeautiful", "Style", "13", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleInteriorColor", ColorHelper.GetExcelColorFromRGBStr("#F98404"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleBordersColor", ColorHelper.GetExcelColorFromRGBStr("#F98404"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleFontColor", ColorHelper.GetExcelColorFromRGBStr("#000000"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorColor", ColorHelper.GetExcelColorFromRGBStr("#FFFFFF"), IniFunction.FileName);
                        // Style 19 writes the same #F9E4C8 for its first column, so the two only
                        // stay alike while both lines are edited together.
                        IniFunction.writeString("TableBeautiful", "RangeInteriorFirstColumnColor", ColorHelper.GetExcelColorFromRGBStr("#F9E4C8"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorEvenColumnColor", ColorHelper.GetExcelColorFromRGBStr("#FFFFFF"), IniFunction.FileName);
                        // #FAEEE0 is also the even-row value of style 19.
                        IniFunction.writeString("TableBeautiful", "RangeInteriorEvenRowColor", ColorHelper.GetExcelColorFromRGBStr("#FAEEE0"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeBordersColor", ColorHelper.GetExcelColorFromRGBStr("#F98404"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeFontColor", ColorHelper.GetExcelColorFromRGBStr("#000000"), IniFunction.FileName);
                        result = true;
                        break;
                    // Style 14 pairs a #B8B0B0 first column with #EEEEEE even rows; #191919 fills
                    // title interior, title borders and range borders.
                    case "14":
                        //14.标题 - #191919，文字#FFFFFF。样式-边框。
                        IniFunction.writeString("TableBeautiful", "Style", "14", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleInteriorColor", ColorHelper.GetExcelColorFromRGBStr("#191919"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleBordersColor", ColorHelper.GetExcelColorFromRGBStr("#191919"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleFontColor", ColorHelper.GetExcelColorFromRGBStr("#FFFFFF"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorColor", ColorHelper.GetExcelColorFromRGBStr("#FFFFFF"), IniFunction.FileName);
                        // #B8B0B0 is used only here, for the first column of style 14.
                        IniFunction.writeString("TableBeautiful", "RangeInteriorFirstColumnColor", ColorHelper.GetExcelColorFromRGBStr("#B8B0B0"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorEvenColumnColor", ColorHelper.GetExcelColorFromRGBStr("#FFFFFF"), IniFunction.FileName);
                        // Even rows reuse #EEEEEE, the value styles 10 and 17 put on even columns
                        // instead.
                        IniFunction.writeString("TableBeautiful", "RangeInteriorEvenRowColor", ColorHelper.GetExcelColorFromRGBStr("#EEEEEE"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeBordersColor", ColorHelper.GetExcelColorFromRGBStr("#191919"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeFontColor", ColorHelper.GetExcelColorFromRGBStr("#000000"), IniFunction.FileName);
                        result = true;
                        break;
                    // Style 15 has an all-#FFFFFF body like style 11, so its entries differ from
                    // style 11 only in the #674188 accent.
                    case "15":
                        //15.标题 - #674188，文字#FFFFFF。样式-边框。
                        IniFunction.writeString("TableBeautiful", "Style", "15", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleInteriorColor", ColorHelper.GetExcelColorFromRGBStr("#674188"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleBordersColor", ColorHelper.GetExcelColorFromRGBStr("#674188"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleFontColor", ColorHelper.GetExcelColorFromRGBStr("#FFFFFF"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorColor", ColorHelper.GetExcelColorFromRGBStr("#FFFFFF"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorFirstColumnColor", ColorHelper.GetExcelColorFromRGBStr("#FFFFFF"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorEvenColumnColor", ColorHelper.GetExcelColorFromRGBStr("#FFFFFF"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorEvenRowColor", ColorHelper.GetExcelColorFromRGBStr("#FFFFFF"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeBordersColor", ColorHelper.GetExcelColorFromRGBStr("#674188"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeFontColor", ColorHelper.GetExcelColorFromRGBStr("#000000"), IniFunction.FileName);
                        result = true;
                        break;

                    // Style 16 also uses a #000000 title font and stripes columns with #E1ECC8.
                    case "16":
                        //16.标题 - #A0C49D，文字#000000。样式-边框。
                        IniFunction.writeString("TableBeautiful", "Style", "16", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleInteriorColor", ColorHelper.GetExcelColorFromRGBStr("#A0C49D"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleBordersColor", ColorHelper.GetExcelColorFromRGBStr("#A0C49D"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleFontColor", ColorHelper.GetExcelColorFromRGBStr("#000000"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorColor", ColorHelper.GetExcelColorFromRGBStr("#FFFFFF"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorFirstColumnColor", ColorHelper.GetExcelColorFromRGBStr("#FFFFFF"), IniFunction.FileName);
                        // Even columns, not even rows, carry the stripe here, as in styles 10 and
                        // 17.
                        IniFunction.writeString("TableBeautiful", "RangeInteriorEvenColumnColor", ColorHelper.GetExcelColorFromRGBStr("#E1ECC8"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorEvenRowColor", ColorHelper.GetExcelColorFromRGBStr("#FFFFFF"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeBordersColor", ColorHelper.GetExcelColorFromRGBStr("#A0C49D"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeFontColor", ColorHelper.GetExcelColorFromRGBStr("#000000"), IniFunction.FileName);
                        result = true;
                        break;
                    // Style 17 writes the same values as style 10 except RangeBordersColor, which
                    // is #413E3D instead of #1C3879; from here through style 20, range borders no
                    // longer equal title borders.
                    case "17":
                        //17.标题 - #1C3879，文字#FFFFFF。样式-边框。
                        IniFunction.writeString("TableBeautiful", "Style", "17", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleInteriorColor", ColorHelper.GetExcelColorFromRGBStr("#1C3879"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleBordersColor", ColorHelper.GetExcelColorFromRGBStr("#1C3879"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleFontColor", ColorHelper.GetExcelColorFromRGBStr("#FFFFFF"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorColor", ColorHelper.GetExcelColorFromRGBStr("#FFFFFF"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorFirstColumnColor", ColorHelper.GetExcelColorFromRGBStr("#FFFFFF"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorEvenColumnColor", ColorHelper.GetExcelColorFromRGBStr("#EEEEEE"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorEvenRowColor", ColorHelper.GetExcelColorFromRGBStr("#FFFFFF"), IniFunction.FileName);
                        // The sole entry where style 17 departs from style 10.
                        IniFunction.writeString("TableBeautiful", "RangeBordersColor", ColorHelper.GetExcelColorFromRGBStr("#413E3D"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeFontColor", ColorHelper.GetExcelColorFromRGBStr("#000000"), IniFunction.FileName);
                        result = true;
                        break;
                    // Style 18 keeps style 12's title values and #F5EEE6 even rows, adds #F3D7CA
                    // for the first column, and uses #6A4647 for range borders.
                    case "18":
                        //18.标题 - #A34343，文字#FFFFFF。样式-边框。
                        IniFunction.writeString("TableBeautiful", "Style", "18", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleInteriorColor", ColorHelper.GetExcelColorFromRGBStr("#A34343"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleBordersColor", ColorHelper.GetExcelColorFromRGBStr("#A34343"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleFontColor", ColorHelper.GetExcelColorFromRGBStr("#FFFFFF"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorColor", ColorHelper.GetExcelColorFromRGBStr("#FFFFFF"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorFirstColumnColor", ColorHelper.GetExcelColorFromRGBStr("#F3D7CA"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorEvenColumnColor", ColorHelper.GetExcelColorFromRGBStr("#FFFFFF"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorEvenRowColor", ColorHelper.GetExcelColorFromRGBStr("#F5EEE6"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeBordersColor", ColorHelper.GetExcelColorFromRGBStr("#6A4647"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeFontColor", ColorHelper.GetExcelColorFromRGBStr("#000000"), IniFunction.FileName);
                        result = true;
                        break;
                    // Style 19 matches style 13 entry for entry except RangeBordersColor.
                    case "19":
                        //19.标题 - #F98404，文字#000000。样式-边框。
                        IniFunction.writeString("TableBeautiful", "Style", "19", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleInteriorColor", ColorHelper.GetExcelColorFromRGBStr("#F98404"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleBordersColor", ColorHelper.GetExcelColorFromRGBStr("#F98404"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleFontColor", ColorHelper.GetExcelColorFromRGBStr("#000000"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorColor", ColorHelper.GetExcelColorFromRGBStr("#FFFFFF"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorFirstColumnColor", ColorHelper.GetExcelColorFromRGBStr("#F9E4C8"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorEvenColumnColor", ColorHelper.GetExcelColorFromRGBStr("#FFFFFF"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorEvenRowColor", ColorHelper.GetExcelColorFromRGBStr("#FAEEE0"), IniFunction.FileName);
                        // The only entry that distinguishes style 19 from style 13; #B9906B
                        // replaces #F98404, so any other edit to one of them has to be copied to
                        // the other if both must keep matching.
                        IniFunction.writeString("TableBeautiful", "RangeBordersColor", ColorHelper.GetExcelColorFromRGBStr("#B9906B"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeFontColor", ColorHelper.GetExcelColorFromRGBStr("#000000"), IniFunction.FileName);
                        result = true;
                        break;
                    // Style 20, the highest key accepted: a #FFABAB first column, no row or column
                    // striping, and #8E6D77 range borders against #D14D72 title borders. A style
                    // 21 needs a new case that writes all ten entries.
                    case "20":
                        //20.标题 - #D14D72，文字#FFFFFF。样式-边框。
                        IniFunction.writeString("TableBeautiful", "Style", "20", IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleInteriorColor", ColorHelper.GetExcelColorFromRGBStr("#D14D72"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleBordersColor", ColorHelper.GetExcelColorFromRGBStr("#D14D72"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "TableTitleFontColor", ColorHelper.GetExcelColorFromRGBStr("#FFFFFF"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorColor", ColorHelper.GetExcelColorFromRGBStr("#FFFFFF"), IniFunction.FileName);
                        // #FFABAB appears nowhere else in the table; style 20 colors only the
                        // first column and leaves even rows and even columns at #FFFFFF.
                        IniFunction.writeString("TableBeautiful", "RangeInteriorFirstColumnColor", ColorHelper.GetExcelColorFromRGBStr("#FFABAB"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorEvenColumnColor", ColorHelper.GetExcelColorFromRGBStr("#FFFFFF"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeInteriorEvenRowColor", ColorHelper.GetExcelColorFromRGBStr("#FFFFFF"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeBordersColor", ColorHelper.GetExcelColorFromRGBStr("#8E6D77"), IniFunction.FileName);
                        IniFunction.writeString("TableBeautiful", "RangeFontColor", ColorHelper.GetExcelColorFromRGBStr("#000000"), IniFunction.FileName);
                        result = true;
                        break;

                }
            }
            // Single exit for every path: true after a matched case's ten writes, otherwise the
            // initial false.
            return result;
        }
        #endregion
    }
}
