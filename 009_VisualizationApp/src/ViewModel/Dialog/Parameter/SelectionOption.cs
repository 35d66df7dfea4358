/*
 * A selection option pairs a typed key, which is the value sent to the controller, with its
 * display text, a default-value flag, a selectable flag and an optional icon id. ISelectionOption
 * exposes every member except the key, so views can bind to options of any key type.
 * SelectionOption is an immutable readonly struct with value equality.
 */
using System;
using System.Collections.Generic;

namespace Visualization.App.ViewModel.Dialog.Parameter
{
    /// <summary>
    /// Common interface for all <see cref="SelectionOption{T}"/> instances.
    /// </summary>
    internal interface ISelectionOption
    {
        /// <summary>
        /// Determines if this option describes default value currently saved on the boiler controller for the selected parameter.
        /// </summary>
        bool IsDefaultValue { get; }

        /// <summary>
        /// Human readable text that describes this option.
        /// </summary>
        string LocalizedText { get; }

        /// <summary>
        /// If <see langword="true"/> <see cref="IconId"/> contains valid identifier describing icon
        /// that should be displayed next to <see cref="LocalizedText"/>; otherwise no icon is available.
        /// </summary>
        bool HasIcon { get; }

        /// <summary>
        /// Identifier for icon UI resource that should be displayed next to <see cref="LocalizedText"/>
        /// if <see cref="HasIcon"/> is <see langword="true"/>; otherwise this property is either <see langword="null"/>
        /// or empty string.
        /// </summary>
        string IconId { get; }

        /// <summary>
        /// If <see langword="true"/> this option may be selected by a user; otherwise it is just displayed and the
        /// selected option does not need to be this option.
        /// </summary>
        bool IsSelectable { get; }
    }

    /// <summary>
    /// Represents a selectable value that can be presented to a user and chosen.
    /// </summary>
    /// <typeparam name="T">Type of the primitive value that is represented by this option.</typeparam>
    internal readonly struct SelectionOption<T> : ISelectionOption, IEquatable<SelectionOption<T>>
    {
        /// <summary>
        /// Options are selectable by default. A null or whitespace iconId means HasIcon is false.
        /// </summary>
        public SelectionOption(T key, string localizedText, bool isDefaultValue = false, bool isSelectable = true, string iconId = null)
        {
            Key = key;
            LocalizedText = localizedText;
            IsDefaultValue = isDefaultValue;
            IsSelectable = isSelectable;
            IconId = iconId;
        }


        #region Properties + Initialization

        /// <summary>
        /// Value that is represented by this option and should be sent to boiler regulator.
        /// </summary>
        public T Key { get; }

        /// <inheritdoc />
        public bool IsDefaultValue { get; }

        /// <inheritdoc />
        public string LocalizedText { get; }

        /// <inheritdoc />
        public bool HasIcon => !string.IsNullOrWhiteSpace(IconId);

        /// <inheritdoc />
        public string IconId { get; }

        /// <inheritdoc />
        public bool IsSelectable { get; }

        #endregion // Properties + Initialization

        #region IEquatable + Equatable Helpers

        /// <inheritdoc />
        public bool Equals(SelectionOption<T> other)
        {
            // IsDefaultValue is not compared, so options that differ only in that flag are equal
            // and hash alike. Icon ids null and empty both give HasIcon false, but they are still
            // unequal because IconId itself is compared.
            return EqualityComparer<T>.Default.Equals(Key, other.Key)
                && LocalizedText == other.LocalizedText
                && HasIcon == other.HasIcon
                && IconId == other.IconId
                && IsSelectable == other.IsSelectable;
        }

        /// <inheritdoc />
        public override bool Equals(object obj) => obj is SelectionOption<T> o && Equals(o);

        /// <inheritdoc />
        public override int GetHashCode() => HashCode.Combine(Key, LocalizedText, HasIcon, IconId, IsSelectable);

        /// <inheritdoc />
        public static bool operator ==(SelectionOption<T> left, SelectionOption<T> right) => left.Equals(right);

        /// <inheritdoc />
        public static bool operator !=(SelectionOption<T> left, SelectionOption<T> right) => !left.Equals(right);

        #endregion // IEquatable + Equatable Helpers
    }
}
