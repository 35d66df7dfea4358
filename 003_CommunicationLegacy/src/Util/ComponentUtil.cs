using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Data.Collections;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using Communication.Common.Values.Descriptor;
using Communication.Legacy.Caching;
using Communication.Legacy.ProtocolImpl;
using Permission = Communication.Common.Api.Requests.Permission;
using Common;
using Common.Util;
using Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Communication.Legacy.Util
{
    /// <summary>
    /// Builds components from the legacy menu tree, and builds per-client visible copies that hide
    /// entries by permission and configuration code.
    /// </summary>
    internal static class ComponentUtil
    {
        #region Full components

        /// <summary>
        /// Takes the given read-only legacy tree and tries to create components from it.
        /// </summary>
        /// <param name="rootNode">The legacy tree of value descriptors where at least the first level are the components.</param>
        /// <param name="type">The <see cref="BoilerControllerType"/> as which the connected device is identifying itself.</param>
        /// <param name="stringParameterTexts">
        ///     A list of the string parameter texts of the legacy protocol.
        ///     This will only be used to create value descriptors for statuses if required.
        /// </param>
        /// <returns>The list of components that can be created from the given tree.</returns>
        /// <exception cref="ArgumentException">
        ///     Thrown if the given <paramref name="type"/> is something different than <see cref="BoilerControllerType"/>
        ///     which means is neither LTC three thousand two hundret or SPS four thousand.
        /// </exception>
        public static List<Component> GetComponentsFromTree(TreeNode<ValueDescriptorLegacyWrapper> rootNode,
            BoilerControllerType type, IReadOnlyList<StringParameterTextsListEntryReply> stringParameterTexts)
        {
            // create shallow copy of root to not change the passed / cached value descriptors or any underlying references
            rootNode = rootNode.ShallowCopy();

            // Nested menus that map to a component type are lifted to the top level first, so the
            // loop below can see them as components.
            RestructureTreeAsComponents(rootNode, type);

            List<Component> components = new List<Component>();
            List<TreeNode<IValueDescriptor>> remainingNodes = new List<TreeNode<IValueDescriptor>>();

            foreach (TreeNode<ValueDescriptorLegacyWrapper> topLevelNodeWrapper in rootNode.Children)
            {
                // Obsolete entries are skipped here and also inside Convert, so they never reach
                // any component.
                if (topLevelNodeWrapper.Value.MenuEntry.DisplayType.IsObsolete())
                {
                    continue;
                }

                TreeNode<IValueDescriptor> topLevelNode = Convert(topLevelNodeWrapper);

                if (topLevelNode == null)
                {
                    continue;
                }

                // anything that has to do with access to the tree structure itself has to be done before
                // the node is converted into a component
                topLevelNode.TrimExcess();

                // Top-level nodes with no component type are not dropped. They are collected under
                // the undefined component below.
                if (TryGetComponent(topLevelNodeWrapper.Value.MenuEntry, topLevelNode, type, stringParameterTexts,
                        out Component component))
                {
                    components.Add(component);
                }
                else
                {
                    remainingNodes.Add(topLevelNode);
                }
            }

            // add remaining components due to misc entry type
            Component undefinedComponent = new Component("undefined_component",
                ComponentType.Undefined);
            {
                // The undefined component is always added, even when it has no children, so
                // callers always get at least one component.
                IValueDescriptorWritable writableUndefinedComponent = undefinedComponent;
                writableUndefinedComponent.CaptionTextId = new AppResourceTextId("UNDEFINED_COMPONENT");
                writableUndefinedComponent.ValueCategory = ValueCategory.GroupingEntry;
                writableUndefinedComponent.IsOverridable = false;
                // Read permission None with an always-visible configuration means only the
                // children's own checks decide what a client sees.
                writableUndefinedComponent.ReadPermission = Permission.None;
                writableUndefinedComponent.WritePermission = Permission.Developer;
                writableUndefinedComponent.ConfigurationInfo = ValueDescriptorUtil.GetAlwaysVisibleConfigurationInfo();

                foreach (TreeNode<IValueDescriptor> node in remainingNodes)
                {
                    undefinedComponent.Values.AddChild(node);
                }
            }
            components.Add(undefinedComponent);

            // sort components by their type and counter for simplicity
            components.Sort((x, y) =>
            {
                // Ordering is by type first and counter second, so heating circuits 1, 2 and 3
                // stay adjacent and in order.
                int typeComparison = x.Type.CompareTo(y.Type);
                if (typeComparison != 0)
                {
                    return typeComparison;
                }

                return x.TypeCounter.CompareTo(y.TypeCounter);
            });

            return components;
        }

        #endregion Full components


        #region Visible components

        /// <summary>
        /// Returns copies that hold only visible subtrees. Components whose visible tree has no
        /// children are left out entirely.
        /// </summary>
        public static IReadOnlyList<Component> GetVisibleComponents(IReadOnlyList<Component> fullComponents,
            VisibilityCheckParams generationParams)
        {
            if (fullComponents == null)
                throw new ArgumentNullException(nameof(fullComponents));

            if (generationParams == null)
                throw new ArgumentNullException(nameof(generationParams));

            var visibleComponents = new List<Component>();

            // check visibility recursively for every element
            foreach (var fullComponent in fullComponents)
            {
                IValueDescriptor value = fullComponent;

                if (!ComponentVisibilityUtil.IsComponentValueVisible(value, generationParams))
                    continue;

                var valueVisibleTree = GetVisibleTree(fullComponent.Values, generationParams);

                // A component with no visible children is dropped even when the component itself
                // is visible.
                if (valueVisibleTree.Children.Count == 0)
                    continue;

                // Overview values and status are passed through unfiltered. Only the Values tree
                // is rebuilt.
                var visibleComponent = new Component(fullComponent.Id, fullComponent.Type, valueVisibleTree,
                    fullComponent.OverviewValues, fullComponent.Status, fullComponent.TypeCounter);
                IValueDescriptorWritable writableComponent = visibleComponent;
                writableComponent.Name = fullComponent.Name;
                writableComponent.CaptionTextId = fullComponent.CaptionTextId;
                writableComponent.InfoTextId = fullComponent.InfoTextId;
                writableComponent.IsOverridable = fullComponent.IsOverridable;
                writableComponent.ReadPermission = fullComponent.ReadPermission;
                writableComponent.WritePermission = fullComponent.WritePermission;
                writableComponent.Unit = fullComponent.UnitTextId;
                writableComponent.ValueCategory = fullComponent.ValueCategory;
                writableComponent.ConfigurationInfo = ((IValueDescriptor)fullComponent).ConfigurationInfo;

                visibleComponents.Add(visibleComponent);
            }

            return visibleComponents;
        }

        /// <summary>
        /// Creates a visible entry tree from the given full tree for the server.
        /// This ensures that the client does not get any information about hidden values or components.
        ///
        /// The visibility of a tree node is based on the given visibility params as
        /// defined in <see cref="ComponentVisibilityUtil.IsComponentValueVisible"/>.
        ///
        /// Intended to be used during capability generation.
        /// </summary>
        /// <param name="fullTree">The full subtree with all of the entries.</param>
        /// <param name="generationParams">The visibility params that should be used to check for visibility of each value.</param>
        /// <returns>A tree of entries nodes that will only contain entries visible to the client.</returns>
        public static IReadOnlyTreeNode<ValueDescriptorLegacyWrapper> GetVisibleComponents(
            IReadOnlyTreeNode<ValueDescriptorLegacyWrapper> fullTree, VisibilityCheckParams generationParams)
        {
            if (fullTree == null)
                throw new ArgumentNullException(nameof(fullTree));

            if (generationParams == null)
                throw new ArgumentNullException(nameof(generationParams));

            // A synthetic GroupingEntry root holds the visible top-level entries and does not take the
            // caption of any source node.
            var entryRootValueDescriptor = new StringValueDescriptor("root");
            ((IValueDescriptorWritable)entryRootValueDescriptor).ValueCategory = ValueCategory.GroupingEntry;

            var rootEntry = new TreeNode<ValueDescriptorLegacyWrapper>(new ValueDescriptorLegacyWrapper(
                entryRootValueDescriptor, new MenuListEntryReply {Caption = "root"}));

            // ReSharper disable once ForeachCanBeConvertedToQueryUsingAnotherGetEnumerator
            foreach (var parentEntry in fullTree.Children)
            {
                IValueDescriptor value = parentEntry.Value.ValueDescriptor;
                if (!ComponentVisibilityUtil.IsComponentValueVisible(value, generationParams))
                    continue;

                var combinedEntry = GetVisibleTree(parentEntry, generationParams);

                if (combinedEntry.Children.Count == 0)
                    continue;

                rootEntry.AddChild(combinedEntry);
            }

            return rootEntry;
        }

        #endregion Visible components


        #region Misc

        /// <summary>
        /// Tries to map the given menu entry to a component type for the given controller type.
        /// </summary>
        /// <exception cref="ArgumentException">Thrown if the given controller type is not supported.</exception>
        private static bool TryGetComponentType(MenuListEntryReply entry, BoilerControllerType type,
            out ComponentType componentType, out int? counter)
        {
            // Only LTC3200 and SPS4000 are supported. Any other controller type throws instead of
            // returning false.
            return type switch
            {
                BoilerControllerType.Ltc3200 =>
                    TryGetComponentTypeForLtc3200(entry, out componentType, out counter),
                BoilerControllerType.Sps4000 =>
                    TryGetComponentTypeForSps4000(entry, out componentType, out counter),
                _ => throw new ArgumentException("Invalid boiler controller type used inside the legacy API!"),
            };
        }

        private static bool TryGetComponentTypeForLtc3200(MenuListEntryReply entry, out ComponentType componentType,
            out int? counter)
        {
            // Zero means no type was found, and the return value below depends on it, so every
            // branch that matches must assign a nonzero type.
            componentType = 0;
            counter = null;

            // menu structure does not work as an automatic way because
            // 1. the root node is special and leads to "general" menus or boiler menu
            // 2. some second level menus are special because they include the counter (like the heating circuit menu itself)
            // 3. some third level menus are special because they include the counter (like the heating circuit error histories)
            // 4. some second level menus are special because they do not lead to a component (like the holiday menu)

            // we are not expecting to get an exception here because we iterate through all the menu levels.
            if (entry.CurrentLevel == MenuTreeUtil.TreeGenerationDefinitions.MENU_TREE_ROOT_LEVEL)
            {
                // Root-level entries are recognised by the menu level they open, because these
                // menus carry no counter.
                if (entry.NextLevel == 100)
                {
                    // root: "general environment data" menu entry
                    componentType = ComponentType.SystemInfo;
                }
                else if (entry.NextLevel == 580)
                {
                    // root: ecos menu entry
                    componentType = ComponentType.Ecos;
                }
                else if (entry.NextLevel == 500)
                {
                    // root: chimney sweep
                    componentType = ComponentType.ChimneySweeper;
                }
                else if (entry.NextLevel == 590)
                {
                    // root: "device configuration" menu entry
                    componentType = ComponentType.DeviceConfiguration;
                }
                else if (entry.NextLevel == 560)
                {
                    // root: maintenance control menu
                    componentType = ComponentType.MaintenanceControl;
                }
                else if (entry.NextLevel == 570)
                {
                    // root: "bus modules" menu entry
                    componentType = ComponentType.BusModules;
                }
                else if (entry.NextLevel == 600)
                {
                    // root: boiler menu
                    componentType = ComponentType.BoilerMenu;
                }
                else if (entry.NextLevel == 700)
                {
                    // root: "value monitoring" menu entry
                    componentType = ComponentType.SystemInfo;
                    // Value monitoring shares the SystemInfo type, so counter 2 keeps it apart from
                    // the general overview, whose counter is null.
                    counter = 2;
                }
                else if (entry.NextLevel == 900 || entry.NextLevel == 906 || entry.NextLevel == 1100 ||
                         entry.NextLevel == 1106 || entry.NextLevel == 1113)
                {
                    // root: menus belonging to hydraulic overview menus (0-3 buffer storage tanks, hot water tank, solar menu)
                    componentType = ComponentType.HydraulicOverviews;
                }
                else if (entry.NextLevel == 2604)
                {
                    // root: "display brightness" menu entry
                    componentType = ComponentType.DisplayBrightness;
                }
            }
            else if (entry.CurrentLevel == 200 && (entry.NextLevel >= 2100 && entry.NextLevel <= 2170))
            {
                // second order under boiler
                componentType = ComponentType.Boiler;
                // Levels step by 10 and start at 2100, so the counter is 1-based. Example: 2130 /
                // 10 = 213, 213 - 210 + 1 = 4.
                counter = (entry.NextLevel / 10) - 210 + 1;
            }
            else if (entry.CurrentLevel == 300 && (entry.NextLevel >= 3100 && entry.NextLevel <= 3270))
            {
                // second order under heating circuits
                componentType = ComponentType.HeatingCircuit;
                // Example: 3270 / 10 - 310 + 1 = 18, the highest heating circuit accepted by the
                // range check.
                counter = (entry.NextLevel / 10) - 310 + 1;
            }
            else if (entry.CurrentLevel == 400 && (entry.NextLevel >= 4100 && entry.NextLevel <= 4130))
            {
                // second order under heating error histories
                componentType = ComponentType.HeatingCircuitErrorHistory;
                // Example: 4100 gives 1 and 4130 gives 4.
                counter = (entry.NextLevel / 10) - 410 + 1;
            }

            // Entries that matched no branch return false with counter null.
            return componentType != 0;
        }

        private static bool TryGetComponentTypeForSps4000(MenuListEntryReply entry, out ComponentType componentType,
            out int? counter)
        {
            if (entry.CurrentLevel == MenuTreeUtil.TreeGenerationDefinitions.MENU_TREE_ROOT_LEVEL)
            {
                // On SPS4000 every root-level entry becomes one mixed configuration component, and
                // no deeper entry becomes a component.
                componentType = ComponentType.MixedConfiguration;
                counter = null;
                return true;
            }

            componentType = 0;
            counter = null;
            return false;
        }

        private static void RestructureTreeAsComponents(TreeNode<ValueDescriptorLegacyWrapper> fullTree,
            BoilerControllerType type)
        {
            // Validate before traversal so an unsupported type throws once here, and not from
            // inside the traversal callback.
            if (type != BoilerControllerType.Ltc3200 && type != BoilerControllerType.Sps4000) // explicit check for special case
            {
                throw new ArgumentException("Invalid boiler controller type used inside the legacy API!");
            }

            var remainingNodes = new List<TreeNode<ValueDescriptorLegacyWrapper>>();
            // Nodes are collected during traversal and moved only afterwards, because changing the
            // tree while traversing it would disturb the walk.
            fullTree.Traverse((node, level) =>
            {
                // Direct children of the root are already top level and stay where they are. Only
                // deeper component nodes are moved.
                if (node.Parent != fullTree && TryGetComponentType(node.Value.MenuEntry, type, out _, out _))
                {
                    remainingNodes.Add(node);
                }

                return true;
            });

            // remove and add to new root node
            foreach (var node in remainingNodes)
            {
                // The move keeps a node's whole subtree with it, so that subtree is no longer part
                // of its former parent component.
                node.Parent.RemoveChild(node);
                fullTree.AddChild(node);
            }
        }

        /// <summary>
        /// Recursively copies the descriptors into a plain tree. Obsolete nodes and nodes without a
        /// descriptor are cut out together with their subtrees.
        /// </summary>
        private static TreeNode<IValueDescriptor> Convert(IReadOnlyTreeNode<ValueDescriptorLegacyWrapper> tree)
        {
            var entry = tree.Value.MenuEntry;
            var valueDescriptor = tree.Value.ValueDescriptor;
            if (entry.DisplayType.IsObsolete())
            {
                return null;
            }
            
            // A missing descriptor is logged and the node is dropped, rather than failing the
            // whole component build.
            if (valueDescriptor == null)
            {
                Logger.Default().Error("Value descriptor was null while generating components.");
                return null;
            }

            var itreeNode = new TreeNode<IValueDescriptor>(valueDescriptor);
            foreach (var child in tree.Children)
            {
                if (child.Value.MenuEntry.DisplayType.IsObsolete())
                {
                    continue;
                }

                var itreeNodeChild = Convert(child);
                if (itreeNodeChild != null)
                {
                    itreeNode.AddChild(itreeNodeChild);
                }
            }

            return itreeNode;
        }

        /// <summary>
        /// Builds a GroupingEntry component that copies caption, info, permissions and configuration
        /// from the top-level descriptor.
        /// </summary>
        private static bool TryGetComponent(MenuListEntryReply menuEntry,
            TreeNode<IValueDescriptor> topLevelNode, BoilerControllerType type,
            IReadOnlyList<StringParameterTextsListEntryReply> stringParameterTexts, out Component component)
        {
            if (!TryGetComponentType(menuEntry, type,
                out ComponentType componentType, out int? counter))
            {
                component = null;
                return false;
            }

            var rootValueDescriptor = topLevelNode.Value;
            component = new Component(rootValueDescriptor.Id, componentType, topLevelNode, null,
                GetStatusValueDescriptorForComponent(componentType, counter, stringParameterTexts,
                    rootValueDescriptor.CaptionTextId), counter);
            IValueDescriptorWritable writableComponent = component;
            // Example names: "HeatingCircuit.3" when there is a counter, "SystemInfo" when there is
            // none.
            writableComponent.Name = counter != null ? $"{componentType}.{counter.Value}" : $"{componentType}";
            writableComponent.CaptionTextId = rootValueDescriptor.CaptionTextId;
            writableComponent.InfoTextId = rootValueDescriptor.InfoTextId;
            writableComponent.Unit = null;
            writableComponent.IsOverridable = false;
            writableComponent.ValueCategory = ValueCategory.GroupingEntry;
            writableComponent.ReadPermission = rootValueDescriptor.ReadPermission;
            writableComponent.WritePermission = rootValueDescriptor.WritePermission;
            writableComponent.ConfigurationInfo = rootValueDescriptor.ConfigurationInfo;
            return true;
        }

        private static IValueDescriptor GetStatusValueDescriptorForComponent(ComponentType type, int? typeCounter,
            IReadOnlyList<StringParameterTextsListEntryReply> stringParameterTexts, ITextId componentCaption)
        {
            // A status exists only for types that carry a counter, and only boilers and heating
            // circuits get one.
            if (type == ComponentType.Undefined || !typeCounter.HasValue)
            {
                return null;
            }

            IValueDescriptor valueDescriptor;
            // Convert.ToInt16 throws OverflowException if the counter is outside the short range.
            // The mapped counters stay small.
            var counterValue = System.Convert.ToInt16(typeCounter.Value);
            switch (type)
            {
                case ComponentType.HeatingCircuit:
                    {
                        int itemCounter = counterValue;
                        valueDescriptor =
                            ValueDescriptorUtil.CreateHeatingCircuitStatusValueDescriptor(in itemCounter, stringParameterTexts);
                        break;
                    }
                case ComponentType.Boiler:
                    {
                        int itemCounter = counterValue;
                        valueDescriptor =
                            ValueDescriptorUtil.CreateBoilerStatusValueDescriptor(in itemCounter, stringParameterTexts);
                        break;
                    }
                default:
                    valueDescriptor = null;
                    break;
            }

            if (valueDescriptor != null)
            {
                IValueDescriptorWritable writableStatusValueDescriptor = (IValueDescriptorWritable)valueDescriptor;
                // overwrite the caption with the generic component state caption
                writableStatusValueDescriptor.CaptionTextId =
                        new AppResourceTextId("TXT_LEGACY_COMPONENT_STATE_CAPTION");
                // The component caption is prefixed only when present, producing a caption of the
                // form component, then ":", then state.
                if (componentCaption != null)
                {
                    writableStatusValueDescriptor.FullQualifiedCaptionTextId = new CompositeTextId(new ITextId[]
                    {
                            componentCaption, new ConstantTextId(":", false, true),
                            writableStatusValueDescriptor.CaptionTextId
                    });
                }
            }

            return valueDescriptor;
        }


        /// <summary>
        /// Rebuilds the tree from the traversal's depth levels, with a stack of parents, keeping
        /// only visible nodes.
        /// </summary>
        public static TreeNode<IValueDescriptor> GetVisibleTree(
            IReadOnlyTreeNode<IValueDescriptor> subTree, VisibilityCheckParams generationParams)
        {
            var rootEntry = new TreeNode<IValueDescriptor>(subTree.Value);

            bool isFirst = true;

            int lastLevel = int.MinValue;

            var parentsStack = new Stack<TreeNode<IValueDescriptor>>();
            TreeNode<IValueDescriptor> tmpEntry = rootEntry;
            subTree.Traverse((nodeValue, levelInt) =>
            {
                // The first visited node is the subtree root, which is already copied as rootEntry
                // and is not checked for visibility.
                if (isFirst)
                {
                    isFirst = false;
                    return true;
                }

                // handle special case of width-first difference between 0 and 1 (also if we got multiple 0 entries in a row,
                // if we would not handle the depth-first case, the first 0 or 1 entry would have no parent associated.
                if (levelInt > lastLevel)
                {
                    // add to last parent entry
                    // ReSharper disable once PossibleNullReferenceException
                    if (tmpEntry != null)
                        parentsStack.Push(tmpEntry);
                    // Going one level deeper makes the last created node the parent. If that node
                    // was hidden, tmpEntry is null and the current parent stays.
                    lastLevel = levelInt;
                }
                else if (levelInt < lastLevel)
                {
                    // One pop for each level climbed, so Peek returns the parent that matches the
                    // current depth.
                    for (int i = 0; i < (lastLevel - levelInt); i++)
                    {
                        parentsStack.Pop();
                    }

                    // Cleared so a sibling is never pushed as a parent when the next node is
                    // deeper.
                    tmpEntry = null;
                    lastLevel = levelInt;
                }

                IValueDescriptor valueDescriptor = nodeValue;
                bool visible = ComponentVisibilityUtil.IsComponentValueVisible(valueDescriptor, generationParams);
                if (visible)
                {
                    tmpEntry = new TreeNode<IValueDescriptor>(nodeValue);
                    // add to last parent entry
                    parentsStack.Peek().AddChild(tmpEntry);
                }

                // Returning false presumably stops descent into a hidden node, so its children are
                // never visited or added.
                return visible;
            });

            // Pruning runs after the build, because a group is known to be empty only once all of
            // its children have been filtered.
            PruneGroupingEntryLeaves(rootEntry);

            return rootEntry;
        }

        /// <summary>
        /// Returns the prevalidated tree in a child tree structure of this node.
        /// </summary>
        /// <param name="subTree">The subtree to check, should be the root of unprocessed tree structure (e.g. with cached values).</param>
        /// <param name="generationParams">The <see cref="VisibilityCheckParams">parameters</see> defining on how to check visibility.</param>
        /// <returns>The resulting validated root node of the subtree on success, only the root node on failure. Will never return null.</returns>
        private static TreeNode<ValueDescriptorLegacyWrapper> GetVisibleTree(
            IReadOnlyTreeNode<ValueDescriptorLegacyWrapper> subTree, VisibilityCheckParams generationParams)
        {
            var rootEntry = new TreeNode<ValueDescriptorLegacyWrapper>(subTree.Value);

            bool isFirst = true;

            int lastLevel = int.MinValue;

            var parentsStack = new Stack<TreeNode<ValueDescriptorLegacyWrapper>>();
            TreeNode<ValueDescriptorLegacyWrapper> tmpEntry = rootEntry;
            subTree.Traverse((nodeValue, levelInt) =>
            {
                if (isFirst)
                {
                    isFirst = false;
                    return true;
                }

                // handle special case of width-first difference between 0 and 1 (also if we got multiple 0 entries in a row,
                // if we would not handle the depth-first case, the first 0 or 1 entry would have no parent associated.
                if (levelInt > lastLevel)
                {
                    // add to last parent entry
                    // ReSharper disable once PossibleNullReferenceException
                    if (tmpEntry != null)
                        parentsStack.Push(tmpEntry);
                    lastLevel = levelInt;
                }
                else if (levelInt < lastLevel)
                {
                    for (int i = 0; i < (lastLevel - levelInt); i++)
                    {
                        parentsStack.Pop();
                    }

                    tmpEntry = null;
                    lastLevel = levelInt;
                }

                IValueDescriptor valueDescriptor = nodeValue.ValueDescriptor;
                bool visible = ComponentVisibilityUtil.IsComponentValueVisible(valueDescriptor, generationParams);
                if (visible)
                {
                    tmpEntry = new TreeNode<ValueDescriptorLegacyWrapper>(nodeValue);
                    // add to last parent entry
                    parentsStack.Peek().AddChild(tmpEntry);
                }

                return visible;
            });

            PruneGroupingEntryLeaves(rootEntry);

            return rootEntry;
        }

        /// <summary>
        /// Children are processed bottom-up, so a group whose only children were empty groups is
        /// removed as well.
        /// </summary>
        private static void PruneGroupingEntryLeaves(TreeNode<IValueDescriptor> root)
        {
            // Iterating backwards keeps the remaining indices valid while children are removed.
            for (int i = root.Children.Count - 1; i >= 0; i--)
            {
                var child = root.Children[i];

                PruneGroupingEntryLeaves(child);

                if (child.Value.ValueCategory == ValueCategory.GroupingEntry && child.Children.Count == 0)
                {
                    root.RemoveChild(child);
                }
            }
        }

        private static void PruneGroupingEntryLeaves(TreeNode<ValueDescriptorLegacyWrapper> root)
        {
            for (int i = root.Children.Count - 1; i >= 0; i--)
            {
                var child = root.Children[i];

                PruneGroupingEntryLeaves(child);

                if (child.Value.ValueDescriptor.ValueCategory == ValueCategory.GroupingEntry && child.Children.Count == 0)
                {
                    root.RemoveChild(child);
                }
            }
        }

        #endregion Misc
    }
}
