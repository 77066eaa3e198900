using System.Collections.Generic;
using System.Data.SqlClient;
using Miravik.SQLite;

namespace MelraTec.Component
{
    /// <summary>
    /// 累進区分の税率表 1 件ぶんを保持する行オブジェクトです。
    /// </summary>
    public class ProgressiveRateTable
    {
        /// <summary>
        /// 主キーとなる ID です。
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// 税率表コードです。
        /// </summary>
        public string Code { get; set; }
        /// <summary>
        /// 職種名です。
        /// </summary>
        public string Profession { get; set; }
        /// <summary>
        /// 表番号です。
        /// </summary>
        public string TableNo { get; set; }
        /// <summary>
        /// 表の名称です。
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 算定基準の名前です。
        /// </summary>
        public string Basis { get; set; }
        /// <summary>
        /// 算定基礎額の名前です。
        /// </summary>
        public string BaseName { get; set; }
        /// <summary>
        /// 対象の既定単位です。
        /// </summary>
        public string DefaultBaseUnit { get; set; }
        /// <summary>
        /// 結果の既定単位です。
        /// </summary>
        public string DefaultResultUnit { get; set; }
        /// <summary>
        /// 結果の既定小数桁数です。
        /// </summary>
        public int DefaultDecimals { get; set; }
        /// <summary>
        /// 表示順です。
        /// </summary>
        public int SortNo { get; set; }
    }


    /// <summary>
    /// 累進区分の税率明細 1 件ぶんを保持する行オブジェクトです。
    /// </summary>
    public class ProgressiveRateBracket
    {
        /// <summary>
        /// 主キーとなる ID です。
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// 親表のコードです。
        /// </summary>
        public string TableCode { get; set; }
        /// <summary>
        /// 区分の下限です。
        /// </summary>
        public double LowerBound { get; set; }
        /// <summary>
        /// 区分の上限です。null は制限なしです。
        /// </summary>
        public double? UpperBound { get; set; }
        /// <summary>
        /// 画面表示用の区分文字列です。
        /// </summary>
        public string RangeText { get; set; }
        /// <summary>
        /// 区分の税率です。
        /// </summary>
        public double Rate { get; set; }
        /// <summary>
        /// 台帳に登録してある例の算定基礎額です。
        /// </summary>
        public double ExampleBase { get; set; }
        /// <summary>
        /// 計算式の表示文字列です。
        /// </summary>
        public string ExampleFormula { get; set; }
        /// <summary>
        /// 台帳に登録してある標準計算結果値です。
        /// </summary>
        public double ExampleResult { get; set; }
        /// <summary>
        /// 表示順です。
        /// </summary>
        public int SortNo { get; set; }
    }


    /// <summary>
    /// 税率表 1 件と、その明細一覧の読み取り結果です。
    /// </summary>
    public class ProgressiveRateTableDetail
    {
        /// <summary>
        /// 税率表本体です。
        /// </summary>
        public ProgressiveRateTable Table { get; set; }
        /// <summary>
        /// 税率表に属する明細一覧です。
        /// </summary>
        public List<ProgressiveRateBracket> Brackets { get; set; }
    }


    /// <summary>
    /// 累進区分計算ツールの開始準備に使う DTO です。
    /// </summary>
    public class ProgressiveRateStartup
    {
        /// <summary>
        /// ヘッダーやダイアログに表示するタイトルです。
        /// </summary>
        public string Title { get; set; }
        /// <summary>
        /// 画面に出す注意事項や説明文です。
        /// </summary>
        public string[] HelpItems { get; set; }
        /// <summary>
        /// 開始時に選択する税率表です。
        /// </summary>
        public ProgressiveRateTable Table { get; set; }
        /// <summary>
        /// 開始時に選択する税率表の明細一覧です。
        /// </summary>
        public List<ProgressiveRateBracket> Brackets { get; set; }
    }


    /// <summary>
    /// 起動要求で渡される候補や表示文言の文脈情報です。
    /// </summary>
    internal class ProgressiveRateContext
    {
        /// <summary>
        /// 候補を絞り込む税率表コードです。
        /// </summary>
        public string TableCode { get; set; }
        /// <summary>
        /// 起動元コントロールの ID です。
        /// </summary>
        public string ControlId { get; set; }
        /// <summary>
        /// ダイアログ見出しに使うタイトル文字列です。
        /// </summary>
        public string Title { get; set; }
        /// <summary>
        /// 注意事項として表示するヘルプ項目の配列です。
        /// </summary>
        public string[] HelpItems { get; set; }
    }


    /// <summary>
    /// 累進区分計算の結果 DTO です。
    /// 金額を直接返すのではなく、式、単位、端数桁、途中行を含めて返します。
    /// </summary>
    public class ProgressiveRateResult
    {
        /// <summary>
        /// 計算に使った税率表です。
        /// </summary>
        public ProgressiveRateTable Table { get; set; }
        /// <summary>
        /// 計算対象となった算定基礎額です。
        /// </summary>
        public double BaseValue { get; set; }
        /// <summary>
        /// ユーザーが入力した算定基礎額の単位です。
        /// </summary>
        public string BaseUnit { get; set; }
        /// <summary>
        /// 万円単位に換算した算定基礎額です。
        /// </summary>
        public double BaseValueWan { get; set; }
        /// <summary>
        /// 結果表示に使う単位です。
        /// </summary>
        public string ResultUnit { get; set; }
        /// <summary>
        /// 結果の端数処理桁数です。
        /// </summary>
        public int Decimals { get; set; }
        /// <summary>
        /// 丸め前の計算結果です。
        /// </summary>
        public double ResultValue { get; set; }
        /// <summary>
        /// 丸め後の表示用計算結果文字列です。
        /// </summary>
        public string ResultText { get; set; }
        /// <summary>
        /// 算定基礎額に当たる区分名です。
        /// </summary>
        public string HitRangeText { get; set; }
        /// <summary>
        /// 計算過程の各区分明細です。
        /// </summary>
        public List<ProgressiveRateStep> Steps { get; set; }
    }


    /// <summary>
    /// 累進区分計算の過程明細です。
    /// </summary>
    public class ProgressiveRateStep
    {
        /// <summary>
        /// 計算式上の行順です。
        /// </summary>
        public int SortNo { get; set; }
        /// <summary>
        /// 表示用の区分範囲です。
        /// </summary>
        public string RangeText { get; set; }
        /// <summary>
        /// 区分に適用された税率です。
        /// </summary>
        public double Rate { get; set; }
        /// <summary>
        /// この明細が計算に使った基礎額です。
        /// </summary>
        public double SegmentBase { get; set; }
        /// <summary>
        /// この区分が追加した金額です。
        /// </summary>
        public double SegmentAmount { get; set; }
        /// <summary>
        /// この区分まで積み上がった累進額です。
        /// </summary>
        public double AccumulatedAmount { get; set; }
        /// <summary>
        /// 画面表示用に整形した計算式です。
        /// </summary>
        public string Formula { get; set; }
    }


    /// <summary>
    /// 累進区分の税率明細 1 件ぶんのシードデータです。
    /// </summary>
    internal class ProgressiveRateBracketSeed
    {
        /// <summary>
        /// 区分の下限です。
        /// </summary>
        public double LowerBound { get; set; }
        /// <summary>
        /// 区分の上限です。null は無制限です。
        /// </summary>
        public double? UpperBound { get; set; }
        /// <summary>
        /// 画面表示用の区分範囲です。
        /// </summary>
        public string RangeText { get; set; }
        /// <summary>
        /// 区分に適用される税率です。
        /// </summary>
        public double Rate { get; set; }
        /// <summary>
        /// 説明や例算に使う算定基礎額です。
        /// </summary>
        public double ExampleBase { get; set; }
        /// <summary>
        /// 説明や例算に使う計算式です。
        /// </summary>
        public string ExampleFormula { get; set; }
        /// <summary>
        /// 説明や例算に使う結果値です。
        /// </summary>
        public double ExampleResult { get; set; }
    }
}
