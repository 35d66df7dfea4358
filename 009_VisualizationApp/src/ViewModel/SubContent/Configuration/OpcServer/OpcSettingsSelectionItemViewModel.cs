using System;
using System.Threading.Tasks;
using Communication.Common.Caching;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.Localization;

namespace Visualization.App.ViewModel.SubContent.Configuration.OpcServer
{
    /// <summary>
    /// This class represents the entries of the left configuration list view. These are supposed to be freely combinable with the items in <see cref="OpcSettingsMappingItemViewModel"/>
    /// </summary>
    internal class OpcSettingsSelectionItemViewModel : BaseViewModel
    {
        #region Local types

        /// <summary>
        /// The payload carried from the selection list to a mapping slot. SourceIdentifier lets a
        /// slot refuse values from another source.
        /// </summary>
        internal readonly struct DragDropData
        {
            public string SourceIdentifier { get; }

            public IValueDescriptor ValueDescriptor { get; }

            public ConnectionCacheKey ConnectionCacheKey { get; }

            public DragDropData(string sourceIdentifier, IValueDescriptor valueDescriptor, ConnectionCacheKey cacheKey)
            {
                // Source and descriptor are required; CanDrop compares the source, and Drop reads
                // the descriptor without a null check.
                SourceIdentifier = sourceIdentifier ?? throw new ArgumentNullException(nameof(sourceIdentifier));
                ValueDescriptor = valueDescriptor ?? throw new ArgumentNullException(nameof(valueDescriptor));
                ConnectionCacheKey = cacheKey;
            }
        }

        #endregion

        private readonly string _SourceId;
        private readonly ConnectionCacheKey _CacheKey;
        private readonly IValueDescriptor _ValueDescriptor;

        /// <summary>
        /// Set from outside to show whether this value is already placed in a slot.
        /// </summary>
        private bool _BackingFieldIsAddedToMapping;
        /// <summary>
        /// Starts true so every item is visible before any search is applied.
        /// </summary>
        private bool _DoesMatchSearchTerm = true;

        /// <summary>
        /// Gets or sets whether this item matches the current search terms (and should be displayed)
        /// </summary>
        public bool DoesMatchSearchTerm
        {
            get => _DoesMatchSearchTerm;
            set
            {
                if (_DoesMatchSearchTerm == value) return;
                
                _DoesMatchSearchTerm = value;

                RaisePropertyChanged(nameof(DoesMatchSearchTerm));
            }
        }

        /// <summary>
        /// Gets the ID of the value descriptor represented by this VM
        /// </summary>
        public string ValueId => _ValueDescriptor.Id;

        /// <summary>
        /// Gets the caption of the represented value descriptor
        /// </summary>
        public string ValueCaption { get; }

        /// <summary>
        /// Gets or sets whether the item is currently mapped
        /// </summary>
        public bool IsAddedToMapping
        {
            get => _BackingFieldIsAddedToMapping;
            set
            {
                if (_BackingFieldIsAddedToMapping == value) return;

                _BackingFieldIsAddedToMapping = value;

                RaisePropertyChanged(nameof(IsAddedToMapping));
            }
        }

        /// <summary>
        /// Gets the represented value descriptors value category
        /// </summary>
        public ValueCategory ValueCategory => _ValueDescriptor.ValueCategory;

        /// <summary>
        /// Gets the info text for the represented value descriptor
        /// </summary>
        public string InfoText
        {
            get
            {
                var infoTextId = _ValueDescriptor.InfoTextId;
                // If there is no info text ID, or its localized text is blank, the caption is
                // shown instead.
                if (infoTextId.IsNullOrEmpty())
                {
                    return ValueCaption;
                }

                var languageManager = SimpleIoc.Default.GetInstance<ILanguageManager>();
                var infoText = languageManager.GetString(infoTextId, _CacheKey);
                return string.IsNullOrWhiteSpace(infoText) ? ValueCaption : infoText;
            }
        }

        public OpcSettingsSelectionItemViewModel(ConnectionCacheKey cacheKey, IValueDescriptor valueDescriptor, string sourceId)
        {
            _CacheKey = cacheKey;
            _ValueDescriptor = valueDescriptor ?? throw new ArgumentNullException(nameof(valueDescriptor));
            _SourceId = sourceId ?? throw new ArgumentNullException(nameof(sourceId));

            var languageManager = SimpleIoc.Default.GetInstance<ILanguageManager>();

            // Localized once when the item is built, so a language change later does not update
            // this caption.
            ValueCaption = languageManager.GetString(_ValueDescriptor.FullQualifiedCaptionTextId, _CacheKey);
        }

        /// <summary>
        /// Creates the drag drop data for this VM
        /// </summary>
        /// <returns></returns>
        public DragDropData CreateDragDropData()
        {
            // Captures source, descriptor and cache key so the target slot can build its
            // configuration without looking at this item.
            return new DragDropData(_SourceId, _ValueDescriptor, _CacheKey);
        }

        public override Task OnResumeAsync()
        {
            // NOP
            return Task.CompletedTask;
        }

        public override Task OnSuspendAsync()
        {
            // NOP
            return Task.CompletedTask;
        }


    }
}
