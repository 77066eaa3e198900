/*
 * Generates synthetic person data in a Chinese format: 18-character ID numbers, names, genders,
 * ages, 11-digit mobile numbers, provinces and education levels, each drawn from weighted tables.
 * An ID is built from a four-digit region key picked by weight, two random digits, a random birth
 * date, a three-digit sequence number whose parity encodes gender, and a computed check character.
 * Names, genders, ages and phone numbers are then read back from that ID: the year and gender
 * choose a given-name table, the region key chooses a province and its phone segment, and the
 * birth date gives the age. The count-based generators other than the education one first fill
 * fresh lookup tables through InitializeData. A single static Random is shared by every method and
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Miravik.Common
{
    /// <summary>
    /// The name tables are instance fields, built each time an object is created. The surname,
    /// phone, weight and region caches are static and are built on the first read of their
    /// properties.
    /// </summary>
    public class RandomGenerator
    {
        /// <summary>
        /// One generator is shared by every method and every instance, so successive calls continue
        /// one pseudo-random sequence rather than reseeding. Region picks, dates, sequence numbers,
        /// phone suffixes and fallback ages all come from it.
        /// </summary>
        private static Random random = new Random();
        /// <summary>
        /// Builds count PersonInfo records. Every record starts from a newly generated ID, because
        /// age, the name table, the gender and the phone province are all read back from it. The
        /// include flags only decide which fields are kept in the output. Fields that are not
        /// requested end up as empty strings, while Age is filled in every record. A count of zero
        /// or less skips the loop and returns an empty list. Each call rebuilds the region tables
        /// through InitializeData, which writes one console line per region entry.
        /// </summary>
        public List<PersonInfo> GenerateRandomData(int count, bool includeID, bool includeName, bool includeGender, bool includePhone )
        {
            //这个字典用来存储所有代码的百分比权重。
            Dictionary<string, double> CodeWeights = new Dictionary<string, double>();

            //此字典存储地区编码对应的省份
            Dictionary<int, string> regionCodeToProvince = new Dictionary<int, string>();

            //此字典用来存储省份、手机号段的对应关系
            Dictionary<string, List<string>> provincePhoneData = new Dictionary<string, List<string>>{
                {"北京市", new List<string>{ "1330100", "1530110", "1890100","1991010" }},
                {"天津市", new List<string>{ "1330220", "1530221", "1890222","1990225"}},
                {"河北省", new List<string>{ "1330310", "1530311", "1890312","1990313"}},
                {"山西省", new List<string>{ "1330350", "1530351", "1890352","1990354"}},
                {"内蒙古自治区", new List<string>{ "1330470", "1530471", "1890472","1990473"}},
                {"辽宁省", new List<string>{ "1330410", "1530411", "1890412","1990413"}},
                {"吉林省", new List<string>{ "1330430", "1530431", "1890432","1990433"}},
                {"黑龙江省", new List<string>{ "1330450", "1530451", "1890452","1990453"}},
                {"上海市", new List<string>{ "1330170", "1530190", "1890160","1991700"}},
                {"江苏省", new List<string>{ "1330510", "1530511", "1890512","1990513"}},
                {"浙江省", new List<string>{ "1330570", "1530580", "1890680","1990571" }},
                {"安徽省", new List<string>{ "1330550", "1530551", "1890552","1990553" }},
                {"福建省", new List<string>{ "1330590", "1530591", "1890592","1990593" }},
                {"江西省", new List<string>{ "1330790", "1530791", "1890792","1990793"}},
                {"山东省", new List<string>{ "1330540","1530541","1890546","1990549"}},
                {"河南省", new List<string>{ "1330370", "1530371", "1890373","1990374"}},
                {"湖北省", new List<string>{ "1330710", "1530711", "1890712","1990717"}},
                {"湖南省", new List<string>{ "1330730", "1530731", "1890733","1990734"}},
                {"广东省", new List<string>{ "1330200", "1530270", "1890300","1992800"}},
                {"广西壮族自治区", new List<string>{ "1330770", "1530771", "1890772","1990773"}},
                {"海南省", new List<string>{ "1330890", "1530891", "1890892","1990893"}},
                {"重庆市", new List<string>{ "1330230", "1530233", "1890235","1990236"}},
                {"四川省", new List<string>{ "1330810", "1530813", "1890817","1990820"}},
                {"贵州省", new List<string>{ "1330850", "1530851", "1890852","1990853"}},
                {"云南省", new List<string>{ "1330870", "1530871", "1890872","1990874"}},
                {"西藏自治区", new List<string>{ "1330896", "1530897", "1890898","1990899"}},
                {"陕西省", new List<string>{ "1330290", "1530291", "1890293","1990295"}},
                {"甘肃省", new List<string>{ "1330930", "1530931", "1890932","1990933"}},
                {"青海省", new List<string>{ "1330970", "1530971", "1890972","1990973"}},
                {"宁夏回族自治区", new List<string>{ "1330950", "1530951", "1890952","1990953"}},
                {"新疆维吾尔自治区", new List<string>{ "1330990", "1530991", "1890993","1990994"}}
            };

            //这个列表用来存储姓氏和它的权重
            List<(string surname, double weight)> surnameData = new List<(string surname, double weight)>
            {
                ("王", 0.07), ("李", 0.14), ("张", 0.21), ("刘", 0.26),
                ("陈", 0.31), ("杨", 0.35), ("黄", 0.37), ("赵", 0.39),
                ("吴", 0.41), ("周", 0.43), ("徐", 0.44), ("孙", 0.45),
                ("马", 0.46), ("朱", 0.47), ("胡", 0.48), ("郭", 0.49),
                ("何", 0.50), ("林", 0.51), ("罗", 0.52), ("高", 0.53),
                ("郑", 0.54), ("梁", 0.55), ("谢", 0.56), ("宋", 0.57),
                ("唐", 0.58), ("许", 0.59), ("韩", 0.60), ("邓", 0.61),
                ("冯", 0.62), ("曹", 0.63), ("彭", 0.64), ("曾", 0.65),
                ("肖", 0.66), ("田", 0.67), ("董", 0.68), ("潘", 0.69),
                ("袁", 0.70), ("蔡", 0.71), ("蒋", 0.71), ("余", 0.715),
                ("于", 0.719), ("杜", 0.724), ("叶", 0.729), ("程", 0.733),
                ("魏", 0.738), ("苏", 0.743), ("吕", 0.747), ("丁", 0.752),
                ("任", 0.757), ("卢", 0.761), ("姚", 0.766), ("沈", 0.771),
                ("钟", 0.776), ("姜", 0.780), ("崔", 0.785), ("潭", 0.790),
                ("陆", 0.794), ("范", 0.799), ("汪", 0.804), ("廖", 0.808),
                ("石", 0.813), ("金", 0.818), ("韦", 0.822), ("贾", 0.827),
                ("夏", 0.832), ("付", 0.836), ("方", 0.841), ("邹", 0.846),
                ("熊", 0.850), ("白", 0.855), ("孟", 0.860), ("秦", 0.864),
                ("邱", 0.869), ("侯", 0.874), ("江", 0.878), ("尹", 0.883),
                ("薛", 0.888), ("闫", 0.893), ("段", 0.897), ("雷", 0.902),
                ("龙", 0.907), ("黎", 0.911), ("史", 0.916), ("陶", 0.921),
                ("贺", 0.925), ("毛", 0.930), ("郝", 0.935), ("顾", 0.939),
                ("龚", 0.944), ("邵", 0.949), ("万", 0.953), ("罩", 0.958),
                ("武", 0.963), ("钱", 0.967), ("戴", 0.972), ("严", 0.977),
                ("莫", 0.981), ("孔", 0.986), ("向", 0.991),("常",0.995)
            };

            //第一个参数为身份证号字典，第二个参数为身份证前面四个省份代码的键值对
            InitializeData(CodeWeights, regionCodeToProvince);

            //证件号码生成
            List<PersonInfo> peoples = new List<PersonInfo>();
            // One iteration per record. Every per-record value is re-declared inside the loop, so
            // nothing carries over from the previous person.
            for (int i = 0; i < count; i++)
            {
                // These empty defaults are what land in the PersonInfo when the matching field is
                // not requested.
                string lastName = "";
                string firstName = "";
                string gender = "";
                string randomPhoneNumber = "";
                // Stays 0 when extraction is short-circuited, which happens only when neither
                // names nor gender are wanted. With includeName true, extraction runs and the real
                // birth year replaces it.
                int year = 0;
                //生成身份证证件号
                string randomIDWithFourDigitCodeWeights = GenerateRandomIDWithFourDigitCodeWeights(CodeWeights);
                //计算年龄
                int age = CalculateAgeFromIdCard(randomIDWithFourDigitCodeWeights);
                //提取年龄和性别
                if ((includeGender == true || includeName == true) && TryExtractYearAndGender(randomIDWithFourDigitCodeWeights, out year, out gender))
                {

                }

                //生成姓名
                if (includeName)
                {
                    //最接近的年份
                    int[] referenceYears = { 1980, 1990, 2000 };
                    // Collapses the birth year to a name-table decade. A 1984 birth maps to 1980,
                    // 1986 to 1990, and 1995 to 1990, because a tie keeps the earlier reference.
                    // 2004 maps to 2000.
                    int nearest = FindNearestYear(year, referenceYears);

                    // Surname and given name are drawn independently. Only the given name depends
                    // on the decade and on the gender read from the ID.
                    lastName = LastName(surnameData);
                    // gender here is still the value extracted from the ID. It is cleared further
                    // down when includeGender is false, and that clearing must stay after this
                    // call so the right table is chosen.
                    firstName = FirstName(nearest, gender);
                }
                //获取手机号码
                if (includePhone)
                {
                    //前四个数字
                    string pre = randomIDWithFourDigitCodeWeights.Substring(0, 4);
                    // The first four ID characters are the weighted region key, parsed to int to
                    // match the map's int keys. For example, an ID starting "3101" gives 3101,
                    // which resolves to 上海市. A key missing from the map yields null from the
                    // lookup.
                    string provinceToLookup = GetProvinceByRegionCode(regionCodeToProvince, int.Parse(pre));

                    //随机手机号段
                    randomPhoneNumber = GetRandomPhoneSegment(provincePhoneData, provinceToLookup);

                    //生成手机号
                    int lastFourDigits = random.Next(0, 10000); // 生成 0000 到 9999 的随机数
                    // Zero-padding keeps the number at 11 digits: a seven-digit segment plus, for
                    // example, 42 rendered as "0042".
                    randomPhoneNumber += lastFourDigits.ToString().PadLeft(4, '0');
                }
                //判断性别是否被选中
                if (!includeGender)
                {
                    // Cleared only after the name step, because FirstName needed the gender to
                    // pick its table even when the gender itself is not to be shown.
                    gender = "";
                }
                if (!includeID)
                {
                    // Blanked last because age, name and phone have already been derived from it.
                    // The record keeps those derived values even though the ID itself is hidden.
                    randomIDWithFourDigitCodeWeights = "";
                }
                // Surname and given name are joined with no separator. When includeName is false,
                // both parts are empty and Name is an empty string.
                peoples.Add(new PersonInfo { Name = lastName + firstName, IDCard = randomIDWithFourDigitCodeWeights, PhoneNumber = randomPhoneNumber, Gender = gender, Age = age });
            }

            return peoples;
        }

        /// <summary>
        /// Returns the age in completed years for the birth date held at positions 6–13 of an
        /// 18-character ID, measured against the local clock. An input that is null or empty, is
        /// not 18 characters long, has a year, month or day that fails to parse, or forms an
        /// impossible date gets a random age of 18 to 65 instead of an error.
        /// </summary>
        private static int CalculateAgeFromIdCard(string idNumber)
        {
            // 1. 安全提取出生日期
            if (string.IsNullOrEmpty(idNumber) ||
                idNumber.Length != 18 ||
                !int.TryParse(idNumber.Substring(6, 4), out int year) ||
                !int.TryParse(idNumber.Substring(10, 2), out int month) ||
                !int.TryParse(idNumber.Substring(12, 2), out int day))
            {
                // Random.Next has an exclusive upper bound, so the fallback age is 18 to 65
                // inclusive.
                return random.Next(18, 66);
            }

            // 2. 验证生成有效的出生日期（自动处理闰年/月天数）
            DateTime birthDate;
            // DateTime's constructor throws ArgumentOutOfRangeException for values such as month
            // 13, day 0 or the 30th of February. This is how calendar validity, leap years
            // included, is checked here.
            try
            {
                // Generated IDs always hold real dates, so this only fails for IDs built
                // elsewhere.
                birthDate = new DateTime(year, month, day);
            }
            catch (ArgumentOutOfRangeException)
            {
                // An impossible date falls back to the same 18–65 random age as a malformed ID.
                return random.Next(18, 66);
            }

            // 3. 精确计算当前年龄（使用 DateTime.Now）
            DateTime today = DateTime.Now;
            // A plain difference of calendar years. It is one too high until this year's birthday
            // has passed, which the next check corrects.
            int age = today.Year - birthDate.Year;

            // 若今天的月份/日期未超过出生日期，则年龄减1
            if (today.Month < birthDate.Month || (today.Month == birthDate.Month && today.Day < birthDate.Day))
            {
                // Example: birth month 6, day 15, with today at month 3, day 1 of a year 30 later,
                // gives 30 and then drops to 29. On month 6, day 15 itself neither condition holds
                // and the age stays 30.
                age--;
            }

            // 4. 确保年龄非负
            return Math.Max(age, 0);
        }

        /// <summary>
        /// Same record builder as the five-argument overload, except that flag is passed to the ID
        /// generator to fix the gender digit. A flag of 1 yields male IDs and any other value
        /// yields female IDs. Because the name table and Gender are both read back from the ID, the
        /// flag steers them too. Age, surname and phone are chosen as in the other overload.
        /// </summary>
        public List<PersonInfo> GenerateRandomData(int count, bool includeID, bool includeName, bool includeGender, bool includePhone,int flag )
        {
            //这个字典用来存储所有代码的百分比权重。
            Dictionary<string, double> CodeWeights = new Dictionary<string, double>();

            //此字典存储地区编码对应的省份
            Dictionary<int, string> regionCodeToProvince = new Dictionary<int, string>();

            //此字典用来存储省份、手机号段的对应关系
            Dictionary<string, List<string>> provincePhoneData = new Dictionary<string, List<string>>{
                {"北京市", new List<string>{ "1330100", "1530110", "1890100","1991010" }},
                {"天津市", new List<string>{ "1330220", "1530221", "1890222","1990225"}},
                {"河北省", new List<string>{ "1330310", "1530311", "1890312","1990313"}},
                {"山西省", new List<string>{ "1330350", "1530351", "1890352","1990354"}},
                {"内蒙古自治区", new List<string>{ "1330470", "1530471", "1890472","1990473"}},
                {"辽宁省", new List<string>{ "1330410", "1530411", "1890412","1990413"}},
                {"吉林省", new List<string>{ "1330430", "1530431", "1890432","1990433"}},
                {"黑龙江省", new List<string>{ "1330450", "1530451", "1890452","1990453"}},
                {"上海市", new List<string>{ "1330170", "1530190", "1890160","1991700"}},
                {"江苏省", new List<string>{ "1330510", "1530511", "1890512","1990513"}},
                {"浙江省", new List<string>{ "1330570", "1530580", "1890680","1990571" }},
                {"安徽省", new List<string>{ "1330550", "1530551", "1890552","1990553" }},
                {"福建省", new List<string>{ "1330590", "1530591", "1890592","1990593" }},
                {"江西省", new List<string>{ "1330790", "1530791", "1890792","1990793"}},
                {"山东省", new List<string>{ "1330540","1530541","1890546","1990549"}},
                {"河南省", new List<string>{ "1330370", "1530371", "1890373","1990374"}},
                {"湖北省", new List<string>{ "1330710", "1530711", "1890712","1990717"}},
                {"湖南省", new List<string>{ "1330730", "1530731", "1890733","1990734"}},
                {"广东省", new List<string>{ "1330200", "1530270", "1890300","1992800"}},
                {"广西壮族自治区", new List<string>{ "1330770", "1530771", "1890772","1990773"}},
                {"海南省", new List<string>{ "1330890", "1530891", "1890892","1990893"}},
                {"重庆市", new List<string>{ "1330230", "1530233", "1890235","1990236"}},
                {"四川省", new List<string>{ "1330810", "1530813", "1890817","1990820"}},
                {"贵州省", new List<string>{ "1330850", "1530851", "1890852","1990853"}},
                {"云南省", new List<string>{ "1330870", "1530871", "1890872","1990874"}},
                {"西藏自治区", new List<string>{ "1330896", "1530897", "1890898","1990899"}},
                {"陕西省", new List<string>{ "1330290", "1530291", "1890293","1990295"}},
                {"甘肃省", new List<string>{ "1330930", "1530931", "1890932","1990933"}},
                {"青海省", new List<string>{ "1330970", "1530971", "1890972","1990973"}},
                {"宁夏回族自治区", new List<string>{ "1330950", "1530951", "1890952","1990953"}},
                {"新疆维吾尔自治区", new List<string>{ "1330990", "1530991", "1890993","1990994"}}
            };

            //这个列表用来存储姓氏和它的权重
            List<(string surname, double weight)> surnameData = new List<(string surname, double weight)>
            {
                ("王", 0.07), ("李", 0.14), ("张", 0.21), ("刘", 0.26),
                ("陈", 0.31), ("杨", 0.35), ("黄", 0.37), ("赵", 0.39),
                ("吴", 0.41), ("周", 0.43), ("徐", 0.44), ("孙", 0.45),
                ("马", 0.46), ("朱", 0.47), ("胡", 0.48), ("郭", 0.49),
                ("何", 0.50), ("林", 0.51), ("罗", 0.52), ("高", 0.53),
                ("郑", 0.54), ("梁", 0.55), ("谢", 0.56), ("宋", 0.57),
                ("唐", 0.58), ("许", 0.59), ("韩", 0.60), ("邓", 0.61),
                ("冯", 0.62), ("曹", 0.63), ("彭", 0.64), ("曾", 0.65),
                ("肖", 0.66), ("田", 0.67), ("董", 0.68), ("潘", 0.69),
                ("袁", 0.70), ("蔡", 0.71), ("蒋", 0.71), ("余", 0.715),
                ("于", 0.719), ("杜", 0.724), ("叶", 0.729), ("程", 0.733),
                ("魏", 0.738), ("苏", 0.743), ("吕", 0.747), ("丁", 0.752),
                ("任", 0.757), ("卢", 0.761), ("姚", 0.766), ("沈", 0.771),
                ("钟", 0.776), ("姜", 0.780), ("崔", 0.785), ("潭", 0.790),
                ("陆", 0.794), ("范", 0.799), ("汪", 0.804), ("廖", 0.808),
                ("石", 0.813), ("金", 0.818), ("韦", 0.822), ("贾", 0.827),
                ("夏", 0.832), ("付", 0.836), ("方", 0.841), ("邹", 0.846),
                ("熊", 0.850), ("白", 0.855), ("孟", 0.860), ("秦", 0.864),
                ("邱", 0.869), ("侯", 0.874), ("江", 0.878), ("尹", 0.883),
                ("薛", 0.888), ("闫", 0.893), ("段", 0.897), ("雷", 0.902),
                ("龙", 0.907), ("黎", 0.911), ("史", 0.916), ("陶", 0.921),
                ("贺", 0.925), ("毛", 0.930), ("郝", 0.935), ("顾", 0.939),
                ("龚", 0.944), ("邵", 0.949), ("万", 0.953), ("罩", 0.958),
                ("武", 0.963), ("钱", 0.967), ("戴", 0.972), ("严", 0.977),
                ("莫", 0.981), ("孔", 0.986), ("向", 0.991),("常",0.995)
            };

            //第一个参数为身份证号字典，第二个参数为身份证前面四个省份代码的键值对
            InitializeData(CodeWeights, regionCodeToProvince);

            //证件号码生成
            List<PersonInfo> peoples = new List<PersonInfo>();
            // One record per iteration. The body matches the other overload apart from the flag
            // handed to the ID generator, so the two loops need to be kept in step.
            for (int i = 0; i < count; i++)
            {
                string lastName = "";
                string firstName = "";
                string gender = "";
                string randomPhoneNumber = "";
                // Remains 0 only when neither names nor gender are requested, because the
                // extraction call is then short-circuited by the && operator.
                int year = 0;
                //生成身份证证件号
                string randomIDWithFourDigitCodeWeights = GenerateRandomIDWithFourDigitCodeWeights(CodeWeights,flag);
                //计算年龄
                int age = CalculateAgeFromIdCard(randomIDWithFourDigitCodeWeights);
                //提取年龄和性别
                if ((includeGender == true || includeName == true) && TryExtractYearAndGender(randomIDWithFourDigitCodeWeights, out year, out gender))
                {

                }

                //生成姓名
                if (includeName)
                {
                    //最接近的年份
                    int[] referenceYears = { 1980, 1990, 2000 };
                    // Decade lookup on the birth year taken from the flagged ID; for example, 2001
                    // maps to 2000.
                    int nearest = FindNearestYear(year, referenceYears);

                    lastName = LastName(surnameData);
                    // The gender here comes from an ID whose parity digit was forced by flag, so a
                    // flag of 1 selects a male given-name table.
                    firstName = FirstName(nearest, gender);
                }
                //获取手机号码
                if (includePhone)
                {
                    //前四个数字
                    string pre = randomIDWithFourDigitCodeWeights.Substring(0, 4);
                    // Parses the four-digit region key at the start of the ID to find its province
                    // for the phone segment.
                    string provinceToLookup = GetProvinceByRegionCode(regionCodeToProvince, int.Parse(pre));

                    //随机手机号段
                    randomPhoneNumber = GetRandomPhoneSegment(provincePhoneData, provinceToLookup);

                    //生成手机号
                    int lastFourDigits = random.Next(0, 10000); // 生成 0000 到 9999 的随机数
                    // Appends a zero-padded four-digit suffix to the seven-digit segment, giving
                    // an 11-digit number.
                    randomPhoneNumber += lastFourDigits.ToString().PadLeft(4, '0');
                }
                //判断性别是否被选中
                if (!includeGender)
                {
                    // Cleared after the name step, so FirstName has already used the forced
                    // gender.
                    gender = "";
                }
                if (!includeID)
                {
                    // Hidden only after every value derived from the ID has been computed.
                    randomIDWithFourDigitCodeWeights = "";
                }
                // Age is stored whatever the flags say. The other fields are empty strings when
                // not requested.
                peoples.Add(new PersonInfo { Name = lastName + firstName, IDCard = randomIDWithFourDigitCodeWeights, PhoneNumber = randomPhoneNumber, Gender = gender, Age = age });
            }

            return peoples;
        }
        //初始化身份证省份数据和 每个省份的前4位编码与省份的映射
        private void InitializeData(Dictionary<string, double> CodeWeights, Dictionary<int, string> regionCodeToProvince)
        {
            // Weight table of four-digit region keys. Each number is a percentage that the loop
            // below scales by 0.01. A key listed more than once has its shares added together, so
            // 4290, listed four times, ends with 4 × 0.241 × 0.01 = 0.00964.
            List<(string code, double weight)> new_CodeWeights = new List<(string code, double weight)>
            {
                ("1101", 1.55),
                ("1201", 0.98),
                ("1301", 0.48), ("1302", 0.48), ("1303", 0.48), ("1304", 0.48),
                ("1305", 0.48), ("1306", 0.48), ("1307", 0.48), ("1308", 0.48),
                ("1309", 0.48), ("1310", 0.48), ("1311", 0.48),
                ("1401", 0.225), ("1402", 0.225), ("1403", 0.225), ("1404", 0.225),
                ("1405", 0.225), ("1406", 0.225), ("1407", 0.225), ("1408", 0.225),
                ("1409", 0.225), ("1410", 0.225), ("1411", 0.225),
                ("1501", 0.142), ("1502", 0.142), ("1503", 0.142), ("1504", 0.142),
                ("1505", 0.142), ("1506", 0.142), ("1507", 0.142), ("1508", 0.142),
                ("1509", 0.142), ("1522", 0.142), ("1525", 0.142), ("1529", 0.142),
                ("2101", 0.216), ("2102", 0.216), ("2103", 0.216), ("2104", 0.216),
                ("2105", 0.216), ("2106", 0.216), ("2107", 0.216), ("2108", 0.216),
                ("2109", 0.216), ("2110", 0.216), ("2111", 0.216), ("2112", 0.216),
                ("2113", 0.216), ("2114", 0.216),
                ("2201", 0.19), ("2202", 0.19), ("2203", 0.19), ("2204", 0.19),
                ("2205", 0.19), ("2206", 0.19), ("2207", 0.19), ("2208", 0.19),
                ("2224", 0.19),
                ("2301", 0.174), ("2302", 0.174), ("2303", 0.174), ("2304", 0.174),
                ("2305", 0.174), ("2306", 0.174), ("2307", 0.174), ("2308", 0.174),
                ("2309", 0.174), ("2310", 0.174), ("2311", 0.174), ("2312", 0.174),
                ("2327", 0.174),
                ("3101", 1.76),
                ("3201", 0.462), ("3202", 0.462), ("3203", 0.462), ("3204", 0.462),
                ("3205", 0.462), ("3206", 0.462), ("3207", 0.462), ("3208", 0.462),
                ("3209", 0.462), ("3210", 0.462), ("3211", 0.462), ("3212", 0.462),
                ("3213", 0.462),
                ("3301", 0.415), ("3302", 0.415), ("3303", 0.415), ("3304", 0.415),
                ("3305", 0.415), ("3306", 0.415), ("3307", 0.415), ("3308", 0.415),
                ("3309", 0.415), ("3310", 0.415), ("3311", 0.415),
                ("3401", 0.27), ("3402", 0.27), ("3403", 0.27), ("3404", 0.27),
                ("3405", 0.27), ("3406", 0.27), ("3407", 0.27), ("3408", 0.27),
                ("3410", 0.27), ("3411", 0.27), ("3412", 0.27), ("3413", 0.27),
                ("3415", 0.27), ("3416", 0.27), ("3417", 0.27), ("3418", 0.27),
                ("3501", 0.327), ("3502", 0.327), ("3503", 0.327), ("3504", 0.327),
                ("3505", 0.327), ("3506", 0.327), ("3507", 0.327), ("3508", 0.327),
                ("3509", 0.327),
                ("3601", 0.291), ("3602", 0.291), ("3603", 0.291), ("3604", 0.291),
                ("3605", 0.291), ("3606", 0.291), ("3607", 0.291), ("3608", 0.291),
                ("3609", 0.291), ("3610", 0.291), ("3611", 0.291),
                ("3701", 0.449), ("3702", 0.449), ("3703", 0.449), ("3704", 0.449),
                ("3705", 0.449), ("3706", 0.449), ("3707", 0.449), ("3708", 0.449),
                ("3709", 0.449), ("3710", 0.449), ("3711", 0.449), ("3713", 0.449),
                ("3714", 0.449), ("3715", 0.449), ("3716", 0.449), ("3717", 0.449),
                ("4401", 0.425), ("4402", 0.425), ("4403", 0.425), ("4404", 0.425),
                ("4405", 0.425), ("4406", 0.425), ("4407", 0.425), ("4408", 0.425),
                ("4409", 0.425), ("4412", 0.425), ("4413", 0.425), ("4414", 0.425),
                ("4415", 0.425), ("4416", 0.425), ("4417", 0.425), ("4418", 0.425),
                ("4419", 0.425), ("4420", 0.425), ("4451", 0.425), ("4452", 0.425),
                ("4453", 0.425),
                ("4501", 0.254), ("4502", 0.254), ("4503", 0.254), ("4504", 0.254),
                ("4505", 0.254), ("4506", 0.254), ("4507", 0.254), ("4508", 0.254),
                ("4509", 0.254), ("4510", 0.254), ("4511", 0.254), ("4512", 0.254),
                ("4513", 0.254), ("4514", 0.254),
                ("4601", 0.178), ("4602", 0.178), ("4603", 0.178), ("4604", 0.178),
                ("5001", 2.27),
                ("5101", 0.282), ("5103", 0.282), ("5104", 0.282), ("5105", 0.282),
                ("5106", 0.282), ("5107", 0.282), ("5108", 0.282), ("5109", 0.282),
                ("5110", 0.282), ("5111", 0.282), ("5113", 0.282), ("5114", 0.282),
                ("5115", 0.282), ("5116", 0.282), ("5117", 0.282), ("5118", 0.282),
                ("5119", 0.282), ("5120", 0.282), ("5132", 0.282), ("5133", 0.282),
                ("5134", 0.282),
                ("5201", 0.303), ("5202", 0.303), ("5203", 0.303), ("5204", 0.303),
                ("5205", 0.303), ("5206", 0.303), ("5223", 0.303), ("5226", 0.303),
                ("5227", 0.303),
                ("5301", 0.209), ("5303", 0.209), ("5304", 0.209), ("5305", 0.209),
                ("5306", 0.209), ("5307", 0.209), ("5308", 0.209), ("5309", 0.209),
                ("5323", 0.209), ("5325", 0.209), ("5326", 0.209), ("5328", 0.209),
                ("5329", 0.209), ("5331", 0.209), ("5333", 0.209), ("5334", 0.209),
                ("5401", 0.037), ("5402", 0.037), ("5403", 0.037), ("5404", 0.037),
                ("5405", 0.037), ("5406", 0.037), ("5425", 0.037),
                ("6101", 0.28), ("6102", 0.28), ("6103", 0.28), ("6104", 0.28),
                ("6105", 0.28), ("6106", 0.28), ("6107", 0.28), ("6108", 0.28),
                ("6109", 0.28), ("6110", 0.28),
                ("6201", 0.126), ("6202", 0.126), ("6203", 0.126), ("6204", 0.126),
                ("6205", 0.126), ("6206", 0.126), ("6207", 0.126), ("6208", 0.126),
                ("6209", 0.126), ("6210", 0.126), ("6211", 0.126), ("6212", 0.126),
                ("6229", 0.126), ("6230", 0.126),
                ("6301", 0.053), ("6302", 0.053), ("6322", 0.053), ("6323", 0.053),
                ("6325", 0.053), ("6326", 0.053), ("6327", 0.053), ("6328", 0.053),
                ("6401", 0.102), ("6402", 0.102), ("6403", 0.102), ("6404", 0.102),
                ("6405", 0.102),
                ("6501", 0.131), ("6502", 0.131), ("6504", 0.131), ("6505", 0.131),
                ("6523", 0.131), ("6527", 0.131), ("6528", 0.131), ("6529", 0.131),
                ("6530", 0.131), ("6531", 0.131), ("6532", 0.131), ("6540", 0.131),
                ("6542", 0.131), ("6543", 0.131),
                ("4301", 0.336), ("4302", 0.336), ("4303", 0.336), ("4304", 0.336),
                ("4305", 0.336), ("4306", 0.336), ("4307", 0.336), ("4308", 0.336),
                ("4309", 0.336), ("4310", 0.336), ("4311", 0.336), ("4312", 0.336),
                ("4313", 0.336), ("4331", 0.336),
                ("4201", 0.241), ("4202", 0.241), ("4203", 0.241), ("4205", 0.241),
                ("4206", 0.241), ("4207", 0.241), ("4208", 0.241), ("4209", 0.241),
                ("4210", 0.241), ("4211", 0.241), ("4212", 0.241), ("4213", 0.241),
                ("4228", 0.241), ("4290", 0.241), ("4290", 0.241), ("4290", 0.241),
                ("4290", 0.241),
                ("4101", 0.391), ("4102", 0.391), ("4103", 0.391), ("4104", 0.391),
                ("4105", 0.391), ("4106", 0.391), ("4107", 0.391), ("4108", 0.391),
                ("4109", 0.391), ("4110", 0.391), ("4111", 0.391), ("4112", 0.391),
                ("4113", 0.391), ("4114", 0.391), ("4115", 0.391), ("4116", 0.391),
                ("4117", 0.391), ("4190", 0.391)
            };
            // 遍历需要加入的键值对
            foreach (var item in new_CodeWeights)
                 {
                     // Each tuple is a key and a percentage. The percentage is stored as a
                     // fraction; for example, 1.55 becomes 0.0155.
                     string key = item.code;
                     double value = item.weight;
            
                     // Adds to an existing entry instead of overwriting it. Repeated keys in the
                     // list, or a dictionary already filled by an earlier call, therefore get the
                     // sum of all their shares.
                     if (CodeWeights.ContainsKey(key))
                     {
                         CodeWeights[key] += value * 0.01;
                     }
                     else
                     {
                         // The first sighting of a key stores its fraction directly.
                         CodeWeights[key] = value * 0.01;
                     }
                 }
                 // Maps each int region key to a province name. These names must match the
                 // phone-segment table's keys exactly, because GetRandomPhoneSegment looks
                 // segments up by this string.
                 List<KeyValuePair<int, string>> new_regionCodeToProvince = new List<KeyValuePair<int, string>>
                   {
                        new KeyValuePair<int, string>(1101, "北京市"),
                        new KeyValuePair<int, string>(1201, "天津市"),
                        new KeyValuePair<int, string>(1301, "河北省"), new KeyValuePair<int, string>(1302, "河北省"), new KeyValuePair<int, string>(1303, "河北省"), new KeyValuePair<int, string>(1304, "河北省"),
                        new KeyValuePair<int, string>(1305, "河北省"), new KeyValuePair<int, string>(1306, "河北省"), new KeyValuePair<int, string>(1307, "河北省"), new KeyValuePair<int, string>(1308, "河北省"),
                        new KeyValuePair<int, string>(1309, "河北省"), new KeyValuePair<int, string>(1310, "河北省"), new KeyValuePair<int, string>(1311, "河北省"),
                        new KeyValuePair<int, string>(1401, "山西省"), new KeyValuePair<int, string>(1402, "山西省"), new KeyValuePair<int, string>(1403, "山西省"), new KeyValuePair<int, string>(1404, "山西省"),
                        new KeyValuePair<int, string>(1405, "山西省"), new KeyValuePair<int, string>(1406, "山西省"), new KeyValuePair<int, string>(1407, "山西省"), new KeyValuePair<int, string>(1408, "山西省"),
                        new KeyValuePair<int, string>(1409, "山西省"), new KeyValuePair<int, string>(1410, "山西省"), new KeyValuePair<int, string>(1411, "山西省"),
                        new KeyValuePair<int, string>(1501, "内蒙古自治区"), new KeyValuePair<int, string>(1502, "内蒙古自治区"), new KeyValuePair<int, string>(1503, "内蒙古自治区"), new KeyValuePair<int, string>(1504, "内蒙古自治区"),
                        new KeyValuePair<int, string>(1505, "内蒙古自治区"), new KeyValuePair<int, string>(1506, "内蒙古自治区"), new KeyValuePair<int, string>(1507, "内蒙古自治区"), new KeyValuePair<int, string>(1508, "内蒙古自治区"),
                        new KeyValuePair<int, string>(1509, "内蒙古自治区"), new KeyValuePair<int, string>(1522, "内蒙古自治区"), new KeyValuePair<int, string>(1525, "内蒙古自治区"), new KeyValuePair<int, string>(1529, "内蒙古自治区"),
                        new KeyValuePair<int, string>(2101, "辽宁省"), new KeyValuePair<int, string>(2102, "辽宁省"), new KeyValuePair<int, string>(2103, "辽宁省"), new KeyValuePair<int, string>(2104, "辽宁省"),
                        new KeyValuePair<int, string>(2105, "辽宁省"), new KeyValuePair<int, string>(2106, "辽宁省"), new KeyValuePair<int, string>(2107, "辽宁省"), new KeyValuePair<int, string>(2108, "辽宁省"),
                        new KeyValuePair<int, string>(2109, "辽宁省"), new KeyValuePair<int, string>(2110, "辽宁省"), new KeyValuePair<int, string>(2111, "辽宁省"), new KeyValuePair<int, string>(2112, "辽宁省"),
                        new KeyValuePair<int, string>(2113, "辽宁省"), new KeyValuePair<int, string>(2114, "辽宁省"),
                        new KeyValuePair<int, string>(2201, "吉林省"), new KeyValuePair<int, string>(2202, "吉林省"), new KeyValuePair<int, string>(2203, "吉林省"), new KeyValuePair<int, string>(2204, "吉林省"),
                        new KeyValuePair<int, string>(2205, "吉林省"), new KeyValuePair<int, string>(2206, "吉林省"), new KeyValuePair<int, string>(2207, "吉林省"), new KeyValuePair<int, string>(2208, "吉林省"),
                        new KeyValuePair<int, string>(2224, "吉林省"), new KeyValuePair<int, string>(2301, "黑龙江省"), new KeyValuePair<int, string>(2302, "黑龙江省"), new KeyValuePair<int, string>(2303, "黑龙江省"),
                        new KeyValuePair<int, string>(2304, "黑龙江省"), new KeyValuePair<int, string>(2305, "黑龙江省"), new KeyValuePair<int, string>(2306, "黑龙江省"), new KeyValuePair<int, string>(2307, "黑龙江省"),
                        new KeyValuePair<int, string>(2308, "黑龙江省"), new KeyValuePair<int, string>(2309, "黑龙江省"), new KeyValuePair<int, string>(2310, "黑龙江省"), new KeyValuePair<int, string>(2311, "黑龙江省"),
                        new KeyValuePair<int, string>(2312, "黑龙江省"), new KeyValuePair<int, string>(2327, "黑龙江省"),
                        new KeyValuePair<int, string>(3101, "上海市"), new KeyValuePair<int, string>(3201, "江苏省"), new KeyValuePair<int, string>(3202, "江苏省"), new KeyValuePair<int, string>(3203, "江苏省"),
                        new KeyValuePair<int, string>(3204, "江苏省"), new KeyValuePair<int, string>(3205, "江苏省"), new KeyValuePair<int, string>(3206, "江苏省"), new KeyValuePair<int, string>(3207, "江苏省"),
                        new KeyValuePair<int, string>(3208, "江苏省"), new KeyValuePair<int, string>(3209, "江苏省"), new KeyValuePair<int, string>(3210, "江苏省"), new KeyValuePair<int, string>(3211, "江苏省"),
                        new KeyValuePair<int, string>(3212, "江苏省"), new KeyValuePair<int, string>(3213, "江苏省"),
                        new KeyValuePair<int, string>(3301, "浙江省"), new KeyValuePair<int, string>(3302, "浙江省"), new KeyValuePair<int, string>(3303, "浙江省"), new KeyValuePair<int, string>(3304, "浙江省"),
                        new KeyValuePair<int, string>(3305, "浙江省"), new KeyValuePair<int, string>(3306, "浙江省"), new KeyValuePair<int, string>(3307, "浙江省"), new KeyValuePair<int, string>(3308, "浙江省"),
                        new KeyValuePair<int, string>(3309, "浙江省"), new KeyValuePair<int, string>(3310, "浙江省"), new KeyValuePair<int, string>(3311, "浙江省"),
                        new KeyValuePair<int, string>(3401, "安徽省"), new KeyValuePair<int, string>(3402, "安徽省"), new KeyValuePair<int, string>(3403, "安徽省"), new KeyValuePair<int, string>(3404, "安徽省"),
                        new KeyValuePair<int, string>(3405, "安徽省"), new KeyValuePair<int, string>(3406, "安徽省"), new KeyValuePair<int, string>(3407, "安徽省"), new KeyValuePair<int, string>(3408, "安徽省"),
                        new KeyValuePair<int, string>(3410, "安徽省"), new KeyValuePair<int, string>(3411, "安徽省"), new KeyValuePair<int, string>(3412, "安徽省"), new KeyValuePair<int, string>(3413, "安徽省"),
                        new KeyValuePair<int, string>(3415, "安徽省"), new KeyValuePair<int, string>(3416, "安徽省"), new KeyValuePair<int, string>(3417, "安徽省"), new KeyValuePair<int, string>(3418, "安徽省"),
                        new KeyValuePair<int, string>(3501, "福建省"), new KeyValuePair<int, string>(3502, "福建省"), new KeyValuePair<int, string>(3503, "福建省"), new KeyValuePair<int, string>(3504, "福建省"),
                        new KeyValuePair<int, string>(3505, "福建省"), new KeyValuePair<int, string>(3506, "福建省"), new KeyValuePair<int, string>(3507, "福建省"), new KeyValuePair<int, string>(3508, "福建省"),
                        new KeyValuePair<int, string>(3509, "福建省"), new KeyValuePair<int, string>(3601, "江西省"), new KeyValuePair<int, string>(3602, "江西省"), new KeyValuePair<int, string>(3603, "江西省"),
                        new KeyValuePair<int, string>(3604, "江西省"), new KeyValuePair<int, string>(3605, "江西省"), new KeyValuePair<int, string>(3606, "江西省"), new KeyValuePair<int, string>(3607, "江西省"),
                        new KeyValuePair<int, string>(3608, "江西省"), new KeyValuePair<int, string>(3609, "江西省"), new KeyValuePair<int, string>(3610, "江西省"), new KeyValuePair<int, string>(3611, "江西省"),
                        new KeyValuePair<int, string>(3701, "山东省"), new KeyValuePair<int, string>(3702, "山东省"), new KeyValuePair<int, string>(3703, "山东省"), new KeyValuePair<int, string>(3704, "山东省"),
                        new KeyValuePair<int, string>(3705, "山东省"), new KeyValuePair<int, string>(3706, "山东省"), new KeyValuePair<int, string>(3707, "山东省"), new KeyValuePair<int, string>(3708, "山东省"),
                        new KeyValuePair<int, string>(3709, "山东省"), new KeyValuePair<int, string>(3710, "山东省"), new KeyValuePair<int, string>(3711, "山东省"), new KeyValuePair<int, string>(3713, "山东省"),
                        new KeyValuePair<int, string>(3714, "山东省"), new KeyValuePair<int, string>(3715, "山东省"), new KeyValuePair<int, string>(3716, "山东省"), new KeyValuePair<int, string>(3717, "山东省"),
                        new KeyValuePair<int, string>(4401, "广东省"), new KeyValuePair<int, string>(4402, "广东省"), new KeyValuePair<int, string>(4403, "广东省"), new KeyValuePair<int, string>(4404, "广东省"),
                        new KeyValuePair<int, string>(4405, "广东省"), new KeyValuePair<int, string>(4406, "广东省"), new KeyValuePair<int, string>(4407, "广东省"), new KeyValuePair<int, string>(4408, "广东省"),
                        new KeyValuePair<int, string>(4409, "广东省"), new KeyValuePair<int, string>(4412, "广东省"), new KeyValuePair<int, string>(4413, "广东省"), new KeyValuePair<int, string>(4414, "广东省"),
                        new KeyValuePair<int, string>(4415, "广东省"), new KeyValuePair<int, string>(4416, "广东省"), new KeyValuePair<int, string>(4417, "广东省"), new KeyValuePair<int, string>(4418, "广东省"),
                        new KeyValuePair<int, string>(4419, "广东省"), new KeyValuePair<int, string>(4420, "广东省"), new KeyValuePair<int, string>(4451, "广东省"), new KeyValuePair<int, string>(4452, "广东省"),
                        new KeyValuePair<int, string>(4453, "广东省"),
                        new KeyValuePair<int, string>(4501, "广西壮族自治区"), new KeyValuePair<int, string>(4502, "广西壮族自治区"), new KeyValuePair<int, string>(4503, "广西壮族自治区"), new KeyValuePair<int, string>(4504, "广西壮族自治区"),
                        new KeyValuePair<int, string>(4505, "广西壮族自治区"), new KeyValuePair<int, string>(4506, "广西壮族自治区"), new KeyValuePair<int, string>(4507, "广西壮族自治区"), new KeyValuePair<int, string>(4508, "广西壮族自治区"),
                        new KeyValuePair<int, string>(4509, "广西壮族自治区"), new KeyValuePair<int, string>(4510, "广西壮族自治区"), new KeyValuePair<int, string>(4511, "广西壮族自治区"), new KeyValuePair<int, string>(4512, "广西壮族自治区"),
                        new KeyValuePair<int, string>(4513, "广西壮族自治区"), new KeyValuePair<int, string>(4514, "广西壮族自治区"), new KeyValuePair<int, string>(4601, "海南省"), new KeyValuePair<int, string>(4602, "海南省"),
                        new KeyValuePair<int, string>(4603, "海南省"), new KeyValuePair<int, string>(4604, "海南省"), new KeyValuePair<int, string>(5001, "重庆市"), new KeyValuePair<int, string>(5101, "四川省"),
                        new KeyValuePair<int, string>(5103, "四川省"), new KeyValuePair<int, string>(5104, "四川省"), new KeyValuePair<int, string>(5105, "四川省"), new KeyValuePair<int, string>(5106, "四川省"),
                        new KeyValuePair<int, string>(5107, "四川省"), new KeyValuePair<int, string>(5108, "四川省"), new KeyValuePair<int, string>(5109, "四川省"), new KeyValuePair<int, string>(5110, "四川省"),
                        new KeyValuePair<int, string>(5111, "四川省"), new KeyValuePair<int, string>(5113, "四川省"), new KeyValuePair<int, string>(5114, "四川省"), new KeyValuePair<int, string>(5115, "四川省"),
                        new KeyValuePair<int, string>(5116, "四川省"), new KeyValuePair<int, string>(5117, "四川省"), new KeyValuePair<int, string>(5118, "四川省"), new KeyValuePair<int, string>(5119, "四川省"),
                        new KeyValuePair<int, string>(5120, "四川省"), new KeyValuePair<int, string>(5132, "四川省"), new KeyValuePair<int, string>(5133, "四川省"), new KeyValuePair<int, string>(5134, "四川省"),
                        new KeyValuePair<int, string>(5201, "贵州省"), new KeyValuePair<int, string>(5202, "贵州省"), new KeyValuePair<int, string>(5203, "贵州省"), new KeyValuePair<int, string>(5204, "贵州省"),
                        new KeyValuePair<int, string>(5205, "贵州省"), new KeyValuePair<int, string>(5206, "贵州省"), new KeyValuePair<int, string>(5223, "贵州省"), new KeyValuePair<int, string>(5226, "贵州省"),
                        new KeyValuePair<int, string>(5227, "贵州省"), new KeyValuePair<int, string>(5301, "云南省"), new KeyValuePair<int, string>(5303, "云南省"), new KeyValuePair<int, string>(5304, "云南省"),
                        new KeyValuePair<int, string>(5305, "云南省"), new KeyValuePair<int, string>(5306, "云南省"), new KeyValuePair<int, string>(5307, "云南省"), new KeyValuePair<int, string>(5308, "云南省"),
                        new KeyValuePair<int, string>(5309, "云南省"), new KeyValuePair<int, string>(5323, "云南省"), new KeyValuePair<int, string>(5325, "云南省"), new KeyValuePair<int, string>(5326, "云南省"),
                        new KeyValuePair<int, string>(5328, "云南省"), new KeyValuePair<int, string>(5329, "云南省"), new KeyValuePair<int, string>(5331, "云南省"), new KeyValuePair<int, string>(5333, "云南省"),
                        new KeyValuePair<int, string>(5334, "云南省"),
                        new KeyValuePair<int, string>(5401, "西藏自治区"), new KeyValuePair<int, string>(5402, "西藏自治区"), new KeyValuePair<int, string>(5403, "西藏自治区"), new KeyValuePair<int, string>(5404, "西藏自治区"),
                        new KeyValuePair<int, string>(5405, "西藏自治区"), new KeyValuePair<int, string>(5406, "西藏自治区"), new KeyValuePair<int, string>(5425, "西藏自治区"),
                        new KeyValuePair<int, string>(6101, "陕西省"), new KeyValuePair<int, string>(6102, "陕西省"), new KeyValuePair<int, string>(6103, "陕西省"), new KeyValuePair<int, string>(6104, "陕西省"),
                        new KeyValuePair<int, string>(6105, "陕西省"), new KeyValuePair<int, string>(6106, "陕西省"), new KeyValuePair<int, string>(6107, "陕西省"), new KeyValuePair<int, string>(6108, "陕西省"),
                        new KeyValuePair<int, string>(6109, "陕西省"), new KeyValuePair<int, string>(6110, "陕西省"), new KeyValuePair<int, string>(6201, "甘肃省"), new KeyValuePair<int, string>(6202, "甘肃省"),
                        new KeyValuePair<int, string>(6203, "甘肃省"), new KeyValuePair<int, string>(6204, "甘肃省"), new KeyValuePair<int, string>(6205, "甘肃省"), new KeyValuePair<int, string>(6206, "甘肃省"),
                        new KeyValuePair<int, string>(6207, "甘肃省"), new KeyValuePair<int, string>(6208, "甘肃省"), new KeyValuePair<int, string>(6209, "甘肃省"), new KeyValuePair<int, string>(6210, "甘肃省"),
                        new KeyValuePair<int, string>(6211, "甘肃省"), new KeyValuePair<int, string>(6212, "甘肃省"), new KeyValuePair<int, string>(6229, "甘肃省"), new KeyValuePair<int, string>(6230, "甘肃省"),
                        new KeyValuePair<int, string>(6301, "青海省"), new KeyValuePair<int, string>(6302, "青海省"), new KeyValuePair<int, string>(6322, "青海省"), new KeyValuePair<int, string>(6323, "青海省"),
                        new KeyValuePair<int, string>(6325, "青海省"), new KeyValuePair<int, string>(6326, "青海省"), new KeyValuePair<int, string>(6327, "青海省"), new KeyValuePair<int, string>(6328, "青海省"),
                        new KeyValuePair<int, string>(6401, "宁夏回族自治区"), new KeyValuePair<int, string>(6402, "宁夏回族自治区"), new KeyValuePair<int, string>(6403, "宁夏回族自治区"), new KeyValuePair<int, string>(6404, "宁夏回族自治区"),
                        new KeyValuePair<int, string>(6405, "宁夏回族自治区"),
                        new KeyValuePair<int, string>(6501, "新疆维吾尔自治区"), new KeyValuePair<int, string>(6502, "新疆维吾尔自治区"), new KeyValuePair<int, string>(6504, "新疆维吾尔自治区"), new KeyValuePair<int, string>(6505, "新疆维吾尔自治区"),
                        new KeyValuePair<int, string>(6523, "新疆维吾尔自治区"), new KeyValuePair<int, string>(6527, "新疆维吾尔自治区"), new KeyValuePair<int, string>(6528, "新疆维吾尔自治区"), new KeyValuePair<int, string>(6529, "新疆维吾尔自治区"),
                        new KeyValuePair<int, string>(6530, "新疆维吾尔自治区"), new KeyValuePair<int, string>(6531, "新疆维吾尔自治区"), new KeyValuePair<int, string>(6532, "新疆维吾尔自治区"), new KeyValuePair<int, string>(6540, "新疆维吾尔自治区"),
                        new KeyValuePair<int, string>(6542, "新疆维吾尔自治区"), new KeyValuePair<int, string>(6543, "新疆维吾尔自治区"),
                        new KeyValuePair<int, string>(4301, "湖南省"), new KeyValuePair<int, string>(4302, "湖南省"), new KeyValuePair<int, string>(4303, "湖南省"), new KeyValuePair<int, string>(4304, "湖南省"),
                        new KeyValuePair<int, string>(4305, "湖南省"), new KeyValuePair<int, string>(4306, "湖南省"), new KeyValuePair<int, string>(4307, "湖南省"), new KeyValuePair<int, string>(4308, "湖南省"),
                        new KeyValuePair<int, string>(4309, "湖南省"), new KeyValuePair<int, string>(4310, "湖南省"), new KeyValuePair<int, string>(4311, "湖南省"), new KeyValuePair<int, string>(4312, "湖南省"),
                        new KeyValuePair<int, string>(4313, "湖南省"), new KeyValuePair<int, string>(4331, "湖南省"),
                        new KeyValuePair<int, string>(4201, "湖北省"), new KeyValuePair<int, string>(4202, "湖北省"), new KeyValuePair<int, string>(4203, "湖北省"), new KeyValuePair<int, string>(4205, "湖北省"),
                        new KeyValuePair<int, string>(4206, "湖北省"), new KeyValuePair<int, string>(4207, "湖北省"), new KeyValuePair<int, string>(4208, "湖北省"), new KeyValuePair<int, string>(4209, "湖北省"),
                        new KeyValuePair<int, string>(4210, "湖北省"), new KeyValuePair<int, string>(4211, "湖北省"), new KeyValuePair<int, string>(4212, "湖北省"), new KeyValuePair<int, string>(4213, "湖北省"),
                        new KeyValuePair<int, string>(4228, "湖北省"), new KeyValuePair<int, string>(4290, "湖北省"), new KeyValuePair<int, string>(4290, "湖北省"), new KeyValuePair<int, string>(4290, "湖北省"), new KeyValuePair<int, string>(4290, "湖北省"),
                        new KeyValuePair<int, string>(4101, "河南省"), new KeyValuePair<int, string>(4102, "河南省"), new KeyValuePair<int, string>(4103, "河南省"), new KeyValuePair<int, string>(4104, "河南省"),
                        new KeyValuePair<int, string>(4105, "河南省"), new KeyValuePair<int, string>(4106, "河南省"), new KeyValuePair<int, string>(4107, "河南省"), new KeyValuePair<int, string>(4108, "河南省"),
                        new KeyValuePair<int, string>(4109, "河南省"), new KeyValuePair<int, string>(4110, "河南省"), new KeyValuePair<int, string>(4111, "河南省"), new KeyValuePair<int, string>(4112, "河南省"),
                        new KeyValuePair<int, string>(4113, "河南省"), new KeyValuePair<int, string>(4114, "河南省"), new KeyValuePair<int, string>(4115, "河南省"), new KeyValuePair<int, string>(4116, "河南省"),
                        new KeyValuePair<int, string>(4117, "河南省"), new KeyValuePair<int, string>(4190, "河南省")
                    };
            // 遍历需要加入的键值对
            foreach (var item in new_regionCodeToProvince)
            {
                // Unlike the weight table, duplicates are not summed here: the first mapping is
                // kept and a repeated key only prints a warning. Every entry, added or skipped,
                // writes one console line.
                int key = item.Key;
                string value = item.Value;
                // 检查键是否已经存在
                if (!regionCodeToProvince.ContainsKey(key))
                {
                    // 如果键不存在，则添加
                    regionCodeToProvince.Add(key, value);
                    // 输出调试信息
                    Console.WriteLine($"添加：键 {key}, 值 {value}");
                }
                else
                {
                    // 如果键已存在，不添加，并输出调试信息
                    Console.WriteLine($"警告：键 {key} 已存在，跳过添加。");
                }
            }
            
        }


        /// <summary>
        /// Produces one 18-character ID in this order: a weighted four-digit region key, two random
        /// digits, an eight-digit birth date between 1980 and 2004, a three-digit sequence number
        /// whose parity encodes gender, and a check character. The weight dictionary must have a
        /// positive total, or BuildCumulativePercentages throws ArgumentException. The cumulative
        /// list is rebuilt from the dictionary on every call.
        /// </summary>
        public string GenerateRandomIDWithFourDigitCodeWeights(Dictionary<string, double> codeWeights)
        {

            // Values and Keys of one unmodified Dictionary enumerate in the same order. That is
            // why the index found in the cumulative list below points at the matching key.
            var cumulativePercentages = BuildCumulativePercentages(codeWeights.Values.ToList());

            // 随机生成一个0到1之间的数
            double randomValue = random.NextDouble();

            // 二分查找找到对应的区间
            int index = BinarySearchIndex(cumulativePercentages, randomValue);

            //获取地区码
            string regioncode = codeWeights.Keys.ToList()[index];

            // The upper bound is exclusive, so these two characters run from 01 to 49. D2
            // formatting keeps the region part exactly six characters long.
            string regioncode1 = random.Next(1, 50).ToString("D2");
            //拼接地区码
            string region_code = regioncode + regioncode1;

            // 生成随机年月日
            int year = random.Next(1980, 2005);
            // The year range 1980–2004 (bound 2005 exclusive) is already fixed on the line above.
            // The month covers 1 to 12.
            int month = random.Next(1, 13);
            // The day bound comes from DaysInMonth for the chosen year and month, so the date
            // always exists. For example, month 2 of 2000 allows days 1 to 29, and month 2 of 2001
            // allows 1 to 28.
            int day = random.Next(1, DateTime.DaysInMonth(year, month) + 1);
            // D4 and D2 padding keep the date at exactly eight digits; month 3 and day 7, for
            // example, become 03 and 07.
            string yearMonthDay = $"{year:D4}{month:D2}{day:D2}"; // 格式化为年月日


            // Draws 100 to 998. After the parity change below, the value ranges from 100 to 999,
            // so it always fills exactly three digits.
            int sequenceNumber = random.Next(100, 999);

            // A fair coin. true forces an odd sequence number and false an even one;
            // TryExtractYearAndGender later reads odd as male and even as female.
            bool flag = random.Next(0, 2) == 0;  // 0表示男性，1表示女性
            // Setting or clearing the lowest bit moves the value by at most one. For odd, 456
            // becomes 457 and 457 stays 457; for even, 457 becomes 456 and 456 stays 456.
            sequenceNumber = flag ? sequenceNumber | 1 : sequenceNumber & ~1;
            // 拼接最终身份证号
            string idcard = $"{region_code}{yearMonthDay}{sequenceNumber:D3}";
            // 计算校验码
            char checkCode = CalculateChecksum(idcard);
            // The finished ID is passed to LogHelper.Info before it is returned. The flagged
            // overload below does not log.
            LogHelper.Info("拼接完整身份证号:" + idcard + checkCode.ToString());
            // 输出生成的身份证
            return idcard + checkCode.ToString(); ;
        }

        /// <summary>
        /// Builds an ID the same way as the other overload, but the gender parity comes from flag
        /// instead of a coin toss. A flag of 1 makes the sequence number odd (male); any other
        /// value, 0 or 2 alike, makes it even (female).
        /// </summary>
        public string GenerateRandomIDWithFourDigitCodeWeights(Dictionary<string, double> codeWeights,int flag)
        {

            // Rebuilt from the same weights on each call; throws ArgumentException when their
            // total is not positive.
            var cumulativePercentages = BuildCumulativePercentages(codeWeights.Values.ToList());

            // 随机生成一个0到1之间的数
            double randomValue = random.NextDouble();

            // 二分查找找到对应的区间
            int index = BinarySearchIndex(cumulativePercentages, randomValue);

            //获取地区码
            string regioncode = codeWeights.Keys.ToList()[index];

            // Two random digits, 01 to 49, complete the six-character region part.
            string regioncode1 = random.Next(1, 50).ToString("D2");
            //拼接地区码
            string region_code = regioncode + regioncode1;

            // 生成随机年月日
            int year = random.Next(1980, 2005);
            // Month 1 to 12; the year on the line above is 1980 to 2004.
            int month = random.Next(1, 13);
            // The day range follows the real length of that month in that year, so no impossible
            // date is produced.
            int day = random.Next(1, DateTime.DaysInMonth(year, month) + 1);
            // Eight digits, zero-padded, placed right after the six region characters.
            string yearMonthDay = $"{year:D4}{month:D2}{day:D2}"; // 格式化为年月日


            // Draws 100 to 998. Setting the low bit can raise 998 to 999, so the value always fits
            // three digits.
            int sequenceNumber = random.Next(100, 999);
           
           
            bool flag1 = random.Next(0, 2) == 0;  // 0表示男性，1表示女性
            // Only the exact value 1 selects male. Every other flag value selects female.
            if(flag==1)
            {
                flag1=true;
            }
            else
            {
                flag1=false;
            }
            // Odd for male, even for female. The last of the three digits becomes the 17th ID
            // character that TryExtractYearAndGender checks.
            sequenceNumber = flag1 ? sequenceNumber | 1 : sequenceNumber & ~1;
          
            // 拼接最终身份证号
            string idcard = $"{region_code}{yearMonthDay}{sequenceNumber:D3}";
            // 计算校验码
            char checkCode = CalculateChecksum(idcard);
            // 输出生成的身份证
            return idcard + checkCode.ToString();
        }



        /// <summary>
        /// Computes the trailing check character from the first 17 digits. Each digit is multiplied
        /// by its positional factor, the products are summed, and the sum modulo 11 picks the
        /// symbol. The input must be digit characters and at most 17 long, because an 18th
        /// character would index past the 17 factors and throw IndexOutOfRangeException.
        /// </summary>
        private char CalculateChecksum(string idWithoutChecksum)
        {
            // 权重系数数组
            int[] weightedFactors = { 7, 9, 10, 5, 8, 4, 2, 1, 6, 3, 7, 9, 10, 5, 8, 4, 2 };
            // 校验码对应的值（十一位码）
            char[] checksumSymbols = { '1', '0', 'X', '9', '8', '7', '6', '5', '4', '3', '2' };

            // All products are non-negative for digit input, so the remainder lies between 0 and
            // 10, one per symbol.
            int sum = 0;
            // Example: a sum of 35 gives 35 % 11 = 2, which maps to 'X'. A sum of 33 gives
            // remainder 0 and the symbol '1'.
            for (int i = 0; i < idWithoutChecksum.Length; i++)
            {
                // Character arithmetic: '7' - '0' is 7.
                int currentDigit = idWithoutChecksum[i] - '0'; // 字符减去'0'，得到对应的数字
                // Factors line up by position: the first digit is weighted 7, the second 9, and so
                // on through the 17th, weighted 2.
                sum += currentDigit * weightedFactors[i];
            }

            // 根据公式计算出余数
            int remainder = sum % 11;
            // 根据余数返回对应的校验码值
            return checksumSymbols[remainder];
        }

        //性能优化使用二分法
        private int BinarySearchIndex(List<double> cumulativePercentages, double value)
        {
            // Returns the first index whose cumulative value is strictly greater than the target,
            // which is the bucket containing it. The search covers [left, right] with right
            // starting at the last index, so the result never goes past Count - 1, even for a
            // value at or above 1.0.
            int left = 0;
            // For an empty list this is -1, the loop is skipped and 0 is returned. Callers never
            // reach that case, because BuildCumulativePercentages throws first when the weight
            // list is empty.
            int right = cumulativePercentages.Count - 1;
            while (left < right)
            {
                // Written as left + (right - left) / 2 rather than (left + right) / 2 so the sum
                // cannot overflow int.
                int mid = left + (right - left) / 2;
                if (value < cumulativePercentages[mid])
                {
                    // The value is below this boundary, so mid may be the answer and stays inside
                    // the range.
                    right = mid;
                }
                else
                {
                    // The value is at or beyond this boundary, so its bucket is further right. A
                    // value exactly equal to a boundary therefore belongs to the next bucket.
                    left = mid + 1;
                }
            }
            // Trace with [0.2, 0.5, 1.0] and value 0.3: mid is 1 and 0.3 < 0.5, so right becomes
            // 1; mid is 0 and 0.3 ≥ 0.2, so left becomes 1; the result is 1. A value of exactly
            // 0.5 returns 2.
            return left;
        }

        //返回每个元素的前缀累加百分比列表（这些百分比值累加起来的数值占据地区码总和的百分比，如北京110000的百分比占地区码总和的百分比）
        private List<double> BuildCumulativePercentages(List<double> CodeWeights)
        {
            // 计算总和
            double total = CodeWeights.Sum();
            // An empty list sums to 0 and is rejected here, as is any total of zero or less. This
            // protects the division by total below and the index lookup that follows.
            if (total <= 0)
            {
                throw new ArgumentException("权重总和必须为正数！");
            }

            // 存放累积百分比
            var cumulativePercentages = new List<double>();
            // The running sum starts at zero; every weight is added before its prefix total is
            // stored.
            double cumulativeSum = 0;

            // 计算累积和百分比
            foreach (var weight in CodeWeights)
            {
                // Prefix sums: weights [0.0155, 0.0098, 0.0048] give [0.0155, 0.0253, 0.0301].
                cumulativeSum += weight;
                cumulativePercentages.Add(cumulativeSum);
            }

            // 将累积和除以总权重（最后一个值为1，确保覆盖整个区间）
            cumulativePercentages = cumulativePercentages.Select(c => c / total).ToList();
            // After the division by total, that example becomes about [0.515, 0.841, 1.0]. The
            // last element is exactly total / total = 1.0, and each bucket's width equals its
            // weight's share.
            return cumulativePercentages;
        }



        // 权值访问的随机数据，权重百分比之和必须 <= 1
        static string GetItemByWeight(List<(string Item, double Weight)> dataList, double weight)
        {
            // Walks a list of ascending cumulative thresholds and returns the first item whose
            // threshold is at least weight. A weight outside 0 to 1 inclusive throws
            // ArgumentOutOfRangeException before the walk.
            if (weight < 0.0 || weight > 1.0)
            {
                throw new ArgumentOutOfRangeException(nameof(weight), "输入的权值必须在 0 到 1 之间");
            }

            // 按照权值顺序判断
            foreach (var data in dataList)
            {
                // Example with 王 at 0.07 and 李 at 0.14: a weight of 0.10 skips 王 and returns 李,
                // while exactly 0.07 returns 王.
                if (weight <= data.Weight)
                {
                    return data.Item;
                }
            }
            // A weight above the last threshold falls through to an empty string; for example,
            // 0.999 against the surname list, which ends at 0.995.
            return string.Empty;
        }

        /// <summary>
        /// Picks a given name from one of six tables, chosen by decade (1980, 1990 or 2000) and
        /// gender. Only the exact string "male" selects a male table; "female", an empty string or
        /// anything else selects a female one. A year outside the three decades matches no case,
        /// leaves nameData null and returns an empty name.
        /// </summary>
        private string FirstName(int year, string gender)
        {
            // null stands for 'no matching table' and is tested before any sampling.
            List<(string Item, double Weight)> nameData = null;
            if (gender == "male")
            {
                // FindNearestYear always supplies one of the three case values, so a table is
                // always found here.
                switch (year)
                {
                    case 1980:
                        nameData = male1980;
                        break;
                    case 1990:
                        nameData = male1990;
                        break;
                    case 2000:
                        nameData = male2000;
                        break;
                }
            }
            else
            {
                // Female tables are also the fallback whenever gender is not exactly "male".
                switch (year)
                {
                    case 1980:
                        nameData = female1980;
                        break;
                    case 1990:
                        nameData = female1990;
                        break;
                    case 2000:
                        nameData = female2000;
                        break;
                }
            }

            // Stays empty if no table matched the decade.
            string firstName = "";
            // Entries are cumulative thresholds, so the largest weight is the last threshold.
            // Sampling below that maximum and taking the first entry whose threshold reaches the
            // sample gives each name a share equal to the gap between its threshold and the
            // previous one.
            if (nameData != null)
            {
                // 按权重从高到低排序并获取第一个元素的权重值
                (_, double maxWeight) = nameData.OrderByDescending(item => item.Weight).First();
                // MiravikMath.RandomDouble receives the shared random and the range from 0 to the
                // table's largest threshold. That maximum is 1.000 for male1980 and 0.998 for
                // female1980.
                var randomWeight = MiravikMath.RandomDouble(0.0, maxWeight, random);
                // Scans in list order. In male1980 a sample of 0.05 passes 伟 (0.039) and returns 勇
                // (0.070). A name listed twice, such as 超 at 0.236 and 0.404, collects both
                // slices.
                firstName = nameData.FirstOrDefault(item => item.Weight >= randomWeight).Item;
            }
            return firstName;
        }

        /// <summary>
        /// Uses the same cumulative-threshold sampling as FirstName over the surname list. Each
        /// surname's chance is the gap to the previous threshold: 王 gets 0.07, 李 0.07 and 刘 0.05.
        /// </summary>
        private string LastName(List<(string surname, double weight)> surnameData)
        {
            // 按权重从高到低排序并获取第一个元素的权重值
            (string maxSurname, double maxWeight) = surnameData.OrderByDescending(item => item.weight).First();
            // The sample is bounded by the largest threshold, 0.995, so the scan below reaches a
            // matching surname for samples up to that value.
            var randomWeight = MiravikMath.RandomDouble(0.0, maxWeight, random);
            // Example: 0.15 skips 王 (0.07) and 李 (0.14) and returns 张 (0.21).
            return surnameData.FirstOrDefault(item => item.weight >= randomWeight).surname;
        }

        /// <summary>
        /// Reads the birth year and gender back from an 18-character ID. The year is characters
        /// 7–10 (index 6, length 4), and the gender is the parity of the 17th character (index 16):
        /// odd gives "male", even gives "female". For IDs from this class, that character is the
        /// last sequence digit fixed by the parity step, so extraction succeeds for all of them.
        /// </summary>
        static bool TryExtractYearAndGender(string idNumber, out int year, out string gender)
        {
            // The out values are set first, so every false return leaves year 0 and an empty
            // gender. Callers then pass year 0 on to FindNearestYear, which maps it to 1980.
            year = 0;
            gender = string.Empty;

            // 1. 验证身份证号长度
            if (idNumber.Length != 18)
            {
                // A wrong length fails before any Substring call, so the fixed offsets below are
                // always in range.
                return false;
            }

            // 2. 提取年份 (第7-10位)
            if (!int.TryParse(idNumber.Substring(6, 4), out year))
            {
                // A non-numeric year fails extraction; year was already reset to 0 by TryParse.
                return false;
            }

            // 3. 提取性别 (第17位)
            char genderChar = idNumber[16];
            // An 'X' or any other non-digit here fails extraction instead of yielding a gender.
            if (!char.IsDigit(genderChar))
            {
                return false;
            }

            // Example: sequence number 457 puts '7' at index 16; 7 is odd, so the result is male,
            // while 456 gives female.
            int genderNumber = genderChar - '0';
            gender = (genderNumber % 2 == 0) ? "female" : "male";

            return true;
        }

        // 辅助方法：找到最近的年份
        static int FindNearestYear(int targetYear, int[] referenceYears)
        {
            // Starts from the first reference year and replaces it only on a strictly smaller
            // distance, so ties go to the earlier entry: 1985 stays 1980 and 1995 stays 1990.
            // referenceYears must not be empty, or this index throws.
            int nearest = referenceYears[0];
            int smallestDifference = Math.Abs(targetYear - referenceYears[0]);

            foreach (var year in referenceYears)
            {
                int difference = Math.Abs(targetYear - year);
                // Strict < is what keeps the earlier year on a tie; switching to <= would make
                // ties go to the later year.
                if (difference < smallestDifference)
                {
                    smallestDifference = difference;
                    nearest = year;
                }
            }

            // With the references used here, year 0 maps to 1980 and any year after 2000 maps to
            // 2000.
            return nearest;
        }

        /// <summary>
        /// Wraps TryGetValue and returns null for an absent key instead of throwing
        /// KeyNotFoundException.
        /// </summary>
        static string GetProvinceByRegionCode(Dictionary<int, string> regionCodeToProvince, int regionCode)
        {
            // 通过字典查找
            if (regionCodeToProvince.TryGetValue(regionCode, out string province))
            {
                return province;
            }
            else
            {
                return null; // 返回 null 表示未找到
            }
        }

        /// <summary>
        /// Picks one of the seven-digit segments listed for the province, each with equal chance;
        /// every province in the tables shown lists four, so each is a 1-in-4 pick. A province name
        /// not in the table raises ArgumentException carrying that name.
        /// </summary>
        static string GetRandomPhoneSegment(Dictionary<string, List<string>> phoneData, string province)
        {
            // 检查是否存在该省份的手机号段数据
            if (!phoneData.ContainsKey(province))
            {
                throw new ArgumentException($"未找到省份 {province} 的手机号段数据。");
            }

            // The dictionary already stores List<string>, so the cast does not change the value.
            List<string> segments = (List<string>)phoneData[province];


            // 随机选择一个手机号段
            int index = random.Next(segments.Count);
            // Random.Next(n) returns 0 to n - 1, a valid index for any non-empty list.
            return segments[index];
        }

        /// <summary>
        /// Result record. A string field holds an empty string when its include flag was false,
        /// while Age is always set.
        /// </summary>
        public class PersonInfo
        {
            public string Name { get; set; }            // 姓名
            public string IDCard { get; set; }         // 身份证号
            public string PhoneNumber { get; set; }    // 手机号
            public string Gender { get; set; }         // 性别
            public int Age { get; set; }               // 年龄

            /// <summary>
            /// Prints all five fields on one line with Chinese labels. An empty field shows nothing
            /// after its label.
            /// </summary>
            public override string ToString()
            {
                return $"姓名: {Name}, 身份证: {IDCard}, 手机号: {PhoneNumber}, 性别: {Gender}, 年龄: {Age}";
            }
        }
        /// <summary>
        /// Returns count IDs only. Each is built with the coin-toss gender overload, which also
        /// logs every ID.
        /// </summary>
        public List<string> GenerateRandomIDCard(int count)
        {
            //这个字典用来存储所有代码的百分比权重。
            Dictionary<string, double> CodeWeights = new Dictionary<string, double>();
            //此字典存储地区编码对应的省份
            Dictionary<int, string> regionCodeToProvince = new Dictionary<int, string>();

            // A fresh weight dictionary is filled here, so weights from earlier calls never
            // accumulate into it.
            InitializeData(CodeWeights, regionCodeToProvince);
            List<string> peoples = new List<string>();
            for (int i = 0; i < count; i++)
            {
                string randomIDWithFourDigitCodeWeights = GenerateRandomIDWithFourDigitCodeWeights(CodeWeights);
                peoples.Add(randomIDWithFourDigitCodeWeights);
            }
            return peoples;
        }

        /// <summary>
        /// Static caches shared by all instances. Each starts null and is filled on the first read
        /// of its property; after that the same object is returned for the life of the process.
        /// </summary>
        private static Dictionary<string, double> provinceCodeWeights = null;
        private static Dictionary<string, List<string>> provincePhoneData = null;
        private static List<(string surname, double weight)> surnameData = null;
        private static Dictionary<int, string> regionCodeToProvince = null;

        /// <summary>
        /// Lazily builds a region-weight dictionary with the same percentages as InitializeData,
        /// scaling them by 0.01 once after the first build.
        /// </summary>
        private Dictionary<string, double> ProvinceCodeWeights
        {
            get
            {
                if (provinceCodeWeights == null)
                {
                    provinceCodeWeights = new Dictionary<string, double>{
                        {"1101", 1.55},
                        {"1201", 0.98},
                        {"1301", 0.48}, {"1302", 0.48}, {"1303", 0.48}, {"1304", 0.48},
                        {"1305", 0.48}, {"1306", 0.48}, {"1307", 0.48}, {"1308", 0.48},
                        {"1309", 0.48}, {"1310", 0.48}, {"1311", 0.48},
                        {"1401", 0.225}, {"1402", 0.225}, {"1403", 0.225}, {"1404", 0.225},
                        {"1405", 0.225}, {"1406", 0.225}, {"1407", 0.225}, {"1408", 0.225},
                        {"1409", 0.225}, {"1410", 0.225}, {"1411", 0.225},
                        {"1501", 0.142}, {"1502", 0.142}, {"1503", 0.142}, {"1504", 0.142},
                        {"1505", 0.142}, {"1506", 0.142}, {"1507", 0.142}, {"1508", 0.142},
                        {"1509", 0.142}, {"1522", 0.142}, {"1525", 0.142}, {"1529", 0.142},
                        {"2101", 0.216}, {"2102", 0.216}, {"2103", 0.216}, {"2104", 0.216},
                        {"2105", 0.216}, {"2106", 0.216}, {"2107", 0.216}, {"2108", 0.216},
                        {"2109", 0.216}, {"2110", 0.216}, {"2111", 0.216}, {"2112", 0.216},
                        {"2113", 0.216}, {"2114", 0.216},
                        {"2201", 0.19}, {"2202", 0.19}, {"2203", 0.19}, {"2204", 0.19},
                        {"2205", 0.19}, {"2206", 0.19}, {"2207", 0.19}, {"2208", 0.19},
                        {"2224", 0.19},
                        {"2301", 0.174}, {"2302", 0.174}, {"2303", 0.174}, {"2304", 0.174},
                        {"2305", 0.174}, {"2306", 0.174}, {"2307", 0.174}, {"2308", 0.174},
                        {"2309", 0.174}, {"2310", 0.174}, {"2311", 0.174}, {"2312", 0.174},
                        {"2327", 0.174},
                        {"3101", 1.76},
                        {"3201", 0.462}, {"3202", 0.462}, {"3203", 0.462}, {"3204", 0.462},
                        {"3205", 0.462}, {"3206", 0.462}, {"3207", 0.462}, {"3208", 0.462},
                        {"3209", 0.462}, {"3210", 0.462}, {"3211", 0.462}, {"3212", 0.462},
                        {"3213", 0.462},
                        {"3301", 0.415}, {"3302", 0.415}, {"3303", 0.415}, {"3304", 0.415},
                        {"3305", 0.415}, {"3306", 0.415}, {"3307", 0.415}, {"3308", 0.415},
                        {"3309", 0.415}, {"3310", 0.415}, {"3311", 0.415},
                        {"3401", 0.27}, {"3402", 0.27}, {"3403", 0.27}, {"3404", 0.27},
                        {"3405", 0.27}, {"3406", 0.27}, {"3407", 0.27}, {"3408", 0.27},
                        {"3410", 0.27}, {"3411", 0.27}, {"3412", 0.27}, {"3413", 0.27},
                        {"3415", 0.27}, {"3416", 0.27}, {"3417", 0.27}, {"3418", 0.27},
                        {"3501", 0.327}, {"3502", 0.327}, {"3503", 0.327}, {"3504", 0.327},
                        {"3505", 0.327}, {"3506", 0.327}, {"3507", 0.327}, {"3508", 0.327},
                        {"3509", 0.327},
                        {"3601", 0.291}, {"3602", 0.291}, {"3603", 0.291}, {"3604", 0.291},
                        {"3605", 0.291}, {"3606", 0.291}, {"3607", 0.291}, {"3608", 0.291},
                        {"3609", 0.291}, {"3610", 0.291}, {"3611", 0.291},
                        {"3701", 0.449}, {"3702", 0.449}, {"3703", 0.449}, {"3704", 0.449},
                        {"3705", 0.449}, {"3706", 0.449}, {"3707", 0.449}, {"3708", 0.449},
                        {"3709", 0.449}, {"3710", 0.449}, {"3711", 0.449}, {"3713", 0.449},
                        {"3714", 0.449}, {"3715", 0.449}, {"3716", 0.449}, {"3717", 0.449},
                        {"4401", 0.425}, {"4402", 0.425}, {"4403", 0.425}, {"4404", 0.425},
                        {"4405", 0.425}, {"4406", 0.425}, {"4407", 0.425}, {"4408", 0.425},
                        {"4409", 0.425}, {"4412", 0.425}, {"4413", 0.425}, {"4414", 0.425},
                        {"4415", 0.425}, {"4416", 0.425}, {"4417", 0.425}, {"4418", 0.425},
                        {"4419", 0.425}, {"4420", 0.425}, {"4451", 0.425}, {"4452", 0.425},
                        {"4453", 0.425},
                        {"4501", 0.254}, {"4502", 0.254}, {"4503", 0.254}, {"4504", 0.254},
                        {"4505", 0.254}, {"4506", 0.254}, {"4507", 0.254}, {"4508", 0.254},
                        {"4509", 0.254}, {"4510", 0.254}, {"4511", 0.254}, {"4512", 0.254},
                        {"4513", 0.254}, {"4514", 0.254},
                        {"4601", 0.178}, {"4602", 0.178}, {"4603", 0.178}, {"4604", 0.178},
                        {"5001", 2.27},
                        {"5101", 0.282}, {"5103", 0.282}, {"5104", 0.282}, {"5105", 0.282},
                        {"5106", 0.282}, {"5107", 0.282}, {"5108", 0.282}, {"5109", 0.282},
                        {"5110", 0.282}, {"5111", 0.282}, {"5113", 0.282}, {"5114", 0.282},
                        {"5115", 0.282}, {"5116", 0.282}, {"5117", 0.282}, {"5118", 0.282},
                        {"5119", 0.282}, {"5120", 0.282}, {"5132", 0.282}, {"5133", 0.282},
                        {"5134", 0.282},
                        {"5201", 0.303}, {"5202", 0.303}, {"5203", 0.303}, {"5204", 0.303},
                        {"5205", 0.303}, {"5206", 0.303}, {"5223", 0.303}, {"5226", 0.303},
                        {"5227", 0.303},
                        {"5301", 0.209}, {"5303", 0.209}, {"5304", 0.209}, {"5305", 0.209},
                        {"5306", 0.209}, {"5307", 0.209}, {"5308", 0.209}, {"5309", 0.209},
                        {"5323", 0.209}, {"5325", 0.209}, {"5326", 0.209}, {"5328", 0.209},
                        {"5329", 0.209}, {"5331", 0.209}, {"5333", 0.209}, {"5334", 0.209},
                        {"5401", 0.037}, {"5402", 0.037}, {"5403", 0.037}, {"5404", 0.037},
                        {"5405", 0.037}, {"5406", 0.037}, {"5425", 0.037},
                        {"6101", 0.28}, {"6102", 0.28}, {"6103", 0.28}, {"6104", 0.28},
                        {"6105", 0.28}, {"6106", 0.28}, {"6107", 0.28}, {"6108", 0.28},
                        {"6109", 0.28}, {"6110", 0.28},
                        {"6201", 0.126}, {"6202", 0.126}, {"6203", 0.126}, {"6204", 0.126},
                        {"6205", 0.126}, {"6206", 0.126}, {"6207", 0.126}, {"6208", 0.126},
                        {"6209", 0.126}, {"6210", 0.126}, {"6211", 0.126}, {"6212", 0.126},
                        {"6229", 0.126}, {"6230", 0.126},
                        {"6301", 0.053}, {"6302", 0.053}, {"6322", 0.053}, {"6323", 0.053},
                        {"6325", 0.053}, {"6326", 0.053}, {"6327", 0.053}, {"6328", 0.053},
                        {"6401", 0.102}, {"6402", 0.102}, {"6403", 0.102}, {"6404", 0.102},
                        {"6405", 0.102},
                        {"6501", 0.131}, {"6502", 0.131}, {"6504", 0.131}, {"6505", 0.131},
                        {"6523", 0.131}, {"6527", 0.131}, {"6528", 0.131}, {"6529", 0.131},
                        {"6530", 0.131}, {"6531", 0.131}, {"6532", 0.131}, {"6540", 0.131},
                        {"6542", 0.131}, {"6543", 0.131},
                        {"4301", 0.336}, {"4302", 0.336}, {"4303", 0.336}, {"4304", 0.336},
                        {"4305", 0.336}, {"4306", 0.336}, {"4307", 0.336}, {"4308", 0.336},
                        {"4309", 0.336}, {"4310", 0.336}, {"4311", 0.336}, {"4312", 0.336},
                        {"4313", 0.336}, {"4331", 0.336},
                        {"4201", 0.241}, {"4202", 0.241}, {"4203", 0.241}, {"4205", 0.241},
                        {"4206", 0.241}, {"4207", 0.241}, {"4208", 0.241}, {"4209", 0.241},
                        {"4210", 0.241}, {"4211", 0.241}, {"4212", 0.241}, {"4213", 0.241},
                        {"4228", 0.241}, {"4290", 0.241}, {"4290", 0.241}, {"4290", 0.241},
                        {"4290", 0.241},
                        {"4101", 0.391}, {"4102", 0.391}, {"4103", 0.391}, {"4104", 0.391},
                        {"4105", 0.391}, {"4106", 0.391}, {"4107", 0.391}, {"4108", 0.391},
                        {"4109", 0.391}, {"4110", 0.391}, {"4111", 0.391}, {"4112", 0.391},
                        {"4113", 0.391}, {"4114", 0.391}, {"4115", 0.391}, {"4116", 0.391},
                        {"4117", 0.391}, {"4190", 0.391}
                    };
                    // ToDictionary creates a new dictionary holding fractions (2.27 becomes
                    // 0.0227) and replaces the cached reference. Later reads skip this step
                    // because the field is no longer null.
                    provinceCodeWeights = provinceCodeWeights.ToDictionary(kvp => kvp.Key, kvp => kvp.Value * 0.01d);


                }
                return provinceCodeWeights;
            }
        }

        /// <summary>
        /// Cached province-to-segment table read by GenerateRandomPhone. It holds the same entries
        /// as the local table built inside the GenerateRandomData overloads.
        /// </summary>
        private Dictionary<string, List<string>> ProvincePhoneData
        {
            get
            {
                if (provincePhoneData == null)
                {
                    provincePhoneData = new Dictionary<string, List<string>>{
                        {"北京市", new List<string>{ "1330100", "1530110", "1890100","1991010" }},
                        {"天津市", new List<string>{ "1330220", "1530221", "1890222","1990225"}},
                        {"河北省", new List<string>{ "1330310", "1530311", "1890312","1990313"}},
                        {"山西省", new List<string>{ "1330350", "1530351", "1890352","1990354"}},
                        {"内蒙古自治区", new List<string>{ "1330470", "1530471", "1890472","1990473"}},
                        {"辽宁省", new List<string>{ "1330410", "1530411", "1890412","1990413"}},
                        {"吉林省", new List<string>{ "1330430", "1530431", "1890432","1990433"}},
                        {"黑龙江省", new List<string>{ "1330450", "1530451", "1890452","1990453"}},
                        {"上海市", new List<string>{ "1330170", "1530190", "1890160","1991700"}},
                        {"江苏省", new List<string>{ "1330510", "1530511", "1890512","1990513"}},
                        {"浙江省", new List<string>{ "1330570", "1530580", "1890680","1990571" }},
                        {"安徽省", new List<string>{ "1330550", "1530551", "1890552","1990553" }},
                        {"福建省", new List<string>{ "1330590", "1530591", "1890592","1990593" }},
                        {"江西省", new List<string>{ "1330790", "1530791", "1890792","1990793"}},
                        {"山东省", new List<string>{ "1330540","1530541","1890546","1990549"}},
                        {"河南省", new List<string>{ "1330370", "1530371", "1890373","1990374"}},
                        {"湖北省", new List<string>{ "1330710", "1530711", "1890712","1990717"}},
                        {"湖南省", new List<string>{ "1330730", "1530731", "1890733","1990734"}},
                        {"广东省", new List<string>{ "1330200", "1530270", "1890300","1992800"}},
                        {"广西壮族自治区", new List<string>{ "1330770", "1530771", "1890772","1990773"}},
                        {"海南省", new List<string>{ "1330890", "1530891", "1890892","1990893"}},
                        {"重庆市", new List<string>{ "1330230", "1530233", "1890235","1990236"}},
                        {"四川省", new List<string>{ "1330810", "1530813", "1890817","1990820"}},
                        {"贵州省", new List<string>{ "1330850", "1530851", "1890852","1990853"}},
                        {"云南省", new List<string>{ "1330870", "1530871", "1890872","1990874"}},
                        {"西藏自治区", new List<string>{ "1330896", "1530897", "1890898","1990899"}},
                        {"陕西省", new List<string>{ "1330290", "1530291", "1890293","1990295"}},
                        {"甘肃省", new List<string>{ "1330930", "1530931", "1890932","1990933"}},
                        {"青海省", new List<string>{ "1330970", "1530971", "1890972","1990973"}},
                        {"宁夏回族自治区", new List<string>{ "1330950", "1530951", "1890952","1990953"}},
                        {"新疆维吾尔自治区", new List<string>{ "1330990", "1530991", "1890993","1990994"}}
                    };
                }
                return provincePhoneData;
            }
        }

        /// <summary>
        /// Cached surname thresholds read by both GenerateRandomName overloads. The entries match
        /// the local list in GenerateRandomData, which does not use this cache.
        /// </summary>
        private List<(string surname, double weight)> SurnameData
        {
            get
            {
                if (surnameData == null)
                {
                    surnameData = new List<(string surname, double weight)>
                     {
                        ("王", 0.07), ("李", 0.14), ("张", 0.21), ("刘", 0.26),
                        ("陈", 0.31), ("杨", 0.35), ("黄", 0.37), ("赵", 0.39),
                        ("吴", 0.41), ("周", 0.43), ("徐", 0.44), ("孙", 0.45),
                        ("马", 0.46), ("朱", 0.47), ("胡", 0.48), ("郭", 0.49),
                        ("何", 0.50), ("林", 0.51), ("罗", 0.52), ("高", 0.53),
                        ("郑", 0.54), ("梁", 0.55), ("谢", 0.56), ("宋", 0.57),
                        ("唐", 0.58), ("许", 0.59), ("韩", 0.60), ("邓", 0.61),
                        ("冯", 0.62), ("曹", 0.63), ("彭", 0.64), ("曾", 0.65),
                        ("肖", 0.66), ("田", 0.67), ("董", 0.68), ("潘", 0.69),
                        ("袁", 0.70), ("蔡", 0.71), ("蒋", 0.71), ("余", 0.715),
                        ("于", 0.719), ("杜", 0.724), ("叶", 0.729), ("程", 0.733),
                        ("魏", 0.738), ("苏", 0.743), ("吕", 0.747), ("丁", 0.752),
                        ("任", 0.757), ("卢", 0.761), ("姚", 0.766), ("沈", 0.771),
                        ("钟", 0.776), ("姜", 0.780), ("崔", 0.785), ("潭", 0.790),
                        ("陆", 0.794), ("范", 0.799), ("汪", 0.804), ("廖", 0.808),
                        ("石", 0.813), ("金", 0.818), ("韦", 0.822), ("贾", 0.827),
                        ("夏", 0.832), ("付", 0.836), ("方", 0.841), ("邹", 0.846),
                        ("熊", 0.850), ("白", 0.855), ("孟", 0.860), ("秦", 0.864),
                        ("邱", 0.869), ("侯", 0.874), ("江", 0.878), ("尹", 0.883),
                        ("薛", 0.888), ("闫", 0.893), ("段", 0.897), ("雷", 0.902),
                        ("龙", 0.907), ("黎", 0.911), ("史", 0.916), ("陶", 0.921),
                        ("贺", 0.925), ("毛", 0.930), ("郝", 0.935), ("顾", 0.939),
                        ("龚", 0.944), ("邵", 0.949), ("万", 0.953), ("罩", 0.958),
                        ("武", 0.963), ("钱", 0.967), ("戴", 0.972), ("严", 0.977),
                        ("莫", 0.981), ("孔", 0.986), ("向", 0.991),("常",0.995)
                     };
                }
                return surnameData;
            }
        }

        /// <summary>
        /// Lazily built int region key to province map, with the same entries as the list in
        /// InitializeData.
        /// </summary>
        private Dictionary<int, string> RegionCodeToProvince
        {
            get
            {
                if (regionCodeToProvince == null)
                {
                    regionCodeToProvince = new Dictionary<int, string>
                     {
                        { 1101, "北京市" },
                        { 1201, "天津市" },
                        { 1301, "河北省" }, { 1302, "河北省" }, { 1303, "河北省" }, { 1304, "河北省" },
                        { 1305, "河北省" }, { 1306, "河北省" }, { 1307, "河北省" }, { 1308, "河北省" },
                        { 1309, "河北省" }, { 1310, "河北省" }, { 1311, "河北省" },
                        { 1401, "山西省" }, { 1402, "山西省" }, { 1403, "山西省" }, { 1404, "山西省" },
                        { 1405, "山西省" }, { 1406, "山西省" }, { 1407, "山西省" }, { 1408, "山西省" },
                        { 1409, "山西省" }, { 1410, "山西省" }, { 1411, "山西省" },
                        { 1501, "内蒙古自治区" }, { 1502, "内蒙古自治区" }, { 1503, "内蒙古自治区" }, { 1504, "内蒙古自治区" },
                        { 1505, "内蒙古自治区" }, { 1506, "内蒙古自治区" }, { 1507, "内蒙古自治区" }, { 1508, "内蒙古自治区" },
                        { 1509, "内蒙古自治区" }, { 1522, "内蒙古自治区" }, { 1525, "内蒙古自治区" }, { 1529, "内蒙古自治区" },
                        { 2101, "辽宁省" }, { 2102, "辽宁省" }, { 2103, "辽宁省" }, { 2104, "辽宁省" },
                        { 2105, "辽宁省" }, { 2106, "辽宁省" }, { 2107, "辽宁省" }, { 2108, "辽宁省" },
                        { 2109, "辽宁省" }, { 2110, "辽宁省" }, { 2111, "辽宁省" }, { 2112, "辽宁省" },
                        { 2113, "辽宁省" }, { 2114, "辽宁省" },
                        { 2201, "吉林省" }, { 2202, "吉林省" }, { 2203, "吉林省" }, { 2204, "吉林省" },
                        { 2205, "吉林省" }, { 2206, "吉林省" }, { 2207, "吉林省" }, { 2208, "吉林省" },
                        { 2224, "吉林省" }, { 2301, "黑龙江省" }, { 2302, "黑龙江省" }, { 2303, "黑龙江省" },
                        { 2304, "黑龙江省" }, { 2305, "黑龙江省" }, { 2306, "黑龙江省" }, { 2307, "黑龙江省" },
                        { 2308, "黑龙江省" }, { 2309, "黑龙江省" }, { 2310, "黑龙江省" }, { 2311, "黑龙江省" },
                        { 2312, "黑龙江省" }, { 2327, "黑龙江省" },
                        { 3101, "上海市" }, { 3201, "江苏省" }, { 3202, "江苏省" }, { 3203, "江苏省" },
                        { 3204, "江苏省" }, { 3205, "江苏省" }, { 3206, "江苏省" }, { 3207, "江苏省" },
                        { 3208, "江苏省" }, { 3209, "江苏省" }, { 3210, "江苏省" }, { 3211, "江苏省" },
                        { 3212, "江苏省" }, { 3213, "江苏省" },
                        { 3301, "浙江省" }, { 3302, "浙江省" }, { 3303, "浙江省" }, { 3304, "浙江省" },
                        { 3305, "浙江省" }, { 3306, "浙江省" }, { 3307, "浙江省" }, { 3308, "浙江省" },
                        { 3309, "浙江省" }, { 3310, "浙江省" }, { 3311, "浙江省" },
                        { 3401, "安徽省" }, { 3402, "安徽省" }, { 3403, "安徽省" }, { 3404, "安徽省" },
                        { 3405, "安徽省" }, { 3406, "安徽省" }, { 3407, "安徽省" }, { 3408, "安徽省" },
                        { 3410, "安徽省" }, { 3411, "安徽省" }, { 3412, "安徽省" }, { 3413, "安徽省" },
                        { 3415, "安徽省" }, { 3416, "安徽省" }, { 3417, "安徽省" }, { 3418, "安徽省" },
                        { 3501, "福建省" }, { 3502, "福建省" }, { 3503, "福建省" }, { 3504, "福建省" },
                        { 3505, "福建省" }, { 3506, "福建省" }, { 3507, "福建省" }, { 3508, "福建省" },
                        { 3509, "福建省" }, { 3601, "江西省" }, { 3602, "江西省" }, { 3603, "江西省" },
                        { 3604, "江西省" }, { 3605, "江西省" }, { 3606, "江西省" }, { 3607, "江西省" },
                        { 3608, "江西省" }, { 3609, "江西省" }, { 3610, "江西省" }, { 3611, "江西省" },
                        { 3701, "山东省" }, { 3702, "山东省" }, { 3703, "山东省" }, { 3704, "山东省" },
                        { 3705, "山东省" }, { 3706, "山东省" }, { 3707, "山东省" }, { 3708, "山东省" },
                        { 3709, "山东省" }, { 3710, "山东省" }, { 3711, "山东省" }, { 3713, "山东省" },
                        { 3714, "山东省" }, { 3715, "山东省" }, { 3716, "山东省" }, { 3717, "山东省" },
                        { 4401, "广东省" }, { 4402, "广东省" }, { 4403, "广东省" }, { 4404, "广东省" },
                        { 4405, "广东省" }, { 4406, "广东省" }, { 4407, "广东省" }, { 4408, "广东省" },
                        { 4409, "广东省" }, { 4412, "广东省" }, { 4413, "广东省" }, { 4414, "广东省" },
                        { 4415, "广东省" }, { 4416, "广东省" }, { 4417, "广东省" }, { 4418, "广东省" },
                        { 4419, "广东省" }, { 4420, "广东省" }, { 4451, "广东省" }, { 4452, "广东省" },
                        { 4453, "广东省" },
                        { 4501, "广西壮族自治区" }, { 4502, "广西壮族自治区" }, { 4503, "广西壮族自治区" }, { 4504, "广西壮族自治区" },
                        { 4505, "广西壮族自治区" }, { 4506, "广西壮族自治区" }, { 4507, "广西壮族自治区" }, { 4508, "广西壮族自治区" },
                        { 4509, "广西壮族自治区" }, { 4510, "广西壮族自治区" }, { 4511, "广西壮族自治区" }, { 4512, "广西壮族自治区" },
                        { 4513, "广西壮族自治区" }, { 4514, "广西壮族自治区" }, { 4601, "海南省" }, { 4602, "海南省" },
                        { 4603, "海南省" }, { 4604, "海南省" }, { 5001, "重庆市" }, { 5101, "四川省" },
                        { 5103, "四川省" }, { 5104, "四川省" }, { 5105, "四川省" }, { 5106, "四川省" },
                        { 5107, "四川省" }, { 5108, "四川省" }, { 5109, "四川省" }, { 5110, "四川省" },
                        { 5111, "四川省" }, { 5113, "四川省" }, { 5114, "四川省" }, { 5115, "四川省" },
                        { 5116, "四川省" }, { 5117, "四川省" }, { 5118, "四川省" }, { 5119, "四川省" },
                        { 5120, "四川省" }, { 5132, "四川省" }, { 5133, "四川省" }, { 5134, "四川省" },
                        { 5201, "贵州省" }, { 5202, "贵州省" }, { 5203, "贵州省" }, { 5204, "贵州省" },
                        { 5205, "贵州省" }, { 5206, "贵州省" }, { 5223, "贵州省" }, { 5226, "贵州省" },
                        { 5227, "贵州省" }, { 5301, "云南省" }, { 5303, "云南省" }, { 5304, "云南省" },
                        { 5305, "云南省" }, { 5306, "云南省" }, { 5307, "云南省" }, { 5308, "云南省" },
                        { 5309, "云南省" }, { 5323, "云南省" }, { 5325, "云南省" }, { 5326, "云南省" },
                        { 5328, "云南省" }, { 5329, "云南省" }, { 5331, "云南省" }, { 5333, "云南省" },
                        { 5334, "云南省" },
                        { 5401, "西藏自治区" }, { 5402, "西藏自治区" }, { 5403, "西藏自治区" }, { 5404, "西藏自治区" },
                        { 5405, "西藏自治区" }, { 5406, "西藏自治区" }, { 5425, "西藏自治区" },
                        { 6101, "陕西省" }, { 6102, "陕西省" }, { 6103, "陕西省" }, { 6104, "陕西省" },
                        { 6105, "陕西省" }, { 6106, "陕西省" }, { 6107, "陕西省" }, { 6108, "陕西省" },
                        { 6109, "陕西省" }, { 6110, "陕西省" }, { 6201, "甘肃省" }, { 6202, "甘肃省" },
                        { 6203, "甘肃省" }, { 6204, "甘肃省" }, { 6205, "甘肃省" }, { 6206, "甘肃省" },
                        { 6207, "甘肃省" }, { 6208, "甘肃省" }, { 6209, "甘肃省" }, { 6210, "甘肃省" },
                        { 6211, "甘肃省" }, { 6212, "甘肃省" }, { 6229, "甘肃省" }, { 6230, "甘肃省" },
                        { 6301, "青海省" }, { 6302, "青海省" }, { 6322, "青海省" }, { 6323, "青海省" },
                        { 6325, "青海省" }, { 6326, "青海省" }, { 6327, "青海省" }, { 6328, "青海省" },
                        { 6401, "宁夏回族自治区" }, { 6402, "宁夏回族自治区" }, { 6403, "宁夏回族自治区" }, { 6404, "宁夏回族自治区" },
                        { 6405, "宁夏回族自治区" },
                        { 6501, "新疆维吾尔自治区" }, { 6502, "新疆维吾尔自治区" }, { 6504, "新疆维吾尔自治区" }, { 6505, "新疆维吾尔自治区" },
                        { 6523, "新疆维吾尔自治区" }, { 6527, "新疆维吾尔自治区" }, { 6528, "新疆维吾尔自治区" }, { 6529, "新疆维吾尔自治区" },
                        { 6530, "新疆维吾尔自治区" }, { 6531, "新疆维吾尔自治区" }, { 6532, "新疆维吾尔自治区" }, { 6540, "新疆维吾尔自治区" },
                        { 6542, "新疆维吾尔自治区" }, { 6543, "新疆维吾尔自治区" },
                        { 4301, "湖南省" }, { 4302, "湖南省" }, { 4303, "湖南省" }, { 4304, "湖南省" },
                        { 4305, "湖南省" }, { 4306, "湖南省" }, { 4307, "湖南省" }, { 4308, "湖南省" },
                        { 4309, "湖南省" }, { 4310, "湖南省" }, { 4311, "湖南省" }, { 4312, "湖南省" },
                        { 4313, "湖南省" }, { 4331, "湖南省" },
                        { 4201, "湖北省" }, { 4202, "湖北省" }, { 4203, "湖北省" }, { 4205, "湖北省" },
                        { 4206, "湖北省" }, { 4207, "湖北省" }, { 4208, "湖北省" }, { 4209, "湖北省" },
                        { 4210, "湖北省" }, { 4211, "湖北省" }, { 4212, "湖北省" }, { 4213, "湖北省" },
                        { 4228, "湖北省" }, { 4290, "湖北省" }, { 4290, "湖北省" }, { 4290, "湖北省" }, { 4290, "湖北省" },
                        { 4101, "河南省" }, { 4102, "河南省" }, { 4103, "河南省" }, { 4104, "河南省" },
                        { 4105, "河南省" }, { 4106, "河南省" }, { 4107, "河南省" }, { 4108, "河南省" },
                        { 4109, "河南省" }, { 4110, "河南省" }, { 4111, "河南省" }, { 4112, "河南省" },
                        { 4113, "河南省" }, { 4114, "河南省" }, { 4115, "河南省" }, { 4116, "河南省" },
                        { 4117, "河南省" }, { 4190, "河南省" }
                    };
                }
                return regionCodeToProvince;
            }
        }

        //随机生成姓名
        public List<string> GenerateRandomName(int count)
        {
            //这个字典用来存储所有代码的百分比权重。
            Dictionary<string, double> CodeWeights = new Dictionary<string, double>();
            //此字典存储地区编码对应的省份
            Dictionary<int, string> regionCodeToProvince = new Dictionary<int, string>();

            // Generates count full names. An ID is produced for each name only to obtain a birth
            // year and gender, which choose the given-name table, so the names follow the IDs'
            // gender balance and decade spread. Weights come from the local tables filled here;
            // surnames come from the cached SurnameData.
            InitializeData(CodeWeights, regionCodeToProvince);
            List<string> peoples = new List<string>();
            for (int i = 0; i < count; i++)
            {
                //生成身份证证件号
                string randomIDWithFourDigitCodeWeights = GenerateRandomIDWithFourDigitCodeWeights(CodeWeights);
                int year = 0;
                string gender = "";
                // The return value is ignored. Extraction succeeds for every generated ID, so year
                // and gender hold real values here.
                TryExtractYearAndGender(randomIDWithFourDigitCodeWeights, out year, out gender);

                //最接近的年份
                int[] referenceYears = { 1980, 1990, 2000 };
                // Maps the birth year to 1980, 1990 or 2000 for the given-name table.
                int nearest = FindNearestYear(year, referenceYears);

                // Surname sampling does not depend on the ID at all.
                string lastName = LastName(SurnameData);
                string firstName = FirstName(nearest, gender);
                peoples.Add(lastName + firstName);

            }
            return peoples;
        }
        //随机生成姓名
        public List<string> GenerateRandomName(int count,int flag)
        {
            //这个字典用来存储所有代码的百分比权重。
            Dictionary<string, double> CodeWeights = new Dictionary<string, double>();
            //此字典存储地区编码对应的省份
            Dictionary<int, string> regionCodeToProvince = new Dictionary<int, string>();

            // Works like the other name generator, except that flag overrides the gender read from
            // the ID: 1 gives male tables and any other value gives female ones. The birth year
            // still comes from the random ID, so the decade spread is unchanged.
            InitializeData(CodeWeights, regionCodeToProvince);
            List<string> peoples = new List<string>();
            for (int i = 0; i < count; i++)
            {
                //生成身份证证件号
                string randomIDWithFourDigitCodeWeights = GenerateRandomIDWithFourDigitCodeWeights(CodeWeights);
                int year = 0;
                string gender = "";
                TryExtractYearAndGender(randomIDWithFourDigitCodeWeights, out year, out gender);
                // Applied after extraction, so the ID's parity has no effect on the chosen name.
                if (flag == 1)
                {
                    gender = "male";
                }
                else
                {
                    gender = "female";
                }


                //最接近的年份
                int[] referenceYears = { 1980, 1990, 2000 };
                int nearest = FindNearestYear(year, referenceYears);

                string lastName = LastName(SurnameData);
                string firstName = FirstName(nearest, gender);
                peoples.Add(lastName + firstName);

            }
            return peoples;
        }

        //随机获取性别
        public List<string> GenerateRandomGender(int count)
        {
            //这个字典用来存储所有代码的百分比权重。
            Dictionary<string, double> CodeWeights = new Dictionary<string, double>();
            //此字典存储地区编码对应的省份
            Dictionary<int, string> regionCodeToProvince = new Dictionary<int, string>();

            // Returns count strings, each "male" or "female", read from the parity of a newly
            // generated ID. The split therefore follows the generator's fair coin.
            InitializeData(CodeWeights, regionCodeToProvince);
            List<string> peoples = new List<string>();
            for (int i = 0; i < count; i++)
            {
                //生成身份证证件号
                string randomIDWithFourDigitCodeWeights = GenerateRandomIDWithFourDigitCodeWeights(CodeWeights);
                int year = 0;
                string gender = "";
                // Extraction always succeeds for these IDs, so no empty gender is added.
                TryExtractYearAndGender(randomIDWithFourDigitCodeWeights, out year, out gender);

                peoples.Add(gender);

            }
            return peoples;
        }
        //获取手机号
        public List<string> GenerateRandomPhone(int count)
        {
            //这个字典用来存储所有代码的百分比权重。
            Dictionary<string, double> CodeWeights = new Dictionary<string, double>();
            //此字典存储地区编码对应的省份
            Dictionary<int, string> regionCodeToProvince = new Dictionary<int, string>();

            // Builds count 11-digit mobile numbers. Each ID's region key picks a province through
            // the local map, the cached ProvincePhoneData supplies a seven-digit segment for that
            // province, and four random digits complete the number. Province frequency therefore
            // follows the region weights.
            InitializeData(CodeWeights, regionCodeToProvince);

            List<string> peoples = new List<string>();
            for (int i = 0; i < count; i++)
            {
                // 生成身份证证件号
                string randomIDWithFourDigitCodeWeights = GenerateRandomIDWithFourDigitCodeWeights(CodeWeights);
                // Only the region key of each ID is used; the rest of the ID is discarded.
                string pre = randomIDWithFourDigitCodeWeights.Substring(0, 4);

                // Province names from this map must match ProvincePhoneData's keys, or the segment
                // lookup that follows throws ArgumentException.
                string provinceToLookup = GetProvinceByRegionCode(regionCodeToProvince, int.Parse(pre));
                // 随机选择手机号段
                string randomPhoneNumber = GetRandomPhoneSegment(ProvincePhoneData, provinceToLookup);

                // 生成手机号的最后四位
                int lastFourDigits = random.Next(0, 10000); // 生成 0000 到 9999 的随机数
                // For example, a suffix of 7 becomes "0007", keeping the total at 11 digits.
                randomPhoneNumber += lastFourDigits.ToString().PadLeft(4, '0');

                peoples.Add(randomPhoneNumber);
            }
            return peoples;
        }
        //随机获取省份
        public List<string> GenerateRandomProvince(int count)
        {
            //这个字典用来存储所有代码的百分比权重。
            Dictionary<string, double> CodeWeights = new Dictionary<string, double>();
            //此字典存储地区编码对应的省份
            Dictionary<int, string> regionCodeToProvince = new Dictionary<int, string>();

            // Unlike the phone generator, provinces are drawn with equal chance from the distinct
            // names in the map, and the region weights play no part.
            InitializeData(CodeWeights, regionCodeToProvince);

            // Distinct leaves each province once in the pool, however many region keys map to it.
            var provincesList = regionCodeToProvince.Values.Distinct().ToList();

            List<string> provinceLists = new List<string>();

            for (int i = 0; i < count; i++)
            {
                // 随机选择省份
                int index = random.Next(provincesList.Count);
                // Random.Next(Count) gives each index from 0 to Count - 1 the same chance.
                provinceLists.Add(provincesList[index]);
            }
            return provinceLists;
        }
        //随机获取教育水平
        public List<string> GenerateRandomEducation(int count)
        {
            // 2020年第七次全国人口普查教育水平占比权重数据
            var CodeWeights = new List<(string educationLevel, double weight)>
                {
                    ("小学及以下", 0.264),
                    ("初中", 0.370),
                    ("高中/中专", 0.161),
                    ("大专", 0.085),
                    ("本科", 0.072),
                    ("研究生及以上", 0.008)
                };

            // 构建累积权重
            var cumulativeWeights = new List<double>();
            // Running total. With these six weights the cumulative list is 0.264, 0.634, 0.795,
            // 0.880, 0.952, 0.960, so totalWeight ends at 0.96 rather than 1.
            double totalWeight = 0;
            // Boundaries are added in list order, so education levels keep the order of
            // CodeWeights.
            foreach (var item in CodeWeights)
            {
                totalWeight += item.weight;
                cumulativeWeights.Add(totalWeight);
            }

            // 存储随机生成的教育水平
            var educationLevels = new List<string>();

            // Scaling NextDouble by totalWeight keeps every sample inside the cumulative range, so
            // the weights need not sum to 1. Each level keeps its relative share; 初中, for example,
            // gets 0.370 / 0.96 ≈ 38.5%.
            for (int i = 0; i < count; i++)
            {
                // 生成一个0到totalWeight之间的随机数
                double randomNumber = random.NextDouble() * totalWeight;

                // 根据随机数查找对应的教育水平
                for (int j = 0; j < cumulativeWeights.Count; j++)
                {
                    // Linear scan for the first boundary above the sample. NextDouble 0.5 scales
                    // to 0.48, which is not below 0.264 but is below 0.634, so 初中 is added.
                    if (randomNumber < cumulativeWeights[j])
                    {
                        educationLevels.Add(CodeWeights[j].educationLevel);
                        break;
                    }
                }
            }

            return educationLevels;
        }

        /// <summary>
        /// Cumulative thresholds for male given names of the 1980 decade. Each entry's share is the
        /// gap from the previous value: 伟 gets 0.039 and 勇 0.070 - 0.039 = 0.031. Values must stay
        /// ascending, because FirstName returns the first entry whose threshold reaches the sample,
        /// and the last value, 1.000, bounds that sample. The tuple elements are unnamed here;
        /// FirstName reads them as Item and Weight, which works because tuple element names are not
        /// part of the type.
        /// </summary>
        List<(string, double)> male1980 = new List<(string, double)>
            {
                ("伟", 0.039), ("勇", 0.070), ("军", 0.099), ("磊", 0.126), ("刚", 0.150),
                ("强", 0.174), ("杰", 0.196), ("波", 0.217), ("超", 0.236), ("浩", 0.254),
                ("明", 0.270), ("俊", 0.286), ("鹏", 0.299), ("涛", 0.312), ("斌", 0.324),
                ("亮", 0.335), ("林", 0.346), ("凯", 0.356), ("东", 0.366), ("彬", 0.374),
                ("鑫", 0.382), ("峰", 0.390), ("飞", 0.397), ("超", 0.404), ("星", 0.411),
                ("刚", 0.418), ("阳", 0.425), ("宇", 0.432), ("力", 0.437), ("凯", 0.443),
                ("冬", 0.448), ("新", 0.454), ("昊", 0.459), ("锋", 0.465), ("巍", 0.470),
                ("润", 0.474), ("霖", 0.479), ("豪", 0.483), ("驰", 0.487), ("劲", 0.491),
                ("琪", 0.495), ("扬", 0.499), ("航", 0.503), ("翔", 0.507), ("鹏", 0.511),
                ("辉", 0.515), ("瑜", 0.518), ("宏", 0.521), ("晨", 0.524), ("震", 0.527),
                ("志强", 0.553), ("建华", 0.578), ("国华", 0.601), ("军涛", 0.623),
                ("浩宇", 0.644), ("俊杰", 0.663), ("宇航", 0.681), ("振国", 0.699),
                ("伟峰", 0.716), ("志鹏", 0.732), ("明亮", 0.747), ("俊宇", 0.763),
                ("志伟", 0.776), ("志刚", 0.790), ("永强", 0.803), ("凯文", 0.815),
                ("世杰", 0.826), ("承泽", 0.837), ("鑫磊", 0.847), ("博文", 0.856),
                ("子健", 0.865), ("成龙", 0.873), ("鹏飞", 0.881), ("伟涛", 0.888),
                ("志豪", 0.895), ("荣华", 0.902), ("立强", 0.909), ("文杰", 0.914),
                ("树森", 0.920), ("伟杰", 0.925), ("康宁", 0.931), ("明浩", 0.936),
                ("成浩", 0.940), ("志杰", 0.945), ("君浩", 0.949), ("家豪", 0.953),
                ("杰森", 0.957), ("瀚宇", 0.961), ("安邦", 0.965), ("文辉", 0.969),
                ("俊伟", 0.973), ("海涛", 0.977), ("子豪", 0.980), ("宇轩", 0.983),
                ("军辉", 0.986), ("志华", 0.989), ("昊然", 0.991), ("浩然", 0.994),
                ("锦程", 0.997), ("振东", 1.000)
            };

        /// <summary>
        /// Female thresholds for the 1980 decade, ending at 0.998, which FirstName uses as the
        /// sampling maximum. Repeated names add up their slices: 婷 appears at 0.216, 0.414 and
        /// 0.454, with gaps 0.018, 0.006 and 0.004, for a total share of 0.028.
        /// </summary>
        List<(string, double)> female1980 = new List<(string, double)>
            {
                ("丽", 0.034), ("娟", 0.063), ("艳", 0.090), ("静", 0.115), ("敏", 0.138),
                ("燕", 0.159), ("芳", 0.179), ("萍", 0.198), ("婷", 0.216), ("霞", 0.232),
                ("玲", 0.247), ("娜", 0.260), ("丹", 0.272), ("红", 0.285), ("琳", 0.295),
                ("玉", 0.306), ("珍", 0.316), ("华", 0.325), ("芸", 0.334), ("青", 0.342),
                ("莲", 0.351), ("雪", 0.359), ("欣", 0.365), ("雅", 0.372), ("蓉", 0.379),
                ("春", 0.385), ("瑞", 0.392), ("花", 0.398), ("霞", 0.403), ("英", 0.408),
                ("婷", 0.414), ("蕾", 0.419), ("莉", 0.425), ("梅", 0.430), ("佳", 0.434),
                ("雯", 0.438), ("君", 0.442), ("娅", 0.446), ("颖", 0.450), ("婷", 0.454),
                ("彤", 0.458), ("莹", 0.462), ("芬", 0.466), ("怡", 0.470), ("雪", 0.474),
                ("婕", 0.477), ("丽", 0.479), ("慧", 0.482), ("楠", 0.485), ("曼", 0.487),
                ("美玲", 0.520), ("红梅", 0.548), ("丽娟", 0.575), ("惠敏", 0.601),
                ("玉梅", 0.625), ("俊丽", 0.648), ("秀兰", 0.670), ("艳芳", 0.690),
                ("晓玲", 0.709), ("静怡", 0.726), ("美霞", 0.742), ("小红", 0.759),
                ("诗涵", 0.773), ("可欣", 0.787), ("燕玲", 0.799), ("玉芳", 0.811),
                ("静文", 0.822), ("燕妮", 0.833), ("娇娟", 0.843), ("芳芳", 0.853),
                ("晓燕", 0.862), ("紫涵", 0.870), ("雨婷", 0.878), ("欣怡", 0.887),
                ("美玉", 0.893), ("燕华", 0.900), ("丹阳", 0.907), ("丽霞", 0.913),
                ("佳琳", 0.919), ("娜娜", 0.924), ("雪梅", 0.930), ("静涵", 0.935),
                ("燕萍", 0.940), ("美芳", 0.944), ("燕红", 0.948), ("瑶瑶", 0.952),
                ("雅丽", 0.956), ("雨萍", 0.960), ("雯静", 0.964), ("婉婷", 0.968),
                ("静静", 0.972), ("惠玲", 0.976), ("晓霞", 0.979), ("雨欣", 0.982),
                ("丹丹", 0.984), ("琳琳", 0.987), ("雨涵", 0.990), ("静琪", 0.993),
                ("悦悦", 0.995), ("瑶瑶", 0.998)
            };


        /// <summary>
        /// Male thresholds for the 1990 decade, ending at 0.999. A sample of 0.05 passes 伟 (0.040)
        /// and returns 勇 (0.075). 鑫 and 昭 each appear twice and receive both of their slices.
        /// </summary>
        List<(string, double)> male1990 = new List<(string, double)>
        {
                ("伟", 0.040), ("勇", 0.075), ("军", 0.107), ("刚", 0.135), ("磊", 0.162),
                ("强", 0.186), ("杰", 0.209), ("波", 0.230), ("涛", 0.249), ("鹏", 0.268),
                ("亮", 0.285), ("超", 0.301), ("斌", 0.316), ("鑫", 0.330), ("浩", 0.342),
                ("明", 0.355), ("东", 0.366), ("林", 0.378), ("建", 0.388), ("宇", 0.398),
                ("凯", 0.408), ("志", 0.417), ("龙", 0.426), ("翔", 0.434), ("俊", 0.442),
                ("峰", 0.450), ("昊", 0.458), ("力", 0.465), ("宏", 0.472), ("冬", 0.479),
                ("辉", 0.484), ("瑞", 0.490), ("润", 0.496), ("喆", 0.501), ("星", 0.506),
                ("华", 0.511), ("昕", 0.515), ("达", 0.520), ("昂", 0.524), ("扬", 0.528),
                ("震", 0.531), ("雄", 0.535), ("乐", 0.538), ("劲", 0.541), ("昭", 0.545),
                ("靖", 0.547), ("政", 0.549), ("德", 0.552), ("鑫", 0.554), ("昭", 0.556),
                ("伟强", 0.585), ("建军", 0.611), ("志强", 0.636), ("军涛", 0.657),
                ("国华", 0.678), ("明华", 0.698), ("志军", 0.716), ("伟杰", 0.733),
                ("振华", 0.749), ("伟东", 0.764), ("志鹏", 0.778), ("志伟", 0.791),
                ("勇军", 0.802), ("伟民", 0.812), ("文军", 0.823), ("志刚", 0.832),
                ("军伟", 0.841), ("建明", 0.850), ("军华", 0.858), ("国强", 0.866),
                ("伟军", 0.874), ("建强", 0.882), ("军强", 0.889), ("宇航", 0.896),
                ("建华", 0.903), ("浩宇", 0.909), ("俊杰", 0.914), ("子健", 0.920),
                ("伟峰", 0.926), ("勇强", 0.931), ("宏伟", 0.936), ("凯文", 0.941),
                ("明杰", 0.945), ("振国", 0.950), ("伟光", 0.954), ("锦涛", 0.959),
                ("强辉", 0.962), ("荣华", 0.966), ("明辉", 0.969), ("家豪", 0.973),
                ("宇辰", 0.976), ("博文", 0.979), ("伟华", 0.983), ("昊然", 0.985),
                ("振东", 0.987), ("锦程", 0.990), ("伟林", 0.992), ("泽宇", 0.994),
                ("天宇", 0.997), ("浩然", 0.999)
            };

        /// <summary>
        /// Female thresholds for the 1990 decade, ending at 0.999. A sample of 0.1 passes 静 (0.037)
        /// and 丽 (0.071) and returns 娟 (0.101). 婷 is listed four times, so its share is the sum of
        /// four gaps.
        /// </summary>
        List<(string, double)> female1990 = new List<(string, double)>
            {
                ("静", 0.037), ("丽", 0.071), ("娟", 0.101), ("艳", 0.129), ("芳", 0.155),
                ("敏", 0.179), ("霞", 0.201), ("燕", 0.221), ("琳", 0.240), ("萍", 0.257),
                ("红", 0.272), ("玲", 0.287), ("婷", 0.302), ("玉", 0.315), ("丹", 0.327),
                ("梅", 0.338), ("花", 0.348), ("珍", 0.358), ("娜", 0.366), ("云", 0.375),
                ("晶", 0.382), ("莉", 0.389), ("雪", 0.396), ("英", 0.403), ("珍", 0.409),
                ("秀", 0.415), ("琼", 0.421), ("欣", 0.426), ("佳", 0.431), ("菊", 0.436),
                ("婷", 0.440), ("玲", 0.444), ("珍", 0.448), ("花", 0.451), ("雯", 0.455),
                ("倩", 0.458), ("婷", 0.462), ("玉", 0.466), ("霞", 0.469), ("静", 0.472),
                ("莲", 0.474), ("春", 0.476), ("燕", 0.479), ("兰", 0.481), ("丽", 0.484),
                ("彩", 0.486), ("秋", 0.488), ("瑶", 0.491), ("婷", 0.493), ("娇", 0.496),
                ("静怡", 0.526), ("美玲", 0.554), ("红梅", 0.580), ("丽娟", 0.604),
                ("惠敏", 0.626), ("玉兰", 0.646), ("静文", 0.666), ("小红", 0.685),
                ("秀兰", 0.704), ("艳芳", 0.721), ("晓玲", 0.736), ("燕玲", 0.751),
                ("丽霞", 0.766), ("玉华", 0.779), ("俊丽", 0.791), ("美玉", 0.803),
                ("艳红", 0.814), ("桂芳", 0.825), ("玉珍", 0.835), ("春梅", 0.845),
                ("玲玲", 0.853), ("红霞", 0.862), ("芳芳", 0.870), ("晓燕", 0.879),
                ("静静", 0.886), ("莉莉", 0.893), ("美红", 0.901), ("艳丽", 0.908),
                ("玉萍", 0.914), ("红艳", 0.920), ("雯雯", 0.926), ("雪梅", 0.932),
                ("丽芳", 0.938), ("燕萍", 0.943), ("娜娜", 0.948), ("琳琳", 0.953),
                ("美丽", 0.958), ("晓丽", 0.963), ("静华", 0.966), ("丹丹", 0.970),
                ("雨欣", 0.974), ("雪华", 0.977), ("美芳", 0.981), ("莹莹", 0.984),
                ("玉洁", 0.987), ("静梅", 0.989), ("婉婷", 0.992), ("晓红", 0.994),
                ("雨婷", 0.996), ("芳菲", 0.999)
            };

        /// <summary>
        /// Male thresholds for the 2000 decade, ending at 1.000. The first slice, 宇, covers samples
        /// up to 0.034. 晨曦 appears at 0.793 and again at 0.992, so it draws from both slices, as do
        /// the repeated 安, 昊 and 靖.
        /// </summary>
        List<(string, double)> male2000 = new List<(string, double)>
            {
                ("宇", 0.034), ("浩", 0.065), ("轩", 0.095), ("泽", 0.122), ("然", 0.149),
                ("晨", 0.173), ("凯", 0.196), ("俊", 0.218), ("明", 0.237), ("强", 0.256),
                ("昊", 0.272), ("瑞", 0.288), ("星", 0.303), ("文", 0.316), ("博", 0.328),
                ("昕", 0.339), ("林", 0.350), ("安", 0.360), ("朗", 0.369), ("涛", 0.379),
                ("辰", 0.387), ("扬", 0.396), ("诚", 0.404), ("鹏", 0.412), ("宏", 0.419),
                ("德", 0.425), ("峰", 0.431), ("伟", 0.437), ("荣", 0.443), ("航", 0.448),
                ("杰", 0.453), ("钧", 0.458), ("锐", 0.463), ("安", 0.466), ("辉", 0.470),
                ("宸", 0.473), ("达", 0.477), ("靖", 0.481), ("昭", 0.484), ("力", 0.487),
                ("鸿", 0.489), ("靖", 0.491), ("锋", 0.494), ("勇", 0.496), ("弘", 0.499),
                ("君", 0.501), ("坤", 0.503), ("昊", 0.506), ("凌", 0.508), ("舜", 0.511),
                ("浩宇", 0.540), ("俊杰", 0.566), ("子轩", 0.591), ("浩然", 0.614),
                ("宇航", 0.635), ("志远", 0.656), ("泽宇", 0.675), ("天宇", 0.694),
                ("明轩", 0.710), ("俊宇", 0.726), ("志轩", 0.741), ("浩铭", 0.755),
                ("文轩", 0.768), ("伟轩", 0.781), ("晨曦", 0.793), ("宇辰", 0.804),
                ("昊然", 0.814), ("凯文", 0.824), ("俊浩", 0.834), ("明泽", 0.844),
                ("志豪", 0.852), ("泽阳", 0.861), ("凯旋", 0.869), ("鹏飞", 0.878),
                ("子涵", 0.885), ("承宇", 0.892), ("明睿", 0.899), ("博文", 0.907),
                ("泽霖", 0.913), ("瑞杰", 0.919), ("昊天", 0.925), ("星辰", 0.931),
                ("景天", 0.937), ("浩轩", 0.942), ("智宇", 0.947), ("锦程", 0.952),
                ("宇杰", 0.956), ("宇泽", 0.961), ("俊辰", 0.966), ("思源", 0.970),
                ("楚天", 0.973), ("君浩", 0.977), ("子辰", 0.980), ("振宇", 0.984),
                ("远航", 0.988), ("楠楠", 0.990), ("晨曦", 0.992), ("瀚文", 0.995),
                ("泽楷", 0.997), ("天睿", 1.000)
            };

        /// <summary>
        /// Female thresholds for the 2000 decade, ending at 0.999. 欣 covers samples up to 0.033 and
        /// 怡 the next 0.030. The repeated single characters 婷, 雪 and 倩 each collect two slices.
        /// </summary>
        List<(string, double)> female2000 = new List<(string, double)>
            {
                ("欣", 0.033), ("怡", 0.063), ("婷", 0.091), ("彤", 0.117), ("雯", 0.143),
                ("静", 0.166), ("梦", 0.188), ("雪", 0.209), ("颖", 0.229), ("芯", 0.248),
                ("茜", 0.266), ("琳", 0.282), ("瑶", 0.299), ("妍", 0.314), ("语", 0.329),
                ("菲", 0.342), ("诺", 0.354), ("芊", 0.367), ("妮", 0.378), ("琪", 0.389),
                ("诗", 0.399), ("晨", 0.408), ("慧", 0.417), ("婷", 0.424), ("萱", 0.432),
                ("清", 0.440), ("悦", 0.447), ("芷", 0.453), ("晓", 0.460), ("欢", 0.466),
                ("倩", 0.472), ("佳", 0.477), ("宁", 0.483), ("菡", 0.488), ("莉", 0.493),
                ("娜", 0.497), ("雪", 0.502), ("凌", 0.506), ("玥", 0.510), ("婕", 0.515),
                ("菁", 0.518), ("茹", 0.521), ("兰", 0.525), ("淑", 0.528), ("璇", 0.531),
                ("倩", 0.535), ("涵", 0.538), ("妙", 0.541), ("青", 0.543), ("艺", 0.546),
                ("诗涵", 0.573), ("可欣", 0.599), ("雅静", 0.622), ("欣怡", 0.644),
                ("雨彤", 0.664), ("雨欣", 0.683), ("梦瑶", 0.701), ("依诺", 0.717),
                ("思琪", 0.733), ("子涵", 0.747), ("芷涵", 0.761), ("语桐", 0.775),
                ("可妍", 0.787), ("婷玉", 0.799), ("美瑶", 0.810), ("思妍", 0.820),
                ("静涵", 0.830), ("琳琳", 0.839), ("雨婷", 0.848), ("曦曦", 0.856),
                ("梦婷", 0.864), ("雯雯", 0.871), ("宇彤", 0.879), ("佳妮", 0.886),
                ("雨茜", 0.892), ("婉婷", 0.899), ("雪晴", 0.906), ("可心", 0.912),
                ("欣彤", 0.918), ("紫萱", 0.923), ("心怡", 0.929), ("静雯", 0.934),
                ("诗雨", 0.940), ("雨晴", 0.945), ("茜茜", 0.950), ("依婷", 0.954),
                ("梦洁", 0.958), ("清雅", 0.963), ("雨菲", 0.967), ("思怡", 0.972),
                ("梦颖", 0.975), ("婧怡", 0.978), ("语欣", 0.982), ("晓梦", 0.985),
                ("雪菲", 0.988), ("慧婷", 0.990), ("静语", 0.993), ("子妍", 0.995),
                ("怡彤", 0.997), ("妍妍", 0.999)
            };
    }
}
