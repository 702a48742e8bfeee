using System.Collections.Generic;
using System.Linq;
using Composition.Nodes;
using ExternalData;
using Tools;
using UI;
using UI.Nodes;

namespace UIExtra
{
	/// <summary>
	/// The event selector with a Download button (events from the services logged in to) and a
	/// Login button.
	/// </summary>
	public class EventSelectorSyncEditor : EventSelectorEditor
	{
		public LoginManager LoginManager { get; }
		public IconButtonNode DownloadButton { get; }
		public IconButtonNode LoginButton { get; }

		public EventSelectorSyncEditor(LoginManager loginManager, BannerNode banner, Profile profile) : base(banner, profile)
		{
			LoginManager = loginManager;
			var theme = Theme.Current;
			DownloadButton = new IconButtonNode("img/download.png", "Download", theme.RightControls.Foreground, theme.Hover.XNA, theme.RightControls.Text.XNA, 0.3f);
			LoginButton = new IconButtonNode("img/login.png", "Login", theme.RightControls.Foreground, theme.Hover.XNA, theme.RightControls.Text.XNA, 0.3f);
			AddChild(DownloadButton);
			AddChild(LoginButton);
		}

		/// <summary>
		/// The visible buttons share the bottom row from the right, one tenth of the width each.
		/// </summary>
		public void AlignVisibleButtons()
		{
			var visible = new[] { LoginButton, DownloadButton }.Where(b => b.Visible).ToList();
			for (int i = 0; i < visible.Count; i++)
				visible[i].RelativeBounds = new RectangleF(0.9f - 0.1f * i, 0.9f, 0.1f, 0.1f);
			RequestLayout();
		}
	}

	/// <summary>
	/// The events to download, from every service logged in to; picking one raises OnSelected.
	/// </summary>
	public class EventDownloadSelector : Node
	{
		public List<RemoteEventInfo> Events { get; }

		public event System.Action<RemoteEventInfo> OnSelected;

		public EventDownloadSelector(List<RemoteEventInfo> events)
		{
			Events = events;
		}

		public void Select(RemoteEventInfo remoteEventInfo)
		{
			OnSelected?.Invoke(remoteEventInfo);
		}
	}
}
