/*
 * Hosts an HTML panel in a web view and routes the panel's named actions to PowerPoint work:
 * duplicating one selected shape with stepped 3D rotation, loading and saving the panel's settings
 * as JSON, reading the selected shape's rotation, and opening help. Shape work goes through
 * PptStaHandler.InvokeOnSTA, while settings file access runs directly in the handler. Each case
 * catches its own exceptions and replies with a JSON object carrying a success flag, except help
 * and unknown actions, which reply null.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Miravik.PowerPoint.Common;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Application = Microsoft.Office.Interop.PowerPoint.Application;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;
using ShapeRange = Microsoft.Office.Interop.PowerPoint.ShapeRange;
using Point = System.Drawing.Point;
namespace Miravik.PowerPoint.Component
{
  public class ThreeDCopy
  {
    public static UserControl Show3DCopy()
    {
      WebViewUserControl control = new(Path.Combine(MiravikInfo.CurrentPath, "PPTHtml", "3DCopy.html"));
      control.RegisterHandler(async (action, payload, id) =>
      {
        switch (action)
        {
          case "Execute3DCopy":
            try
            {
              // Execute3DCopy shows its own validation and failure messages through InfoBox and
              // catches its own exceptions instead of throwing them back here.
              PptStaHandler.Instance.InvokeOnSTA(() => Execute3DCopy(payload));
              return JToken.FromObject(new { success = true, message = "三维复制操作已完成" });
            }
            catch (Exception ex)
            {
              LogHelper.Error($"执行三维复制失败: {ex.Message}", ex);
              return JToken.FromObject(new { success = false, message = ex.Message });
            }
          case "Load3DCopySettings":
            try
            {
              var settings = Load3DCopySettings();
              return JToken.FromObject(new { success = true, data = settings });
            }
            catch (Exception ex)
            {
              LogHelper.Error($"加载三维复制设置失败: {ex.Message}", ex);
              return JToken.FromObject(new { success = false, message = ex.Message });
            }
          case "Save3DCopySettings":
            try
            {
              Save3DCopySettings(payload);
              return JToken.FromObject(new { success = true, message = "设置已保存" });
            }
            catch (Exception ex)
            {
              LogHelper.Error($"保存三维复制设置失败: {ex.Message}", ex);
              return JToken.FromObject(new { success = false, message = ex.Message });
            }
          case "GetCurrentShapeAngle3DCopy":
            try
            {
              // The tuple's hasShape becomes the success flag, and angle is the selected shape's
              // rotation already folded into 0 to 360.
              var result = PptStaHandler.Instance.InvokeOnSTA(GetCurrentShapeAngle3DCopy);
              return JToken.FromObject(new { success = result.hasShape, angle = result.angle });
            }
            catch (Exception ex)
            {
              LogHelper.Error($"获取当前形状角度失败: {ex.Message}", ex);
              return JToken.FromObject(new { success = false, angle = 0.0f });
            }
          case "ShowHelp":
            try
            {
              LogHelper.Info("收到ShowHelp请求");
              // A missing payload or missing keys become empty strings, so help is still
              // requested.
              var helpKey = payload?["helpKey"]?.Value<string>() ?? "";
              var helpTitle = payload?["helpTitle"]?.Value<string>() ?? "";
              var helpContent = payload?["helpContent"]?.Value<string>() ?? "";
              LogHelper.Info($"帮助参数: helpKey={helpKey}, helpTitle={helpTitle}, helpContent={helpContent}");
              // The inner catch keeps a help failure from reaching the outer handler; both paths
              // reply null.
              try
              {
                LogHelper.Info("开始执行HelpManager.ShowCtrlHelp");
                HelpManager.ShowCtrlHelp(helpKey, helpTitle, helpContent);
                LogHelper.Info("HelpManager.ShowCtrlHelp执行完成");
              }
              catch (Exception ex)
              {
                LogHelper.Error($"执行帮助失败: {ex.Message}", ex);
              }
              LogHelper.Info("ShowHelp请求处理完成，返回null");
              return null;
            }
            catch (Exception ex)
            {
              LogHelper.Error($"处理帮助请求失败: {ex.Message}", ex);
              return null;
            }
          default:
            return null;
        }
      });
      return control;
    }
    /// <summary>
    /// Works only with exactly one selected shape and reads count, progressionAngle, isEdgeAligned
    /// and direction from the panel's payload.
    /// </summary>
    private static void Execute3DCopy(JObject data)
    {
      try
      {
        if (!PowerPointSelectionGuard.TryGetShapeRange(PptHandler.Instance.pptApp.ActiveWindow.Selection, out ShapeRange shapeRange) || shapeRange.Count != 1)
        {
          InfoBox.ShowInfo("请选择单个图形");
          return;
        }
        var shape = shapeRange[1];
        int count = 0;
        // The count may arrive as text, as in the default settings, or as a number; unparsable
        // text leaves count at 0, which is rejected below.
        if (data["count"] != null)
        {
          var countToken = data["count"];
          if (countToken.Type == Newtonsoft.Json.Linq.JTokenType.String)
          {
            int.TryParse(countToken.Value<string>(), out count);
          }
          else
          {
            count = countToken.Value<int>();
          }
        }
        float progressionAngle = data["progressionAngle"]?.Value<float>() ?? 0f;
        bool isEdgeAligned = data["isEdgeAligned"]?.Value<bool>() ?? true;
        string direction = data["direction"]?.Value<string>() ?? "X";
        if (count <= 0)
        {
          InfoBox.ShowInfo("复制个数必须大于0");
          return;
        }
        // A zero or negative angle spreads the copies over a full turn, e.g. count 8 gives 360 / 8
        // = 45 degrees per step.
        if (progressionAngle <= 0)
        {
          progressionAngle = 360f / (float)count;
        }
        var angle = progressionAngle;
        int num = count;
        int createdCount = 0;
        // Copy i starts as a duplicate of the original and is turned by -angle * i about the
        // chosen axis, e.g. 45 degrees and 8 copies give -45, -90 … -360; a direction other than
        // X, Y or Z leaves the copies unrotated.
        for (int i = 1; i <= num; i++)
        {
          Shape dupe = shape.Duplicate()[1];
          switch (direction.ToUpper())
          {
            case "X":
              dupe.ThreeD.IncrementRotationX(-angle * i);
              break;
            case "Y":
              dupe.ThreeD.IncrementRotationY(-angle * i);
              break;
            case "Z":
              dupe.ThreeD.IncrementRotationZ(-angle * i);
              break;
          }
          // Moves the original and the copy out along Z by (width / 2) / tan(angle / 2), since
          // angle * PI / 360 is half the step in radians, plus the bevel and extrusion depths;
          // e.g. width 100 and step 90 give 50 / tan(45°) = 50 before depths.
          if (isEdgeAligned)
          {
            float beveltop = shape.ThreeD.BevelTopDepth;
            float bevelbtm = shape.ThreeD.BevelBottomDepth;
            float depth = shape.ThreeD.Depth;
            // Turns on 3D for the original itself when it is off, and takes the depth as the new
            // depth minus 36.
            if (shape.ThreeD.Visible != MsoTriState.msoTrue)
            {
              shape.ThreeD.Visible = MsoTriState.msoTrue;
              depth = shape.ThreeD.Depth - 36f;
            }
            shape.ThreeD.Z = (float)((double)(shape.Width / 2f) / Math.Tan((angle * Math.PI) / 360.0)) + beveltop + bevelbtm + depth;
            dupe.ThreeD.Z = shape.ThreeD.Z;
          }
          // Copies keep the original's position, and each is sent to the back, so the original
          // stays in front and later copies sit behind earlier ones.
          dupe.Left = shape.Left;
          dupe.Top = shape.Top;
          dupe.ZOrder(MsoZOrderCmd.msoSendToBack);
          createdCount = createdCount + 1;
        }
        InfoBox.ShowInfo($"已创建 {createdCount} 个副本");
      }
      catch (Exception ex)
      {
        LogHelper.Error($"三维复制操作失败: {ex.Message}", ex);
        InfoBox.ShowInfo("操作失败");
      }
    }
    /// <summary>
    /// Returns the saved file parsed as JSON, or the built-in defaults when the file is missing or
    /// reading or parsing fails; the defaults hold angle and count as strings.
    /// </summary>
    private static JObject Load3DCopySettings()
    {
      try
      {
        string settingsFile = System.IO.Path.Combine(MiravikInfo.CurrentPath, "Settings", "3DCopySettings.json");
        if (File.Exists(settingsFile))
        {
          string json = File.ReadAllText(settingsFile, Encoding.UTF8);
          return JObject.Parse(json);
        }
        else
        {
          return new JObject
          {
            ["progressionAngle"] = "90",
            ["count"] = "8",
            ["isEdgeAligned"] = true,
            ["direction"] = "X"
          };
        }
      }
      catch (Exception ex)
      {
        LogHelper.Error($"加载三维复制设置失败: {ex.Message}", ex);
        return new JObject
        {
          ["progressionAngle"] = "90",
          ["count"] = "8",
          ["isEdgeAligned"] = true,
          ["direction"] = "X"
        };
      }
    }
    /// <summary>
    /// Writes whatever object the panel sent as indented UTF-8 JSON, replacing any earlier file and
    /// creating the folder first if needed; errors are logged and rethrown so the handler replies
    /// with success false.
    /// </summary>
    private static void Save3DCopySettings(JObject settings)
    {
      try
      {
        string settingsPath = System.IO.Path.Combine(MiravikInfo.CurrentPath, "Settings");
        if (!Directory.Exists(settingsPath))
        {
          Directory.CreateDirectory(settingsPath);
        }
        string filePath = System.IO.Path.Combine(settingsPath, "3DCopySettings.json");
        string json = settings.ToString(Formatting.Indented);
        File.WriteAllText(filePath, json, Encoding.UTF8);
        LogHelper.Info("三维复制设置已保存");
      }
      catch (Exception ex)
      {
        LogHelper.Error($"保存三维复制设置失败: {ex.Message}", ex);
        throw;
      }
    }
    /// <summary>
    /// Accepts a selection of any size and reads only the first shape's Rotation, folded into 0 up
    /// to but not including 360, e.g. -30 becomes 330 and 370 becomes 10.
    /// </summary>
    private static (bool hasShape, float angle) GetCurrentShapeAngle3DCopy()
    {
      try
      {
        if (!PowerPointSelectionGuard.TryGetShapeRange(PptHandler.Instance.pptApp.ActiveWindow.Selection, out ShapeRange shapeRange))
        {
          return (false, 0.0f);
        }
        var shape = shapeRange[1];
        float angle = shape.Rotation;
        while (angle < 0)
        {
          angle = angle + 360f;
        }
        // The two loops together leave 360 itself as 0.
        while (angle >= 360)
        {
          angle = angle - 360f;
        }
        LogHelper.Info($"获取到当前形状角度: {angle}°");
        return (true, angle);
      }
      catch (Exception ex)
      {
        LogHelper.Error($"获取当前形状角度失败: {ex.Message}", ex);
        return (false, 0.0f);
      }
    }
  }
}
