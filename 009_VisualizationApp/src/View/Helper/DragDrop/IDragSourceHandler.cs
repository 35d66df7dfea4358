/*
 * Set on a drag source ItemsControl through DragDropHelper.DragSourceHandler; when the drop target
 * has an IDropTargetHandler too, the move is left to the two handlers instead of the bound lists.
 */
using System.Threading.Tasks;

namespace Visualization.App.View.Helper.DragDrop
{
    internal interface IDragSourceHandler
    {
        /// <summary>
        /// Whether the item may be dragged out of this source.
        /// </summary>
        bool CanDrag(object draggedItem);

        /// <summary>
        /// Called before an item leaves this source for another target.
        /// </summary>
        void DragEnter();

        /// <summary>
        /// Called after a move to another target, whether it succeeded or not.
        /// </summary>
        void DragExit();

        /// <summary>
        /// Removes the dropped item from this source; false when it could not be removed.
        /// </summary>
        Task<bool> OnDropRemoveAsync(object draggedItem);
    }
}
