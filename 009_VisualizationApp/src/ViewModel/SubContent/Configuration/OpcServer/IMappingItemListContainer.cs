using System.Collections.Generic;

namespace Visualization.App.ViewModel.SubContent.Configuration.OpcServer
{
    /// <summary>
    /// The list that holds the OPC mapping items, as seen from one item.
    /// </summary>
    internal interface IMappingItemListContainer
    {
        void MoveValueMapping(int fromPosition, int toPosition);

        void NotifyIsDirty();

        void NotifyAssignedValuesChanged();

        IList<int> GetAvailablePositions();
    }
}
