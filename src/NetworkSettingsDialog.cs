/*
 * Dialog that edits two optional listening ports, one for HTTP and one for HTTPS, each shown as a
 * check box beside a numeric field. A checked box means that port is used. Clearing the box
 * disables its field through the CheckedChanged handlers and makes the matching property read
 * null.
 */
namespace Quatezo.Emulator
{
	using System;
	using System.ComponentModel;
	using System.Drawing;
	using System.Windows.Forms;

	public class NetworkSettingsDialog : Form
	{
		private IContainer components;
		private CheckBox _httpCheckBox;
		private CheckBox _httpsCheckBox;
		private Button _okButton;
		private Button _cancelButton;
		private NumericUpDown _httpPortField;
		private NumericUpDown _httpsPortField;
		private FlowLayoutPanel _mainLayoutPanel;
		private FlowLayoutPanel _buttonLayoutPanel;
		private TableLayoutPanel _tableLayoutPanel;

		public NetworkSettingsDialog()
		{
			InitializeComponent();
		}

		private void OnHttpCheckChanged(object sender, EventArgs e)
		{
			_httpPortField.Enabled = _httpCheckBox.Checked;
		}

		private void OnHttpsCheckChanged(object sender, EventArgs e)
		{
			_httpsPortField.Enabled = _httpsCheckBox.Checked;
		}

		public UInt16? HttpPort
		{
			get
			{
				// The field's range of 1 to 65535 keeps the cast to UInt16 in range.
				return _httpCheckBox.Checked
					? (UInt16)_httpPortField.Value
					: (UInt16?)null;
			}
			set
			{
				// A change to Checked fires OnHttpCheckChanged, which enables or disables the
				// field. On null the field is reset to 80, so checking the box again shows a
				// default. A port of 0 is below the field's minimum of 1, and the control rejects
				// it.
				_httpCheckBox.Checked = value.HasValue;
				_httpPortField.Value = value.HasValue
					? value.Value
					: (UInt16)80;
			}
		}

		public UInt16? HttpsPort
		{
			get
			{
				return _httpsCheckBox.Checked
					? (UInt16)_httpsPortField.Value
					: (UInt16?)null;
			}
			set
			{
				// Mirrors HttpPort, with 443 as the value left in the field when null is assigned.
				_httpsCheckBox.Checked = value.HasValue;
				_httpsPortField.Value = value.HasValue
					? value.Value
					: (UInt16)443;
			}
		}

		/// <summary>
		/// Disposes the designer container before the base form.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
				components.Dispose();
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this._mainLayoutPanel = new System.Windows.Forms.FlowLayoutPanel();
			this._httpCheckBox = new System.Windows.Forms.CheckBox();
			this._httpPortField = new System.Windows.Forms.NumericUpDown();
			this._httpsCheckBox = new System.Windows.Forms.CheckBox();
			this._httpsPortField = new System.Windows.Forms.NumericUpDown();
			this._buttonLayoutPanel = new System.Windows.Forms.FlowLayoutPanel();
			this._okButton = new System.Windows.Forms.Button();
			this._cancelButton = new System.Windows.Forms.Button();
			this._tableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
			this._mainLayoutPanel.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this._httpPortField)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this._httpsPortField)).BeginInit();
			this._buttonLayoutPanel.SuspendLayout();
			this._tableLayoutPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// _mainLayoutPanel
			// 
			this._mainLayoutPanel.AutoSize = true;
			this._mainLayoutPanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
			this._mainLayoutPanel.Controls.Add(this._tableLayoutPanel);
			this._mainLayoutPanel.Controls.Add(this._buttonLayoutPanel);
			this._mainLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this._mainLayoutPanel.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
			this._mainLayoutPanel.Location = new System.Drawing.Point(0, 0);
			this._mainLayoutPanel.Name = "_mainLayoutPanel";
			this._mainLayoutPanel.Padding = new System.Windows.Forms.Padding(20);
			this._mainLayoutPanel.Size = new System.Drawing.Size(496, 222);
			this._mainLayoutPanel.TabIndex = 0;
			// 
			// _httpCheckBox
			// 
			this._httpCheckBox.Anchor = System.Windows.Forms.AnchorStyles.Left;
			this._httpCheckBox.AutoSize = true;
			this._httpCheckBox.Checked = true;
			this._httpCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
			this._httpCheckBox.Location = new System.Drawing.Point(0, 3);
			this._httpCheckBox.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
			this._httpCheckBox.Name = "_httpCheckBox";
			this._httpCheckBox.Size = new System.Drawing.Size(263, 21);
			this._httpCheckBox.TabIndex = 0;
			this._httpCheckBox.Text = "Listen for HTTP connections on port:";
			this._httpCheckBox.UseVisualStyleBackColor = true;
			this._httpCheckBox.CheckedChanged += new System.EventHandler(this.OnHttpCheckChanged);
			// 
			// _httpPortField
			// 
			this._httpPortField.Anchor = System.Windows.Forms.AnchorStyles.Right;
			this._httpPortField.Location = new System.Drawing.Point(277, 2);
			this._httpPortField.Margin = new System.Windows.Forms.Padding(5, 0, 0, 0);
			this._httpPortField.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
			this._httpPortField.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
			this._httpPortField.Name = "_httpPortField";
			this._httpPortField.Size = new System.Drawing.Size(100, 22);
			this._httpPortField.TabIndex = 1;
			this._httpPortField.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this._httpPortField.Value = new decimal(new int[] {
            80,
            0,
            0,
            0});
			// 
			// _httpsCheckBox
			// 
			this._httpsCheckBox.Anchor = System.Windows.Forms.AnchorStyles.Left;
			this._httpsCheckBox.AutoSize = true;
			this._httpsCheckBox.Checked = true;
			this._httpsCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
			this._httpsCheckBox.Location = new System.Drawing.Point(0, 30);
			this._httpsCheckBox.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
			this._httpsCheckBox.Name = "_httpsCheckBox";
			this._httpsCheckBox.Size = new System.Drawing.Size(272, 21);
			this._httpsCheckBox.TabIndex = 2;
			this._httpsCheckBox.Text = "Listen for HTTPS connections on port:";
			this._httpsCheckBox.UseVisualStyleBackColor = true;
			this._httpsCheckBox.CheckedChanged += new System.EventHandler(this.OnHttpsCheckChanged);
			// 
			// _httpsPortField
			// 
			this._httpsPortField.Anchor = System.Windows.Forms.AnchorStyles.Right;
			this._httpsPortField.Location = new System.Drawing.Point(277, 29);
			this._httpsPortField.Margin = new System.Windows.Forms.Padding(5, 0, 0, 0);
			this._httpsPortField.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
			this._httpsPortField.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
			this._httpsPortField.Name = "_httpsPortField";
			this._httpsPortField.Size = new System.Drawing.Size(100, 22);
			this._httpsPortField.TabIndex = 3;
			this._httpsPortField.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this._httpsPortField.Value = new decimal(new int[] {
            443,
            0,
            0,
            0});
			// 
			// _buttonLayoutPanel
			// 
			this._buttonLayoutPanel.Anchor = System.Windows.Forms.AnchorStyles.Right;
			this._buttonLayoutPanel.AutoSize = true;
			this._buttonLayoutPanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
			this._buttonLayoutPanel.Controls.Add(this._okButton);
			this._buttonLayoutPanel.Controls.Add(this._cancelButton);
			this._buttonLayoutPanel.Location = new System.Drawing.Point(193, 95);
			this._buttonLayoutPanel.Margin = new System.Windows.Forms.Padding(0, 15, 0, 0);
			this._buttonLayoutPanel.Name = "_buttonLayoutPanel";
			this._buttonLayoutPanel.Size = new System.Drawing.Size(210, 33);
			this._buttonLayoutPanel.TabIndex = 2;
			// 
			// _okButton
			// 
			this._okButton.AutoSize = true;
			this._okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this._okButton.Location = new System.Drawing.Point(0, 0);
			this._okButton.Margin = new System.Windows.Forms.Padding(0);
			this._okButton.Name = "_okButton";
			this._okButton.Padding = new System.Windows.Forms.Padding(3);
			this._okButton.Size = new System.Drawing.Size(100, 33);
			this._okButton.TabIndex = 0;
			this._okButton.Text = "OK";
			this._okButton.UseVisualStyleBackColor = true;
			// 
			// _cancelButton
			// 
			this._cancelButton.AutoSize = true;
			this._cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this._cancelButton.Location = new System.Drawing.Point(110, 0);
			this._cancelButton.Margin = new System.Windows.Forms.Padding(10, 0, 0, 0);
			this._cancelButton.Name = "_cancelButton";
			this._cancelButton.Padding = new System.Windows.Forms.Padding(3);
			this._cancelButton.Size = new System.Drawing.Size(100, 33);
			this._cancelButton.TabIndex = 1;
			this._cancelButton.Text = "Cancel";
			this._cancelButton.UseVisualStyleBackColor = true;
			// 
			// _tableLayoutPanel
			// 
			this._tableLayoutPanel.AutoSize = true;
			this._tableLayoutPanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
			this._tableLayoutPanel.ColumnCount = 2;
			this._tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
			this._tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
			this._tableLayoutPanel.Controls.Add(this._httpsPortField, 1, 1);
			this._tableLayoutPanel.Controls.Add(this._httpPortField, 1, 0);
			this._tableLayoutPanel.Controls.Add(this._httpsCheckBox, 0, 1);
			this._tableLayoutPanel.Controls.Add(this._httpCheckBox, 0, 0);
			this._tableLayoutPanel.Location = new System.Drawing.Point(23, 23);
			this._tableLayoutPanel.Name = "_tableLayoutPanel";
			this._tableLayoutPanel.RowCount = 2;
			this._tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this._tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this._tableLayoutPanel.Size = new System.Drawing.Size(377, 54);
			this._tableLayoutPanel.TabIndex = 3;
			// 
			// NetworkSettingsDialog
			// 
			this.AcceptButton = this._okButton;
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			this.AutoSize = true;
			this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
			this.CancelButton = this._cancelButton;
			this.ClientSize = new System.Drawing.Size(496, 222);
			this.Controls.Add(this._mainLayoutPanel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "NetworkSettingsDialog";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Network Settings";
			this._mainLayoutPanel.ResumeLayout(false);
			this._mainLayoutPanel.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this._httpPortField)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this._httpsPortField)).EndInit();
			this._buttonLayoutPanel.ResumeLayout(false);
			this._buttonLayoutPanel.PerformLayout();
			this._tableLayoutPanel.ResumeLayout(false);
			this._tableLayoutPanel.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
	}
}
