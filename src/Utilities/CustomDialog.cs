/*
 * Builds a 400×150 dialog showing a word-wrapped message and, when a URL is given, a clickable
 * label that opens it, then places the dialog at the centre of the primary screen.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino.UI;

namespace SpacePortRhino7.Utilities
{
    class CustomDialog : Dialog
    {
        public CustomDialog(string title, string message, string url = null)
        {
            Title = title;
            Size = new Size(400, 150);

            BackgroundColor = UIColors.BackgroundPrimary;

            var messageLabel = new Label()
            {
                Text = message,
                Wrap = WrapMode.Word,
                TextColor = UIColors.Primary,
                Font = new Font(SystemFont.Default, 12)
            };

            var messageStackLayout = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Padding = 10,
                Items = { messageLabel }
            };

            StackLayout urlStackLayout = null;
            // With url null, no link row is built and the layout holds only the message.
            if (url != null)
            {
                var linkLabel = new Label()
                {
                    Text = url,
                    TextColor = UIColors.Secondary,
                    Cursor = Cursors.Pointer
                };
                // Make the label clickable
                linkLabel.MouseDown += (sender, e) => {
                    // Only a primary-button press opens the link; Application.Instance.Open hands
                    // the URL to the system.
                    if (e.Buttons == MouseButtons.Primary)
                    {
                        Application.Instance.Open(url);
                    }
                };

                urlStackLayout = new StackLayout
                {
                    Orientation = Orientation.Vertical,
                    Padding = 10,
                    Items = { linkLabel }
                };
            }

            // Main layout
            var layout = new DynamicLayout
            {
                Padding = new Padding(10)
            };
            layout.Add(messageStackLayout);
            if (urlStackLayout != null)
            {
                layout.Add(urlStackLayout);
            }

            Content = layout;

            // Relies on Size having been set above, since the centring reads it.
            CenterWindow();
        }

        void CenterWindow()
        {
            var screenSize = Screen.PrimaryScreen.Bounds;
            // Example: a 1920×1080 primary screen gives ((1920−400)/2, (1080−150)/2) = (760, 465);
            // the difference is truncated to int before halving.
            var origin = new Point((int)(screenSize.Width - Size.Width) / 2, (int)(screenSize.Height - Size.Height) / 2);
            Location = origin;
        }
    }
}
