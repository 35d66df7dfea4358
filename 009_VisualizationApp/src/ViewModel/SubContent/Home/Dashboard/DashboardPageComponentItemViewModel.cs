/*
 * Shows one dashboard component: its caption, its status value and up to four of its values, kept
 * current from updates pushed by the components model. On resume it rebuilds the shown values,
 * computes the caption, registers itself as observer and subscribes to the ids of the caption
 * value, shown values and status. On suspend it unregisters and empties the shown list. Each
 * incoming update is matched against the status, the caption value and the shown values under one
 * lock, and only real changes raise notifications or refresh the caption. A change to Disconnected
 * resets the status and shown values.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Common.Util;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Caching;
using Communication.Common.Client;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using Communication.Common.Values.Service;
using Communication.Connection;
using Communication.Manager;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Components;
using Visualization.App.Utils;

#pragma warning disable 618

namespace Visualization.App.ViewModel.SubContent.Home.Dashboard
{
	internal class DashboardPageComponentItemViewModel : BaseViewModel, IValueObserver
	{
		/// <summary>
		/// Cap on the rows listed per component, applied both to overview values and to the
		/// fallback list.
		/// </summary>
		private const int NUMBER_OF_VALUES_TO_SHOW = 4;

		private readonly string _ConnectionId;
		/// <summary>
		/// Guards ValueInfos, StatusInfo and the caption value, which are touched by value
		/// callbacks, connection callbacks and resume/suspend.
		/// </summary>
		private readonly object _ValueInfosLock = new object();
		/// <summary>
		/// Text id whose string is shown when the caption value is absent, blank or "---".
		/// </summary>
		private readonly ITextId _CaptionDefaultTextId;
		private readonly ValueAndDescriptor? _CaptionValueAndDescriptor;

		public DashboardPageComponentItemViewModel(string connectionId, Component component, ConnectionCacheKey connectionCacheKey)
		{
			Component = component;
			ConnectionCacheKey = connectionCacheKey;
			_ConnectionId = connectionId;
			_CaptionDefaultTextId = component.CaptionTextId;

			if (component.Status != null)
			{
				// ReloadValues replaces this StatusInfo with a fresh one on every resume.
				StatusInfo = new ValueAndDescriptor(component.Status, connectionCacheKey);
			}
			if (component.CaptionValueDescriptor != null)
			{
				_CaptionValueAndDescriptor = new ValueAndDescriptor(component.CaptionValueDescriptor, connectionCacheKey);
			}
		}

		public override Task OnResumeAsync()
		{
			// ReloadValues has to run first: the subscription ids below are read from the
			// ValueInfos it fills, so in the other order no shown value would be subscribed.
			ReloadValues();
			UpdateComponentCaption();

			IComponentsModel componentsModel = SimpleIoc.Default.GetInstance<IComponentsModel>();
			componentsModel.RegisterForValueChanges(_ConnectionId, this);

			var ids = new List<string>();
			lock (_ValueInfosLock)
			{
				if (_CaptionValueAndDescriptor != null)
				{
					ids.Add(_CaptionValueAndDescriptor.ValueDescriptor.Id);
				}
				ids.AddRange(ValueInfos.Select(x => x.ValueAndDescriptor.ValueDescriptor.Id));
				if (StatusInfo != null)
				{
					ids.Add(StatusInfo.ValueDescriptor.Id);
				}
			}
			// No subscription request is made for a component with no caption value, no shown
			// values and no status.
			if (ids.Count != 0)
			{
				componentsModel.UpdateValueSubscriptionAdd(_ConnectionId, this, ids);
			}

			return Task.CompletedTask;
		}

		public override Task OnSuspendAsync()
		{
			SimpleIoc.Default.GetInstance<IComponentsModel>().UnregisterFromValueChanges(_ConnectionId, this);
			lock (_ValueInfosLock)
			{
				// Updates that arrive after this match no row; the list is rebuilt on the next
				// resume.
				ValueInfos.Clear();
			}

			return Task.CompletedTask;
		}

		public void OnValuesReceived(object sender, ValueChangedEventArgs args)
		{
			bool dirtyStatus = false;
			bool dirtyCaption = false;
			lock (_ValueInfosLock)
			{
				foreach (IValue update in args.ValueUpdates)
				{
					// UpdateValue takes the value by ref, so the caption check and the row lookup
					// below see whatever the status update left in it.
					IValue value = update;
					if (StatusInfo != null && StatusInfo.UpdateValue(ref value))
					{
						dirtyStatus = true;
					}
					if (_CaptionValueAndDescriptor != null && _CaptionValueAndDescriptor.UpdateValue(ref value))
					{
						dirtyCaption = true;
					}
					// Rows are matched by descriptor id; an update for an id not shown is dropped,
					// and if two rows share an id only the first is updated.
					ValueInfos.FirstOrDefault(v => v.ValueAndDescriptor.ValueDescriptor.Id == value.Id)?.UpdateValue(value);
				}
			}

			// Notifications happen after the lock is released; UpdateComponentCaption takes the
			// lock on its own.
			if (dirtyStatus)
			{
				RaisePropertyChanged(() => StatusInfo);
			}
			if (dirtyCaption)
			{
				UpdateComponentCaption();
			}
		}

		public void OnConnectionStatusChanged(object sender, ConnectionStatusChangedEventArgs args)
		{
			// Only a change to Disconnected clears values; every other status leaves them as they are.
			if (args.Status != ConnectionStatus.Disconnected)
			{
				return;
			}

			lock (_ValueInfosLock)
			{
				if (StatusInfo != null)
				{
					StatusInfo.ResetValues();
					RaisePropertyChanged(() => StatusInfo);
				}
				foreach (ValueAndDescriptorViewModel valueAndDescriptorViewModel in ValueInfos)
				{
					valueAndDescriptorViewModel.ResetValues();
				}
			}
		}

		public IList<ValueAndDescriptorViewModel> ValueInfos { get; } = new List<ValueAndDescriptorViewModel>();
		public ValueAndDescriptor? StatusInfo { get; private set; }
		public Component Component { get; }
		public ConnectionCacheKey ConnectionCacheKey { get; }

		/// <summary>
		/// The setter raises a change only when the text differs, so repeated caption updates with
		/// equal text stay silent.
		/// </summary>
		private string _BackingFieldComponentCaption = string.Empty;
		public string ComponentCaption
		{
			get => _BackingFieldComponentCaption;
			private set
			{
				if (_BackingFieldComponentCaption == value)
				{
					return;
				}

				_BackingFieldComponentCaption = value;
				RaisePropertyChanged(() => ComponentCaption);
			}
		}

		private void ReloadValues()
		{
			IBoilerConnection? conn = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(_ConnectionId);

			if (conn == null)
			{
				Logger.Error("[DashboardPageComponentItemViewModel.ReloadValues] Connection could not be resolved.");
				return;
			}

			// Overview values keep their order and only the first four visible ones are taken;
			// with six overview values and the second hidden, the first, third, fourth and fifth
			// are shown.
			List<IValueDescriptor>? shownValues = Component.OverviewValues?
				.Where(x => conn.IsValueVisible(x))
				.Take(NUMBER_OF_VALUES_TO_SHOW)
				.ToList();

			// Falls back when there are no overview values or none of them is visible: the first
			// four visible non-ManualOperation values of the flattened value tree.
			if (shownValues == null || shownValues.IsEmpty())
			{
				var defaultValues = Component.Values.Flatten()
					.Where(v => v.ValueCategory != ValueCategory.ManualOperation);

				var visibleValues = new List<IValueDescriptor>(NUMBER_OF_VALUES_TO_SHOW);
				// Stops as soon as four visible values are collected, so the rest of the flattened
				// tree is not checked for visibility.
				foreach (IValueDescriptor defaultValue in defaultValues)
				{
					if (visibleValues.Count == NUMBER_OF_VALUES_TO_SHOW)
					{
						break;
					}

					if (conn.IsValueVisible(defaultValue))
					{
						visibleValues.Add(defaultValue);
					}
				}

				shownValues = visibleValues;
			}

			lock (_ValueInfosLock)
			{
				// Rows are rebuilt on each reload instead of reused, which drops any values held
				// by the previous rows.
				ValueInfos.Clear();
				foreach (IValueDescriptor desc in shownValues)
				{
					ValueInfos.Add(new ValueAndDescriptorViewModel(new ValueAndDescriptor(desc, ConnectionCacheKey)));
				}

				IValueDescriptor? statusDesc = Component.Status;
				// A component without a status descriptor gets a null StatusInfo, which the other
				// methods check before use.
				StatusInfo = statusDesc != null ? new ValueAndDescriptor(statusDesc, ConnectionCacheKey) : null;
			}

			RaisePropertyChanged(() => ValueInfos);
			RaisePropertyChanged(() => StatusInfo);
		}

		private void UpdateComponentCaption()
		{
			lock (_ValueInfosLock)
			{
				// The caption value, formatted in the UI culture, wins unless it is blank or
				// "---"; then the default text id is resolved through the language manager for
				// this connection's cache key.
				if (_CaptionValueAndDescriptor?.Value != null)
				{

					string? stringValue = ValueConversionUtil.ToString(in _CaptionValueAndDescriptor, ViewLocalizationManager.Instance.UiCulture);
					if (!string.IsNullOrWhiteSpace(stringValue) && stringValue != "---")
					{
						ComponentCaption = stringValue;
						return;
					}
				}
			}

			ILanguageManager languageManager = SimpleIoc.Default.GetInstance<ILanguageManager>();
			ComponentCaption = languageManager.GetString(_CaptionDefaultTextId, ConnectionCacheKey);
		}
	}
}
