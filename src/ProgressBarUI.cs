using Eto.Forms;

namespace SpacePortRhino7
{
    public class ProgressBarUI : Form
    {
        private ProgressBar progressBar;

        public ProgressBarUI()
        {
            Closing += (sender, e) =>
            {
                Visible = false; // Hide the main window instead of closing it
                e.Cancel = true; // Cancel the closing event so the window can be shown again
            };

            InitializeUI();
        }
        public void DisplayUI()
        {
            // Show the main window
            Show();
        }

        private void InitializeUI()
        {
            Title = "Eto ProgressBar Example";
            ClientSize = new Eto.Drawing.Size(400, 200);

            StackLayout layout = new StackLayout
            {
                Padding = 10
            };

            progressBar = new ProgressBar
            {
                MaxValue = 100
            };

            layout.Items.Add(new StackLayoutItem(progressBar, true));
            
            Content = layout;
        }
    }
}
