/*
 * Keeps a favourites list for each product as a JSON file under the local application-data folder,
 * and runs one entry by reflection. The list methods lock Sync, load the whole file, change it and
 * save it back. A blank product means the current product reported by MiravikInfo. InvokeByKeyID
 * looks up the entry and needs a type supplied earlier through SetProvider. It then picks a static
 * method by name on that type and calls it, passing FunctionParam when the method takes a single
 * string or object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Miravik.Common;
using Newtonsoft.Json;

namespace Miravik.Mix.Common
{
    /// <summary>
    /// “我的功能”：每个产品一份收藏列表（%LOCALAPPDATA%\Miravik\MyFeatures\&lt;产品&gt;.json），
    /// 执行某一项时在宿主提供的 RFunction 类型上反射调用 FunctionName(FunctionParam)。
    /// </summary>
    public static class ReflectionFunction
    {
        private static readonly object Sync = new object();
        private static IRFunctionTypeProvider _provider;

        public static void SetProvider(IRFunctionTypeProvider provider)
        {
            // Must be called before InvokeByKeyID, which throws until a provider returns a type.
            _provider = provider;
        }

        private static string FileFor(string product)
        {
            if (string.IsNullOrWhiteSpace(product)) product = MiravikInfo.GetTypeStr();
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Miravik", "MyFeatures", product + ".json");
        }

        private static List<Feature> Load(string product)
        {
            string file = FileFor(product);
            // No file means an empty list, and a JSON null also becomes empty. Load has no error
            // handling of its own, so its callers catch.
            if (!File.Exists(file)) return new List<Feature>();
            return JsonConvert.DeserializeObject<List<Feature>>(File.ReadAllText(file, Encoding.UTF8)) ?? new List<Feature>();
        }

        private static void Save(string product, List<Feature> features)
        {
            string file = FileFor(product);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, JsonConvert.SerializeObject(features, Formatting.Indented), Encoding.UTF8);
        }

        /// <summary>当前产品的“我的功能”列表（按 sortNo）。</summary>
        public static List<Feature> ReflectionJson_GetAll()
        {
            lock (Sync)
            {
                // Unlike the other list methods, read or parse errors here propagate to the
                // caller.
                return Load(null).OrderBy(f => f.sortNo).ToList();
            }
        }

        /// <summary>product 的列表中 keyId 对应的项；没有返回 null。</summary>
        public static Feature ReflectionJson_GetByKeyID(string keyId, string product)
        {
            if (string.IsNullOrWhiteSpace(keyId)) return null;
            lock (Sync)
            {
                try
                {
                    return Load(product).FirstOrDefault(f => f.KeyID == keyId);
                }
                catch (Exception ex)
                {
                    LogHelper.Error("读取我的功能失败: " + ex.Message, ex);
                    return null;
                }
            }
        }

        /// <summary>已在列表中则移除（返回 false），否则加到末尾（返回 true）；失败返回 null。</summary>
        public static bool? ReflectionJson_Toggle(Feature feature, string product)
        {
            if (feature == null || string.IsNullOrWhiteSpace(feature.KeyID)) return null;
            lock (Sync)
            {
                try
                {
                    List<Feature> features = Load(product);
                    // RemoveAll also clears duplicate entries with the same KeyID.
                    int removed = features.RemoveAll(f => f.KeyID == feature.KeyID);
                    if (removed == 0)
                    {
                        // The entry is appended after the largest sortNo: with 1 and 4 present it
                        // gets 5, and an empty list starts at 1. The caller's feature object is
                        // itself modified and stored.
                        feature.sortNo = features.Count == 0 ? 1 : features.Max(f => f.sortNo) + 1;
                        features.Add(feature);
                    }
                    Save(product, features);
                    // true means the entry was added, false means it was removed.
                    return removed == 0;
                }
                catch (Exception ex)
                {
                    LogHelper.Error("切换我的功能失败: " + ex.Message, ex);
                    return null;
                }
            }
        }

        /// <summary>从当前产品的列表中删除 keyId；不在列表中或失败返回 false。</summary>
        public static bool ReflectionJson_Delete(string keyId)
        {
            if (string.IsNullOrWhiteSpace(keyId)) return false;
            lock (Sync)
            {
                try
                {
                    List<Feature> features = Load(null);
                    // When nothing is removed, the file is not saved.
                    if (features.RemoveAll(f => f.KeyID == keyId) == 0) return false;
                    Save(null, features);
                    return true;
                }
                catch (Exception ex)
                {
                    LogHelper.Error("删除我的功能失败: " + ex.Message, ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// 执行当前产品列表中 keyId 对应的功能：在宿主 RFunction 类型上调用静态方法 FunctionName，
        /// 方法带一个参数时传入 FunctionParam。找不到功能或方法、或方法返回 false 时返回 false。
        /// </summary>
        public static bool InvokeByKeyID(string keyId)
        {
            // Read from the current product's list. Lookup errors were already logged there and
            // turned into null.
            Feature feature = ReflectionJson_GetByKeyID(keyId, null);
            if (feature == null || string.IsNullOrWhiteSpace(feature.FunctionName))
            {
                LogHelper.Warn("我的功能中没有该功能: " + keyId);
                return false;
            }
            Type type = _provider?.GetRFunctionType();
            if (type == null)
                throw new InvalidOperationException("宿主未设置 RFunction 类型（ReflectionFunction.SetProvider）");

            MethodInfo[] candidates = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                .Where(m => m.Name == feature.FunctionName)
                .ToArray();
            // Order of preference: a parameterless method when FunctionParam is empty, then one
            // taking a single string, then one whose parameters are all optional, then one taking
            // a single object. The all-optional test also matches parameterless methods when
            // FunctionParam is set, because All is true for an empty list.
            MethodInfo method = candidates.FirstOrDefault(m => m.GetParameters().Length == 0 && string.IsNullOrEmpty(feature.FunctionParam))
                ?? candidates.FirstOrDefault(m => m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(string))
                ?? candidates.FirstOrDefault(m => m.GetParameters().All(p => p.IsOptional))
                ?? candidates.FirstOrDefault(m => m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(object));
            if (method == null)
            {
                LogHelper.Warn("RFunction 中没有可调用的方法: " + feature.FunctionName);
                return false;
            }

            ParameterInfo[] parameters = method.GetParameters();
            // Optional parameters get their declared defaults, and the others get null.
            object[] args = parameters.Select(p => p.IsOptional ? p.DefaultValue : null).ToArray();
            if (parameters.Length == 1 && (parameters[0].ParameterType == typeof(string) || parameters[0].ParameterType == typeof(object))
                && feature.FunctionParam != null)
            {
                // A null FunctionParam leaves the default or null in place.
                args[0] = feature.FunctionParam;
            }

            // Exceptions from the called method are not caught here. MethodInfo.Invoke wraps them
            // in TargetInvocationException.
            object result = method.Invoke(null, args);
            // Only a returned false counts as failure. Void methods return null and count as
            // success.
            return !(result is bool) || (bool)result;
        }
    }
}
