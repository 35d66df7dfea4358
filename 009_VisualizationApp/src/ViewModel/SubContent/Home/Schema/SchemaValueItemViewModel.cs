/*
 * View model for one value item placed on a schema page, wrapping an ISchemaValueItem model and an
 * optional ValueAndDescriptor that holds live values. On resume it subscribes to the model's
 * events and copies position, caption and appearance into bindable properties, keeping them in
 * sync until suspend. As an IValueObserver it receives value and connection-status callbacks,
 * keeps only those whose connection maps to the item's own cache key, and after a value change
 * chooses a format setting (font colour and flashing) by comparing the numeric value with the
 * model's thresholds. Suspend detaches the handlers and clears the held values. Two commands open
 * a settings dialog that is undone on Cancel and navigate to a linked page.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using CDE.MVVM.Command;
using CDE.MVVM.Navigation;
using Communication.Common.Client;
using Communication.Common.Values;
using Communication.Common.Values.Service;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.SystemSchema;
using Visualization.App.Model.SystemSchema.Events;
using Visualization.App.Model.SystemSchema.PageData;
using Visualization.App.Model.TrendSystem.Config.Util;
using Visualization.App.Utils;
using Visualization.App.ViewModel.Dialog.Generic;
using Visualization.App.ViewModel.Dialog.Schema;

namespace Visualization.App.ViewModel.SubContent.Home.Schema
{
    internal class SchemaValueItemViewModel : BaseViewModel, IValueObserver
    {
        #region Members

        /// <summary>
        /// Used for Equals rules: a value of 1.0005 matches threshold 1 because the difference,
        /// 0.0005, is below 0.001, whereas 1.002 does not match.
        /// </summary>
        private const double DOUBLE_EQUALS_TOLERANCE = 0.001;

        private readonly ISchemaValueItem _ItemModel;
        private readonly IHomeTabPageHost _PageHost;
        private readonly ISystemSchemaModel _SchemaModel;

        /// <summary>
        /// Excludes this item's own page from the link targets offered in the settings dialog.
        /// </summary>
        private readonly string _OwnerPageId;

        /// <summary>
        /// Keeps subscribe and unsubscribe calls paired, and makes the observer callbacks do
        /// nothing while the view model is suspended.
        /// </summary>
        private bool _IsResumed = false;

        #endregion

        public ValueAndDescriptor ValueAndDescriptor
        {
            get => _BackingFieldValueAndDescriptor;
            private set
            {
                if (_BackingFieldValueAndDescriptor == value)
                {
                    return;
                }

                _BackingFieldValueAndDescriptor = value;
                RaisePropertyChanged();
            }
        }

        public Point Position
        {
            get => _BackingFieldPosition;
            private set
            {
                if (_BackingFieldPosition == value)
                {
                    return;
                }

                _BackingFieldPosition = value;
                RaisePropertyChanged();
            }
        }

        public string Caption
        {
            get => _BackingFieldCaption;
            private set
            {
                if (_BackingFieldCaption == value)
                {
                    return;
                }

                // Null is stored as an empty string. InfoText is announced as well, because it is
                // built from the model's caption, which this property mirrors.
                _BackingFieldCaption = value ?? String.Empty;
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(InfoText));
            }
        }

        /// <summary>
        /// Builds the caption, then adds the original text on a new line only when it differs.
        /// Example: caption "Pump" with fully qualified "Area/Pump" gives "Pump", a newline, then
        /// "Area/Pump". When the fully qualified caption is blank, the plain original caption is
        /// compared case-sensitively. The fully qualified caption is compared ignoring case.
        /// </summary>
        public string InfoText
        {
            get
            {
                var caption = _ItemModel.Caption ?? String.Empty;
                var originalCaption = _ItemModel.OriginalCaption ?? String.Empty;
                var originalFullQualifiedCaption = _ItemModel.OriginalFullQualifiedCaption ?? String.Empty;

                var sb = new StringBuilder();
                sb.Append(caption);

                if (String.IsNullOrWhiteSpace(originalFullQualifiedCaption))
                {
                    if (!originalCaption.Equals(caption, StringComparison.Ordinal))
                    {
                        sb.AppendLine().Append(originalCaption);
                    }
                }
                else if (!originalFullQualifiedCaption.Equals(caption, StringComparison.OrdinalIgnoreCase))
                {
                    sb.AppendLine().Append(originalFullQualifiedCaption);
                }

                return sb.ToString();
            }
        }

        public bool HasPageLink
        {
            get => _BackingFieldHasPageLink;
            private set
            {
                if (_BackingFieldHasPageLink == value)
                {
                    return;
                }

                _BackingFieldHasPageLink = value;
                RaisePropertyChanged();
            }
        }

        public string FontColor
        {
            get => _BackingFieldFontColor;
            private set
            {
                if (_BackingFieldFontColor == value)
                {
                    return;
                }

                // A value that is not a hex colour string is logged and dropped, so the previous
                // colour stays. The equality check runs before normalizing, so "#ff0000" passes it
                // even when "#FF0000" is already stored, and it still raises a notification.
                if (!GraphColorUtil.IsHexColorString(value))
                {
                    Logger.Warn("Tried to set an invalid value (" + value + ") for a schema value item.");
                    return;
                }

                // Stored trimmed and upper-cased, so "#ff0000" is kept as "#FF0000".
                _BackingFieldFontColor = value.Trim().ToUpperInvariant();
                RaisePropertyChanged();
            }
        }

        public FontSize FontSize
        {
            get => _BackingFieldFontSize;
            private set
            {
                if (_BackingFieldFontSize == value)
                {
                    return;
                }

                _BackingFieldFontSize = value;
                RaisePropertyChanged();
            }
        }

        public bool IsFlashing
        {
            get => _BackingFieldIsFlashing;
            private set
            {
                if (_BackingFieldIsFlashing == value)
                {
                    return;
                }

                _BackingFieldIsFlashing = value;
                RaisePropertyChanged();
            }
        }

        public bool DoRenderOnlyValue
        {
            get => _BackingFieldDoRenderOnlyValue;
            private set
            {
                if (_BackingFieldDoRenderOnlyValue == value)
                {
                    return;
                }

                _BackingFieldDoRenderOnlyValue = value;
                RaisePropertyChanged();
            }
        }

        public bool HasIcon
        {
            get => !String.IsNullOrWhiteSpace(IconResource);
        }


        public string IconResource
        {
            get => _BackingFieldIconResource;
            private set
            {
                if (_BackingFieldIconResource == value)
                {
                    return;
                }

                _BackingFieldIconResource = value ?? String.Empty;
                RaisePropertyChanged();
                // HasIcon is computed from IconResource, so it has to be announced whenever the
                // icon changes.
                RaisePropertyChanged(nameof(HasIcon));
            }
        }

        private string _BackingFieldCaption = String.Empty;
        /// <summary>
        /// Upper-cased to match the form the FontColor setter stores.
        /// </summary>
        private string _BackingFieldFontColor = "#222222".ToUpperInvariant();
        private string _BackingFieldIconResource = string.Empty;
        private ValueAndDescriptor _BackingFieldValueAndDescriptor;
        private Point _BackingFieldPosition;
        private bool _BackingFieldHasPageLink;
        private FontSize _BackingFieldFontSize;
        private bool _BackingFieldIsFlashing;
        private bool _BackingFieldDoRenderOnlyValue;

        /// <summary>
        /// The dialog controller comes from the SimpleIoc container. A null item, page host or page
        /// id throws ArgumentNullException. Without a descriptor, ValueAndDescriptor stays null
        /// until SetValueDescriptor is called, and value updates change nothing.
        /// </summary>
        public SchemaValueItemViewModel(INavigationController navigationController, IBusyController busyController, ISchemaValueItem itemModel, IHomeTabPageHost pageHost, string pageId, IValueDescriptor valueDescriptor = null)
            : base(SimpleIoc.Default.GetInstance<IDialogController>(), navigationController, busyController)
        {
            _ItemModel = itemModel ?? throw new ArgumentNullException(nameof(itemModel));
            _PageHost = pageHost ?? throw new ArgumentNullException(nameof(pageHost));
            _OwnerPageId = pageId ?? throw new ArgumentNullException(nameof(pageId));
            _SchemaModel = SimpleIoc.Default.GetInstance<ISystemSchemaModel>();

            if (!(valueDescriptor is null))
            {
                _BackingFieldValueAndDescriptor = new ValueAndDescriptor(valueDescriptor, _ItemModel.ConnectionIdentifier);
            }
        }

        /// <summary>
        /// Resuming twice without a suspend in between is ignored, so the handlers are never
        /// attached twice. After subscribing, every property is copied from the model and the
        /// format is evaluated against the current value.
        /// </summary>
        public override Task OnResumeAsync()
        {
            if (_IsResumed)
            {
                return Task.CompletedTask;
            }

            _IsResumed = true;

            SubscribeToItemEvents(true);
            UpdatePropertiesFromModel(_ItemModel);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Detaches the model handlers and clears the held values. No change notification is raised
        /// for the cleared values here.
        /// </summary>
        public override Task OnSuspendAsync()
        {
            if (!_IsResumed)
            {
                return Task.CompletedTask;
            }

            _IsResumed = false;

            SubscribeToItemEvents(false);
            ValueAndDescriptor?.ResetValues();

            return Task.CompletedTask;
        }

        #region IValueObserver

        public void OnValuesReceived(object sender, ValueChangedEventArgs args)
        {
            if (!_IsResumed)
            {
                return;
            }

            // The sender's connection id is mapped to a cache key. An unknown id is logged, and
            // updates for any other connection are ignored.
            if (!_SchemaModel.TryGetCacheKeyForConnectionId(args.ConnectionId, out var cacheKey))
            {
                Logger.Warn("Connection key not found while trying to update value.");
                return;
            }

            if (cacheKey != _ItemModel.ConnectionIdentifier)
            {
                return;
            }

            var valueAndDescriptor = ValueAndDescriptor;
            var hasChanged = false;
            if (!(valueAndDescriptor is null))
            {
                var valueUpdates = args.ValueUpdates;
                // UpdateValue receives a reference to the local copy, so anything it assigns to
                // that reference does not replace args.ValueUpdates. Its return value says whether
                // the held value changed, and only then are bindings notified and the format
                // re-evaluated.
                hasChanged = valueAndDescriptor.UpdateValue(ref valueUpdates);
            }

            if (hasChanged)
            {
                RaisePropertyChanged(nameof(ValueAndDescriptor));
                UpdateFormatSettingsForCurrentValue();
            }
        }

        public void OnConnectionStatusChanged(object sender, ConnectionStatusChangedEventArgs args)
        {
            if (!_IsResumed)
            {
                return;
            }

            if (!_SchemaModel.TryGetCacheKeyForConnectionId(args.ConnectionId, out var cacheKey))
            {
                Logger.Warn("Connection key not found while trying to update connection status.");
                return;
            }

            if (cacheKey != _ItemModel.ConnectionIdentifier)
            {
                return;
            }

            // Only a Disconnected status has an effect: values are reset, bindings refreshed, and
            // the format re-evaluated, which uses the default setting when the value is null or
            // not numeric.
            if (args.Status == ConnectionStatus.Disconnected)
            {
                ValueAndDescriptor?.ResetValues();
                RaisePropertyChanged(nameof(ValueAndDescriptor));
                UpdateFormatSettingsForCurrentValue();
            }
        }
        #endregion

        /// <summary>
        /// Null clears the wrapper. Otherwise a new wrapper is bound to the item's connection
        /// identifier.
        /// </summary>
        public void SetValueDescriptor(IValueDescriptor descriptor)
        {
            ValueAndDescriptor = descriptor == null
                ? null
                : new ValueAndDescriptor(descriptor, _ItemModel.ConnectionIdentifier);
        }

        public bool EqualsItem(ISchemaValueItem item)
        {
            if (item == null)
            {
                return false;
            }

            // Items are identified by their Guid only, so a clone with the same Guid counts as the
            // same item.
            return _ItemModel.Guid.Equals(item.Guid);
        }

        public void UpdatePosition(double newPosX, double newPosY)
        {
            // Only the model is updated here. Position follows later through OnPositionChanged,
            // which is handled only while the view model is resumed.
            _ItemModel.UpdatePosition(newPosX, newPosY);
        }

        /// <summary>
        /// Returns the live model instance held by this view model, not a copy.
        /// </summary>
        public ISchemaValueItem GetWrappedItem()
        {
            return _ItemModel;
        }

        #region Commands

        public IAsyncCommand OpenItemConfigurationDialogCommand
        {
            get
            {
                if (_BackingFieldOpenItemConfigurationDialogCommand is null)
                {
                    // Created lazily on first access and reused afterwards.
                    _BackingFieldOpenItemConfigurationDialogCommand = new AsyncCommand(async () =>
                    {
                        // Save the current state before showing the configuration dialog as we may need to restore it later (on cancel).
                        var restoreCopy = (ISchemaValueItem) _ItemModel.Clone();

                        var pages = _PageHost.GetSchemaPages()
                                             .Where(x => x.PageId != _OwnerPageId)
                                             .ToList();

                        // The dialog receives the live model rather than the clone, so whatever it
                        // changes is changed on the model itself. A Cancel result applies the
                        // clone back, and any other result keeps the changes.
                        var dialogViewModel = new SchemaItemValueSettingsDialogViewModel(_ItemModel, pages);
                        var result = await DialogController.ShowDialogAsync(dialogViewModel)
                                                           .ConfigureAwait(false);

                        if (result == DialogResult.Cancel)
                        {
                            _ItemModel.Apply(restoreCopy);
                        }
                    }, this);
                }

                return _BackingFieldOpenItemConfigurationDialogCommand;
            }
        }

        public IAsyncCommand NavigateToLinkedPageCommand
        {
            get
            {
                if (_BackingFieldNavigateToLinkedPageCommand is null)
                {
                    _BackingFieldNavigateToLinkedPageCommand = new AsyncCommand(async () =>
                    {
                        var pageLinkId = _ItemModel.PageLinkIdentifier;

                        if (String.IsNullOrWhiteSpace(pageLinkId))
                        {
                            Logger.Warn("Tried to navigate to the linked target page although no link is configured.");
                        }

                        // NavigateToSchemaPageAsync reports failure as false, which is logged and
                        // then shown to the user as a localized error dialog.
                        var result = await _PageHost.NavigateToSchemaPageAsync(pageLinkId)
                                                    .ConfigureAwait(false);

                        if (!result)
                        {
                            Logger.Error("Navigate to the linked target page failed. PageID=" + pageLinkId);

                            #region Show error dialog

                            var title = ViewLocalizationManager.Instance.DIAG_SCHEMA_NAVIGATE_INVALID_TITLE;
                            var message = ViewLocalizationManager.Instance.DIAG_SCHEMA_NAVIGATE_INVALID_MSG;

                            var dialog = GenericDialogViewModel
                                         .FromError(title, message)
                                         .Build();

                            await DialogController.ShowDialogAsync(dialog)
                                                  .ConfigureAwait(true);

                            #endregion
                        }
                    }, this);
                }

                return _BackingFieldNavigateToLinkedPageCommand;
            }
        }

        // Command backing fields.
        private IAsyncCommand _BackingFieldOpenItemConfigurationDialogCommand;
        private IAsyncCommand _BackingFieldNavigateToLinkedPageCommand;

        #endregion Commands

        #region Private methods

        /// <summary>
        /// Each setter raises a notification only for values that differ. The format is evaluated
        /// last, against whatever value is held at that point.
        /// </summary>
        private void UpdatePropertiesFromModel(ISchemaValueItem model)
        {
            Position = new Point(model.PositionX, model.PositionY);
            Caption = model.Caption;
            HasPageLink = !String.IsNullOrWhiteSpace(model.PageLinkIdentifier);
            FontSize = model.FontSize;
            DoRenderOnlyValue = model.DoRenderValueOnly;
            IconResource = model.IconResource;

            UpdateFormatSettingsForCurrentValue();
        }

        /// <summary>
        /// Adding and removing the same two handlers, with the pairing kept by _IsResumed, prevents
        /// handlers from piling up over repeated resume and suspend cycles.
        /// </summary>
        private void SubscribeToItemEvents(bool doSubscribe)
        {
            if (doSubscribe)
            {
                _ItemModel.OnPositionChanged += OnItemPositionChanged;
                _ItemModel.OnItemPropertyChanged += OnItemPropertyChanged;
            }
            else
            {
                _ItemModel.OnPositionChanged -= OnItemPositionChanged;
                _ItemModel.OnItemPropertyChanged -= OnItemPropertyChanged;
            }
        }

        /// <summary>
        /// Format settings are scanned in list order, and the first enabled rule that matches wins.
        /// Disabled rules are skipped. The Default entry is only remembered and applied when
        /// nothing matched, whether or not it is enabled. Example with Above at 80 and Below at 20,
        /// both enabled: a value of 85 applies Above, 10 applies Below, and 50 applies Default. A
        /// null or non-numeric value goes straight to the default.
        /// </summary>
        private void UpdateFormatSettingsForCurrentValue()
        {
            var val = ValueAndDescriptor?.Value;
            if (val is null)
            {
                SetDefaultFormatSettings();
                return;
            }

            if (!ValueConversionUtil.TryConvertToNumericValue(val, out var numericVal))
            {
                SetDefaultFormatSettings();
                return;
            }

            SchemaItemFormatSettings defaultSetting = null;
            foreach (var setting in _ItemModel.FormatSettings)
            {
                switch (setting.FormatSettingsKind)
                {
                    case FormatSettingsKind.Default:
                        defaultSetting = setting;
                        break;

                    case FormatSettingsKind.Equals:
                        if (!setting.IsEnabled)
                        {
                            // Inside the loop, continue and break both move on to the next
                            // setting.
                            continue;
                        }

                        var diff = Math.Abs(numericVal - setting.Threshold);
                        if (diff < DOUBLE_EQUALS_TOLERANCE)
                        {
                            ApplyFormatSetting(setting);
                            return;
                        }
                        break;

                    case FormatSettingsKind.AboveThreshold:
                        if (!setting.IsEnabled)
                        {
                            continue;
                        }

                        if (numericVal > setting.Threshold)
                        {
                            ApplyFormatSetting(setting);
                            return;
                        }
                        break;

                    case FormatSettingsKind.BelowThreshold:
                        if (!setting.IsEnabled)
                        {
                            continue;
                        }

                        if (numericVal < setting.Threshold)
                        {
                            ApplyFormatSetting(setting);
                            return;
                        }
                        break;
                }
            }

            // No match - Default value will be applied.
            if (defaultSetting is null)
            {
                Logger.Warn("Did not find the default format settings for schema item!");
            }
            else
            {
                ApplyFormatSetting(defaultSetting);
            }
        }

        /// <summary>
        /// Uses the first Default entry. If there is none, the error is logged and the current
        /// colour and flashing state stay as they are.
        /// </summary>
        private void SetDefaultFormatSettings()
        {
            var defaultSetting = _ItemModel.FormatSettings.FirstOrDefault(x => x.FormatSettingsKind == FormatSettingsKind.Default);
            if (defaultSetting is null)
            {
                Logger.Error("Did not find the default setting for the schema item!");
                return;
            }

            ApplyFormatSetting(defaultSetting);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void ApplyFormatSetting(SchemaItemFormatSettings settings)
        {
            // An invalid ColorHex is rejected by the FontColor setter, so the old colour stays
            // while IsFlashing is still updated.
            FontColor = settings.ColorHex;
            IsFlashing = settings.IsFlashingEnabled;
        }

        #endregion Private methods

        #region Event handlers

        private void OnItemPositionChanged(object sender, PositionChangedEventArgs e)
        {
            Position = new Point(e.PositionX, e.PositionY);
        }

        /// <summary>
        /// Each flag is checked on its own, so one event can update several properties. A change to
        /// the format settings re-evaluates them against the current value.
        /// </summary>
        private void OnItemPropertyChanged(object sender, SchemaItemPropertyChangedEventArgs e)
        {
            if (e.HasCaptionChanged)
            {
                Caption = _ItemModel.Caption;
            }

            if (e.HasDoRenderValueOnlyChanged)
            {
                DoRenderOnlyValue = _ItemModel.DoRenderValueOnly;
            }

            if (e.HasFontSizeChanged)
            {
                FontSize = _ItemModel.FontSize;
            }

            if (e.HasIconChanged)
            {
                IconResource = _ItemModel.IconResource;
            }

            if (e.HasPageLinkChanged)
            {
                HasPageLink = !String.IsNullOrWhiteSpace(_ItemModel.PageLinkIdentifier);
            }

            if (e.HasFormatSettingsChanged)
            {
                UpdateFormatSettingsForCurrentValue();
            }
        }

        #endregion Event handlers
    }
}
