/*
 * Builds a strip of Back, Forward, address box and Reload controls in a four-column table and
 * turns user actions into events for the owner. Pressing Enter in the address box raises the
 * entered address and then asks the owner to focus the browser. The Reload button raises its own
 * event. SetAddressText lets the owner show the address that is currently loading.
 */
using System;
using System.Windows.Forms;

namespace BrowserEdgeServer
{
    public delegate void TextEnteredHandler(string uri);
    public delegate void FocusBrowserHandler();
    public delegate void ReloadHandler();

    class AddressBar : Panel
    {
        public event TextEnteredHandler OnTextEntered;
        public event FocusBrowserHandler OnFocusBrowser;
        public event ReloadHandler OnReload;

        public TextBox AddressText;
        public Button ReloadButton;
        public Button BackButton;
        public Button ForwardButton;

        public AddressBar()
        {
            UpdateLayout();
        }

        private void UpdateLayout()
        {
            // Layout is suspended while the four controls are added in column order, so the table
            // arranges them in one pass.
            SuspendLayout();
            TableLayoutPanel layoutPanel = new TableLayoutPanel()
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4
            };
            BackButton = new Button()
            {
                Text = "Back"
            };
            ForwardButton = new Button()
            {
                Text = "Forward"
            };
            AddressText = new TextBox()
            {
                Dock = DockStyle.Fill,
                CharacterCasing = System.Windows.Forms.CharacterCasing.Normal,
                Text = ""
            };
            ReloadButton = new Button()
            {
                Text = "Reload"
            };
            ReloadButton.Click += OnReloadClicked;
            AddressText.KeyDown += AddressText_KeyDown;
            layoutPanel.Controls.Add(BackButton);
            layoutPanel.Controls.Add(ForwardButton);
            layoutPanel.Controls.Add(AddressText);
            layoutPanel.Controls.Add(ReloadButton);
            
            Controls.Add(layoutPanel);

            ResumeLayout(false);
        }

        /// <summary>
        /// Replaces whatever the user has typed, without raising OnTextEntered.
        /// </summary>
        public void SetAddressText(string uri) {
            AddressText.Text = uri;
        }

        private void OnReloadClicked(object sender, EventArgs e) {
            OnReload?.Invoke();
        }

        private void AddressText_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == System.Windows.Forms.Keys.Enter)
            {
                string text = AddressText.Text;
                if (!text.Contains("://"))
                {
                    text = "file://" + text;
                }
                OnTextEntered?.Invoke(text);
                // Marking the key handled and suppressing the key press keeps Enter from reaching
                // the text box as input.
                e.Handled = true;
                e.SuppressKeyPress = true;
                // Raised after the navigation event, so focus moves to the browser once navigation
                // has been requested.
                OnFocusBrowser?.Invoke();
            }
        }
    }
}
