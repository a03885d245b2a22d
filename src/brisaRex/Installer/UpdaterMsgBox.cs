/*
 * Builds a fixed-size modal dialog whose controls are created in InitializeComponent and then
 * filled with the caller's caption, texts and tick state. The caller reads the button result and
 * IsConfirmed once the dialog closes; Enter picks Yes and Escape picks No.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace brisaRex.Installer
{
	/// <summary>
	/// Modal question with a title, a text, a tick box and the buttons Yes and No. ShowDialog
	/// returns Yes or No (Cancel when closed by the window's close box); IsConfirmed is the tick.
	/// </summary>
	public class UpdaterMsgBox : Form
	{
		private IContainer components;
		private Label lblTitle;
		private Label lblText;
		private CheckBox cbConfirm;
		private Button btnYes;
		private Button btnNo;

		public UpdaterMsgBox(string caption, string title, string text, string checkText, bool isChecked)
		{
			// Must run first, since it creates the controls the next lines write into; the texts
			// it sets are only placeholders overwritten here.
			InitializeComponent();

			Text = caption;
			lblTitle.Text = title;
			lblText.Text = text;
			cbConfirm.Text = checkText;
			cbConfirm.Checked = isChecked;
		}

		public bool IsConfirmed
		{
			get { return cbConfirm.Checked; }
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			lblTitle = new Label();
			lblText = new Label();
			cbConfirm = new CheckBox();
			btnYes = new Button();
			btnNo = new Button();
			SuspendLayout();

			// lblTitle
			lblTitle.Font = new Font("Tahoma", 12F, FontStyle.Regular, GraphicsUnit.Point, 204);
			lblTitle.ForeColor = Color.FromArgb(0, 82, 137);
			lblTitle.Location = new Point(12, 12);
			lblTitle.Name = "lblTitle";
			lblTitle.Size = new Size(396, 24);
			lblTitle.TabIndex = 0;
			lblTitle.Text = "Заголовок";

			// lblText
			lblText.Font = new Font("Tahoma", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 204);
			lblText.ForeColor = Color.FromArgb(86, 86, 86);
			lblText.Location = new Point(12, 42);
			lblText.Name = "lblText";
			lblText.Size = new Size(396, 36);
			lblText.TabIndex = 1;
			lblText.Text = "Текст";

			// cbConfirm
			cbConfirm.Font = new Font("Tahoma", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 204);
			cbConfirm.ForeColor = Color.FromArgb(86, 86, 86);
			cbConfirm.Location = new Point(15, 82);
			cbConfirm.Name = "cbConfirm";
			cbConfirm.Size = new Size(393, 24);
			cbConfirm.TabIndex = 2;
			cbConfirm.Text = "Подтверждение";
			cbConfirm.UseVisualStyleBackColor = true;

			// btnYes
			btnYes.DialogResult = DialogResult.Yes;
			btnYes.Location = new Point(236, 118);
			btnYes.Name = "btnYes";
			btnYes.Size = new Size(83, 27);
			btnYes.TabIndex = 3;
			btnYes.Text = "Да";
			btnYes.UseVisualStyleBackColor = true;

			// btnNo
			btnNo.DialogResult = DialogResult.No;
			btnNo.Location = new Point(325, 118);
			btnNo.Name = "btnNo";
			btnNo.Size = new Size(83, 27);
			btnNo.TabIndex = 4;
			btnNo.Text = "Нет";
			btnNo.UseVisualStyleBackColor = true;

			// UpdaterMsgBox
			AcceptButton = btnYes;
			AutoScaleMode = AutoScaleMode.None;
			BackColor = Color.FromArgb(244, 246, 248);
			CancelButton = btnNo;
			ClientSize = new Size(420, 157);
			Controls.Add(lblTitle);
			Controls.Add(lblText);
			Controls.Add(cbConfirm);
			Controls.Add(btnYes);
			Controls.Add(btnNo);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "UpdaterMsgBox";
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterScreen;
			Text = "Сообщение";
			ResumeLayout(false);
		}
	}
}
