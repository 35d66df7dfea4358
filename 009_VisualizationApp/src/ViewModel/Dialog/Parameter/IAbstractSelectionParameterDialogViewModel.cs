using System.Collections.Generic;

namespace Visualization.App.ViewModel.Dialog.Parameter
{
    /// <summary>
    /// A parameter dialog that offers a choice of options, independent of the option value type.
    /// </summary>
    internal interface IAbstractSelectionParameterDialogViewModel
    {
        IReadOnlyList<ISelectionOption> SelectionOptions { get; }

        ISelectionOption SelectedOption { get; set; }

        ISelectionOption DefaultValue { get; }
    }
}
