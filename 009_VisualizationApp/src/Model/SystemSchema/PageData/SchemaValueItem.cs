/*
 * Holds one schema value entry: a fixed identity (value ID, connection key, a per-instance Guid,
 * original captions, value type) and editable display state (caption, position, font size, icon,
 * page link, format settings). Each Update method, and LinkPage, writes only when the new value
 * differs and then raises OnItemPropertyChanged, or OnPositionChanged for position, so listeners
 * see real changes only. Format settings are the only state guarded by a lock. Clone copies an
 * item into a new one, while Apply copies another item's display state into this one through the
 * Update methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Communication.Common.Caching;
using Logging;
using Visualization.App.Model.SystemSchema.Events;

namespace Visualization.App.Model.SystemSchema.PageData
{
    internal class SchemaValueItem : ISchemaValueItem, ICloneable
    {
        public event EventHandler<PositionChangedEventArgs> OnPositionChanged;
        public event EventHandler<SchemaItemPropertyChangedEventArgs> OnItemPropertyChanged;

        /// <summary>
        /// Both coordinates must stay within this distance for UpdatePosition to treat a call as no
        /// change.
        /// </summary>
        private const Double POSITION_COMPARISION_TOLERANCE = 0.0001;

        public String ValueId { get; }
        public ConnectionCacheKey ConnectionIdentifier { get; }
        public Guid Guid { get; }
        public FontSize FontSize { get; private set; }
        public Boolean DoRenderValueOnly { get; private set; }
        public String Caption { get; private set; }
        public String OriginalCaption { get; }
        public String OriginalFullQualifiedCaption { get; }
        public Double PositionX { get; private set; }
        public Double PositionY { get; private set; }
        public String IconResource { get; private set; }
        public String PageLinkIdentifier { get; private set; }
        
        private IReadOnlyList<SchemaItemFormatSettings> _FormatSettings;
        private readonly Object _FormatSettingsLock = new Object();

        public IReadOnlyList<SchemaItemFormatSettings> FormatSettings
        {
            get
            {
                lock (_FormatSettingsLock)
                {
                    return _FormatSettings;
                }
            }
        }

        public ValueType ValueType { get; }

        /// <summary>
        /// Every instance gets a fresh Guid, so two items built from the same arguments are still
        /// distinct. Caption, position, font size, icon and page link keep their defaults until an
        /// Update call sets them. The format settings list is stored as passed, without cloning.
        /// </summary>
        public SchemaValueItem(String valueId,
            ConnectionCacheKey connectionIdentifier,
            String originalCaption,
            String originalFullQualifiedCaption,
            IReadOnlyList<SchemaItemFormatSettings> formatSettings,
            ValueType type)
        {
            if (String.IsNullOrWhiteSpace(valueId))
            {
                throw new ArgumentException("A valid value ID needs to be specified!", nameof(valueId));
            }
            
            if (connectionIdentifier == default(ConnectionCacheKey))
            {
                throw new ArgumentException("A valid connection identifier needs to be specified!", nameof(connectionIdentifier));
            }

            Guid = Guid.NewGuid();
            ValueId = valueId;
            ConnectionIdentifier = connectionIdentifier;
            OriginalCaption = originalCaption ?? String.Empty;
            OriginalFullQualifiedCaption = originalFullQualifiedCaption ?? String.Empty;
            _FormatSettings = formatSettings ?? throw new ArgumentNullException(nameof(formatSettings));
            this.ValueType = type;
        }
        
        public void LinkPage(String pageId)
        {
            if (PageLinkIdentifier == pageId) return;
            PageLinkIdentifier = pageId;
            OnItemPropertyChanged?.Invoke(this, SchemaItemPropertyChangedEventArgs.ForUpdatedPageLink());
        }

        public void UpdateCaption(String caption)
        {
            // Null becomes empty, so null and empty count as the same caption and switching
            // between them raises no event.
            if (caption == null) caption = String.Empty;
            if (Caption == caption) return;
            Caption = caption;
            OnItemPropertyChanged?.Invoke(this, SchemaItemPropertyChangedEventArgs.ForUpdatedCaption());
        }

        public void UpdateIcon(String iconResource)
        {
            if (IconResource == iconResource) return;
            IconResource = iconResource;
            OnItemPropertyChanged?.Invoke(this, SchemaItemPropertyChangedEventArgs.ForUpdatedIcon());
        }

        public void UpdatePosition(Double x, Double y)
        {
            // Example: with a stored position (10, 20), a call with (10.00005, 20) differs by
            // 0.00005 on X and 0 on Y. Both are under the tolerance, so nothing is stored and no
            // event is raised. A call with (10.0002, 20) is stored.
            if( Math.Abs(PositionX - x) < POSITION_COMPARISION_TOLERANCE &&
                Math.Abs(PositionY - y) < POSITION_COMPARISION_TOLERANCE)
            {
                return;
            }
            PositionX = x;
            PositionY = y;
            OnPositionChanged?.Invoke(this, new PositionChangedEventArgs(x, y));
        }

        public void UpdateFontSize(FontSize size)
        {
            if (FontSize == size) return;
            FontSize = size;
            OnItemPropertyChanged?.Invoke(this, SchemaItemPropertyChangedEventArgs.ForUpdatedFontSize());
        }

        public void UpdateDoRenderValueOnly(Boolean doRenderValueOnly)
        {
            if (DoRenderValueOnly == doRenderValueOnly) return;
            DoRenderValueOnly = doRenderValueOnly;
            OnItemPropertyChanged?.Invoke(this, SchemaItemPropertyChangedEventArgs.ForUpdatedDoRenderValueOnly());
        }

        public void UpdateFormatSettings(IReadOnlyList<SchemaItemFormatSettings> settings)
        {
            // A null list is ignored. The check below rejects lists whose entries are all
            // Undefined. Because All is true for an empty list, an empty list is ignored as well.
            if (settings == null) return;

            // Check if the format settings came without a kind. Not allowed!
            if (settings.All(x => x.FormatSettingsKind == FormatSettingsKind.Undefined)) return;
            
            // Entries are cloned before the lock, so later edits to the caller's objects don't
            // reach this item. The lock is held only for the reference swap, so readers of
            // FormatSettings get either the old list or the new one, never a partly filled one.
            var localSettingsList = new List<SchemaItemFormatSettings>(settings.Count);
            
            foreach (var setting in settings)
            {
                localSettingsList.Add((SchemaItemFormatSettings)setting.Clone());
            }
            
            lock (_FormatSettingsLock)
            {
                _FormatSettings = localSettingsList;
            }

            OnItemPropertyChanged?.Invoke(this, SchemaItemPropertyChangedEventArgs.ForUpdatedFormatSettings());
        }

        public Object Clone()
        {
            // The capacity is only a starting size. The getter used inside the loop takes the same
            // lock again, which the monitor allows on the thread that already holds it.
            var formatSettingsLocal = new List<SchemaItemFormatSettings>(3);
            
            lock (_FormatSettingsLock)
            {
                // Deep copy the format settings
                foreach (var formatSetting in this.FormatSettings)
                {
                    formatSettingsLocal.Add((SchemaItemFormatSettings)formatSetting.Clone());
                }
            }
            
            // The copy goes through the constructor, so it gets a new Guid and no event
            // subscribers. The display fields are set directly in the initializer, which raises no
            // events.
            return new SchemaValueItem(ValueId, ConnectionIdentifier, OriginalCaption, OriginalFullQualifiedCaption, formatSettingsLocal, ValueType)
            {
                Caption = this.Caption,
                PositionX = this.PositionX,
                PositionY = this.PositionY,
                DoRenderValueOnly = DoRenderValueOnly,
                FontSize = this.FontSize,
                IconResource = IconResource,
                PageLinkIdentifier = PageLinkIdentifier,
            };
        }

        /// <summary>
        /// Keeps this item's identity (Guid, value ID, connection key, original captions, value
        /// type) and takes over the source's display state. Each field goes through its Update
        /// method, so only fields that change raise events.
        /// </summary>
        public void Apply(ISchemaValueItem source)
        {
            if (source == null)
            {
                Logger.Default().Error("[SchemaValueItem.Apply] Passed null item.");
                return;
            }

            UpdateCaption(source.Caption ?? string.Empty);
            UpdateDoRenderValueOnly(source.DoRenderValueOnly);
            UpdateFontSize(source.FontSize);
            UpdateIcon(source.IconResource);
            UpdatePosition(source.PositionX, source.PositionY);
            LinkPage(source.PageLinkIdentifier);

            // Get the list and then perform a deep copy
            IReadOnlyList<SchemaItemFormatSettings> otherSettings = source.FormatSettings;
            // Format settings are deep-copied as in UpdateFormatSettings, but without its null and
            // Undefined-kind checks, so a null list on the source throws here. The format-settings
            // event at the end is raised on every call, whether or not anything changed.
            var localSettingsList = new List<SchemaItemFormatSettings>(otherSettings.Count);

            foreach (var setting in otherSettings)
            {
                localSettingsList.Add((SchemaItemFormatSettings)setting.Clone());
            }
            
            lock (_FormatSettingsLock)
            {
                _FormatSettings = localSettingsList;
            }

            OnItemPropertyChanged?.Invoke(this, SchemaItemPropertyChangedEventArgs.ForUpdatedFormatSettings());
        }

        public override String ToString()
        {
            return $"SchemaValueItem: {Caption}";
        }
    }
}
