/*
 * Holds the operator tokens used in quantity expressions and two checks of whether a component
 * class code, or a class and model pair, falls in the numbered built-in range. Both checks strip a
 * fixed prefix, parse the rest as an integer and reject only numbers outside their table. Any
 * input they cannot parse as a positive number passes as true.
 */
using System;
using System.Collections.Generic;

namespace Miravik.Common
{
    /// <summary>
    /// 用来生成量的各种运算表达式 ，
    /// </summary>
    public class CalcQuantityHelper
    {
        //运算符
        public static List<string> MiravikOperator = new List<string>() {
            "=", "+", "-", "*", "/", "(", ")", "^", "%", ">", "<", ">=", "<=", "<>",
                   "&", ":", ",", "#"," ","@"
                };

        /// <summary>
        /// 判断当前构件种类及构件型号是不是
        /// 已经有量表达式的构件（以.edge后缀的）
        /// </summary>
        /// <param name="className">构件种类</param>
        /// <param name="modelName">构件型号</param>
        /// <returns>返回true说明是存在的易造价构件，否则就不存在</returns>
        public static bool IsMiravikModel(string className, string modelName)
        {
            if (!string.IsNullOrEmpty(className) && !string.IsNullOrEmpty(modelName))
            {
                // Replace removes every occurrence, and ToLower makes the prefix case-insensitive,
                // so "FL3" becomes "3"; "model" is removed from the model code the same way.
                className = className.ToLower().Replace("fl", "");
                modelName = modelName.ToLower().Replace("model", "");

                int _className = 0;
                int _modelName = 0;

                bool isClassName = int.TryParse(className, out _className);
                bool isModelName = int.TryParse(modelName, out _modelName);

                // Only positive integers on both sides reach the table; empty, non-numeric or
                // non-positive input falls through to the final return true.
                if (isClassName && isModelName && _className > 0 && _modelName > 0)
                {
                    bool exsits = false;
                    // Each class number allows models from 1 up to its own limit: "fl2" with
                    // "Model16" returns true, with "model17" false, and class 6 or above is always
                    // false.
                    switch (_className)
                    {
                        case 1:
                            if (_modelName <= 14) { exsits = true; }
                            break;
                        case 2:
                            if (_modelName <= 16) { exsits = true; }
                            break;
                        case 3:
                            if (_modelName <= 11) { exsits = true; }
                            break;
                        case 4:
                            if (_modelName <= 13) { exsits = true; }
                            break;
                        case 5:
                            if (_modelName <= 8) { exsits = true; }
                            break;
                        default:
                            exsits = false;
                            break;
                    }

                    if (exsits)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }

            // Any input that is not a recognised numbered pair is treated as existing.
            return true;
        }

        /// <summary>
        /// 用于判断构件种类是不是易造价的所有构件
        /// </summary>
        /// <param name="className">构件种类</param>
        /// <returns>返回true就是易造价的构件</returns>
        public static bool IsMiravikClass(string className)
        {
            if (!string.IsNullOrEmpty(className))
            {
                className = className.ToLower().Replace("fl", "");

                int _className = 0;

                bool isClassName = int.TryParse(className, out _className);

                // Classes 1 to 5 are built in: "FL5" gives true and "fl6" false, while "abc" or
                // "fl0" reach the final true.
                if (isClassName && _className > 0)
                {
                    if (_className <= 5)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }

    

}
