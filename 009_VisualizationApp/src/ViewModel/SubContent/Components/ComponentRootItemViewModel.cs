using System;
using System.Linq;
using System.Threading.Tasks;
using Common.Util;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Caching;
using Communication.Common.Client;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using Communication.Common.Values.Service;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Utils;

namespace Visualization.App.ViewModel.SubContent.Components
{
    /// <summary>
    ///     Root item view model inside the components tree.
    ///     It's to be bound as one of the <see cref="ComponentTreeItemViewModel.SubNodes" />
    ///     of the root node.
    /// </summary>
    internal class ComponentRootItemViewModel : ComponentTreeItemViewModel, IValueObserver
    {
        private readonly ITextId _CaptionDefaultTextId;
        private string _BackingFieldComponentCaption = string.Empty;
        private readonly ValueAndDescriptor _CaptionValueAndDescriptor;
        private readonly string _ConnectionId;
        private bool _IsSubscribedToValueUpdates;

        public ComponentRootItemViewModel(
            Component component,
            ConnectionCacheKey connectionCacheKey,
            System.Collections.Generic.IEnumerable<ComponentTreeItemViewModel> subNodes,
            string connectionId)
            : base(component, connectionCacheKey, subNodes, component)
        {
            // Checked up front because the connection is looked up by this id on every resume and
            // suspend.
            _ConnectionId = connectionId ?? throw new ArgumentNullException(nameof(connectionId));
            _CaptionDefaultTextId = component.CaptionTextId;
            if (component.CaptionValueDescriptor != null)
            {
                // Built only when the component has a caption descriptor; it stays null otherwise,
                // and every later use checks for that.
                _CaptionValueAndDescriptor = new ValueAndDescriptor(
                    component.CaptionValueDescriptor, connectionCacheKey, null
                );
            }
        }

        /// <summary>
        ///     The component's caption, element of the view model.
        /// </summary>
        public string ComponentCaption
        {
            get => _BackingFieldComponentCaption;
            private set
            {
                // Skipping equal values avoids raising a change notification on every value update
                // that leaves the caption the same.
                if (_BackingFieldComponentCaption == value)
                    return;

                _BackingFieldComponentCaption = value;
                RaisePropertyChanged(() => ComponentCaption);
            }
        }

        public override async Task OnResumeAsync()
        {
            await base.OnResumeAsync().ConfigureAwait(continueOnCapturedContext: false);
            // Runs before subscribing so the caption is filled from the cached value or the
            // default text even if the connection is missing.
            UpdateComponentCaption();

            // The flag keeps repeated resumes from registering this observer twice; when no
            // caption descriptor exists there is nothing to subscribe to and the localized caption
            // set above stays.
            if (!_IsSubscribedToValueUpdates && _CaptionValueAndDescriptor != null)
            {
                var connection = SimpleIoc.Default
                    .GetInstance<Communication.Manager.IBoilerConnectionsManager>()
                    .GetConnection(_ConnectionId);
                if (connection == null)
                {
                    Logger.Error("[ComponentRootItemViewModel.OnResumeAsync] Connection was null.");
                    // Returning here leaves the flag false, so the next resume tries to subscribe
                    // again.
                    return;
                }
                
                var valueDescriptorId = _CaptionValueAndDescriptor.ValueDescriptor.Id;
                // Register for incoming values and subscribe for updates
                connection.DataService.Register(this);
                connection.DataService.UpdateSubscriptionAdd(this, valueDescriptorId.Yield().ToArray());
                _IsSubscribedToValueUpdates = true;
            }
        }

        public override async Task OnSuspendAsync()
        {
            await base.OnSuspendAsync().ConfigureAwait(continueOnCapturedContext: false);

            if (_IsSubscribedToValueUpdates)
            {
                SimpleIoc.Default
                    .GetInstance<Communication.Manager.IBoilerConnectionsManager>()
                    .GetConnection(_ConnectionId)
                    ?.DataService.UnregisterObserver(this);
                // The flag is cleared even when the connection is gone, so a later resume
                // registers again on whatever connection the manager then returns.
                _IsSubscribedToValueUpdates = false;
            }
        }

        public void OnValuesReceived(object sender, ValueChangedEventArgs args)
        {
            if (_CaptionValueAndDescriptor != null)
            {
                // Only a value change that touches this caption's descriptor recomputes the
                // caption, so unrelated updates on the shared data service cost no lookup.
                if (_CaptionValueAndDescriptor.UpdateValue(args.ValueUpdates))
                {
                    UpdateComponentCaption();
                }
            }
        }

        public void OnConnectionStatusChanged(object sender, ConnectionStatusChangedEventArgs args)
        {
            // NOTE: No need to do complicated status handling for this view model,
            //       the content control with the sub node content will be shown based on connection state.
        }

        /// <summary>
        /// The live value takes precedence; the text id from the component is the fallback.
        /// </summary>
        private void UpdateComponentCaption()
        {
            // If value descriptor which can be used as the caption is available, try to read the value and use
            // it as the caption, otherwise use the caption resolved at construction of component as fallback.
            if (_CaptionValueAndDescriptor?.Value != null)
            {
                var caption = ValueConversionUtil.ToString(_CaptionValueAndDescriptor, ViewLocalizationManager.Instance.UiCulture);
                // A converted value that is blank or the "---" placeholder is not used as a
                // caption; the localized default text is shown instead.
                if (!string.IsNullOrWhiteSpace(caption) && caption != "---")
                {
                    ComponentCaption = caption;
                    return;
                }
            }

            var languageManager = SimpleIoc.Default.GetInstance<ILanguageManager>();
            ComponentCaption = languageManager.GetString(_CaptionDefaultTextId, CacheKey);
        }
    }
}
