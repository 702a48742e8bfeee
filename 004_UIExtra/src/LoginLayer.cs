using System;
using Composition.Layers;
using Composition.Nodes;
using ExternalData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Tools;
using UI;

namespace UIExtra
{
	/// <summary>
	/// The login screen. On its first update it says whether there are saved logins; ShowLogin asks for a
	/// service's name and password and signs in with them on the loading queue.
	/// </summary>
	public class LoginLayer : CompositorLayer
	{
		private readonly WorkQueue workQueue;
		private bool loginsChecked;

		public event Action<bool> Complete;

		public LoginForm Form { get; }

		public LoginLayer(GraphicsDevice graphicsDevice, WorkQueue workQueue) : base(graphicsDevice)
		{
			this.workQueue = workQueue;
			Form = new LoginForm(this) { Visible = false };
			Root.AddChild(Form);
		}

		protected override void OnUpdate(GameTime gameTime)
		{
			// Logins are checked on the first update, once the layer is on the stack and the game
			// has subscribed to Complete.
			if (!loginsChecked)
			{
				loginsChecked = true;
				workQueue.Enqueue("Checking logins", () => Complete?.Invoke(LoginManager.Instance?.HasAnyLogin() ?? false));
			}
			base.OnUpdate(gameTime);
		}

		public void ShowLogin(SyncType syncType)
		{
			Form.SyncType = syncType;
			Form.Password = null;
			Form.Visible = true;
		}

		internal void Submit(SyncType syncType, string name, string password)
		{
			workQueue.Enqueue("Logging in to " + syncType, () =>
			{
				if (LoginManager.Instance.Login(syncType, name + ":" + password, out string error))
				{
					Form.Visible = false;
					Complete?.Invoke(true);
				}
				else
				{
					LayerStack?.GetLayer<PopupLayer>()?.PopupMessage("Login to " + syncType + " failed: " + error);
				}
			});
		}
	}

	/// <summary>
	/// The name and password fields and the Login and Cancel buttons.
	/// </summary>
	public class LoginForm : Node
	{
		private readonly LoginLayer layer;

		public SyncType SyncType { get; set; }
		public string Name { get; set; }
		public string Password { get; set; }

		public LoginForm(LoginLayer layer)
		{
			this.layer = layer;
		}

		public void Login()
		{
			layer.Submit(SyncType, Name, Password);
		}

		public void Cancel()
		{
			Visible = false;
		}
	}
}
