/*
 * Shows a modal window that collects one line of text. The constructor fills in the title, prompt,
 * default value and optional glyph, then focuses and selects the input once the window loads. OK
 * and Cancel set DialogResult and close the window. The static Show wraps this and returns the
 * trimmed text, or null when the dialog is cancelled or the text is blank.
 */
using System.Windows;
using System.Windows.Input;
using InsightAiOffice.App.Helpers;

namespace InsightAiOffice.App.Views
{
    /// <summary>
    /// シンプルな文字列入力ダイアログ。
    /// </summary>
    public partial class InputDialog : Window
    {
        /// <summary>
        /// The text is trimmed on every read, so "  abc " gives "abc".
        /// </summary>
        public string ResponseText => InputBox.Text.Trim();

        public InputDialog(string title, string message, string defaultValue = "", string headerGlyph = "\uE8F4")
        {
            InitializeComponent();
            Title = title;
            TitleText.Text = title;
            MessageText.Text = message;
            // A null or empty glyph keeps the icon defined in the XAML.
            if (!string.IsNullOrEmpty(headerGlyph)) HeaderIcon.Text = headerGlyph;
            InputBox.Text = defaultValue;
            // Any language other than "en" gets the Japanese label.
            CancelButton.Content = LanguageManager.CurrentLanguage == "en" ? "Cancel" : "キャンセル";

            // Focus and selection wait for Loaded, when the input box is in the visual tree.
            Loaded += (_, _) =>
            {
                InputBox.Focus();
                InputBox.SelectAll();
            };
            MouseLeftButtonDown += (_, e) =>
            {
                // DragMove needs the left button held down, so it runs only while the button is
                // pressed.
                if (e.ButtonState == MouseButtonState.Pressed) DragMove();
            };
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        public static string? Show(Window owner, string title, string message, string defaultValue = "", string headerGlyph = "\uE8F4")
        {
            var d = new InputDialog(title, message, defaultValue, headerGlyph) { Owner = owner };
            // Whitespace-only input is treated the same as cancelling.
            if (d.ShowDialog() != true || string.IsNullOrWhiteSpace(d.ResponseText)) return null;
            return d.ResponseText;
        }
    }
}
