/*
 * Backs a dialog that edits one text parameter of a boiler connection as a string. The constructor
 * renders the current value to text and takes the length bounds from the string descriptor. For
 * text values it also renders a default text. WPF validation through IDataErrorInfo checks the
 * length and updates IsInputValid as it runs. GetNewValue then turns the edited string back into a
 * value whose type follows the original value's type, and falls back to a plain string value.
 */
using System;
using System.Globalization;
using Communication.Common.Values;
using Communication.Common.Values.Concrete;
using Communication.Common.Values.Descriptor;
using Communication.Connection;
using GalaSoft.MvvmLight;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Utils;

namespace Visualization.App.ViewModel.Dialog.Parameter
{
    internal class TextParameterEditDialogViewModel : AbstractParameterEditDialogViewModel, System.ComponentModel.IDataErrorInfo
    {
        /// <summary>
        /// Starts empty and never becomes null, because the Value setter maps null to an empty
        /// string.
        /// </summary>
        private string _BackingFieldValue = string.Empty;
        
        #region Constructor

        public TextParameterEditDialogViewModel(
            IBoilerConnection connection, 
            ValueAndDescriptor valueAndDescriptor,
            bool doUseForcingRequest) : base(connection, valueAndDescriptor, doUseForcingRequest)
        {
            // Any descriptor that is not a string descriptor is rejected before a property is set,
            // so MinTextLength and MaxTextLength always come from a string descriptor.
            if (!(valueAndDescriptor.ValueDescriptor is StringValueDescriptor stringDescriptor))
            {
                throw new InvalidOperationException("The text parameter dialog can only be used for string values.");
            }

            if (valueAndDescriptor.ValueDescriptor is TextValueDescriptor textDescriptor
                && valueAndDescriptor.Value is TextValue textValue)
            {
                // A copy of the current value, with its text emptied but DefaultTextId kept, is
                // rendered in the UI culture to form DefaultValue. For any other descriptor
                // DefaultValue stays null.
                var defaultValue = new ValueAndDescriptor(
                    textDescriptor,
                    valueAndDescriptor.ConnectionCacheKey,
                    new TextValue(
                        textValue.Id, 
                        textValue.Timestamp, 
                        string.Empty, 
                        textValue.IsEditable,
                        textValue.MinLength, 
                        textValue.MaxLength, 
                        textValue.DefaultTextId));
                DefaultValue = ValueConversionUtil.ToString(defaultValue, ViewLocalizationManager.Instance.UiCulture);
            }
            
            // The current value is rendered with ConverterCulture, the same culture GetNewValue
            // uses to parse integers and floats back.
            Value = ValueConversionUtil.ToString(valueAndDescriptor, ConverterCulture);
            MinTextLength = stringDescriptor.MinLength;
            MaxTextLength = stringDescriptor.MaxLength;
        }

        #endregion Constructor

        #region Public Properties
        
        public int MinTextLength { get; }
        
        public int MaxTextLength { get; }
        
        public string DefaultValue { get; }
        
        public string Value
        {
            get => _BackingFieldValue;
            set
            {
                // Equal strings return early, so no change notification is raised. A null input is
                // stored as an empty string.
                if (_BackingFieldValue == value)
                {
                    return;
                }
                
                _BackingFieldValue = value ?? string.Empty;
                RaisePropertyChanged("Value");
            }
        }
        
        #endregion Public Properties
        
        #region Other Public Methods
        
        protected override void SetDefaultValue()
        {
            if (!HasDefaultValue)
            {
                Logger.Warn("Tried to set default value, although the value does not have a default value!");
                return;
            }

            // Going through the Value setter raises the change notification, so the bound text box
            // shows the default text.
            Value = DefaultValue;
        }

        #endregion Other Public Methods

        #region Protected Methods

        protected override IValue GetNewValue(Type originalValueType, string valueId)
        {
            if (originalValueType == typeof(TextValue)
                && ValueAndDescriptor.Value is TextValue textValue)
            {
                // When the edited text equals the rendered default text, an empty string is stored
                // instead, which matches how DefaultValue itself was built from an empty text.
                string storeValue = string.Empty;
                if (Value != DefaultValue)
                {
                    storeValue = Value;
                }

                return new TextValue(
                    valueId,
                    textValue.Timestamp,
                    storeValue,
                    textValue.IsEditable,
                    textValue.MinLength,
                    textValue.MaxLength,
                    textValue.DefaultTextId);
            }
            
            if (originalValueType == typeof(StringValue))
            {
                // StringValue originals return here, so the warning further down is logged only
                // for types not handled above.
                return new StringValue(valueId, DateTime.Now, Value, true);
            }

            if (originalValueType == typeof(IntValue))
            {
                Logger.Warn("Text parameter dialog with an integer value. Trying to convert value to integer again");
                
                // If parsing fails, no branch returns and the text is sent as a StringValue at the
                // end. For example, "12" yields IntValue 12, while "12a" yields StringValue "12a".
                if (int.TryParse(Value, NumberStyles.Integer, ConverterCulture, out var intValue))
                {
                    return new IntValue(valueId, DateTime.Now, intValue, true, IntValue.IntType.Int32T);                    
                }
            }
            else if (originalValueType == typeof(FloatValue))
            {
                Logger.Warn("Text parameter dialog with a float value. Trying to convert value to float again");
                
                if (float.TryParse(Value, NumberStyles.Float, ConverterCulture, out float floatValue))
                {
                    return new FloatValue(valueId, DateTime.Now, floatValue, true);                    
                }
            }
            else if (originalValueType != typeof(StringValue))
            {
               Logger.Warn(
                   "Text parameter dialog with an original value of type " 
                   + originalValueType.Name 
                   + ". Sending the value as string.");
            }
            
            return new StringValue(valueId, DateTime.Now, Value, true);
        }

        /// <summary>
        /// Validate also updates IsInputValid as a side effect. An empty message means the length
        /// is in range.
        /// </summary>
        protected override bool VerifyIsInputValid()
        {
            return string.IsNullOrEmpty(Validate("Value"));
        }

        #endregion Protected Methods

        #region Private Methods

        /// <summary>
        /// Validates the value of the text box by checking that its length lies
        /// within the minimum and maximum length defined in the descriptor.
        /// </summary>
        /// <param name="propertyName">The name of the changed property</param>
        private string Validate(string propertyName)
        {
            string result = string.Empty;
            bool isValid = true;

            // Any other property name passes unchecked and resets IsInputValid to true.
            if (propertyName == "Value")
            {
                // Both bounds are inclusive. With bounds 1 and 8, "" (length 0) and a 9-character
                // text fail, while "abc" (length 3) passes.
                var stringLength = (Value ?? string.Empty).Length;

                if (stringLength < MinTextLength || stringLength > MaxTextLength)
                {
                    isValid = false;
                    result = ViewLocalizationManager.Instance.VALIDATION_TEXT_BOUNDARY_ERROR;
                    // MinTextLength and MaxTextLength fill the first and second placeholders of
                    // the localized message.
                    result = string.Format(CultureInfo.InvariantCulture, result, MinTextLength, MaxTextLength);
                }
            }

            IsInputValid = isValid;
            return result;
        }

        #endregion Private Methods

        #region IDataErrorInfo Members

        /// <summary>
        /// A null Error means there is no object-level error. All validation runs per property
        /// through the indexer below.
        /// </summary>
        public string Error => null;

        /// <summary>
        /// The binding engine queries this indexer with the bound property name, so each check also
        /// refreshes IsInputValid.
        /// </summary>
        public string this[string columnName] => Validate(columnName);
        #endregion IDataErrorInfo Members
    }
}
