using Common.Util;

using Opc.UaFx;
using Opc.UaFx.Server;

using Plugin.OPC.Server.Nodes;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Plugin.OPC.Server.Manager
{
    /// <summary>
    /// Adapter class for <see cref="OpcNodeManager"/> using low-level OPC UA API, realized by OPC Foundation.
    /// </summary>
    internal class NodeManager : OpcNodeManager, IPluginNodeManager
    {
        private readonly OpcFolderNode _RootNode;

        /// <summary>
        /// The namespace URI uses the root name in lower case, while the root folder keeps its
        /// original case.
        /// </summary>
        public NodeManager(string rootName) : base($"http://nodes.example/{rootName.ToLower()}")
        {
            _RootNode = new OpcFolderNode(DefaultNamespace.GetName(rootName));
        }

        public OpcFolderNode GetRootNode()
        {
            return _RootNode;
        }

        /// <summary>
        /// Adds a nodemanger connection node recursively to the <see cref="OpcNodeManager"/>.
        /// </summary>
        /// <param name="connectionNode"><see cref="OpcConnectionNode"/> to add</param>
        public void AddConnectionNode(OpcConnectionNode? connectionNode)
        {
            if (connectionNode == null)
            {
                return;
            }

            AddNode(connectionNode);
            // Changes are applied from the root node down so that clients see the added subtree.
            _RootNode.ApplyChanges(SystemContext, true);
        }

        /// <summary>
        /// Removes this nodemanger connection node from the <see cref="OpcNodeManager"/>.
        /// </summary>
        /// <param name="connectionNode"><see cref="OpcConnectionNode"/> to remove</param>
        public void RemoveConnectionNode(OpcConnectionNode? connectionNode)
        {
            if (connectionNode == null)
            {
                return;
            }

            // Children are deleted first so the connection's whole subtree leaves the address
            // space, not only its top node.
            connectionNode.DeleteChildrenNodes();

            RemoveNode(connectionNode);
            _RootNode.ApplyChanges(SystemContext, true);
        }

        /// <summary>
        /// Deletes this <see cref="IOpcNode"/> from <see cref="OpcNodeManager"/>.
        /// </summary>
        /// <param name="node">Node to remove</param>
        public void RemoveOpcNode(IOpcNode? node)
        {
            if (node == null)
            {
                return;
            }

            // Unlike the connection methods, this does not call ApplyChanges on the root node.
            RemoveNode(SystemContext, node);
        }

        public IEnumerable<OpcConnectionNode> GetConnectionNodes()
        {
            // Only top-level nodes that are connection nodes are returned.
            return Nodes.Select(x => x as OpcConnectionNode).SkipNull();
        }

        protected override IEnumerable<IOpcNode> CreateNodes(OpcNodeReferenceCollection references)
        {
            // Add custom types
            foreach (IOpcNode dataTypeNode in OpcNodeFactory.GetCustomDataTypeNodes())
            {
                yield return dataTypeNode;
            }

            // Add node manager's root node
            references.Add(_RootNode, OpcObjectTypes.ObjectsFolder);
            yield return _RootNode;
        }

        /// <summary>
        /// Determines if <see cref="IOpcNodeInfo"/> can be accessed.
        /// </summary>
        /// <param name="context">Opc UA context</param>
        /// <param name="viewId">Node view identifier</param>
        /// <param name="node">Node</param>
        /// <returns>True if node can be accessed, otherwise false</returns>
        /// <remarks>Nodes tagged with an <see cref="OpcNodeMetaInfo"/> are accessible depending on their visibility, all other nodes use the default behaviour.</remarks>
        protected override bool IsNodeAccessible(OpcContext context, OpcNodeId viewId, IOpcNodeInfo node)
        {
            // A node's own visibility flag overrides the default access check; untagged nodes keep
            // the base behaviour.
            if (node is IOpcNode opcNode &&
                opcNode.Tag is OpcNodeMetaInfo opcNodeMetaInfo)
            {
                return opcNodeMetaInfo.IsVisible;
            }

            return base.IsNodeAccessible(context, viewId, node);
        }
    }
}
