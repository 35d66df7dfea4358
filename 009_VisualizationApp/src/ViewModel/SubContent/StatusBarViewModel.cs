using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Timers;
using Common;
using Communication.Common.Client;
using Communication.Common.Values;
using Communication.Common.Values.Service;
using Communication.Connection;
using Communication.Manager;
using CDE.MVVM.Navigation;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Settings;

namespace Visualization.App.ViewModel.SubContent
{
  internal class StatusBarViewModel : BaseViewModel, IValueObserver, IDisposable
  {
    #region Variables

    private Timer _UpTimeTimer;
    private ConnectionInfo _ConnectionInfo;

    private AbstractDataSourceInfo _BackingFieldSelectedTabSourceInfo;

    #endregion

    #region Properties & Indexers

    public AbstractDataSourceInfo SelectedTabSourceInfo
    {
      get => _BackingFieldSelectedTabSourceInfo;
      private set
      {
        if (value == _BackingFieldSelectedTabSourceInfo)
          return;
        _BackingFieldSelectedTabSourceInfo = value;
        RaisePropertyChanged(nameof(SelectedTabSourceInfo));
      }
    }

    private string _ConnectionVersion = string.Empty;

    public string ConnectionVersion
    {
      get => _ConnectionVersion;
      private set
      {
        if (_ConnectionVersion == value)
          return;
        _ConnectionVersion = value;
        RaisePropertyChanged(nameof(ConnectionVersion));
      }
    }


    private int _ConnectionUpDays;

    public int ConnectionUpDays
    {
      get => _ConnectionUpDays;
      set
      {
        if (_ConnectionUpDays == value)
          return;
        _ConnectionUpDays = value;
        RaisePropertyChanged(nameof(ConnectionUpDays));
      }
    }

    private string _ConnectionUpTime;

    public string ConnectionUpTime
    {
      get => _ConnectionUpTime;
      private set
      {
        if (_ConnectionUpTime == value)
          return;
        _ConnectionUpTime = value;
        RaisePropertyChanged(nameof(ConnectionUpTime));
      }
    }

    private Communication.Common.Client.ConnectionStatus _CurrentConnectionStatus;

    public Communication.Common.Client.ConnectionStatus CurrentConnectionStatus
    {
      get => _CurrentConnectionStatus;
      set
      {
        if (_CurrentConnectionStatus == value)
          return;
        _CurrentConnectionStatus = value;
        RaisePropertyChanged(nameof(CurrentConnectionStatus));
        RaisePropertyChanged(nameof(IsConnected));
      }
    }

    public bool IsConnected
    {
      get => CurrentConnectionStatus == Communication.Common.Client.ConnectionStatus.ConnectedUnstable ||
             CurrentConnectionStatus == Communication.Common.Client.ConnectionStatus.Connected;
    }

    public ValueAndDescriptor BoilerPlantStatusValue { get; private set; }

    public ValueAndDescriptor BoilerStatusValue { get; private set; }

    private string _ImportedAtTimestamp;

    public string ImportedAtTimestamp
    {
      get => _ImportedAtTimestamp;
      set
      {
        if (_ImportedAtTimestamp == value)
          return;
        _ImportedAtTimestamp = value;
        RaisePropertyChanged(nameof(ImportedAtTimestamp));
      }
    }

    #endregion

    public StatusBarViewModel(INavigationController navigationController, IBusyController busyController, AbstractDataSourceInfo selectedTabSourceInfo)
      : base(SimpleIoc.Default.GetInstance<IDialogController>(), navigationController, busyController)
    {
      SelectedTabSourceInfo = selectedTabSourceInfo;
    }

    public override Task OnResumeAsync()
    {
      if (SelectedTabSourceInfo == null)
        return Task.CompletedTask;

      var uiCulture = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings.CultureSettings.UiCulture;

      switch (SelectedTabSourceInfo.SourceType)
      {
        case DataSourceType.ConnectedBoiler:
          var conn = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(SelectedTabSourceInfo.SourceId);
          if (conn != null)
          {
            _ConnectionInfo = conn.ConnectionInfo;
            ConnectionVersion = _ConnectionInfo.BoilerSoftwareVersion?.ToString(uiCulture, true);

            RegisterForStatusValueUpdates(conn);
            StartUpTimeTimer(_ConnectionInfo.ConnectedTimestamp);
          }
          break;
        case DataSourceType.Imported:
          var importedInfo = SelectedTabSourceInfo as ImportedDataSourceInfo;
          if (importedInfo != null)
            ImportedAtTimestamp = (importedInfo.  CreationTimestamp > DateTime.UnixEpoch ? importedInfo.CreationTimestamp : importedInfo.ImportTimestamp)
              .ToString("g", uiCulture);
          else
            ImportedAtTimestamp = string.Empty;
          break;
        default:
          throw new InvalidOperationException($"Data source type '{SelectedTabSourceInfo.SourceType.ToString()}' cannot be handled by the status bar.");
      }

      return Task.CompletedTask;
    }

    public override Task OnSuspendAsync()
    {
      if (SelectedTabSourceInfo == null)
        return Task.CompletedTask;

      switch (SelectedTabSourceInfo.SourceType)
      {
        case DataSourceType.ConnectedBoiler:
          var connection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(SelectedTabSourceInfo.SourceId);
          connection?.DataService.UnregisterObserver(this);
          goto case DataSourceType.Imported;
        default:
          throw new InvalidOperationException($"Data source type '{SelectedTabSourceInfo.SourceType.ToString()}' cannot be handled by the status bar.");
        case DataSourceType.Imported:
          // Reset needed members
          if (_UpTimeTimer != null)
          {
            _UpTimeTimer.Elapsed -= UpTimeTimerOnElapsed;
            _UpTimeTimer.Stop();
            _UpTimeTimer.Dispose();
            _UpTimeTimer = null;
          }
          ConnectionVersion = string.Empty;
          ConnectionUpTime = string.Empty;
          BoilerPlantStatusValue = null;
          BoilerStatusValue = null;
          RaisePropertyChanged(nameof(BoilerPlantStatusValue));
          RaisePropertyChanged(nameof(BoilerStatusValue));
          
          ImportedAtTimestamp= string.Empty;
          break;
      }

      return Task.CompletedTask;
    }

    private void RegisterForStatusValueUpdates(IBoilerConnection conn)
    {
      if (conn == null)
        return;

      var status = conn.StatusInfo;
      var key = conn.ConnectionInfo.CacheKey;

      if (status?.BoilerPlantStatusValue != null)
        BoilerPlantStatusValue = new ValueAndDescriptor(status.BoilerPlantStatusValue, key);
      if (status?.BoilerStatusValue != null)
        BoilerStatusValue = new ValueAndDescriptor(status.BoilerStatusValue, key);

      conn.DataService.Register(this, IValueDataService.NotifyMode.RequestedSamplingRate);
      if (BoilerPlantStatusValue != null || BoilerStatusValue != null)
      {
        var subscribe = new List<string>(2);
        if (!string.IsNullOrEmpty(BoilerPlantStatusValue?.ValueDescriptor?.Id))
          subscribe.Add(BoilerPlantStatusValue.ValueDescriptor.Id);
        if (!string.IsNullOrEmpty(BoilerStatusValue?.ValueDescriptor?.Id))
          subscribe.Add(BoilerStatusValue.ValueDescriptor.Id);
        conn.DataService.UpdateSubscriptionAdd(this, subscribe);
      }
    }

    private void StartUpTimeTimer(DateTime ts)
    {
      UpdateConnectionUpDaysAndUpTime(ts);
      _UpTimeTimer = new Timer(TimeSpan.FromSeconds(1).TotalMilliseconds);
      _UpTimeTimer.Elapsed += UpTimeTimerOnElapsed;
      _UpTimeTimer.Start();
      _UpTimeTimer.AutoReset = true;
    }

    private void UpTimeTimerOnElapsed(object sender, ElapsedEventArgs e)
    {
      UpdateConnectionUpDaysAndUpTime(_ConnectionInfo?.ConnectedTimestamp);
    }

    private void UpdateConnectionUpDaysAndUpTime(DateTime? ts)
    {
      if (!ts.HasValue || ts == DateTime.MinValue)
      {
        ConnectionUpDays = 0;
        ConnectionUpTime = string.Empty;
        return;
      }

      var span = DateTime.Now.Subtract(ts.Value);
      ConnectionUpDays = span.Days;
      ConnectionUpTime =
        $"{span.Hours.ToString(format: "D2", CultureInfo.InvariantCulture)}:{span.Minutes.ToString(format: "D2", CultureInfo.InvariantCulture)}:{span.Seconds.ToString(format: "D2", CultureInfo.InvariantCulture)}";
    }

    #region Implementation of IValueObserver

    public void OnValuesReceived(object sender, ValueChangedEventArgs args)
    {
      foreach (var val in args.ValueUpdates)
      {
        var value = val;
        if (value == null)
          continue;

        var idBoilerPlantStatus = BoilerPlantStatusValue?.ValueDescriptor?.Id;
        var idBoilerStatus = BoilerStatusValue?.ValueDescriptor?.Id;

        if (!string.IsNullOrEmpty(idBoilerPlantStatus) && idBoilerPlantStatus.Equals(value.Id, StringComparison.Ordinal))
        {
          BoilerPlantStatusValue.UpdateValue(ref value);
          RaisePropertyChanged(nameof(BoilerPlantStatusValue));
        }
        else if (!string.IsNullOrEmpty(idBoilerStatus) && idBoilerStatus.Equals(value.Id, StringComparison.Ordinal))
        {
          BoilerStatusValue.UpdateValue(ref value);
          RaisePropertyChanged(nameof(BoilerStatusValue));
        }
      }
    }

    public void OnConnectionStatusChanged(object sender, ConnectionStatusChangedEventArgs args)
    {
      CurrentConnectionStatus = args.Status;
    }

    #endregion

    #region Implementation of IDisposable

    public void Dispose()
    {
      if (_UpTimeTimer != null)
      {
        _UpTimeTimer.Elapsed -= UpTimeTimerOnElapsed;
        _UpTimeTimer.Dispose();
        _UpTimeTimer = null;
      }
    }

    #endregion
  }
}
