/*
 * Builds the emulator's window and joins its parts. These are the system of emulated devices, the
 * database file, and a web server whose requests go to an ApiDispatcher over both. Buttons add and
 * remove devices, whose list is bound to the system, and restart the server on new ports. The
 * status line shows the ports and the connection count.
 */
namespace Quatezo.Emulator
{
	using System;
	using System.ComponentModel;
	using System.Drawing;
	using System.IO;
	using System.Windows.Forms;

	public class MainForm : Form
	{
		private IContainer components;
		private ListBox _deviceListBox;
		private ComboBox _deviceTypeComboBox;
		private Button _addButton;
		private Button _removeButton;
		private Button _networkSettingsButton;
		private Label _statusLabel;
		private FlowLayoutPanel _buttonLayoutPanel;

		private EmulatedSystem _system;
		private ArmadaDatabase _database;
		private WebServerComponent _webServer;
		private UInt32 _nextSerialNumber = 1;

		public MainForm()
		{
			InitializeComponent();

			_system = new EmulatedSystem();
			_database = new ArmadaDatabase(DatabaseFileName);
			// The server is given the designer's container, which the form's Dispose disposes.
			// That container exists only after InitializeComponent has run.
			_webServer = new WebServerComponent(components);
			_webServer.Dispatcher = new ApiDispatcher(_system, _database).Dispatch;
			_webServer.ConnectionCountChanged += OnConnectionCountChanged;

			_deviceTypeComboBox.DataSource = DeviceTypes.Modules;
			_deviceListBox.DataSource = _system.Devices;

			_webServer.Start();
			UpdateStatus();
		}

		private static String DatabaseFileName
		{
			get
			{
				var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quatezo.Emulator");
				Directory.CreateDirectory(folder);
				return Path.Combine(folder, "armada.db");
			}
		}

		private void OnAddClick(object sender, EventArgs e)
		{
			var type = (DeviceType)_deviceTypeComboBox.SelectedItem;
			// Serial numbers count up from 1 for the life of the window and start at 1 again on
			// each launch.
			var serialNumber = _nextSerialNumber++;
			// The lower-case type name and six lower-case hex digits: MX840 with serial 26 gives
			// "mx840-00001a".
			var name = String.Format("{0}-{1:x6}", type.Name.ToLowerInvariant(), serialNumber);
			_system.AddDevice(new EmulatedDevice(type.Name, name, serialNumber));
		}

		private void OnRemoveClick(object sender, EventArgs e)
		{
			var device = (EmulatedDevice)_deviceListBox.SelectedItem;
			if (device != null)
				_system.RemoveDevice(device);
		}

		private void OnNetworkSettingsClick(object sender, EventArgs e)
		{
			using (var dialog = new NetworkSettingsDialog())
			{
				dialog.HttpPort = _webServer.HttpPort;
				dialog.HttpsPort = _webServer.HttpsPort;
				if (dialog.ShowDialog(this) != DialogResult.OK)
					return;

				// The server is stopped before the ports change and started again after them.
				_webServer.Stop();
				_webServer.HttpPort = dialog.HttpPort;
				_webServer.HttpsPort = dialog.HttpsPort;
				_webServer.Start();
				UpdateStatus();
			}
		}

		private void OnConnectionCountChanged(object sender, EventArgs e)
		{
			UpdateStatus();
		}

		private void UpdateStatus()
		{
			// A port with no value shows as "off".
			_statusLabel.Text = String.Format("HTTP port: {0}    HTTPS port: {1}    Connections: {2}",
				_webServer.HttpPort.HasValue ? _webServer.HttpPort.ToString() : "off",
				_webServer.HttpsPort.HasValue ? _webServer.HttpsPort.ToString() : "off",
				_webServer.ConnectionCount);
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			_system.Dispose();
			base.OnFormClosed(e);
		}

		/// <summary>
		/// The system is disposed in OnFormClosed. Here the components, and with them the server,
		/// are disposed before the database that its dispatcher uses.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
				_database.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this._deviceListBox = new System.Windows.Forms.ListBox();
			this._buttonLayoutPanel = new System.Windows.Forms.FlowLayoutPanel();
			this._deviceTypeComboBox = new System.Windows.Forms.ComboBox();
			this._addButton = new System.Windows.Forms.Button();
			this._removeButton = new System.Windows.Forms.Button();
			this._networkSettingsButton = new System.Windows.Forms.Button();
			this._statusLabel = new System.Windows.Forms.Label();
			this._buttonLayoutPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// _deviceListBox
			// 
			this._deviceListBox.DisplayMember = "Name";
			this._deviceListBox.Dock = System.Windows.Forms.DockStyle.Fill;
			this._deviceListBox.IntegralHeight = false;
			this._deviceListBox.Name = "_deviceListBox";
			this._deviceListBox.TabIndex = 0;
			// 
			// _buttonLayoutPanel
			// 
			this._buttonLayoutPanel.AutoSize = true;
			this._buttonLayoutPanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
			this._buttonLayoutPanel.Controls.Add(this._deviceTypeComboBox);
			this._buttonLayoutPanel.Controls.Add(this._addButton);
			this._buttonLayoutPanel.Controls.Add(this._removeButton);
			this._buttonLayoutPanel.Controls.Add(this._networkSettingsButton);
			this._buttonLayoutPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
			this._buttonLayoutPanel.Name = "_buttonLayoutPanel";
			this._buttonLayoutPanel.Padding = new System.Windows.Forms.Padding(5);
			this._buttonLayoutPanel.TabIndex = 1;
			// 
			// _deviceTypeComboBox
			// 
			this._deviceTypeComboBox.DisplayMember = "Name";
			this._deviceTypeComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this._deviceTypeComboBox.Margin = new System.Windows.Forms.Padding(3, 6, 3, 3);
			this._deviceTypeComboBox.Name = "_deviceTypeComboBox";
			this._deviceTypeComboBox.Size = new System.Drawing.Size(120, 24);
			this._deviceTypeComboBox.TabIndex = 0;
			// 
			// _addButton
			// 
			this._addButton.AutoSize = true;
			this._addButton.Name = "_addButton";
			this._addButton.Size = new System.Drawing.Size(100, 33);
			this._addButton.TabIndex = 1;
			this._addButton.Text = "Add Device";
			this._addButton.UseVisualStyleBackColor = true;
			this._addButton.Click += new System.EventHandler(this.OnAddClick);
			// 
			// _removeButton
			// 
			this._removeButton.AutoSize = true;
			this._removeButton.Name = "_removeButton";
			this._removeButton.Size = new System.Drawing.Size(100, 33);
			this._removeButton.TabIndex = 2;
			this._removeButton.Text = "Remove Device";
			this._removeButton.UseVisualStyleBackColor = true;
			this._removeButton.Click += new System.EventHandler(this.OnRemoveClick);
			// 
			// _networkSettingsButton
			// 
			this._networkSettingsButton.AutoSize = true;
			this._networkSettingsButton.Name = "_networkSettingsButton";
			this._networkSettingsButton.Size = new System.Drawing.Size(140, 33);
			this._networkSettingsButton.TabIndex = 3;
			this._networkSettingsButton.Text = "Network Settings...";
			this._networkSettingsButton.UseVisualStyleBackColor = true;
			this._networkSettingsButton.Click += new System.EventHandler(this.OnNetworkSettingsClick);
			// 
			// _statusLabel
			// 
			this._statusLabel.AutoSize = true;
			this._statusLabel.Dock = System.Windows.Forms.DockStyle.Bottom;
			this._statusLabel.Name = "_statusLabel";
			this._statusLabel.Padding = new System.Windows.Forms.Padding(5);
			this._statusLabel.TabIndex = 2;
			// 
			// MainForm
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			this.ClientSize = new System.Drawing.Size(560, 360);
			this.Controls.Add(this._deviceListBox);
			this.Controls.Add(this._buttonLayoutPanel);
			this.Controls.Add(this._statusLabel);
			this.Name = "MainForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "CX23-R Emulator";
			this._buttonLayoutPanel.ResumeLayout(false);
			this._buttonLayoutPanel.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
	}
}
