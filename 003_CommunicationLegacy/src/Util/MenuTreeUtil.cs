/*
 * Builds the controller's menu as a tree of wrapped value descriptors, and derives a pruned copy
 * of it for display. GenerateFullMenuTree first passes the flat menu entries through
 * FilterUnwantedMenuEntries and logs display types the enum does not define. It then links entries
 * under a synthetic root by matching each entry's NextLevel to other entries' CurrentLevel,
 * starting at level 1. For the Ltc3200 controller type, some levels are dropped and one wrapper
 * level is flattened. GetVisibleTree walks a finished tree, copies only the nodes that
 * ComponentVisibilityUtil accepts, and rebuilds parent links from the traversal depths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using Communication.Common.Data.Collections;
using Communication.Common.Values;
using Communication.Common.Values.Descriptor;
using Communication.Legacy.Caching;
using Communication.Legacy.ProtocolImpl;

using Common.Util;
using Logging;

namespace Communication.Legacy.Util
{
    internal static class MenuTreeUtil
    {
        /// <summary>
        /// Returns a root node whose children are the level-1 entries. The root is not a menu entry
        /// but a placeholder descriptor with the caption root and the grouping category. The
        /// dictionaries and text list are handed unchanged to ValueDescriptorUtil for each entry.
        /// </summary>
        public static TreeNode<ValueDescriptorLegacyWrapper> GenerateFullMenuTree(
            IReadOnlyList<MenuListEntryReply> menuEntries,
            global::Common.BoilerControllerType type,
            IReadOnlyDictionary<short, ParameterListEntryReply> parameterEntries,
            IReadOnlyDictionary<short, CurrentValuesListEntryReply> currentValueEntries,
            IReadOnlyList<StringParameterTextsListEntryReply> stringParameterTexts,
            IReadOnlyDictionary<short, byte> counterValuesInformation)
        {
            // A null or empty list is rejected before filtering. A list that becomes empty only
            // after filtering is not rejected, and then yields a bare root.
            if (menuEntries == null || menuEntries.Count == 0)
            {
                throw new ArgumentException("Menu entries list was empty!", nameof(menuEntries));
            }

            menuEntries = FilterUnwantedMenuEntries(menuEntries, type);

            // Unknown display types are only logged, each distinct value once. The entries
            // carrying them stay in the list and still go on to descriptor conversion.
            var unknownDisplayTypes = menuEntries.Select(x => x.DisplayType)
                                                 .Distinct()
                                                 .Where(x => !Enum.IsDefined(typeof(MenuEntryDisplayType), x))
                                                 .ToList();

            if (unknownDisplayTypes.IsNotEmpty())
            {
                Logger.Default()
                      .Error(
                       $"Received {unknownDisplayTypes.Count} unknown menu entry display types (decimal value): {string.Join(", ", unknownDisplayTypes)}");
            }

            IValueDescriptorWritable rootDescriptor = new StringValueDescriptor("root");
            rootDescriptor.ValueCategory = ValueCategory.GroupingEntry;
            var root = new TreeNode<ValueDescriptorLegacyWrapper>(
                new ValueDescriptorLegacyWrapper(
                    rootDescriptor,
                    new MenuListEntryReply {Caption = "root"}));

            // Recursion follows NextLevel links from level 1, so entries whose CurrentLevel is
            // never reached from there do not appear in the tree.
            GenerateTreeRecursive(root, TreeGenerationDefinitions.MENU_TREE_ROOT_LEVEL, menuEntries, type, parameterEntries, currentValueEntries, stringParameterTexts, counterValuesInformation);
            // Only the first root child matching all four conditions is lifted. If none matches,
            // the tree is returned exactly as built.
            if (type == global::Common.BoilerControllerType.Ltc3200 && root.Children.Count > 0)
            {
                // Hide the second level if it is a children from the Heating category and has no Caption.
                // Move all its children one level up.
                // This is required because within the HEATING category "Time Programme" an additional level is inserted by LTCWin.
                var secondLevel = root.Children.FirstOrDefault(x => x.Value.MenuEntry.ListIndex == 1
                                                                    && UniqueIdUtil.GetCategory(x.Value.MenuEntry.DisplayType) == ValueCategory.GroupingEntry
                                                                    && x.Children.Count > 0
                                                                    && string.IsNullOrWhiteSpace(x.Value.MenuEntry.Caption));

                if (secondLevel == null)
                {
                    return root;
                }

                var idx = root.IndexOf(secondLevel);
                if (idx != -1)
                {
                    // Children of the wrapper are inserted at the wrapper's position in the root,
                    // walking from its last child to its first. The wrapper is removed only after
                    // all inserts, so idx was looked up in a list that still contains it.
                    for (var i = secondLevel.Children.Count - 1; i >= 0; i--)
                    {
                        root.InsertChild(ref idx, secondLevel.Children[i]);
                    }

                    root.RemoveChild(secondLevel);
                }
            }

            return root;
        }

        /// <summary>
        /// Drops entries with obsolete display types for every controller type. For Ltc3200 it also
        /// drops entries in ignored levels, entries linking to ignored sub-levels, and every
        /// boiler-plant link after the first; the one boiler-plant link that is kept gets
        /// Permission.All. The remaining entries keep their order.
        /// </summary>
        public static IReadOnlyList<MenuListEntryReply> FilterUnwantedMenuEntries(IReadOnlyList<MenuListEntryReply> menuEntries, global::Common.BoilerControllerType type)
        {
            // These counters are incremented inside the LINQ lambdas, which run lazily, so they
            // hold their final values only after ToList has enumerated the query.
            var obsoleteRemoved = 0;
            var customRemoved = 0;

            var filteredEntries = menuEntries.Where(x =>
            {
                if (x.DisplayType.IsObsolete())
                {
                    obsoleteRemoved++;
                    return false;
                }

                return true;
            });

            if (type == global::Common.BoilerControllerType.Ltc3200)
            {
                // Shared across calls of the lambda: the first entry whose NextLevel is 600 passes
                // and sets it, and later ones are counted as removed. For example, two such
                // entries at positions 3 and 9 keep only position 3.
                var systemMenuProcessed = false;
                filteredEntries = filteredEntries.Where(x =>
                                                        {
                                                            if (CustomHandlingDefinitionsLtc3200.IGNORED_LEVELS_LTC_3200.Contains(x.CurrentLevel)
                                                                || CustomHandlingDefinitionsLtc3200.IGNORED_SUB_LEVELS_LTC_3200.Contains(x.NextLevel))
                                                            {
                                                                customRemoved++;
                                                                return false;
                                                            }

                                                            if (CustomHandlingDefinitionsLtc3200.MENU_LEVEL_BOILER_PLANT == x.NextLevel)
                                                            {
                                                                if (systemMenuProcessed)
                                                                {
                                                                    // Do not add duplicated system menu.
                                                                    // Might happen if the controller is an Gateway/Expansion combination.
                                                                    customRemoved++;
                                                                    return false;
                                                                }

                                                                systemMenuProcessed = true;
                                                            }

                                                            return true;
                                                        })
                                 .Select(menuEntry => CustomHandlingDefinitionsLtc3200.MENU_LEVEL_BOILER_PLANT == menuEntry.NextLevel
                                                          ? menuEntry.RewritePermission(Permission.All)
                                                          : menuEntry);
        }

            // Materializing here runs both filters once and fixes the counters used by the log
            // below.
            var filteredMenuEntries = filteredEntries.ToList();

            if (obsoleteRemoved + customRemoved > 0)
            {
                Logger.Default()
                      .Debug($"Discarded {obsoleteRemoved + customRemoved} menu entries ({obsoleteRemoved} " +
                             $"obsolete marked display type entries and {customRemoved} controller specific entries).");
            }

            return filteredMenuEntries;
        }

        /// <summary>
        /// Builds a new tree holding only visible nodes, reusing the node values of the source tree
        /// rather than its nodes. Traverse reports each value with its depth, and a stack of copied
        /// ancestors turns these depths back into parent links. The callback's result is handed
        /// back to Traverse for each node.
        /// </summary>
        public static IReadOnlyTreeNode<ValueDescriptorLegacyWrapper> GetVisibleTree(IReadOnlyTreeNode<ValueDescriptorLegacyWrapper> rootNode, VisibilityCheckParams visibilityCheckParams)
        {
            var visibleTree = new TreeNode<ValueDescriptorLegacyWrapper>(rootNode.Value);

            var isFirst = true;
            // Starts below any real level, so the first real node always counts as a step down.
            var lastLevel = int.MinValue;

            var parentsStack = new Stack<TreeNode<ValueDescriptorLegacyWrapper>>();
            var tmpEntry = visibleTree;

            rootNode.Traverse(
                (nodeValue, levelInt) =>
                {
                    // Root entry the tree generation, ignore it because it is already taken over in the new tree.
                    if (isFirst)
                    {
                        isFirst = false;
                        return true;
                    }

                    // Example for levels 1, 2, 2, 1 with all nodes visible: at 1 the copy root is
                    // pushed and A is added under it. At 2, A is pushed and B is added under A.
                    // The next 2 adds C under A. Back at 1, one pop leaves the copy root on top,
                    // and D is added there.
                    if (levelInt > lastLevel)
                    {
                        if (tmpEntry != null)
                        {
                            parentsStack.Push(tmpEntry);
                        }

                        lastLevel = levelInt;
                    }
                    else if (levelInt < lastLevel)
                    {
                        for (var i = 0; i < lastLevel - levelInt; i++)
                        {
                            parentsStack.Pop();
                        }

                        // After moving up, tmpEntry is cleared so that a node from the branch just
                        // left is never pushed as a parent.
                        tmpEntry = null;
                        lastLevel = levelInt;
                    }

                    // Item1 of the node value is what gets checked. The result both decides
                    // whether a copy is added and is returned for this node.
                    var isComponentVisible = ComponentVisibilityUtil.IsComponentValueVisible(nodeValue.Item1, visibilityCheckParams);
                    if (isComponentVisible)
                    {
                        tmpEntry = new TreeNode<ValueDescriptorLegacyWrapper>(nodeValue);
                        parentsStack.Peek().AddChild(tmpEntry);
                    }
                    return isComponentVisible;
                });

            return visibleTree;
        }

        /// <summary>
        /// Collects every entry whose CurrentLevel equals menuEntryLevel, converts it, and attaches
        /// it to root. An entry that links further gets its whole subtree built before it is added.
        /// Each call scans all entries, so the cost grows with entries times nodes.
        /// </summary>
        private static void GenerateTreeRecursive(TreeNode<ValueDescriptorLegacyWrapper> root, int menuEntryLevel, IReadOnlyCollection<MenuListEntryReply> allEntries,
                                                  global::Common.BoilerControllerType type,
                                                  IReadOnlyDictionary<short, ParameterListEntryReply> parameterEntries, IReadOnlyDictionary<short, CurrentValuesListEntryReply> currentValueEntries,
                                                  IReadOnlyList<StringParameterTextsListEntryReply> stringParameterTexts, IReadOnlyDictionary<short, byte> counterValuesInformation)
        {
            foreach (var menuEntry in allEntries.Where(x => x.CurrentLevel == menuEntryLevel))
            {
                var valueDescriptor = ValueDescriptorUtil.ConvertToValueDescriptor(menuEntry, currentValueEntries, parameterEntries, stringParameterTexts, counterValuesInformation, type);
                // A null descriptor drops the entry together with the whole sub-level it would
                // have opened.
                if (valueDescriptor != null)
                {
                    var child = new TreeNode<ValueDescriptorLegacyWrapper>(new ValueDescriptorLegacyWrapper(valueDescriptor, menuEntry));
                    if (menuEntry.NextLevel == TreeGenerationDefinitions.MENU_ENTRY_NO_SUB_LEVEL)
                    {
                        root.AddChild(child);
                    }
                    else
                    {
                        GenerateTreeRecursive(child, menuEntry.NextLevel, allEntries, type, parameterEntries, currentValueEntries, stringParameterTexts, counterValuesInformation);
                        root.AddChild(child);
                    }
                }
            }
        }

        public static class TreeGenerationDefinitions
        {
            public const int MENU_TREE_ROOT_LEVEL = 1;

            /// <summary>
            /// A NextLevel of 0 marks a leaf entry with no sub-menu.
            /// </summary>
            public const int MENU_ENTRY_NO_SUB_LEVEL = 0;
        }

        /// <summary>
        /// Level numbers specific to Ltc3200, used by FilterUnwantedMenuEntries. CurrentLevel is
        /// checked against the first list and NextLevel against the second, so 804, 805, 605 and
        /// 608 are dropped both as levels and as links to them.
        /// </summary>
        private static class CustomHandlingDefinitionsLtc3200
        {
            public const int MENU_LEVEL_BOILER_PLANT = 600;

            public static readonly IReadOnlyCollection<int> IGNORED_LEVELS_LTC_3200 = new List<int>
                                                                                     {
                                                                                         804, 805, 605, 608, 230, 350, 430,
                                                                                         103, 573
                                                                                     };

            // The same sub-menus levels exists on the root level.
            // Ignore them if they are sub-levels, because they seems to be duplicated entries which are not readable.
            public static readonly IReadOnlyCollection<int> IGNORED_SUB_LEVELS_LTC_3200 = new List<int>
                                                                                          {
                                                                                              804, 805, 605, 608
                                                                                          };
        }
    }
}
