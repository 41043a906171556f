/*
 * Turns the current state of a Grasshopper input source, such as a panel, slider, toggle, value
 * list, colour or expression, into a short readable string. ExtractSourceContent tests the object
 * against ComponentMapper's type checks in a fixed order and hands it to the first matching
 * extractor. That extractor reads values through SourceMapper and formats them. Objects that match
 * none of the checks give null. Each extractor logs and returns null on failure instead of
 * throwing, and long image sampler text and expressions are cut at MAX_CONTENT_LENGTH characters.
 */
using Grasshopper.Kernel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using InlineChat.Logging;
using GH_Plugin.InlineChat.SDK.Mappers;

namespace GH_Plugin.InlineChat.GraphNetwork.Extraction
{
    /// <summary>
    /// 源数据提取器 - 提取特定输入源的内容
    /// </summary>
    public class SourceExtractor
    {
        /// <summary>
        /// Cut-off length used only by the image sampler and expression extractors. The "..."
        /// appended after cutting makes the text 3 characters longer than this.
        /// </summary>
        private const int MAX_CONTENT_LENGTH = 1000;

        /// <summary>
        /// 提取源数据内容
        /// </summary>
        /// <param name="obj">源对象</param>
        /// <returns>源内容字符串，如果无法提取则返回null</returns>
        public string ExtractSourceContent(IGH_DocumentObject obj)
        {
            try
            {
                // The first matching check decides, so an object matching two checks goes to the
                // earlier one. A null return means either no match or an extractor that found
                // nothing.
                if (ComponentMapper.IsPanel(obj))
                    return ExtractPanelContent(obj);
                
                if (ComponentMapper.IsNumberSlider(obj))
                    return ExtractSliderContent(obj);
                
                if (ComponentMapper.IsBooleanToggle(obj))
                    return ExtractToggleContent(obj);
                
                if (ComponentMapper.IsValueList(obj))
                    return ExtractValueListContent(obj);
                
                if (ComponentMapper.IsMDSlider(obj))
                    return ExtractMDSliderContent(obj);
                
                if (ComponentMapper.IsColourComponent(obj))
                    return ExtractColourContent(obj);
                
                if (ComponentMapper.IsGraphMapper(obj))
                    return ExtractGraphMapperContent(obj);
                
                if (ComponentMapper.IsGradientControl(obj))
                    return ExtractGradientControlContent(obj);
                
                if (ComponentMapper.IsImageSampler(obj))
                    return ExtractImageSamplerContent(obj);
                
                if (ComponentMapper.IsExpression(obj))
                    return ExtractExpressionContent(obj);
                    
                // Not a recognised source type.
                return null;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("SourceExtractor", ex, "Could not extract source content");
                return null;
            }
        }

        /// <summary>
        /// 提取Panel内容
        /// </summary>
        private string ExtractPanelContent(IGH_DocumentObject obj)
        {
            try
            {
                var content = SourceMapper.GetPanelContent(obj);
                // An empty panel text is reported as null, not as an empty string.
                if (!string.IsNullOrEmpty(content))
                {
                    return content;
                }
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("SourceExtractor", ex, "Could not extract panel content");
            }
            
            return null;
        }

        /// <summary>
        /// 提取Number Slider内容
        /// </summary>
        private string ExtractSliderContent(IGH_DocumentObject obj)
        {
            try
            {
                var sliderValue = SourceMapper.GetSliderValue(obj);
                var sliderMin = SourceMapper.GetSliderMinimum(obj);
                var sliderMax = SourceMapper.GetSliderMaximum(obj);
                
                // The values are written as returned, with no null or range check, e.g. "Current:
                // 5, Min: 0, Max: 10".
                return $"Current: {sliderValue}, Min: {sliderMin}, Max: {sliderMax}";
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("SourceExtractor", ex, "Could not extract slider content");
            }
            
            return null;
        }

        /// <summary>
        /// 提取Boolean Toggle内容
        /// </summary>
        private string ExtractToggleContent(IGH_DocumentObject obj)
        {
            try
            {
                var toggleValue = SourceMapper.GetToggleValue(obj);
                // Lower-cases the text form, so a boolean true gives "true".
                return toggleValue.ToString().ToLower();
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("SourceExtractor", ex, "Could not extract toggle content");
            }
            
            return null;
        }

        /// <summary>
        /// 提取Value List内容
        /// </summary>
        private string ExtractValueListContent(IGH_DocumentObject obj)
        {
            try
            {
                var selectedItem = SourceMapper.GetValueListSelectedItem(obj);
                var allItems = SourceMapper.GetValueListAllItems(obj);
                
                // Null only when both parts are empty. If just one part is empty the other is
                // still reported, e.g. "Selected: A, Available: ".
                if (string.IsNullOrEmpty(selectedItem) && string.IsNullOrEmpty(allItems))
                        return null;

                return $"Selected: {selectedItem}, Available: {allItems}";
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("SourceExtractor", ex, "Could not extract value list content");
            }
            
            return null;
        }

        /// <summary>
        /// 提取多维数值滑块内容
        /// </summary>
        private string ExtractMDSliderContent(IGH_DocumentObject obj)
        {
            try
            {
                var values = SourceMapper.GetMDSliderValues(obj);
                if (values == null || values.Count == 0)
                    return null;

                var parts = new List<string>();
                var axisNames = new[] { "X", "Y", "Z" };
                // Values are labelled X, Y, Z by position and any beyond the third are dropped.
                // Two values 1 and 2 give "X: 1, Y: 2".
                for (int i = 0; i < values.Count && i < axisNames.Length; i++)
                {
                    parts.Add($"{axisNames[i]}: {values[i]}");
                }
                return string.Join(", ", parts);
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("SourceExtractor", ex, "Could not extract MD slider content");
            }
            
            return null;
        }

        /// <summary>
        /// 提取颜色源内容
        /// </summary>
        private string ExtractColourContent(IGH_DocumentObject obj)
        {
            try
            {
                var colour = SourceMapper.GetColourValue(obj);
                // Color.Empty means no colour and yields null. Otherwise all four channels are
                // listed, e.g. "R: 255, G: 0, B: 0, A: 255".
                if (colour != Color.Empty)
                {
                    return $"R: {colour.R}, G: {colour.G}, B: {colour.B}, A: {colour.A}";
                }
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("SourceExtractor", ex, "Could not extract colour content");
            }
            
            return null;
        }

        /// <summary>
        /// 提取图形映射器内容
        /// </summary>
        private string ExtractGraphMapperContent(IGH_DocumentObject obj)
        {
            try
            {
                var graphType = SourceMapper.GetGraphMapperType(obj);
                // An empty graph type name means there is nothing to report.
                if (string.IsNullOrEmpty(graphType))
                    return null;

                return $"Graph: {graphType}";
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("SourceExtractor", ex, "Could not extract graph mapper content");
            }
            
            return null;
        }

        /// <summary>
        /// 提取渐变控制内容
        /// </summary>
        private string ExtractGradientControlContent(IGH_DocumentObject obj)
        {
            try
            {
                var gradientPreset = SourceMapper.GetGradientPreset(obj);
                // An empty preset name means there is nothing to report.
                if (string.IsNullOrEmpty(gradientPreset))
                    return null;

                return $"Preset: {gradientPreset}";
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("SourceExtractor", ex, "Could not extract gradient control content");
            }
            
            return null;
        }

        /// <summary>
        /// 提取图像采样器内容
        /// </summary>
        private string ExtractImageSamplerContent(IGH_DocumentObject obj)
        {
            try
            {
                var parts = new List<string>();
                var path = SourceMapper.GetImageSamplerPath(obj);
                // The path is always included, with a placeholder when empty, and so is the
                // interpolate flag. Domain, channel and wrap mode appear only when present.
                parts.Add($"Path: {(string.IsNullOrEmpty(path) ? "(no image)" : path)}");

                var interval = SourceMapper.GetImageSamplerInterval(obj);
                // The domain is a four-part tuple read as X start, X end, Y start, Y end.
                if (interval != null)
                    parts.Add($"Domain X:[{interval.Item1},{interval.Item2}] Y:[{interval.Item3},{interval.Item4}]");

                var channel = SourceMapper.GetImageSamplerChannel(obj);
                if (!string.IsNullOrEmpty(channel))
                    parts.Add($"Channel: {channel}");

                var interpolate = SourceMapper.GetImageSamplerInterpolate(obj);
                parts.Add($"Interpolate: {(interpolate ? "true" : "false")}");

                var wrapMode = SourceMapper.GetImageSamplerWrapMode(obj);
                if (!string.IsNullOrEmpty(wrapMode))
                    parts.Add($"Wrap: {wrapMode}");

                string result = string.Join(", ", parts);
                // Cut to MAX_CONTENT_LENGTH characters plus "...", so the longest result is 1003
                // characters.
                return result.Length > MAX_CONTENT_LENGTH ? result.Substring(0, MAX_CONTENT_LENGTH) + "..." : result;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("SourceExtractor", ex, "Could not extract image sampler content");
            }
            return null;
        }

        /// <summary>
        /// 提取表达式内容
        /// </summary>
        private string ExtractExpressionContent(IGH_DocumentObject obj)
        {
            try
            {
                var formula = SourceMapper.GetExpression(obj);
                if (string.IsNullOrEmpty(formula))
                    return null;

                // 截断过长的公式
                if (formula.Length > MAX_CONTENT_LENGTH)
                {
                    // Only the formula is cut, so with the 12-character "Expression: " prefix and
                    // the "..." the result can reach 1015 characters.
                    formula = formula.Substring(0, MAX_CONTENT_LENGTH) + "...";
                }

                return $"Expression: {formula}";
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("SourceExtractor", ex, "Could not extract expression content");
            }
            
            return null;
        }
    }
}
