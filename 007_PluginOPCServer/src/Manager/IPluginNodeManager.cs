using System.Collections.Generic;
using Opc.UaFx;
using Plugin.OPC.Server.Nodes;

namespace Plugin.OPC.Server.Manager;

/// <summary>
/// Represents a Plc OPC node manager.
/// </summary>
internal interface IPluginNodeManager
{
    /// <summary>
    /// Gets the root folder node to extend.
    /// </summary>
    /// <returns>
    /// The root folder node to extend.
    /// </returns>
    OpcFolderNode GetRootNode();

    /// <summary>
    /// Adds a connection node.
    /// </summary>
    /// <param name="connectionNode">
    /// The connection node to register.
    /// </param>
    void AddConnectionNode(OpcConnectionNode connectionNode);

    /// <summary>
    /// Removes a connection node.
    /// </summary>
    /// <param name="connectionNode">
    /// The connection node to remove.
    /// </param>
    void RemoveConnectionNode(OpcConnectionNode connectionNode);

    /// <summary>
    /// Removes an OPC node registered directly with the underlying OPC server.
    /// </summary>
    /// <param name="node">
    /// The node to remove.
    /// </param>
    void RemoveOpcNode(IOpcNode node);

    /// <summary>
    /// Gets all currently registered connection nodes.
    /// </summary>
    /// <returns>
    /// A collection of registered connection nodes.
    /// </returns>
    IEnumerable<OpcConnectionNode> GetConnectionNodes();
}
