/*
 * Computes a tiered consulting fee from a base value and a list of rate brackets, then applies a
 * professional factor, a discount factor and optional add-on charges. Calculate refuses standards
 * flagged by ReviewReason, checks that the brackets run contiguously from zero to an open-ended
 * last tier, and sums each tier's share as a progressive charge. ApplyAddons then takes the result
 * of Calculate and adds add-on amounts from CalculateAddonSelections. All amounts are kept
 * internally in the "wan" scale, and they are converted to the result unit only for the value and
 * text fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MelraTec.Component
{
  public static class ChargeStandardRules
  {
    /// <summary>
    /// Upper limit for the decimals argument of Calculate; the argument is clamped into 0..6 before
    /// formatting.
    /// </summary>
    private const int MaxResultDecimals = 6;

    public static string ReviewReason(string code)
    {
      // Returns a non-null reason only for these three codes; any other code, including null,
      // yields null and so passes EnsureAvailable.
      if (code == "BEIJING_2015" || code == "JILIN_2020" || code == "HAINAN_2020") return "收录数据存在分档边界异常，原模板尚未找到；完成原文复核前暂停计算。";
      return null;
    }

    public static void EnsureAvailable(string code)
    {
      var reason = ReviewReason(code);
      if (reason != null) throw new InvalidOperationException(reason);
    }

    public static List<ChargeRateBracket> NormalizeBrackets(string code, List<ChargeRateBracket> source)
    {
      // Copies each row first so that overwriting bounds below leaves the caller's bracket objects
      // untouched.
      var rows = source.Select(x => new ChargeRateBracket {
        Id=x.Id, StandardCode=x.StandardCode, ItemCode=x.ItemCode, FactorCode=x.FactorCode,
        LowerBound=x.LowerBound, UpperBound=x.UpperBound, RangeText=x.RangeText, Rate=x.Rate,
        RateUnit=x.RateUnit, SortNo=x.SortNo
      }).ToList();
      // For these two codes the stored bounds are replaced by position with a fixed table; every
      // other code keeps its own bounds. Calculate does not call this method.
      double[] bounds = code == "GUANGXI_2019" ? new double[]{0,1000,5000,20000,50000} : code == "CHONGQING_2013" ? new double[]{0,500,1000,5000,10000} : null;
      if (bounds != null && rows.Count > 0)
      {
        if (rows.Count != bounds.Length) throw new InvalidOperationException("该标准分档数量与原模板不一致，请核实资料。");
        // Row i gets bounds[i] as its lower bound and the next entry as its upper bound, and the
        // last row stays unbounded. With the first table, row 0 becomes 0..1000 and row 4 becomes
        // 50000..open.
        for (int i=0;i<rows.Count;i++) { rows[i].LowerBound=bounds[i]; rows[i].UpperBound=i+1 < bounds.Length ? bounds[i+1] : (double?)null; }
      }
      return rows;
    }

    private static void ValidateBrackets(List<ChargeRateBracket> rows)
    {
      // Tracks where the next row must start. The first row must start at 0, and each later row at
      // the previous upper bound within 1e-6, which rejects gaps and overlaps.
      double expected=0;
      for (int i=0;i<rows.Count;i++)
      {
        var row=rows[i];
        // Only the final row may have no upper bound.
        bool unboundedOnly=row.UpperBound==null && i!=rows.Count-1;
        if (!IsFinite(row.LowerBound) || !IsFinite(row.Rate) || row.Rate<0 || Math.Abs(row.LowerBound-expected)>0.000001 || (row.UpperBound.HasValue && (!IsFinite(row.UpperBound.Value) || row.UpperBound.Value<=row.LowerBound)) || unboundedOnly || (row.RateUnit!="%" && row.RateUnit!="‰")) throw new InvalidOperationException("费率分档存在空缺、重叠或异常，请核实原标准后再计算。");
        if (row.UpperBound.HasValue) expected=row.UpperBound.Value;
      }
      // The last row must be open-ended so that any base value above zero falls in some tier.
      if (rows.Count>0 && rows[rows.Count-1].UpperBound.HasValue) throw new InvalidOperationException("费率分档未覆盖末档，请核实原标准后再计算。");
    }

    public static ChargeStandardResult Calculate(ChargeStandard standard, ChargeConsultingItem item, ChargeProfessionalFactor factor, List<ChargeRateBracket> brackets, double baseValue, string baseUnit, string resultUnit, int decimals, double discountFactor)
    {
      if(!IsFinite(baseValue)) throw new InvalidOperationException("收费基数不是有效数字");
      if(!IsFinite(discountFactor)) throw new InvalidOperationException("优惠系数不是有效数字");
      if(baseValue<0) throw new InvalidOperationException("收费基数不能小于0");
      if(discountFactor<0) throw new InvalidOperationException("优惠系数不能小于0");
      decimals=Math.Max(0,Math.Min(MaxResultDecimals,decimals));
      if(standard==null || item==null || factor==null) throw new InvalidOperationException("收费标准、咨询项目或专业类别不存在");
      // This check runs after the argument checks, so bad numbers are reported before a standard
      // under review.
      EnsureAvailable(standard.Code);
      if(brackets==null) brackets=new List<ChargeRateBracket>();
      if(brackets.Count==0) throw new InvalidOperationException("当前收费标准尚未配置可计算的费率分档");
      ValidateBrackets(brackets);
      double wan=NormalizeToWan(baseValue,baseUnit);
      if(!IsFinite(wan)) throw new InvalidOperationException("收费基数折算结果不是有效数字");
      double total=0; var steps=new List<ChargeStandardStep>();
      ChargeRateBracket hit=null;
      // Charges each tier only on the part of the base inside it. For brackets 0..100 at 1 ‰ and
      // 100..open at 0.5 % with wan=150: 100×0.001×1=0.1, then 50×0.01×0.5=0.25, so total is 0.35
      // and hit is the second row.
      foreach(var b in brackets)
      {
        // A base of 0 stops at the first row, which leaves steps empty and hit null.
        if(wan<=b.LowerBound) break;
        double upper=b.UpperBound==null ? wan : b.UpperBound.Value;
        double highLimit=Math.Min(wan,upper);
        double segment=Math.Max(0,highLimit-b.LowerBound);
        if(segment<=0) continue;
        double amount=segment*GetRateMultiplier(b.RateUnit)*b.Rate; total+=amount; hit=b;
        steps.Add(new ChargeStandardStep{SortNo=b.SortNo,RangeText=b.RangeText,Rate=b.Rate,RateUnit=b.RateUnit,SegmentBase=segment,SegmentAmount=amount,AccumulatedAmount=total,Formula=BuildStepFormula(segment,b.Rate,b.RateUnit,amount)});
        // Stops once the base ends inside this tier, so later rows are never visited.
        if(b.UpperBound==null || wan<= b.UpperBound.Value) break;
      }
      double adjusted=total*factor.Factor; double discounted=adjusted*discountFactor;
      if(!IsFinite(total) || !IsFinite(adjusted) || !IsFinite(discounted)) throw new InvalidOperationException("收费计算结果超出可处理范围");
      // The value fields and the text fields are converted from the same totals; the text uses
      // invariant-culture fixed-point formatting with the clamped decimals.
      return new ChargeStandardResult{Standard=standard,Item=item,Factor=factor,Brackets=brackets,BaseValue=baseValue,BaseUnit=baseUnit,BaseValueWan=wan,ResultUnit=resultUnit,Decimals=decimals,DiscountFactor=discountFactor,BaseFeeWan=total,AdjustedFeeWan=adjusted,DiscountedFeeWan=discounted,BaseFeeValue=ConvertFromWan(total,resultUnit),AdjustedFeeValue=ConvertFromWan(adjusted,resultUnit),DiscountedFeeValue=ConvertFromWan(discounted,resultUnit),BaseFeeText=ConvertFromWan(total,resultUnit).ToString("F"+decimals,CultureInfo.InvariantCulture),AdjustedFeeText=ConvertFromWan(adjusted,resultUnit).ToString("F"+decimals,CultureInfo.InvariantCulture),DiscountedFeeText=ConvertFromWan(discounted,resultUnit).ToString("F"+decimals,CultureInfo.InvariantCulture),HitRangeText=hit==null?"未产生计费区间":hit.RangeText,Steps=steps};
    }

    private static double NormalizeToWan(double value, string unit)
    {
      switch(unit)
      {
        // Only "元" is rescaled, dividing by 10000; any other unit string, null included, is taken
        // as already in wan.
        case "元": return value/10000d;
        default: return value;
      }
    }

    private static double ConvertFromWan(double value, string unit)
    {
      switch(unit)
      {
        case "元": return value*10000d;
        default: return value;
      }
    }

    private static double GetRateMultiplier(string rateUnit)
    {
      switch(rateUnit)
      {
        case "%": return 0.01d;
        // Any unit other than "%" is treated as per mille. After ValidateBrackets only "‰" reaches
        // this case.
        default: return 0.001d;
      }
    }

    private static string BuildStepFormula(double segmentBase, double rate, string rateUnit, double amount)
    {
      return FormatNumber(segmentBase, 2)+"×"+FormatNumber(rate, 3)+NormalizeRateUnit(rateUnit)+"="+FormatNumber(amount, 4);
    }

    private static string FormatNumber(double value, int maxDecimals)
    {
      // Rounds first, then the '#' format drops trailing zeros, so 100.50 with 2 decimals renders
      // "100.5" and 3.0 renders "3".
      return Math.Round(value, maxDecimals).ToString("0."+new string('#', maxDecimals), CultureInfo.InvariantCulture);
    }

    private static string NormalizeRateUnit(string rateUnit)
    {
      return string.IsNullOrWhiteSpace(rateUnit) ? "‰" : rateUnit;
    }

    internal static bool IsFinite(double value)
    {
      return !double.IsNaN(value) && !double.IsInfinity(value);
    }

    public static List<ChargeAddonSelection> CalculateAddonSelections(List<ChargeAddon> addons, string mode, IEnumerable<ChargeAddonInput> inputs)
    {
      var selections=new List<ChargeAddonSelection>();
      // Any mode other than "included" or "separate" (compared case-insensitively) yields an empty
      // list.
      bool effective = string.Equals(mode,"included",StringComparison.OrdinalIgnoreCase) || string.Equals(mode,"separate",StringComparison.OrdinalIgnoreCase);
      double total=0;
      // Reads at most the first 200 inputs.
      if(effective&&inputs!=null) foreach(var input in inputs.Take(200))
      {
        if(input==null||!IsFinite(input.Quantity)||input.Quantity<=0) continue;
        // Inputs with an unknown code are skipped. Repeated codes each produce their own
        // selection.
        var addon=addons.FirstOrDefault(x=>x.Code==input.Code);
        if(addon==null) continue;
        // Divides by 10000 to express price×quantity in wan, so 3 units at 5000 give 1.5.
        double amount=input.Quantity*addon.Price/10000d;
        // The running total is kept only for this overflow check.
        if(!IsFinite(amount)||!IsFinite(total+amount)) throw new InvalidOperationException("附加收费金额超出可处理范围。");
        selections.Add(new ChargeAddonSelection{Code=addon.Code,Name=addon.Name,BaseName=addon.BaseName,Price=addon.Price,Unit=addon.Unit,Quantity=input.Quantity,AmountWan=amount}); total+=amount;
      }
      return selections;
    }

    public static void ApplyAddons(ChargeStandardResult result, List<ChargeAddon> addons, string mode, IEnumerable<ChargeAddonInput> inputs)
    {
      double amount = CalculateAddonSelections(addons,mode,inputs).Sum(item=>item.AmountWan);
      result.AddonAmountWan = amount;
      result.IsAddonIncluded = string.Equals(mode,"included",StringComparison.OrdinalIgnoreCase) && amount>0;
      // In "separate" mode the add-on amount is recorded and formatted but left out of the final
      // fee.
      result.FinalFeeWan = result.DiscountedFeeWan + (result.IsAddonIncluded?amount:0);
      if(!IsFinite(result.FinalFeeWan)) throw new InvalidOperationException("收费计算结果超出可处理范围");
      result.AddonAmountText=ConvertFromWan(amount,result.ResultUnit).ToString("F"+result.Decimals,CultureInfo.InvariantCulture);
      result.FinalFeeText=ConvertFromWan(result.FinalFeeWan,result.ResultUnit).ToString("F"+result.Decimals,CultureInfo.InvariantCulture);
    }
  }
}
