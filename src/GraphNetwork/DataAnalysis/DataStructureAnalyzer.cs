/*
 * Describes the shape of Grasshopper volatile data with a short label such as "Item", "List of
 * Lists" or "Tree of Lists", and returns a TreeStructureInfo with counts, path range, regularity
 * and a summary. The public entry asks DataStructureMapper for path and item counts and a topology
 * string, fills the info object, then picks the label by path count. The branch analysers reach
 * the data through reflection: a Paths property, a branch accessor and Count. They sample at most
 * three paths and three items per branch. Most steps catch, log and fall back to a neutral label
 * instead of throwing.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using InlineChat.Logging;
using GH_Plugin.InlineChat.GraphNetwork.Core;
using GH_Plugin.InlineChat.SDK.Mappers;

namespace GH_Plugin.InlineChat.GraphNetwork.DataAnalysis
{
    /// <summary>
    /// 数据结构分析器 - 分析GH数据的树结构
    /// </summary>
    public class DataStructureAnalyzer
    {

        /// <summary>
        /// 分析树形拓扑结构，返回详细信息
        /// </summary>
        /// <param name="volatileData">volatileData数据</param>
        /// <returns>(拓扑描述, 详细结构信息)</returns>
        public (string topology, TreeStructureInfo detailedInfo) AnalyzeDataArchitectureWithDetails(object volatileData)
        {
            var detailedInfo = new TreeStructureInfo();

            try
            {
                // 获取路径数
                var pathCount = DataStructureMapper.GetPathCount(volatileData);
                // -1 is the mapper's failure signal; it and any exception below both yield
                // ("Unknown", null), so callers must expect a null info object.
                if (pathCount == -1) // 检查获取是否失败
                    return ("Unknown", null);

                detailedInfo.PathCount = pathCount;
                // BranchCount simply mirrors PathCount; branches are not counted separately.
                detailedInfo.BranchCount = pathCount;

                // 获取数据总数
                var dataCount = DataStructureMapper.GetDataCount(volatileData);
                detailedInfo.TotalDataCount = dataCount;
                // TotalDataCount and DataCount carry the same value. The summary built below reads
                // TotalDataCount and IsRegularTree, so path pattern extraction has to run before
                // it.
                detailedInfo.DataCount = dataCount;

                // 获取拓扑描述（用于fallback）
                var topology = DataStructureMapper.GetTopologyDescription(volatileData);

                // 提取路径模式信息
                ExtractPathPatternInfo(volatileData, detailedInfo);

                // 生成结构摘要
                detailedInfo.StructureSummary = GenerateStructureSummary(detailedInfo);

                // 分析并返回架构描述
                string architecture;
                // Empty wins when either count is zero, e.g. 2 paths with 0 items. The info object
                // is still returned with its counts, path range and summary.
                if (pathCount == 0 || dataCount == 0)
                {
                    architecture = "Empty";
                }
                else if (pathCount == 1)
                {
                    // One path: the label comes from that branch's contents, with the topology
                    // string as fallback.
                    architecture = AnalyzeSingleBranch(volatileData, topology);
                }
                else
                {
                    // Several paths: the label comes from sampling the first three branches.
                    architecture = AnalyzeMultipleBranches(volatileData, pathCount, topology);
                }

                return (architecture, detailedInfo);
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("DataStructureAnalyzer", ex,
                    "Could not analyze data architecture with details");
                return ("Unknown", null);
            }
        }

        /// <summary>
        /// 生成结构摘要
        /// </summary>
        /// <param name="treeStructure">详细结构信息</param>
        /// <returns>简洁的结构摘要</returns>
        private string GenerateStructureSummary(TreeStructureInfo treeStructure)
        {
            // A path count of -1 never reaches here because the caller returns first; zero paths
            // give a fixed text.
            if (treeStructure.PathCount == 0)
                return "Empty structure";

            if (treeStructure.PathCount == 1)
                return $"Single path with {treeStructure.TotalDataCount} items";

            // Example: 4 paths holding 10 items, all of equal depth, gives "Regular tree with 4
            // paths, avg 2.5 items per path".
            double avgItemsPerPath = treeStructure.PathCount > 0 ? 
                (double)treeStructure.TotalDataCount / treeStructure.PathCount : 0;

            // IsRegularTree comes from ExtractPathPatternInfo; if that returned early, whatever
            // value the info object already holds is used.
            var regularityDesc = treeStructure.IsRegularTree ? "regular" : "irregular";

            // Capitalises the first letter, so "irregular" becomes "Irregular".
            return $"{regularityDesc.Substring(0, 1).ToUpper()}{regularityDesc.Substring(1)} tree with {treeStructure.PathCount} paths, avg {avgItemsPerPath:F1} items per path";
        }


        #region Private Methods

        /// <summary>
        /// 分析单个分支的结构
        /// </summary>
        private string AnalyzeSingleBranch(object volatileData, string topology)
        {
            try
            {
                // Reflection lets any object that exposes Paths, a branch accessor taking a path,
                // and a Count on the branch be read without a compile-time type.
                var type = volatileData.GetType();
                var pathsProp = type.GetProperty("Paths");
                // A missing Paths property, null paths or no first path return "Unknown" directly,
                // without trying the topology fallback.
                if (pathsProp == null)
                {
                    return "Unknown";
                }
                
                var paths = pathsProp.GetValue(volatileData);
                if (paths == null)
                {
                    return "Unknown";
                }
                
                // 获取第一个路径
                var firstPath = GetFirstPath(paths);
                if (firstPath == null)
                {
                    return "Unknown";
                }
                
                // 获取分支数据
                var getBranchMethod = type.GetMethod("get_Branch", new[] { firstPath.GetType() });
                // The accessor is looked up first as the getter of an indexed Branch property,
                // then as a plain Branch method. Both are keyed by the runtime type of the path.
                if (getBranchMethod == null)
                {
                    getBranchMethod = type.GetMethod("Branch", new[] { firstPath.GetType() });
                }
                
                // If neither accessor exists, the branch is null, or it has no Count property,
                // control falls through to the topology parse.
                if (getBranchMethod != null)
                {
                    var branchData = getBranchMethod.Invoke(volatileData, new[] { firstPath });
                    if (branchData != null)
                    {
                        // 获取分支中的数据量
                        var countProperty = branchData.GetType().GetProperty("Count");
                        if (countProperty != null)
                        {
                            // A null Count value is treated as 0.
                            var itemCount = (int)(countProperty.GetValue(branchData) ?? 0);
                            
                            if (itemCount == 0)
                            {
                                return "Empty";
                            }
                            else if (itemCount == 1)
                            {
                                // 单个数据，检查是否为单元素列表
                                var itemType = AnalyzeBranchItemTypes(branchData, 1);
                                // AnalyzeBranchItemTypes always returns a label, so one plain
                                // value gives "Item" and one nested list gives "List".
                                return itemType ?? "Item";
                            }
                            else
                            {
                                // 多个数据，默认为List
                                var innerType = AnalyzeBranchItemTypes(branchData, Math.Min(itemCount, 3));
                                // Only the first three items are sampled. Five numbers give
                                // "Item", so the result is "List". Five lists give "List", so the
                                // result is "List of Lists". Trees give "List of Trees".
                                if (innerType != null && innerType != "Item")
                                {
                                    return $"List of {MakePlural(innerType)}";
                                }
                                else
                                {
                                    return "List";
                                }
                            }
                        }
                    }
                }

                // Fall back to topology parsing
                return ParseTopologyDescription(topology, 1);
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("DataStructureAnalyzer", ex,
                    "Could not analyze single branch");
                return "Unknown";
            }
        }


        /// <summary>
        /// 分析多分支树形结构
        /// </summary>
        private string AnalyzeMultipleBranches(object volatileData, int pathCount, string topology)
        {
            try
            {
                // Same reflection lookup as the single-branch case. A missing Paths property
                // returns "Tree" without the topology fallback.
                var type = volatileData.GetType();
                var pathsProperty = type.GetProperty("Paths");
                if (pathsProperty == null)
                {
                    return "Tree";
                }
                
                var paths = pathsProperty.GetValue(volatileData);
                if (paths == null)
                {
                    return "Tree";
                }
                
                // 采样几个分支来分析结构
                int sampleCount = Math.Min(3, pathCount);
                var branchStructures = new List<string>();

                // Each readable sampled branch adds one label: Empty, Item, Tree, List, List of
                // Lists or List of Trees. Paths or branches that can't be read add nothing.
                for (int i = 0; i < sampleCount; i++)
                {
                    // GetPathAtIndex returns null when the index is past the end, so that sample
                    // is skipped.
                    var path = GetPathAtIndex(paths, i);
                    if (path != null)
                    {
                        var getBranchMethod = type.GetMethod("get_Branch", new[] { path.GetType() });
                        if (getBranchMethod == null)
                        {
                            getBranchMethod = type.GetMethod("Branch", new[] { path.GetType() });
                        }
                        
                        if (getBranchMethod != null)
                        {
                            var branchData = getBranchMethod.Invoke(volatileData, new[] { path });
                            if (branchData != null)
                            {
                                var countProperty = branchData.GetType().GetProperty("Count");
                                if (countProperty != null)
                                {
                                    var itemCount = (int)(countProperty.GetValue(branchData) ?? 0);
                                    if (itemCount == 0)
                                    {
                                        branchStructures.Add("Empty");
                                    }
                                    else if (itemCount == 1)
                                    {
                                        // 检查是否为单个Item或单元素列表
                                        var itemType = AnalyzeBranchItemTypes(branchData, 1);
                                        branchStructures.Add(itemType ?? "Item");
                                    }
                                    else
                                    {
                                        // 多元素分支通常是List结构
                                        var innerType = AnalyzeBranchItemTypes(branchData, Math.Min(itemCount, 3));
                                        if (innerType != null && innerType != "Item")
                                        {
                                            branchStructures.Add($"List of {MakePlural(innerType)}");
                                        }
                                        else
                                        {
                                            branchStructures.Add("List");
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                
                // 分析分支结构模式
                if (branchStructures.Count == 0)
                {
                    // When no branch could be read, the topology string decides, or "Tree" if it
                    // is empty.
                    return !string.IsNullOrEmpty(topology) ? 
                        ParseTopologyDescription(topology, pathCount) : "Tree";
                }
                
                // 找出最常见的分支结构
                var mostCommon = branchStructures.GroupBy(x => x)
                    .OrderByDescending(g => g.Count())
                    .First().Key;
                
                // 处理特殊情况
                if (mostCommon == "Empty" || mostCommon == "Item")
                {
                    // Ties go to the first label seen, since GroupBy keeps first-seen order and
                    // OrderByDescending is stable. Item, Item, List makes Item win, giving plain
                    // "Tree". Otherwise the label is pluralised: List, List, Item gives "Tree of
                    // Lists". List of Trees gives "Tree of Lists of Trees", and List of Lists
                    // stays as it is, giving "Tree of List of Lists".
                    return "Tree";
                }
                
                // 所有情况都返回Tree结构
                return $"Tree of {MakePlural(mostCommon)}";
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("DataStructureAnalyzer", ex,
                    "Could not analyze tree structure");
                return "Tree";
            }
        }

        /// <summary>
        /// 获取树形结构中的第一个路径
        /// </summary>
        private object GetFirstPath(object paths)
        {
            try
            {
                // Prefers an int indexer and reads index 0. Any exception from that read is logged
                // and yields null.
                var pathsType = paths.GetType();
                
                // 使用索引器访问
                var indexerProp = pathsType.GetProperty("Item", new[] { typeof(int) });
                if (indexerProp != null)
                {
                    return indexerProp.GetValue(paths, new object[] { 0 });
                }
                
                // 使用枚举器获取第一个
                if (paths is IEnumerable enumerable)
                {
                    foreach (var item in enumerable)
                    {
                        return item; // 返回第一个
                    }
                }
                
                return null;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("DataStructureAnalyzer", ex,
                    "Could not get first path");
                return null;
            }
        }

        /// <summary>
        /// 在指定索引处获取树形结构中的路径
        /// </summary>
        /// <param name="paths">路径集合</param>
        /// <param name="index">索引（零基）</param>
        /// <returns>指定索引处的路径，如果不存在则返回null</returns>
        private object GetPathAtIndex(object paths, int index)
        {
            try
            {
                var pathsType = paths.GetType();
                
                // 优先使用索引器访问
                var indexerProp = pathsType.GetProperty("Item", new[] { typeof(int) });
                // With an indexer, an out-of-range index is left to the collection to reject; the
                // exception is logged and null is returned.
                if (indexerProp != null)
                {
                    return indexerProp.GetValue(paths, new object[] { index });
                }
                
                // 使用枚举器跳转到指定位置
                if (paths is IEnumerable enumerable)
                {
                    // Without an indexer the enumeration is walked from the start, so index i
                    // costs i+1 steps; running past the end returns null.
                    int currentIndex = 0;
                    foreach (var item in enumerable)
                    {
                        if (currentIndex == index)
                        {
                            return item;
                        }
                        currentIndex++;
                    }
                }
                
                return null;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("DataStructureAnalyzer", ex, 
                    $"Could not get path at index {index}");
                return null;
            }
        }


        /// <summary>
        /// 分析分支内部的数据类型
        /// </summary>
        private string AnalyzeBranchItemTypes(object branchData, int sampleCount)
        {
            try
            {
                // The result is always "Tree", "List" or "Item". "Item" means no nested collection
                // was seen in the sample, including for null, empty or unreadable branches.
                if (branchData == null) return "Item";

                var branchType = branchData.GetType();
                
                // 获取分支中的数据列表
                var indexerProp = branchType.GetProperty("Item", new[] { typeof(int) });
                if (indexerProp != null)
                {
                    // 支持随机访问
                    var countProp = branchType.GetProperty("Count");
                    // Without a Count property the total is taken as 0 and the branch is reported
                    // as "Item".
                    var totalCount = countProp != null ? (int)(countProp.GetValue(branchData) ?? 0) : 0;
                    
                    if (totalCount == 0) return "Item";

                    // 采样分析数据项
                    var sampleItems = Math.Min(sampleCount, totalCount);
                    var itemTypes = new List<string>();
                    
                    // Reads min(sampleCount, total) items by index. Null items use up a slot but
                    // add no label.
                    for (int i = 0; i < sampleItems; i++)
                    {
                        var item = indexerProp.GetValue(branchData, new object[] { i });
                        if (item != null)
                        {
                            var itemType = item.GetType();
                            var typeName = itemType.Name;
                            
                            // 分析数据项的类型
                            if (typeName.Contains("GH_Structure") || typeName.Contains("Tree"))
                            {
                                // Type names are matched by substring, so any type whose name
                                // contains "GH_Structure" or "Tree" counts as a nested tree. This
                                // test runs before the list test.
                                itemTypes.Add("Tree");
                            }
                            else if (typeName.Contains("List") || 
                                   (itemType.IsGenericType && (itemType.GetGenericTypeDefinition() == typeof(List<>) || 
                                    itemType.GetGenericTypeDefinition() == typeof(IList<>) ||
                                    itemType.GetGenericTypeDefinition() == typeof(ICollection<>))))
                            {
                                // List-like means the type name contains "List" or the type is a
                                // constructed List<T>, IList<T> or ICollection<T>; arrays are
                                // handled the same way just below.
                                itemTypes.Add("List");
                            }
                            else if (itemType.IsArray)
                            {
                                itemTypes.Add("List"); // 数组作为List处理
                            }
                            else
                            {
                                itemTypes.Add("Item");
                            }
                        }
                    }
                    
                    // 检查是否有嵌套结构（Tree或List）
                    var nestedTypes = itemTypes.Where(t => t != "Item").ToList();
                    // Plain items are ignored once any nested type exists, so Item, List, Item
                    // gives "List". A Tree/List tie goes to whichever appeared first.
                    if (nestedTypes.Any())
                    {
                        // 如果有嵌套结构，返回最常见的嵌套类型
                        var mostCommon = nestedTypes.GroupBy(x => x)
                            .OrderByDescending(g => g.Count())
                            .First().Key;
                        
                        // 返回嵌套：Tree of Lists, List of Trees 等
                        return mostCommon;
                    }
                    else
                    {
                        // 如果没有嵌套，返回Item（不带"of"）
                        return "Item";
                    }
                }
                else
                {
                    // 使用枚举器
                    if (branchData is IEnumerable enumerable)
                    {
                        // This enumeration path returns at the first nested item instead of
                        // voting. It checks only type names and arrays, not generic definitions,
                        // and null items still count toward the sample.
                        int count = 0;
                        foreach (var item in enumerable)
                        {
                            if (count >= sampleCount) break;
                            
                            if (item != null)
                            {
                                var itemType = item.GetType();
                                var typeName = itemType.Name;

                                // 分析数据项的类型
                                if (typeName.Contains("GH_Structure") || typeName.Contains("Tree"))
                                {
                                    return "Tree";
                                }
                                else if (typeName.Contains("List") || itemType.IsArray)
                                {
                                    return "List"; // 包括数组类型
                                }
                            }
                            count++;
                        }
                        
                        // The sample ran out without finding a nested item.
                        return "Item";
                    }
                }
                return "Item";
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("DataStructureAnalyzer", ex,
                    "Could not analyze branch item types");
                return "Item";
            }
        }

        /// <summary>
        /// 解析拓扑描述字符串
        /// </summary>
        /// <param name="topology">拓扑描述字符串</param>
        /// <param name="pathCount">路径数</param>
        /// <returns>结构类型描述</returns>
        private string ParseTopologyDescription(string topology, int pathCount)
        {
            // Checks run in order and the first match wins. A string containing both "{{" and "}}"
            // always gives "Tree of Lists", whatever pathCount is. Any other string with ";" gives
            // "List" for one path, and anything else gives "Item". With pathCount above 1, these
            // later cases give "Tree". Example: "a;b" with pathCount 1 gives "List".
            try
            {
                // A null or empty topology gives "Tree" for more than one path, otherwise "Item".
                if (string.IsNullOrEmpty(topology))
                    return pathCount > 1 ? "Tree" : "Item";

                // 简化的结构分析逻辑
                if (topology.Contains("{{") && topology.Contains("}}"))
                {
                    // {{}} 模式通常意味着Tree结构
                    return "Tree of Lists";
                }
                else if (topology.Contains("{") && topology.Contains(";"))
                {
                    // {} 和 ; 组合模式
                    return pathCount > 1 ? "Tree" : "List";
                }
                else if (topology.Contains(";"))
                {
                    // 单个分支中的多个值
                    return pathCount > 1 ? "Tree" : "List";
                }
                else
                {
                    // 单个值或空分支
                    return pathCount > 1 ? "Tree" : "Item";
                }
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("DataStructureAnalyzer", ex,
                    "Could not parse topology description");
                return pathCount > 1 ? "Tree" : "Item";
            }
        }

        /// <summary>
        /// 将结构名称转换为复数形式的辅助方法
        /// </summary>
        private string MakePlural(string structure)
        {
            // Matching is case-insensitive, so "TREE" gives "Trees". Unknown labels that contain "
            // of " come back unchanged, and others just get an "s".
            switch (structure.ToLower())
            {
                case "tree": return "Trees";
                case "list": return "Lists";
                case "item": return "Items";
                case "list of trees": return "Lists of Trees";
                case "tree of lists": return "Trees of Lists";
                default: 
                    // 如果已经包含"of"，直接返回
                    if (structure.Contains(" of "))
                        return structure;
                    // 否则添加复数后缀
                    return structure + "s";
            }
        }

        /// <summary>
        /// 提取路径模式信息
        /// </summary>
        private void ExtractPathPatternInfo(object volatileData, TreeStructureInfo treeStructure)
        {
            try
            {
                // Failures leave the info object partly filled rather than invalidating it;
                // exceptions are logged and swallowed.
                var type = volatileData.GetType();
                var pathsProperty = type.GetProperty("Paths");
                if (pathsProperty == null) return;

                var paths = pathsProperty.GetValue(volatileData);
                if (paths == null) return;

                // 转换路径集合为列表
                var pathsList = new List<object>();
                // Paths are collected in enumeration order. A paths object that is not enumerable
                // yields an empty list and an early return.
                if (paths is IEnumerable enumerable)
                {
                    foreach (var path in enumerable)
                    {
                        pathsList.Add(path);
                    }
                }

                if (pathsList.Count == 0) return;

                // 获取所有路径的维度数量
                var pathDimensions = new List<int>();
                var pathStrings = new List<string>();

                foreach (var path in pathsList)
                {
                    // Each path's depth feeds the regularity test; its text feeds the path range.
                    var dimensions = GetPathDimensionCount(path);
                    pathDimensions.Add(dimensions);
                    pathStrings.Add(GetPathString(path));
                }

                // 判断是否为规则树
                treeStructure.IsRegularTree = pathDimensions.Distinct().Count() == 1;

                // 提取路径范围
                if (pathStrings.Count == 1)
                {
                    // Regular means every path has the same depth, so depths 2, 2, 2 are regular
                    // and 1, 2 are not. PathRange gets the single path alone, or the first and
                    // last paths in enumeration order.
                    treeStructure.PathRange.Add(pathStrings[0]);
                }
                else if (pathStrings.Count >= 2)
                {
                    treeStructure.PathRange.Add(pathStrings[0]);
                    treeStructure.PathRange.Add(pathStrings[pathStrings.Count - 1]);
                }
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("DataStructureAnalyzer", ex,
                    "Could not extract path pattern info");
            }
        }

        /// <summary>
        /// 获取路径的维度数量
        /// </summary>
        private int GetPathDimensionCount(object path)
        {
            try
            {
                // Tries a public m_indices field, then an Indices property, both expected to hold
                // int[]; a null or non-int[] value gives 0. The last resort counts '{' characters
                // in the path text. Any exception gives 0, so an unreadable path still counts as a
                // depth in the regularity test.
                var pathType = path.GetType();
                var indicesField = pathType.GetField("m_indices");
                if (indicesField != null)
                {
                    var indices = indicesField.GetValue(path) as int[];
                    return indices?.Length ?? 0;
                }

                // 备用方法：从Indices属性获取
                var keyProperty = pathType.GetProperty("Indices");
                if (keyProperty != null)
                {
                    var indices = keyProperty.GetValue(path) as int[];
                    return indices?.Length ?? 0;
                }

                // 最后的备用方法：从路径字符串计算维度
                var pathStr = path.ToString();
                return pathStr.Count(c => c == '{');
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// 获取路径的字符串表示
        /// </summary>
        private string GetPathString(object path)
        {
            // A null path gives an empty string.
            return path?.ToString() ?? "";
        }

        #endregion

    }
}
