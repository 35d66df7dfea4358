/*
 * Represents one value that can be picked for a schema page. It is built from a connection cache
 * key and a value descriptor, and it resolves a localized caption once when constructed. It
 * exposes a search-match flag and an added-to-page flag, each raising change notifications only
 * when its value really changes. CreateSchemaValueItem turns the entry into a new schema value
 * item whose format settings depend on the descriptor type. EqualsItem identifies the entry by a
 * key made from the cache key and the descriptor id.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Communication.Common.Caching;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.SystemSchema;
using Visualization.App.Model.SystemSchema.PageData;
using ValueType = Visualization.App.Model.SystemSchema.PageData.ValueType;

namespace Visualization.App.ViewModel.SubContent.Home.Schema
{
    internal class SchemaSelectionItemViewModel : BaseViewModel
    {
        private readonly ConnectionCacheKey _CacheKey;
        private readonly IValueDescriptor _ValueDescriptor;
        /// <summary>
        /// Built once in the constructor from the cache key and the descriptor id, with a null id
        /// replaced by an empty string. EqualsItem compares callers' keys against it.
        /// </summary>
        private readonly ConnectionAndValueKey _CompareKey;

        private bool _BackingFieldIsAddedToPage = false;
        /// <summary>
        /// Starts true, so an entry counts as matching before any search term has been applied.
        /// </summary>
        private bool _DoesMatchSearchTerm = true;

        public SchemaSelectionItemViewModel(ConnectionCacheKey cacheKey, IValueDescriptor valueDescriptor)
        {
            _CacheKey = cacheKey;
            // A null descriptor throws ArgumentNullException, but the cache key is stored
            // unchecked.
            _ValueDescriptor = valueDescriptor ?? throw new ArgumentNullException(nameof(valueDescriptor));
            _CompareKey = new ConnectionAndValueKey(_CacheKey, _ValueDescriptor.Id ?? String.Empty);

            // The language manager is cast explicitly to ILanguageFileResolver, so a registered
            // manager that lacks that interface makes the cast throw InvalidCastException. The
            // CS0618 obsolete warning is suppressed only around this call. ValueCaption is
            // get-only, so it keeps the text resolved here for the life of the entry.
            var langManager = SimpleIoc.Default.GetInstance<ILanguageManager>();
#pragma warning disable CS0618
            ValueCaption = ((Communication.Plugin.ILanguageFileResolver) langManager).GetString(_ValueDescriptor.FullQualifiedCaptionTextId, _CacheKey);
#pragma warning restore CS0618
        }

        public bool DoesMatchSearchTerm
        {
            get => _DoesMatchSearchTerm;
            set
            {
                // Repeated assignments of the same value return early, so bindings are notified
                // only on a real change.
                if (_DoesMatchSearchTerm == value)
                {
                    return;
                }

                _DoesMatchSearchTerm = value;
                RaisePropertyChanged();
            }
        }

        public string ValueCaption { get;  }
        public bool IsAddedToPage
        {
            get => _BackingFieldIsAddedToPage;
            // Only code in the same assembly can change this flag; bindings can read it.
            internal set
            {
                if (_BackingFieldIsAddedToPage == value)
                {
                    return;
                }

                _BackingFieldIsAddedToPage = value;
                RaisePropertyChanged();
            }
        }

        public ValueCategory ValueCategory
        {
            get => _ValueDescriptor.ValueCategory;
        }

        /// <summary>
        /// Recomputed on every read. It falls back to ValueCaption when the info text id is empty,
        /// as reported by the IsNullOrEmpty extension, or when the resolved text is null, empty or
        /// whitespace.
        /// </summary>
        public string InfoText
        {
            get
            {
                var infoTextId = _ValueDescriptor.InfoTextId;

                if (infoTextId.IsNullOrEmpty())
                {
                    return ValueCaption;
                }

                var langManager = SimpleIoc.Default.GetInstance<ILanguageManager>();
#pragma warning disable CS0618
                var infoText = ((Communication.Plugin.ILanguageFileResolver) langManager).GetString(infoTextId, _CacheKey);
#pragma warning restore CS0618

                if (String.IsNullOrWhiteSpace(infoText))
                {
                    return ValueCaption;
                }

                return infoText;
            }
        }

        public override Task OnResumeAsync()
        {
            return Task.CompletedTask;
        }

        public override Task OnSuspendAsync()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// The Default setting is always first. AnalogOutput, FloatValue and IntValue add
        /// AboveThreshold and then BelowThreshold. Boolean and Digital add Equals. Any other
        /// descriptor type keeps only Default and the ValueType Unknown.
        /// </summary>
        public ISchemaValueItem CreateSchemaValueItem()
        {
            List<SchemaItemFormatSettings> formatSettings = new List<SchemaItemFormatSettings>(3)
                {
                    new SchemaItemFormatSettings(FormatSettingsKind.Default)
                };

            var valueType = ValueType.Unknown;
            switch (_ValueDescriptor.DescriptorType)
            {
                // An analog output holds a whole percentage, so it is an Integer item.
                case DescriptorType.AnalogOutput:
                    formatSettings.Add(new SchemaItemFormatSettings(FormatSettingsKind.AboveThreshold));
                    formatSettings.Add(new SchemaItemFormatSettings(FormatSettingsKind.BelowThreshold));
                    valueType = ValueType.Integer;
                    break;

                case DescriptorType.FloatValue:
                    formatSettings.Add(new SchemaItemFormatSettings(FormatSettingsKind.AboveThreshold));
                    formatSettings.Add(new SchemaItemFormatSettings(FormatSettingsKind.BelowThreshold));
                    valueType = ValueType.Float;
                    break;

                case DescriptorType.IntValue:
                    formatSettings.Add(new SchemaItemFormatSettings(FormatSettingsKind.AboveThreshold));
                    formatSettings.Add(new SchemaItemFormatSettings(FormatSettingsKind.BelowThreshold));
                    valueType = ValueType.Integer;
                    break;

                case DescriptorType.Boolean:
                    formatSettings.Add(new SchemaItemFormatSettings(FormatSettingsKind.Equals));
                    valueType = ValueType.Boolean;
                    break;

                case DescriptorType.Digital:
                    formatSettings.Add(new SchemaItemFormatSettings(FormatSettingsKind.Equals));
                    valueType = ValueType.Digital;
                    break;
            }

            // The capacity of 3 is the most entries any case adds. Trimming shrinks it, for
            // example to 2 for Boolean, or to 1 when no case matched.
            formatSettings.TrimExcess();

            var langManager = SimpleIoc.Default.GetInstance<ILanguageManager>();
#pragma warning disable CS0618
            // Both texts are resolved again here and passed to the new item as its original
            // captions.
            var caption = ((Communication.Plugin.ILanguageFileResolver) langManager).GetString(_ValueDescriptor.CaptionTextId, _CacheKey);
#pragma warning restore CS0618
#pragma warning disable CS0618
            var fullQualifiedCaption = ((Communication.Plugin.ILanguageFileResolver) langManager).GetString(_ValueDescriptor.FullQualifiedCaptionTextId, _CacheKey);
#pragma warning restore CS0618

            var result = new SchemaValueItem(_ValueDescriptor.Id, _CacheKey, caption, fullQualifiedCaption, formatSettings, valueType);
            // The item's caption is then set to ValueCaption, which is the fully qualified text
            // resolved in the constructor, or to an empty string if that text was null.
            result.UpdateCaption(ValueCaption ?? String.Empty);

            return result;
        }

        public bool EqualsItem(ConnectionAndValueKey key)
        {
            return key.Equals(_CompareKey);
        }
    }
}
