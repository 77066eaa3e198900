/*
 * Serves setting loads and a date preview for the embedded web pages, each handler returning a
 * JToken reply. Every Load* handler reads one JSON string from the application's saved settings
 * and parses it with JsonConvert. It wraps the result in an envelope of success, config and
 * message. When the string is empty or the parse fails, it falls back to a default or migrated
 * config. Handlers that take a WebViewUserControl also push that same envelope to the page as a
 * ConfigLoaded message before returning it; the others leave delivery to their caller.
 */
using Miravik.Common;
using Miravik.Mix;
using Miravik.Word.Controls.ChineseGovDocs;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.Data.SQLite;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using Font = System.Drawing.Font;
using Process = System.Diagnostics.Process;
using Word = Microsoft.Office.Interop.Word;

namespace Miravik.Word.Component
{
    public partial class WordWebPageHelper
    {

        /// <summary>
        /// Waits five seconds without blocking, then sends a NotifyMessage to the page. The send
        /// goes through form.Invoke so it runs on the form's UI thread, whatever thread the code
        /// after the delay resumes on. Invoke blocks until the delegate finishes, so the log line
        /// below is written only after the send has returned.
        /// </summary>
        private async Task TimerCallback(WebViewForm form)
        {
            await Task.Delay(5000);

            // 在主线程中发送消息
            form.Invoke(new Action(() =>
            {
                // The anonymous object with one Text property is the payload handed to
                // SendSafeMessage under the NotifyMessage name.
                form.SendSafeMessage("NotifyMessage", new { Text = "来自宿主的新消息！" });
            }));

            // Runs only after Invoke returns normally; if Invoke throws, this line is skipped and
            // the exception faults the task this method returns.
            LogHelper.Info("日志-单向发送(Winfomr->Web): " + "来自宿主的新消息！");
        }

        /// <summary>
        /// 日期转换预览功能
        /// </summary>
        /// <param name="payload">{zeroFormat: "零|〇"}</param>
        /// <returns>日期转换预览结果</returns>
        public async Task<JToken> GetDateConversionPreview(JToken payload)
        {
            // A missing key makes the JObject indexer return null, so the null-conditional
            // ToString and ?? supply the default pattern. A key that is present, even with an
            // empty string, is passed through as given. payload itself must be non-null, because
            // the indexer is applied to it directly.
            var zeroFormat = payload["zeroFormat"]?.ToString() ?? "零|〇";

            // The preview is computed by WordEdit inside Task.Run on a thread-pool thread, and the
            // result, whatever its shape, is serialized into a JToken for the reply.
            return await Task.Run(() => JToken.FromObject(WordEdit.GetDateConversionPreview(zeroFormat)));
        }

        /// <summary>
        /// 加载除以一万转换器配置
        /// </summary>
        /// <param name="payload">配置参数</param>
        /// <returns>配置数据</returns>
        public async Task<JToken> LoadConfig(JToken payload)
        {
            // No await appears in this method, so it runs synchronously and hands back an
            // already-completed task. payload is only logged and does not select or change the
            // config. Every exit reports success = true, so that flag cannot tell saved, migrated
            // and default configs apart; only the message text differs, and only on the outer
            // failure path.
            try
            {
                LogHelper.Info("=== LoadConfig 开始处理 ===");
                // The explicit check writes the word null into the log when no payload arrives,
                // instead of leaving the text after the colon blank.
                LogHelper.Info("收到的payload: " + (payload != null ? payload.ToString() : "null"));

                // A null setting becomes an empty string here, so never-saved and blank settings
                // both take the migration branch below.
                string configJson = Miravik.Word.Properties.Settings.Default.ConvertNumbersToWanUnitConfig ?? "";

                if (!string.IsNullOrEmpty(configJson))
                {
                    try
                    {
                        // The non-generic DeserializeObject returns a Newtonsoft token tree rather
                        // than a typed settings object. Whatever keys were saved therefore reach
                        // the page unchanged, with nothing checking their names or types.
                        // Malformed text throws here and moves control to the inner catch.
                        var config = JsonConvert.DeserializeObject(configJson);
                        LogHelper.Info("成功加载已保存的除以一万转换器配置");
                        // JToken.FromObject converts the whole anonymous envelope, so the page
                        // receives success, config and message as properties, with the parsed tree
                        // nested under config.
                        return JToken.FromObject(new
                        {
                            success = true,
                            config = config,
                            message = "配置加载成功"
                        });
                    }
                    catch (Exception ex)
                    {
                        // Any exception in the inner try lands here, whether it comes from parsing
                        // or from building the reply. The config is then taken from
                        // MigrateFromOldConfig rather than from defaults. If that call throws, the
                        // outer catch answers with GetDefaultConvertNumbersToWanUnitSettings
                        // instead.
                        LogHelper.Error("JSON配置解析失败: " + ex.Message, ex);

                        // 解析失败，尝试从旧配置项迁移
                        return JToken.FromObject(new
                        {
                            success = true,
                            config = MigrateFromOldConfig(),
                            message = "配置加载成功"
                        });
                    }
                }
                else
                {
                    // 没有找到新配置，尝试从旧配置项迁移
                    LogHelper.Info("没有找到保存的除以一万转换器配置，尝试从旧配置项迁移");
                    // An empty setting takes the same route as a parse failure: the config comes
                    // from MigrateFromOldConfig, and only the log text separates the two cases.
                    var defaultConfig = MigrateFromOldConfig();
                    return JToken.FromObject(new
                    {
                        success = true,
                        config = defaultConfig,
                        message = "配置加载成功"
                    });
                }
            }
            catch (Exception ex)
            {
                // Reached when reading the setting throws, or when MigrateFromOldConfig or the
                // reply conversion throws in either branch above. The reply still carries success
                // = true, and only this message text signals that defaults were used.
                LogHelper.Error("加载配置失败: " + ex.Message, ex);
                return JToken.FromObject(new
                {
                    success = true,
                    config = GetDefaultConvertNumbersToWanUnitSettings(),
                    message = "配置加载失败，使用默认配置"
                });
            }
        }

        /// <summary>
        /// 加载段落缩进配置
        /// </summary>
        /// <param name="payload">配置参数</param>
        /// <returns>配置数据</returns>
        public async Task<JToken> LoadConfig(JToken payload, WebViewUserControl form)
        {
            // Overload of LoadConfig chosen when a WebViewUserControl is passed; it reads
            // ParagraphIndentConfig instead of the wan-unit setting. Each branch both pushes its
            // envelope to the control as ConfigLoaded and returns that same object, so the page
            // gets it by message as well as in the reply. Parse failures fall straight back to
            // ParagraphIndent defaults, with no migration step.
            try
            {
                LogHelper.Info("=== LoadConfig 开始处理 ===");
                // With a null payload the null-conditional yields null, and string concatenation
                // then logs nothing after the colon.
                LogHelper.Info("收到的payload: " + payload?.ToString());

                string paragraphIndentJson = Miravik.Word.Properties.Settings.Default.ParagraphIndentConfig ?? "";

                if (!string.IsNullOrEmpty(paragraphIndentJson))
                {
                    try
                    {
                        var config = JsonConvert.DeserializeObject(paragraphIndentJson);
                        LogHelper.Info("成功加载已保存的段落缩进配置");
                        var responsePayload = new
                        {
                            success = true,
                            config = config,
                            message = "配置加载成功"
                        };
                        // The send comes before the return, so the page gets ConfigLoaded even if
                        // the caller ignores the returned token. An exception from this send is
                        // also caught by the catch below, which then sends the default-config
                        // envelope.
                        form.SendSafeMessage("ConfigLoaded", responsePayload);
                        return JToken.FromObject(responsePayload);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error("JSON配置解析失败: " + ex.Message, ex);

                        // 解析失败，直接返回默认配置
                        var fallbackPayload = new
                        {
                            success = true,
                            config = Miravik.Word.Controls.ChineseGovDocs.ParagraphIndent.GetDefaultParagraphIndentSettings(),
                            message = "配置加载成功"
                        };
                        form.SendSafeMessage("ConfigLoaded", fallbackPayload);
                        // The reply reports success with the normal message, so a corrupt saved
                        // string is visible only in the error log.
                        return JToken.FromObject(fallbackPayload);
                    }
                }
                else
                {
                    LogHelper.Info("没有找到保存的段落缩进配置，使用默认配置");

                    // 没有找到配置，返回默认配置
                    var defaultPayload = new
                    {
                        success = true,
                        config = Miravik.Word.Controls.ChineseGovDocs.ParagraphIndent.GetDefaultParagraphIndentSettings(),
                        message = "配置加载成功"
                    };
                    form.SendSafeMessage("ConfigLoaded", defaultPayload);
                    return JToken.FromObject(defaultPayload);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("加载配置失败: " + ex.Message, ex);

                // The outer failure envelope is built and sent like the others; its message text
                // is the one marker that loading failed.
                var errorPayload = new
                {
                    success = true,
                    config = Miravik.Word.Controls.ChineseGovDocs.ParagraphIndent.GetDefaultParagraphIndentSettings(),
                    message = "配置加载失败，使用默认配置"
                };
                form.SendSafeMessage("ConfigLoaded", errorPayload);
                return JToken.FromObject(errorPayload);
            }
        }

        /// <summary>
        /// 加载金额转换器配置
        /// </summary>
        /// <param name="payload">配置参数</param>
        /// <returns>配置数据或默认配置</returns>
        public async Task<JToken> LoadRMBConverterConfig(JToken payload)
        {
            // Same read, parse and fall-back sequence as the one-argument LoadConfig, applied to
            // RMBConverterConfig. The empty case and both failure paths return
            // GetDefaultRMBConverterSettings, with no migration and no ConfigLoaded message. Saved
            // JSON is returned as parsed, so any extra fields stored with it reach the page as
            // they are.
            try
            {
                LogHelper.Info("=== LoadConfig 开始处理（加载保存的配置） ===");
                LogHelper.Info("收到的payload: " + payload?.ToString());

                string rmbConverterJson = Miravik.Word.Properties.Settings.Default.RMBConverterConfig ?? "";

                if (!string.IsNullOrEmpty(rmbConverterJson))
                {
                    try
                    {
                        var config = JsonConvert.DeserializeObject(rmbConverterJson);
                        LogHelper.Info("成功加载已保存的金额转换器配置（包含快速预设状态）");
                        return JToken.FromObject(new
                        {
                            success = true,
                            config = config,
                            message = "配置加载成功"
                        });
                    }
                    catch (Exception ex)
                    {
                        // Catches both malformed JSON and any failure while building the reply,
                        // yet the reply still says loading succeeded.
                        LogHelper.Error("JSON配置解析失败: " + ex.Message, ex);

                        // 解析失败，直接返回默认配置
                        return JToken.FromObject(new
                        {
                            success = true,
                            config = GetDefaultRMBConverterSettings(),
                            message = "配置加载成功"
                        });
                    }
                }
                else
                {
                    LogHelper.Info("没有找到保存的金额转换器配置，使用默认配置（首次加载）");

                    // 没有找到配置，返回默认配置
                    return JToken.FromObject(new
                    {
                        success = true,
                        config = GetDefaultRMBConverterSettings(),
                        message = "配置加载成功"
                    });
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("加载配置失败: " + ex.Message, ex);
                return JToken.FromObject(new
                {
                    success = true,
                    config = GetDefaultRMBConverterSettings(),
                    message = "配置加载失败，使用默认配置"
                });
            }
        }

        /// <summary>
        /// 加载按序号分段配置
        /// </summary>
        /// <param name="payload">配置参数</param>
        /// <returns>配置数据</returns>
        public async Task<JToken> LoadSegmentBySequenceConfig(JToken payload)
        {
            // Mirrors LoadRMBConverterConfig for SegmentBySequenceConfig. It returns the parsed
            // saved JSON, or GetDefaultSegmentBySequenceSettings when the setting is empty, will
            // not parse, or cannot be read. Nothing is sent to the page here; the caller delivers
            // the returned token.
            try
            {
                LogHelper.Info("=== LoadConfig 开始处理 ===");
                LogHelper.Info("收到的payload: " + payload?.ToString());

                string segmentBySequenceJson = Miravik.Word.Properties.Settings.Default.SegmentBySequenceConfig ?? "";

                if (!string.IsNullOrEmpty(segmentBySequenceJson))
                {
                    try
                    {
                        // A saved string holding a JSON object becomes a JObject nested under
                        // config as it is. A truncated string, for example one missing its closing
                        // brace, throws and selects the default.
                        var config = JsonConvert.DeserializeObject(segmentBySequenceJson);
                        LogHelper.Info("成功加载已保存的按序号分段配置");
                        return JToken.FromObject(new
                        {
                            success = true,
                            config = config,
                            message = "配置加载成功"
                        });
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error("JSON配置解析失败: " + ex.Message, ex);

                        // 解析失败，直接返回默认配置
                        return JToken.FromObject(new
                        {
                            success = true,
                            config = GetDefaultSegmentBySequenceSettings(),
                            message = "配置加载成功"
                        });
                    }
                }
                else
                {
                    LogHelper.Info("没有找到保存的按序号分段配置，使用默认配置");

                    // 没有找到配置，返回默认配置
                    return JToken.FromObject(new
                    {
                        success = true,
                        config = GetDefaultSegmentBySequenceSettings(),
                        message = "配置加载成功"
                    });
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("加载配置失败: " + ex.Message, ex);
                return JToken.FromObject(new
                {
                    success = true,
                    config = GetDefaultSegmentBySequenceSettings(),
                    message = "配置加载失败，使用默认配置"
                });
            }
        }

        /// <summary>
        /// Loads TableCalcConfig for the table calculator with the same send-then-return pattern as
        /// the two-argument LoadConfig. The control receives ConfigLoaded, and the caller gets the
        /// same envelope. It carries the saved JSON, or GetDefaultTableCalcSettings when the
        /// setting is empty, cannot be parsed, or cannot be read. success is true on every path.
        /// </summary>
        public async Task<JToken> LoadTableCalcConfig(JToken payload, WebViewUserControl form)
        {
            try
            {
                LogHelper.Info("=== LoadConfig 开始处理 ===");
                // Interpolating a null payload would leave a blank, so ?? "null" writes the word
                // instead.
                LogHelper.Info($"收到的payload: {payload?.ToString() ?? "null"}");

                string tableCalcJson = Miravik.Word.Properties.Settings.Default.TableCalcConfig ?? "";

                if (!string.IsNullOrEmpty(tableCalcJson))
                {
                    try
                    {
                        var config = JsonConvert.DeserializeObject(tableCalcJson);
                        LogHelper.Info("成功加载已保存的表格计算器配置");

                        var responsePayload = new
                        {
                            success = true,
                            config = config,
                            message = "配置加载成功"
                        };
                        // The same anonymous object is sent and then converted for the return, so
                        // the message and the reply carry identical content.
                        form.SendSafeMessage("ConfigLoaded", responsePayload);
                        return JToken.FromObject(responsePayload);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"JSON配置解析失败: {ex.Message}", ex);

                        // 解析失败，直接返回默认配置
                        var errorPayload = new
                        {
                            success = true,
                            config = GetDefaultTableCalcSettings(),
                            message = "配置加载成功"
                        };
                        form.SendSafeMessage("ConfigLoaded", errorPayload);
                        return JToken.FromObject(errorPayload);
                    }
                }
                else
                {
                    LogHelper.Info("没有找到保存的表格计算器配置，使用默认配置");

                    // 没有找到配置，返回默认配置
                    var defaultPayload = new
                    {
                        success = true,
                        config = GetDefaultTableCalcSettings(),
                        message = "配置加载成功"
                    };
                    form.SendSafeMessage("ConfigLoaded", defaultPayload);
                    return JToken.FromObject(defaultPayload);
                }
            }
            catch (Exception ex)
            {
                // Reached when reading the setting throws, or when building or sending a fallback
                // envelope in the branches above throws.
                LogHelper.Error($"加载配置失败: {ex.Message}", ex);

                var errorPayload = new
                {
                    success = true,
                    config = GetDefaultTableCalcSettings(),
                    message = "配置加载失败，使用默认配置"
                };
                form.SendSafeMessage("ConfigLoaded", errorPayload);
                return JToken.FromObject(errorPayload);
            }
        }

        /// <summary>
        /// Same flow for ThreeLineTableConfig, defaulting to GetDefaultThreeLineTableSettings. The
        /// message name ConfigLoaded is the one every form-taking loader uses, so the name alone
        /// does not identify which config the envelope carries.
        /// </summary>
        public async Task<JToken> LoadThreeLineTableConfig(JToken payload, WebViewUserControl form)
        {
            try
            {
                LogHelper.Info("=== LoadConfig 开始处理 ===");
                LogHelper.Info("收到的payload: " + payload?.ToString());

                string threeLineTableJson = Miravik.Word.Properties.Settings.Default.ThreeLineTableConfig ?? "";

                if (!string.IsNullOrEmpty(threeLineTableJson))
                {
                    try
                    {
                        // Parsed without a target type, so the saved settings are forwarded as a
                        // token tree and no field is validated or filled in here.
                        var config = JsonConvert.DeserializeObject(threeLineTableJson);
                        LogHelper.Info("成功加载已保存的三线表格配置");

                        var responsePayload = new
                        {
                            success = true,
                            config = config,
                            message = "配置加载成功"
                        };
                        form.SendSafeMessage("ConfigLoaded", responsePayload);
                        return JToken.FromObject(responsePayload);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"JSON配置解析失败: {ex.Message}", ex);

                        // 解析失败，直接返回默认配置
                        var errorPayload = new
                        {
                            success = true,
                            config = GetDefaultThreeLineTableSettings(),
                            message = "配置加载成功"
                        };
                        // Default settings are sent with the ordinary success message, matching
                        // the reply returned to the caller.
                        form.SendSafeMessage("ConfigLoaded", errorPayload);
                        return JToken.FromObject(errorPayload);
                    }
                }
                else
                {
                    LogHelper.Info("没有找到保存的三线表格配置，使用默认配置");

                    // 没有找到配置，返回默认配置
                    var defaultPayload = new
                    {
                        success = true,
                        config = GetDefaultThreeLineTableSettings(),
                        message = "配置加载成功"
                    };
                    form.SendSafeMessage("ConfigLoaded", defaultPayload);
                    return JToken.FromObject(defaultPayload);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"加载配置失败: {ex.Message}", ex);

                var errorPayload = new
                {
                    success = true,
                    config = GetDefaultThreeLineTableSettings(),
                    message = "配置加载失败，使用默认配置"
                };
                form.SendSafeMessage("ConfigLoaded", errorPayload);
                return JToken.FromObject(errorPayload);
            }
        }

        /// <summary>
        /// 加载表格导出配置
        /// </summary>
        /// <param name="payload">配置参数</param>
        /// <returns>配置数据</returns>
        public async Task<JToken> LoadTableExportConfig(JToken payload, WebViewUserControl form)
        {
            // Reads TableExportConfig and, like the other form-taking loaders, sends and returns
            // one envelope on each path. GetDefaultTableExportSettings supplies the config on the
            // empty, parse-failure and outer-failure paths.
            try
            {
                LogHelper.Info("=== LoadConfig 开始处理 ===");
                LogHelper.Info($"收到的payload: {payload?.ToString()}");

                // Null and empty settings are treated alike through this ?? and the IsNullOrEmpty
                // check that follows.
                string tableExportJson = Miravik.Word.Properties.Settings.Default.TableExportConfig ?? "";

                if (!string.IsNullOrEmpty(tableExportJson))
                {
                    try
                    {
                        var config = JsonConvert.DeserializeObject(tableExportJson);
                        LogHelper.Info("成功加载已保存的表格导出配置");

                        var responsePayload = new
                        {
                            success = true,
                            config = config,
                            message = "配置加载成功"
                        };
                        form.SendSafeMessage("ConfigLoaded", responsePayload);
                        return JToken.FromObject(responsePayload);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"JSON配置解析失败: {ex.Message}", ex);

                        // 解析失败，直接返回默认配置
                        var errorPayload = new
                        {
                            success = true,
                            config = GetDefaultTableExportSettings(),
                            message = "配置加载成功"
                        };
                        form.SendSafeMessage("ConfigLoaded", errorPayload);
                        return JToken.FromObject(errorPayload);
                    }
                }
                else
                {
                    LogHelper.Info("没有找到保存的表格导出配置，使用默认配置");

                    // 没有找到配置，返回默认配置
                    var defaultPayload = new
                    {
                        success = true,
                        config = GetDefaultTableExportSettings(),
                        message = "配置加载成功"
                    };
                    form.SendSafeMessage("ConfigLoaded", defaultPayload);
                    return JToken.FromObject(defaultPayload);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"加载配置失败: {ex.Message}", ex);

                var errorPayload = new
                {
                    success = true,
                    config = GetDefaultTableExportSettings(),
                    message = "配置加载失败，使用默认配置"
                };
                // The error envelope is sent before returning; if this send throws, the exception
                // escapes the method and faults the returned task.
                form.SendSafeMessage("ConfigLoaded", errorPayload);
                return JToken.FromObject(errorPayload);
            }
        }

        /// <summary>
        /// 加载表格序号配置
        /// </summary>
        /// <param name="payload">配置参数</param>
        /// <returns>配置数据</returns>
        public async Task<JToken> LoadTableNumberConfig(JToken payload, WebViewUserControl form)
        {
            // Reads TableNumberConfig and follows the same send-then-return pattern, using
            // GetDefaultTableNumberSettings on the empty, parse-failure and outer-failure paths.
            // payload is logged only and does not affect which config is chosen.
            try
            {
                LogHelper.Info("=== LoadConfig 开始处理 ===");
                LogHelper.Info("收到的payload: " + payload?.ToString());

                string tableNumberJson = Miravik.Word.Properties.Settings.Default.TableNumberConfig ?? "";

                if (!string.IsNullOrEmpty(tableNumberJson))
                {
                    try
                    {
                        // An invalid saved string throws here. The catch below then sends and
                        // returns GetDefaultTableNumberSettings under the normal success message.
                        var config = JsonConvert.DeserializeObject(tableNumberJson);
                        LogHelper.Info("成功加载已保存的表格序号配置");

                        var responsePayload = new
                        {
                            success = true,
                            config = config,
                            message = "配置加载成功"
                        };
                        form.SendSafeMessage("ConfigLoaded", responsePayload);
                        return JToken.FromObject(responsePayload);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error("JSON配置解析失败: " + ex.Message, ex);

                        // 解析失败，直接返回默认配置
                        var errorPayload = new
                        {
                            success = true,
                            config = GetDefaultTableNumberSettings(),
                            message = "配置加载成功"
                        };
                        form.SendSafeMessage("ConfigLoaded", errorPayload);
                        return JToken.FromObject(errorPayload);
                    }
                }
                else
                {
                    LogHelper.Info("没有找到保存的表格序号配置，使用默认配置");

                    // 没有找到配置，返回默认配置
                    var defaultPayload = new
                    {
                        success = true,
                        config = GetDefaultTableNumberSettings(),
                        message = "配置加载成功"
                    };
                    form.SendSafeMessage("ConfigLoaded", defaultPayload);
                    return JToken.FromObject(defaultPayload);
                }
            }
            catch (Exception ex)
            {
                // The outer catch handles errors outside the inner try, such as reading the
                // setting or building the default envelope in the empty branch.
                LogHelper.Error("加载配置失败: " + ex.Message, ex);

                var errorPayload = new
                {
                    success = true,
                    config = GetDefaultTableNumberSettings(),
                    message = "配置加载失败，使用默认配置"
                };
                form.SendSafeMessage("ConfigLoaded", errorPayload);
                return JToken.FromObject(errorPayload);
            }
        }
    }
}
