/*
 * Tests TreeNode<string>: building with AddChild and AddChildren, flattening parents before
 * children in insertion order, pruning with RemoveIf, and ShallowCopy.
 */
using System.Linq;
using Communication.Common.Data.Collections;
using Xunit;

namespace Visualization.Tests.CommunicationCommon
{
    public class TreeNodeTests
    {
        [Fact]
        public void BuildsFlattensAndPrunesTheComponentTree()
        {
            var root = new TreeNode<string>("root");
            var boiler = root.AddChild("boiler");
            boiler.AddChildren("pump", "x-fan");
            var hidden = root.AddChild("x-module");
            hidden.AddChild("sensor");

            Assert.Same(root, boiler.Parent);
            Assert.Equal(new[] { "root", "boiler", "pump", "x-fan", "x-module", "sensor" }, root.Flatten());

            // A removed node counts with its whole subtree.
            Assert.Equal(3, root.RemoveIf(v => v.StartsWith("x-")));
            // Three nodes go: x-fan, plus x-module together with sensor. That leaves root, boiler
            // and pump.
            Assert.Equal(new[] { "root", "boiler", "pump" }, root.Flatten());

            // The copy has new child nodes whose Parent points into the copy, yet it flattens to
            // the same values.
            var copy = root.ShallowCopy();
            Assert.NotSame(root.Children[0], copy.Children[0]);
            Assert.Equal(root.Flatten(), copy.Flatten());
            Assert.Same(copy, copy.Children[0].Parent);
        }
    }
}
