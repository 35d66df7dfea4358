/*
 * Edits one or more controller parameters in a dialog, with a derived class supplying the input
 * checks, the default value and the new values. ApplyCommand checks the input and gets the values
 * to send. It then sends each value in turn as a set or force request over the connection, and
 * moves CurrentStatus and LocalizedMessage through processing, cancellation, success or failure.
 * CancelCommand and Dispose share one cancellation token source with the running apply, which
 * turns a cancelled wait into a Cancelled response. Success and cancellation close the
 * dialog through Completion after a short delay. Full or partial failure leaves it open, so the
 * user can apply again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Forcing;
using Communication.Common.Api.Requests.Values;
using Communication.Common.Values;
using Communication.Common.Values.Concrete;
using Communication.Common.Values.Descriptor;
using Communication.Connection;
using CDE.MVVM.Command;
using CDE.MVVM.Navigation;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using Logging;
using Visualization.App.Model.Common.Exceptions;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Settings;
using Visualization.App.View.Dialog;

namespace Visualization.App.ViewModel.Dialog.Parameter
{
    /// <summary>
    /// Base class for every parameter edit dialog view model.
    /// 
    /// IMPLEMENTATION NOTES
    /// 
    /// The following section describes internal state transitions. It is not an exhaustive list of methods that may
    /// modify the State property. For more details take a look at the <see cref="ParameterEditDialogStatus"/>.
    /// 
    /// The <see cref="CurrentStatus"/> property on the base class defines basic transitions that need to be followed
    /// at all times in derived classes. Additional transitions can be defined in derived classes, but these are the
    /// bare minimum:
    /// 
    ///   1. ANY -> ProcessingRequest
    ///   2. ProcessingRequest -> NotAllValuesUpdated | RequestFailed | Success | Cancelling | Cancelled
    ///   3. Cancelling -> Cancelled
    /// 
    ///   Sample: ... -> ProcessingRequest -> Cancelling -> Cancelled
    ///       or: ... -> ProcessingRequest -> NotAllValuesUpdated
    /// </summary>
    internal abstract class AbstractParameterEditDialogViewModel : AbstractDialogViewModel, IDisposable
    {
        #region Constants

        /// <summary>
        /// We are willing to wait this many miliseconds before closing the dialog to display error message.
        /// </summary>
        private const int ERROR_DISMISS_DELAY_MS = 1750;

        /// <summary>
        /// Number of miliseconds that we should wait before closing the dialog after success/we cancelled the request.
        /// </summary>
        private const int DEFAULT_DISMISS_DELAY_MS = 1000;

        /// <summary>
        /// Show the progress indicator for at least this many miliseconds.
        /// </summary>
        private const int MIN_PROGRESS_DURATION_MS = 500;

        #endregion // Constants

        #region Private Members

        /// <summary>
        /// Connection to use when sending commands.
        /// </summary>
        private readonly IBoilerConnection _Connection;

        /// <summary>
        /// If <see langword="true"/> value related requests should use forcing mode; otherwise they will use normal set request.
        /// </summary>
        private readonly bool _DoUseForcingRequest;

        /// <summary>
        /// Token source used to cancel running tasks if <see cref="_IsDisposed"/> becomes <see langword="true"/>.
        /// </summary>
        private readonly CancellationTokenSource _CancellationTokenSource;

        /// <summary>
        /// <see langword="true"/> if instance was disposed; otherwise <see langword="false"/>.
        /// </summary>
        private bool _IsDisposed;

        /// <summary>
        /// Saved type of the value that we are editing.
        /// </summary>
        private readonly Type _OriginalValueType;

        #endregion // Private Members

        #region Protected Members

        /// <summary>
        /// Describes the value that we are changing.
        /// </summary>
        protected readonly ValueAndDescriptor ValueAndDescriptor;

        /// <summary>
        /// Culture that should be used to convert <see cref="IValue"/> instances to human readable text.
        /// </summary>
        protected readonly CultureInfo ConverterCulture;

        /// <summary>
        /// If <see langword="true"/> this instance describes multiple values being changed at the same time;
        /// otherwise this instance will be used to set only one value.
        /// 
        /// Right now only usage for this is write-one-ahead parameters...
        /// </summary>
        protected bool IsMultiValueParameter;

        #endregion // Protected Members

        #region Construction + Initialization

        /// <summary>
        /// Creates new instance of derived class.
        /// </summary>
        /// <param name="connection">Connection to use when sending requests.</param>
        /// <param name="valueAndDescriptor">Descriptor of the value being changed.</param>
        /// <param name="doUseForcingRequest">
        /// If <see langword="true"/> value related requests should use forcing mode; otherwise they will use normal set request.
        /// </param>
        /// <exception cref="ArgumentNullException"></exception>
        protected AbstractParameterEditDialogViewModel(IBoilerConnection connection, ValueAndDescriptor valueAndDescriptor, bool doUseForcingRequest)
        {
            // Both arguments are required. ValueAndDescriptor.Value must also be non-null, or the
            // GetType call below throws.
            _Connection = connection ?? throw new ArgumentNullException(nameof(connection));
            this.ValueAndDescriptor = valueAndDescriptor ?? throw new ArgumentNullException(nameof(valueAndDescriptor));
            _DoUseForcingRequest = doUseForcingRequest;
            // The runtime type is captured once, before any editing. GetValuesToSend passes it to
            // the derived class and logs a warning when a new single value has a different type.
            _OriginalValueType = this.ValueAndDescriptor.Value.GetType();

            // The language manager and the settings model are resolved from SimpleIoc.Default, so
            // both must be registered before any edit dialog is constructed.
            this.ValueName = SimpleIoc.Default.GetInstance<ILanguageManager>().GetString(valueAndDescriptor.ValueDescriptor.CaptionTextId, valueAndDescriptor.ConnectionCacheKey);

            // Default value.
            this.HasDefaultValue = this.ValueAndDescriptor.ValueDescriptor.HasDefaultValue;

            // Limits.
            this.HasLimits = this.ValueAndDescriptor.HasLimits;

            // Value mode.
            GetValueModeProperties(valueAndDescriptor, out var hasValueMode, out var mode);
            // The backing field is written directly instead of through the ValueMode setter, so
            // the virtual OnValueModeChanged is not called during construction and no change
            // notification is raised.
            this.HasValueMode = hasValueMode;
            _BackingFieldValueMode = mode;

            // A value that has both a default value and a value mode reports HasDefaultValue as
            // false, so SetDefaultValueCommand does nothing for it.
            if (this.HasDefaultValue && this.HasValueMode)
            {
                // Write-One-Ahead parameters are handled elsewhere.
                this.HasDefaultValue = false;
            }

            // The UI culture is read once here; a later change to the culture settings does not
            // affect an open dialog.
            var settingsModel = SimpleIoc.Default.GetInstance<ISettingsModel>();
            this.ConverterCulture = settingsModel.AppSettings.CultureSettings.UiCulture;

            // There is one token source per instance, and it is never replaced. Once CancelCommand
            // or Dispose has cancelled it, every later request from this instance gets an already
            // cancelled token.
            _CancellationTokenSource = new CancellationTokenSource();
        }

        #endregion // Construction + Initialization

        #region Status

        /// <summary>
        /// Backing field for <see cref="CurrentStatus"/>
        /// </summary>
        private ParameterEditDialogStatus _BackingFieldCurrentStatus;

        /// <summary>
        /// Current status of the dialog. This property exists primarily for backwards compatibility reasons;
        /// if you want to query status, consider using properties instead: e.g. <see cref="IsInputValid"/> for
        /// input validation state (if available).
        /// </summary>
        public ParameterEditDialogStatus CurrentStatus
        {
            get => _BackingFieldCurrentStatus;
            private set
            {
                // Assigning the same status again raises no notification and leaves DoShowProgress
                // unchanged.
                if (_BackingFieldCurrentStatus == value)
                {
                    return;
                }

                _BackingFieldCurrentStatus = value;

                RaisePropertyChanged(nameof(CurrentStatus));

                // Progress is shown only while a request is running or being cancelled; every
                // other status, including ForcingNotEnabled and the final ones, hides it.
                DoShowProgress = _BackingFieldCurrentStatus == ParameterEditDialogStatus.Cancelling
                              || _BackingFieldCurrentStatus == ParameterEditDialogStatus.ProcessingRequest;
            }
        }

        #endregion // Status

        #region Localized Message

        /// <summary>
        /// Backing field for <see cref="LocalizedMessage"/>
        /// </summary>
        private string _BackingFieldLocalizedMessage = string.Empty;

        /// <summary>
        /// Localized status message.
        /// </summary>
        public string LocalizedMessage
        {
            get => _BackingFieldLocalizedMessage;
            private set
            {
                if (_BackingFieldLocalizedMessage == value)
                {
                    return;
                }

                // A null message is stored as an empty string, so bindings never receive null.
                _BackingFieldLocalizedMessage = value ?? string.Empty;
                RaisePropertyChanged(nameof(LocalizedMessage));
            }
        }

        #endregion // Localized Message

        #region Do Show Progress

        /// <summary>
        /// Backing field for <see cref="DoShowProgress"/>
        /// </summary>
        private bool _BackingFieldDoShowProgress;

        /// <summary>
        /// Determines if the view should display progress bar.
        /// </summary>
        public bool DoShowProgress
        {
            get => _BackingFieldDoShowProgress;
            private set
            {
                if (_BackingFieldDoShowProgress == value)
                {
                    return;
                }

                _BackingFieldDoShowProgress = value;
                RaisePropertyChanged(nameof(DoShowProgress));
            }
        }

        #endregion // Do Show Progress

        #region Globals

        /// <summary>
        /// <see langword="true"/> if the currently displayed value has a default value; otherwise <see langword="false"/>
        /// </summary>
        public bool HasDefaultValue { get; }

        /// <summary>
        /// Name of the value.
        /// </summary>
        public string ValueName { get; }

        /// <summary>
        /// <see langword="true"/> if the value being edited specifies upper and lower limits; otherwise <see langword="false"/>
        /// </summary>
        public bool HasLimits { get; }

        /// <summary>
        /// <see langword="true"/> if the value being edited has to be switched between automatic and manual value mode; otherwise <see langword="false"/>
        /// </summary>
        public bool HasValueMode { get; }

        /// <summary>
        /// Backing field for <see cref="ValueMode"/>
        /// </summary>
        private ValueMode _BackingFieldValueMode;

        /// <summary>
        /// Current value mode of the value being edited if <see cref="HasValueMode"/> is <see langword="true"/>; otherwise the default <see cref="Communication.Common.Values.ValueMode"/>.
        /// </summary>
        public ValueMode ValueMode
        {
            get => _BackingFieldValueMode;
            set
            {
                if (_BackingFieldValueMode == value)
                {
                    return;
                }

                // The old mode is kept so that OnValueModeChanged receives both modes. That hook
                // runs before the change notifications, so an override can update its validation
                // state before the view reads it.
                var oldMode = _BackingFieldValueMode;
                _BackingFieldValueMode = value;

                OnValueModeChanged(oldMode, _BackingFieldValueMode);
                RaisePropertyChanged(nameof(ValueMode));
                // IsAutomaticValueMode is computed from ValueMode, so its notification must follow
                // every mode change.
                RaisePropertyChanged(nameof(IsAutomaticValueMode));
            }
        }

        /// <summary>
        /// Simplified version of <see cref="ValueMode"/>; if the value is <see langword="true"/>
        /// the <see cref="ValueMode"/> is equal to <see cref="ValueMode.Automatic"/>; otherwise it is
        /// equal to <see cref="ValueMode.Manual"/>.
        /// </summary>
        public bool IsAutomaticValueMode
        {
            get => this.ValueMode == ValueMode.Automatic;
            // The setter can only select Automatic or Manual. The getter returns false for any
            // mode other than Automatic.
            set => this.ValueMode = value ? ValueMode.Automatic : ValueMode.Manual;
        }

        /// <summary>
        /// Backing field for <see cref="IsInputValid"/>
        /// </summary>
        private bool _BackingFieldIsInputValid;

        /// <summary>
        /// <see langword="true"/> if the provided input is valid; otherwise <see langword="false"/>
        /// </summary>
        /// <remarks>
        /// If the input is invalid, the user is not able to apply new value to device.
        /// </remarks>
        public bool IsInputValid
        {
            get => _BackingFieldIsInputValid;
            protected set
            {
                if (_BackingFieldIsInputValid == value)
                {
                    return;
                }

                _BackingFieldIsInputValid = value;
                RaisePropertyChanged(nameof(IsInputValid));
            }
        }

        /// <inheritdoc />
        public override string WindowTitle => ValueName;

        #endregion // Globals

        #region Implementation of IDialogViewModel

        /// <inheritdoc />
        public override Task OnResumeAsync()
        {
            // Validity is recomputed whenever the dialog is resumed, so the view starts with a
            // current IsInputValid.
            this.IsInputValid = VerifyIsInputValid();
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public override Task OnSuspendAsync()
        {
            // Suspending is final for this instance: the token source is cancelled and disposed,
            // and any request still running sees the cancellation.
            Dispose();
            return Task.CompletedTask;
        }

        #endregion // Implementation of IDialogViewModel

        #region Handling Value Mode

        /// <summary>
        /// Invoked after the current value mode has been changed; override this method to update input validation logic.
        /// </summary>
        /// <param name="oldMode">Previous value mode selected by the user.</param>
        /// <param name="newMode">Value mode selected by the user.</param>
        protected virtual void OnValueModeChanged(ValueMode oldMode, ValueMode newMode)
        {
        }

        #endregion // Handling Value Mode

        #region Protected Methods

        /// <summary>
        /// Sets the default value as new value for this dialog.
        /// </summary>
        protected abstract void SetDefaultValue();

        /// <summary>
        /// Creates new <see cref="IValue"/> that is going to be sent to the remote device if user confirms operation.
        /// </summary>
        /// <param name="originalValueType">Type of the value currently being changed.</param>
        /// <param name="valueId">ID of the value being changed.</param>
        /// <returns>New value that should be updated <b>and</b> displayed in <see cref="ValueAndDescriptor"/>.</returns>
        protected abstract IValue GetNewValue(Type originalValueType, string valueId);

        /// <summary>
        /// Creates new values that are going to be sent to device ONLY if <see cref="IsMultiValueParameter"/> is <see langword="true"/>.
        /// </summary>
        /// <param name="originalValueType">Type of the value currently being changed.</param>
        /// <returns>List of values to send to boiler.</returns>
        protected virtual IReadOnlyList<IValue> GetNewValues(Type originalValueType) => null;

        /// <summary>
        /// Verifies that user input is valid.
        /// </summary>
        /// <returns><see langword="true"/> if the user input is valid; otherwise <see langword="false"/></returns>
        protected abstract bool VerifyIsInputValid();

        #endregion // Protected Methods

        #region Initialization Helpers

        /// <summary>
        /// Get properties for handling value mode switches (e.g. determines if the boiler supports mode switching; and gets current mode).
        /// </summary>
        /// <param name="valueAndDescriptor">Descriptor of the value from boiler.</param>
        /// <param name="hasValueMode">
        /// If <see langword="true"/> passed value describes object that has ValueMode attribute (e.g. <see cref="DigitalValue"/>)
        /// and as such user is able to switch between <see cref="ValueMode.Automatic"/> and <see cref="ValueMode.Manual"/> values.
        /// </param>
        /// <param name="mode">
        /// If <paramref name="hasValueMode"/> is <see langword="false"/> this parameter is always the default <see cref="ValueMode"/>;
        /// otherwise it is the selected value mode for this value.
        /// </param>
        private static void GetValueModeProperties(ValueAndDescriptor valueAndDescriptor, out bool hasValueMode, out ValueMode mode)
        {
            var descriptor = valueAndDescriptor.ValueDescriptor;
            var value = valueAndDescriptor.Value;

            // A value mode is detected either from the descriptor type (analog output or digital)
            // or from the value type (manual float or manual string selection). The current mode
            // itself is read only from the value.
            hasValueMode = descriptor is AnalogOutputValueDescriptor
                        || descriptor is DigitalValueDescriptor
                        || value is ManualStringSelectionValue
                        || value is ManualFloatValue;
            if (hasValueMode)
            {
                switch (value)
                {
                    // For a DigitalValue the mode is the second tuple element. For example, a
                    // DigitalValueDescriptor with a DigitalValue whose Value.Item2 is Manual
                    // yields hasValueMode true and mode Manual.
                    case DigitalValue digital:
                        mode = digital.Value.Item2;
                        break;
                    case AnalogOutputValue aok:
                        mode = aok.ValueMode;
                        break;
                    case ManualFloatValue mfv:
                        mode = mfv.Mode;
                        break;
                    case ManualStringSelectionValue mst:
                        mode = mst.Mode;
                        break;
                    default:
                        // The descriptor announces a mode, but the value type is not one of the
                        // four handled ones. The mode falls back to Automatic and a warning is
                        // logged.
                        Logging.Logger.Default().Warn("Received value that has a value mode, but cannot extract current mode for the parameter dialog.");
                        mode = ValueMode.Automatic;
                        break;
                }
            }
            else
            {
                // Without a value mode the result is the default enum value. The constructor
                // stores it, but IsAutomaticValueMode is then only meaningful when HasValueMode is
                // true.
                mode = default;
            }
        }

        /// <summary>
        /// Gets list of values that should be sent to boiler.
        /// </summary>
        /// <returns>List of values that should be sent to boiler.</returns>
        /// <exception cref="InvalidOperationException">If returned values list is null or empty.</exception>
        private IReadOnlyList<IValue> GetValuesToSend()
        {
            List<IValue> valuesToSend;
            if (this.IsMultiValueParameter)
            {
                // The base GetNewValues returns null, so a derived class that sets
                // IsMultiValueParameter must override it. The returned elements are copied into a
                // new list.
                valuesToSend = new List<IValue>(GetNewValues(_OriginalValueType));
            }
            else
            {
                var newValue = GetNewValue(_OriginalValueType, this.ValueAndDescriptor.ValueDescriptor.Id);

                if (newValue == null)
                {
                    // In single-value mode a null from GetNewValue is rejected before anything is
                    // sent.
                    throw new InvalidOperationException("New value is null!");
                }

                // A type mismatch is only logged; the new value is still sent.
                if (newValue.GetType() != _OriginalValueType)
                {
                    this.Logger.Warn("Old value type differs from new value type. " +
                                     $"Old={_OriginalValueType.Name}, " +
                                     $"New={newValue.GetType().Name}");
                }

                valuesToSend = new List<IValue> { newValue };
            }

            // This rejects an empty multi-value list, so the send loop always runs at least once.
            if (valuesToSend == null || valuesToSend.Count == 0)
            {
                throw new InvalidOperationException("New values is null or empty!");
            }

            return valuesToSend;
        }

        #endregion // Initialization Helpers

        #region Request Handling

        /// <summary>
        /// Checks if forcing is enabled in current connection.
        /// 
        /// If forcing is NOT enabled, <see cref="CurrentStatus"/> and <see cref="LocalizedMessage"/> properties will be set so that
        /// the next update of the view will show the error message; after that this method will
        /// complete the <see cref="Completion"/> task to close the dialog.
        /// </summary>
        /// <returns><see langword="true"/> if the connection is in forcing mode; otherwise <see langword="false"/>.</returns>
        private async Task<bool> EnsureForcingIsEnabledAsync()
        {
            // The check uses the connection's current status at apply time; nothing is sent when
            // forcing is disabled.
            if (_Connection.StatusInfo.IsForcingEnabled)
            {
                return true;
            }

            // ApplyCommand has already set ProcessingRequest, so this status change hides the
            // progress bar and shows the error text instead.
            this.CurrentStatus = ParameterEditDialogStatus.ForcingNotEnabled;
            this.LocalizedMessage = ViewLocalizationManager.Instance.TXT_FORCE_VALUE_FORCING_NOT_ENABLED;

            // The error stays visible for 1750 ms before the dialog closes with Cancel.
            await Task.Delay(ERROR_DISMISS_DELAY_MS)
                      .ConfigureAwait(false);

            // TrySetResult does nothing if the dialog has already completed, and the null check
            // covers a dialog without a completion source.
            this.Completion?.TrySetResult(DialogResult.Cancel);

            return false;
        }

        /// <summary>
        /// Sends forcing request for a value to the connected device.
        /// </summary>
        /// <param name="newValue">Request parameter.</param>
        /// <param name="cancellationToken">Used to cancel operation.</param>
        /// <returns>Task that represents pending asynchronous operation and can be awaited.</returns>
        private async Task<AbstractResponse> ForceValueAsync(IValue newValue, CancellationToken cancellationToken)
        {
            AbstractResponse response;
            try
            {
                // The token is handed to the request and also used for the minimum-delay wait
                // below.
                var forceRequest = new ForceValueRequest(newValue, cancellationToken);
                var requestTask  = _Connection.ForceValueAsync(forceRequest);

                // Wait at least MIN_PROGRESS_DURATION_MS to be able to show progress.
                await Task.WhenAll(requestTask, Task.Delay(MIN_PROGRESS_DURATION_MS, cancellationToken))
                          .ConfigureAwait(false);

                // Result does not block here, because WhenAll has already finished without
                // throwing.
                response = requestTask.Result;
            }
            catch (TaskCanceledException)
            {
                // TaskCanceledException derives from OperationCanceledException. Both catch blocks
                // produce the same Cancelled response, which
                // CheckResponseForCancellationAsync recognises.
                response = new ForceValueResponse(ResponseState.StatusCode.Cancelled);
            }
            catch (OperationCanceledException)
            {
                response = new ForceValueResponse(ResponseState.StatusCode.Cancelled);
            }

            return response;
        }

        /// <summary>
        /// Sends set request for a value to the connected device.
        /// </summary>
        /// <param name="newValue">Request parameter.</param>
        /// <param name="cancellationToken">Used to cancel operation.</param>
        /// <returns>Task that represents pending asynchronous operation and can be awaited.</returns>
        private async Task<AbstractResponse> SetValueAsync(IValue newValue, CancellationToken cancellationToken)
        {
            AbstractResponse response;
            try
            {
                var setRequest = new SetValueRequest(newValue, cancellationToken);
                // This mirrors ForceValueAsync step for step, but uses a set request and a
                // SetValueResponse.
                var requestTask = _Connection.SetValueAsync(setRequest);

                // Wait at least MIN_PROGRESS_DURATION_MS to be able to show progress.
                await Task.WhenAll(requestTask, Task.Delay(MIN_PROGRESS_DURATION_MS, cancellationToken))
                          .ConfigureAwait(false);

                response = requestTask.Result;
            }
            catch (TaskCanceledException)
            {
                response = new SetValueResponse(ResponseState.StatusCode.Cancelled);
            }
            catch (OperationCanceledException)
            {
                response = new SetValueResponse(ResponseState.StatusCode.Cancelled);
            }

            return response;
        }

        /// <summary>
        /// Verifies if response is <see cref="ResponseState.StatusCode.Cancelled"/> and if it is - cancels the operation gracefully.
        /// </summary>
        /// <param name="response">Response from device that we want to verify.</param>
        private async Task<bool> CheckResponseForCancellationAsync(AbstractResponse response)
        {
            // Only Cancelled counts as cancellation here; any other failure code is left to
            // ApplyCommand's success counting.
            var wasCancelled = response.StatusCode == ResponseState.StatusCode.Cancelled;
            if (wasCancelled)
            {
                // The message comes from the status code and is set before the status, so the
                // Cancelled state appears with its text.
                this.LocalizedMessage = response.StatusCode.GetLocalizedMessage();
                this.CurrentStatus = ParameterEditDialogStatus.Cancelled;

                // The cancellation message stays visible for 1000 ms before the dialog closes with
                // Cancel.
                await Task.Delay(DEFAULT_DISMISS_DELAY_MS)
                          .ConfigureAwait(false);
                
                this.Completion?.TrySetResult(DialogResult.Cancel);
            }

            return wasCancelled;
        }

        #endregion // Request Handling

        #region Apply Command

        /// <summary>
        /// Backing field for <see cref="ApplyCommand"/>
        /// </summary>
        private IAsyncCommand _BackingFieldApplyCommand;

        /// <summary>
        /// Attempts to change the selected value with the newly selected ones.
        /// </summary>
        public IAsyncCommand ApplyCommand
        {
            get
            {
                if (_BackingFieldApplyCommand == null)
                {
                    _BackingFieldApplyCommand = new AsyncCommand(async () =>
                    {
                        // Apply is ignored while a request is running or being cancelled, or once
                        // the dialog has succeeded or been cancelled. After RequestFailed or
                        // NotAllValuesUpdated the user can apply again.
                        if (this.CurrentStatus == ParameterEditDialogStatus.Cancelling
                         || this.CurrentStatus == ParameterEditDialogStatus.Success
                         || this.CurrentStatus == ParameterEditDialogStatus.Cancelled
                         || this.CurrentStatus == ParameterEditDialogStatus.ProcessingRequest)
                        {
                            return;
                        }

                        // Validity is rechecked at apply time and written back, so an invalid
                        // input also refreshes the view's error state.
                        var isValid = VerifyIsInputValid();

                        this.IsInputValid = isValid;
                        if (!isValid)
                        {
                            return;
                        }

                        // The values are built before the status changes. If GetValuesToSend
                        // throws, the exception leaves the command with the status still
                        // unchanged.
                        var valuesToSend = GetValuesToSend();

                        this.CurrentStatus = ParameterEditDialogStatus.ProcessingRequest;
                        this.LocalizedMessage = ViewLocalizationManager.Instance.TXT_VALUE_SET_IN_PROGRESS;

                        // The forcing check runs on every apply, after the processing status is
                        // set, and it may close the dialog itself.
                        if (_DoUseForcingRequest)
                        {
                            // This call may complete the Completion task to close the dialog.
                            if (!await EnsureForcingIsEnabledAsync().ConfigureAwait(false))
                            {
                                return;
                            }
                        }

                        // expectedRequestCount is at least 1, because GetValuesToSend never
                        // returns an empty list.
                        var expectedRequestCount = valuesToSend.Count;
                        var currentSuccessCount = 0;
                        // The token is taken once, so CancelCommand or Dispose cancels every
                        // request sent by this apply.
                        var cancellationToken = _CancellationTokenSource.Token;
                        AbstractResponse lastResponse = null;

                        // Values are sent one at a time, and each reply is awaited before the next
                        // request. A failed value does not stop the loop; only cancellation does.
                        foreach (var newValue in valuesToSend)
                        {
                            var response = _DoUseForcingRequest
                                ? await ForceValueAsync(newValue, cancellationToken).ConfigureAwait(false)
                                : await SetValueAsync(newValue, cancellationToken).ConfigureAwait(false);
                            
                            // Only the final response is kept; its status code becomes the error
                            // text when nothing succeeded.
                            lastResponse = response;

                            // On cancellation the dialog is already closing with Cancel. Any
                            // remaining values are not sent, and earlier successes are not
                            // reported.
                            var wasCancelled = await CheckResponseForCancellationAsync(response).ConfigureAwait(false);
                            if (wasCancelled)
                            {
                                Logger.Warn("Sending new values was cancelled.");
                                return;
                            }

                            if (response.WasSuccessful)
                            {
                                currentSuccessCount++;
                            }
                        }

                        // For example, with 3 values: 3 successes give Success and close with Ok
                        // after 1000 ms, 0 gives RequestFailed, and 2 give NotAllValuesUpdated
                        // with the counts 2 and 3.
                        if (currentSuccessCount == expectedRequestCount)
                        {
                            // All values were successfully set
                            this.CurrentStatus = ParameterEditDialogStatus.Success;
                            // The success message is shown for DEFAULT_DISMISS_DELAY_MS before the
                            // dialog completes.
                            this.LocalizedMessage = ViewLocalizationManager.Instance.TXT_VALUE_SET_SUCCESS;

                            await Task.Delay(DEFAULT_DISMISS_DELAY_MS)
                                      .ConfigureAwait(false);

                            this.Completion?.TrySetResult(DialogResult.Ok);
                        }
                        else if (currentSuccessCount == 0)
                        {
                            // No values were successfully set
                            this.CurrentStatus = ParameterEditDialogStatus.RequestFailed;
                            // lastResponse is set because the loop ran at least once. If responses
                            // failed with different codes, only the last code is shown.
                            this.LocalizedMessage = lastResponse?.StatusCode.GetLocalizedMessage()
                                                  ?? ResponseState.StatusCode.UnknownError.GetLocalizedMessage();
                        }
                        else
                        {
                            // Some, but not all values were successfully set
                            this.CurrentStatus = ParameterEditDialogStatus.NotAllValuesUpdated;
                            // The success count and then the total count are passed as the format
                            // arguments, and invariant culture is used for number formatting.
                            this.LocalizedMessage = string.Format(CultureInfo.InvariantCulture,
                                                                  ViewLocalizationManager.Instance.TXT_VALUE_SET_NOT_ALL_VALUES_SET,
                                                                  currentSuccessCount,
                                                                  expectedRequestCount);
                        }
                    }, this);
                }

                return _BackingFieldApplyCommand;
            }
        }

        #endregion // Apply Command

        #region Cancel Command

        /// <summary>
        /// Backing field for <see cref="CancelCommand"/>
        /// </summary>
        private IAsyncCommand _BackingFieldCancelCommand;

        /// <summary>
        /// Cancels any running operation.
        /// </summary>
        /// <remarks>
        /// If a request is running, the command interrupts this request and notifies the user about the result.
        /// </remarks>
        public IAsyncCommand CancelCommand
        {
            get
            {
                if (_BackingFieldCancelCommand == null)
                {
                    _BackingFieldCancelCommand = new AsyncCommand(() =>
                    {
                        // Cancel does nothing while a cancellation is already pending, or once the
                        // dialog has succeeded or been cancelled.
                        if (CurrentStatus == ParameterEditDialogStatus.Cancelling
                         || CurrentStatus == ParameterEditDialogStatus.Success
                         || CurrentStatus == ParameterEditDialogStatus.Cancelled)
                        {
                            return;
                        }

                        if (CurrentStatus == ParameterEditDialogStatus.ProcessingRequest)
                        {
                            // The message and status are set before the token is cancelled. A
                            // continuation that reacts to the cancellation and sets Cancelled
                            // therefore cannot be overwritten by Cancelling afterwards.
                            LocalizedMessage = ViewLocalizationManager.Instance.TXT_IS_CANCELLING;
                            CurrentStatus = ParameterEditDialogStatus.Cancelling;

                            // Cancelling the token ends the minimum-progress wait with an
                            // exception. The apply loop then receives a Cancelled response,
                            // sets Cancelled and closes the dialog after 1000 ms.
                            _CancellationTokenSource.Cancel();
                        }
                        else
                        {
                            // With no request running, for example while idle or after
                            // RequestFailed, the dialog closes immediately with Cancel.
                            Completion?.TrySetResult(DialogResult.Cancel);
                        }
                    }, this);
                }

                return _BackingFieldCancelCommand;
            }
        }

        #endregion // Cancel Command

        #region Set Default Value Command

        /// <summary>
        /// Backing field for <see cref="SetDefaultValueCommand"/>
        /// </summary>
        private IAsyncCommand _BackingFieldSetDefaultValueCommand;

        /// <summary>
        /// Sets the default value for this value and tries to send the request to connected device.
        /// 
        /// This command just chains calls to <see cref="SetDefaultValue"/> and <see cref="ApplyCommand"/>.
        /// </summary>
        public IAsyncCommand SetDefaultValueCommand
        {
            get
            {
                if (_BackingFieldSetDefaultValueCommand == null)
                {
                    _BackingFieldSetDefaultValueCommand = new AsyncCommand(async () =>
                    {
                        // The same busy and finished states as in ApplyCommand are checked here,
                        // so SetDefaultValue cannot change the input while a request is running or
                        // after the dialog has finished.
                        if (!HasDefaultValue
                         || CurrentStatus == ParameterEditDialogStatus.Cancelling
                         || CurrentStatus == ParameterEditDialogStatus.Success
                         || CurrentStatus == ParameterEditDialogStatus.Cancelled
                         || CurrentStatus == ParameterEditDialogStatus.ProcessingRequest)
                        {
                            return;
                        }

                        // SetDefaultValue must update the derived class's input state, because
                        // ApplyCommand then validates and sends exactly what GetNewValue or
                        // GetNewValues return.
                        SetDefaultValue();
                        await ApplyCommand.ExecuteAsync().ConfigureAwait(false);
                    }, this);
                }

                return _BackingFieldSetDefaultValueCommand;
            }
        }

        #endregion // Set Default Value Command

        #region IDisposable

        /// <summary>
        /// Disposes the instance and releases all associated resources.
        /// </summary>
        public void Dispose()
        {
            // Dispose is idempotent: the flag makes a second call return at once, so the token
            // source is cancelled and disposed only once.
            if (_IsDisposed)
            {
                return;
            }

            _IsDisposed = true;

            try
            {
                // Cancelling before disposing lets a running apply observe the cancellation
                // instead of touching a disposed source.
                _CancellationTokenSource.Cancel();
                _CancellationTokenSource.Dispose();
            }
            catch (ObjectDisposedException)
            {
            }
            catch (AggregateException)
            {
                // some asynchronous operation did throw an exception
            }
        }

        #endregion IDisposable

    }
}
