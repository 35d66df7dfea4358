using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Communication.Connection;
using Communication.Common.Values;

namespace Visualization.App.ViewModel.Dialog.Parameter
{
    /// <summary>
    ///     The ViewModel implementation for a parameter edit dialog.
    /// </summary>
    /// <typeparam name="T">
    ///     A type that is equatable and comparable to itself.
    ///     When called in an application context T is of type <see cref="bool" /> or of type <see cref="string" />.
    /// </typeparam>
    internal abstract class AbstractSelectionParameterDialogViewModel<T> : AbstractParameterEditDialogViewModel,
        IAbstractSelectionParameterDialogViewModel
    {
        /// <summary>
        /// Backing field for SelectedOption; it stays null when no option key equals the value
        /// given to the constructor.
        /// </summary>
        private SelectionOption<T> _SelectedOption;

        /// <summary>
        ///     Initializes a new instance of the <see cref="AbstractSelectionParameterDialogViewModel{T}" /> class.
        /// </summary>
        /// <param name="connection">The boiler connection.</param>
        /// <param name="valueAndDescriptor">The value and descriptor.</param>
        /// <param name="doUseForcingRequest">
        ///     if set to <c>true</c> then the value is intended to be edited by a forcing request,
        ///     if set to <c>false</c> then the normal editing is used.
        /// </param>
        /// <param name="selectionOptions">The selection options.</param>
        /// <param name="selectedOption">The selected option.</param>
        /// <exception cref="ArgumentNullException"><paramref name="selectionOptions" /> is <see langword="null" />.</exception>
        protected AbstractSelectionParameterDialogViewModel(
            [NotNull] IBoilerConnection connection,
            ValueAndDescriptor valueAndDescriptor,
            bool doUseForcingRequest,
            [NotNull] IReadOnlyList<SelectionOption<T>> selectionOptions,
            T selectedOption)
            : base(connection, valueAndDescriptor, doUseForcingRequest)
        {
            // The options are stored first, because the lookups below read them and must fail
            // early on a null list.
            SelectionOptions = selectionOptions ?? throw new ArgumentNullException(nameof(selectionOptions));
            // Keys are matched with object.Equals, so a current value that matches no option
            // leaves SelectedOption null rather than throwing.
            SelectedOption = selectionOptions.FirstOrDefault(x => Equals(x.Key, selectedOption));
            // Only the first option flagged as default is used; if none is flagged, DefaultValue
            // is null.
            DefaultValue = selectionOptions.FirstOrDefault(x => x.IsDefaultValue);
            HasOptionsWithIcons = SelectionOptions.Any(x => x.HasIcon);
        }
        /// <summary>
        ///     Gets the selection options.
        /// </summary>
        /// <value>
        ///     The selection options.
        /// </value>
        public IReadOnlyList<SelectionOption<T>> SelectionOptions
        {
            get;
        }

        /// <summary>
        ///     Gets or sets the selected option.
        /// </summary>
        /// <value>
        ///     The selected option.
        /// </value>
        public SelectionOption<T> SelectedOption
        {
            get => _SelectedOption;
            set
            {
                // Reference comparison: setting the same option instance raises no
                // PropertyChanged, so bindings are not refreshed needlessly.
                if (_SelectedOption == value)
                {
                    return;
                }

                _SelectedOption = value;
                RaisePropertyChanged(nameof(SelectedOption));
            }
        }

        /// <summary>
        ///     Gets the default value for this parameter.
        /// </summary>
        /// <value>
        ///     The default value.
        /// </value>
        public SelectionOption<T> DefaultValue
        {
            get;
        }

        /// <summary>
        ///     Gets a value indicating whether this instance has options with icons.
        /// </summary>
        /// <value>
        ///     If <see langword="true" />, then this instance has icons, otherwise <see langword="false" />.
        /// </value>
        public bool HasOptionsWithIcons
        {
            get;
        }


        /// <inheritdoc />
        protected override void SetDefaultValue()
        {
            // HasDefaultValue comes from the base class, so DefaultValue may still be null here if
            // no option carries the default flag.
            if (!HasDefaultValue)
            {
                Logger.Warn($"Tried to set default value, although the value does not have a default value!");
                return;
            }

            SelectedOption = DefaultValue;
        }

        IReadOnlyList<ISelectionOption> IAbstractSelectionParameterDialogViewModel.SelectionOptions
        {
            // A new list is built on every read, so callers through the interface get a snapshot
            // and cannot change SelectionOptions.
            get { return SelectionOptions.Select(x => (ISelectionOption) x).ToList(); }
        }

        ISelectionOption IAbstractSelectionParameterDialogViewModel.SelectedOption
        {
            get => SelectedOption;
            // The cast throws InvalidCastException if the option passed in is not a
            // SelectionOption of the same T.
            set => SelectedOption = (SelectionOption<T>) value;
        }

        ISelectionOption IAbstractSelectionParameterDialogViewModel.DefaultValue => DefaultValue;
    }
}
