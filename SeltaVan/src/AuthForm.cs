/*
 * Modal credential prompt that collects a username, a password and a remember-credentials choice.
 * On load, the constructor's title and message replace the designer defaults only when they are
 * non-blank. OK rejects a blank or whitespace-only username or password by setting
 * DialogResult.None, which keeps the dialog open, and focusing the offending field. Otherwise it
 * fills the public properties and closes with OK. The properties stay unset until a successful OK.
 */
using SeltaVan.Properties;
using System;
using System.Windows.Forms;

namespace SeltaVan
{
    public partial class AuthForm : Form
    {
        private readonly String title;
        private readonly String message;

        public string Username { get; private set; }
        public string Password { get; private set; }
        public bool RememberCreds { get; private set; }

        public AuthForm(String title, String message)
        {
            this.title = title;
            this.message = message;

            this.InitializeComponent();
        }

        private void AuthForm_Load(object sender, EventArgs e)
        {
            this.Icon = Resources.app;
            this.TopMost = true;

            if (!String.IsNullOrWhiteSpace(this.title))
            {
                this.Text = this.title;
            }

            if (!String.IsNullOrWhiteSpace(this.message))
            {
                this.labelMessage.Text = this.message;
            }
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            Username = textBoxUsername.Text;
            if (String.IsNullOrWhiteSpace(Username))
            {
                DialogResult = DialogResult.None;
                textBoxUsername.Focus();
                return;
            }

            Password = textBoxPassword.Text;
            if (String.IsNullOrWhiteSpace(Password))
            {
                DialogResult = DialogResult.None;
                textBoxPassword.Focus();
                return;
            }

            RememberCreds = this.checkBoxRememberCreds.Checked;
            DialogResult = DialogResult.OK;
        }
    }
}
