/*
 * Describes one badge on a source tab. Each kind gets fixed icon and tint brush keys through the
 * CreateBadge factory, since the constructor is private. Icon and tint raise change notifications
 * only when given a different value, and the resume and suspend hooks do nothing.
 */
using System;
using System.Threading.Tasks;

namespace Visualization.App.ViewModel.Tab {
	internal class SourceTabBadgeViewModel : BaseViewModel {
		private SourceTabBadgeViewModel(string svgIconPath, string tintBrushKey, BadgeType type) {
			this._BackingFieldSvgIconPath = svgIconPath;
			this._BackingFieldTintBrushKey = tintBrushKey;
			this.Type = type;
		}

		/// <summary>
		/// Maps each BadgeType to its icon and brush keys; any other value, such as an out-of-range
		/// integer cast to the enum, throws ArgumentOutOfRangeException.
		/// </summary>
		public static SourceTabBadgeViewModel CreateBadge(BadgeType badgeType) {
			switch (badgeType) {
				case BadgeType.ConnectionStatus:
					return new SourceTabBadgeViewModel("INFO_Error", "AlarmRed", badgeType);
				case BadgeType.Forcing:
					return new SourceTabBadgeViewModel("UI_ForceOn", "OkGreen", badgeType);
				case BadgeType.ReloadingComponents:
					return new SourceTabBadgeViewModel("UI_Update", "ReloadComponentsBadgeColorBrush", badgeType);
				default:
					throw new ArgumentOutOfRangeException(nameof(badgeType), "Badge for the given type not implemented!");
			}
		}

		/// <summary>
		/// Set only at construction, so a badge keeps its kind even if its icon or tint later
		/// change.
		/// </summary>
		public BadgeType Type { get; }

		private string _BackingFieldSvgIconPath;
		public string SvgIconPath {
			get {
				return this._BackingFieldSvgIconPath;
			}
			set {
				// An unchanged value returns early, so bound views are not notified needlessly.
				if (Equals(this._BackingFieldSvgIconPath, value))
					return;
				this._BackingFieldSvgIconPath = value;
				this.RaisePropertyChanged(nameof(this.SvgIconPath));
			}
		}

		private string _BackingFieldTintBrushKey;
		public string TintBrushKey {
			get {
				return this._BackingFieldTintBrushKey;
			}
			set {
				if (Equals(this._BackingFieldTintBrushKey, value))
					return;
				this._BackingFieldTintBrushKey = value;
				this.RaisePropertyChanged(nameof(this.TintBrushKey));
			}
		}

		public override Task OnResumeAsync() {
			return Task.CompletedTask;
		}

		public override Task OnSuspendAsync() {
			return Task.CompletedTask;
		}

		public enum BadgeType {
			Forcing,
			ConnectionStatus,
			ReloadingComponents
		}
	}
}
