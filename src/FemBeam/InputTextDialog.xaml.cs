/*
 * Shows a one-line text prompt: the constructor fills the title, prompt and default text (null
 * becomes empty), and OK stores the box's text in ResultText and closes the dialog with true.
 */
using System.Windows;

namespace FemBeam
{
    /// <summary>Asks for one line of text (a load case, preset or combination set name).</summary>
    public partial class InputTextDialog : Window
    {
        public string ResultText { get; private set; }

        public InputTextDialog(string title, string prompt, string defaultText)
        {
            InitializeComponent();
            Title = title;
            PromptText.Text = prompt;
            InputBox.Text = defaultText ?? string.Empty;
            // Selecting all the text once the window has loaded means typing replaces the default
            // text.
            Loaded += (sender, e) =>
            {
                InputBox.Focus();
                InputBox.SelectAll();
            };
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // ResultText stays null unless OK is clicked.
            ResultText = InputBox.Text;
            DialogResult = true;
        }
    }
}
