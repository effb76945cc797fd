using System.Windows;
using System.Windows.Input;
using InsightAiOffice.App.Helpers;

namespace InsightAiOffice.App.Views
{
    /// <summary>
    /// はい／キャンセルの確認ダイアログ（InputDialog と同じ見た目）。
    /// </summary>
    public partial class ConfirmDialog : Window
    {
        /// <summary>
        /// okIsDefault: whether Enter presses OK. Destructive actions such as a delete pass false,
        /// so Enter cancels.
        /// </summary>
        public ConfirmDialog(string title, string message, string okText, bool okIsDefault)
        {
            InitializeComponent();
            Title = title;
            TitleText.Text = title;
            MessageText.Text = message;
            OkButton.Content = okText;
            // Exactly one of the two buttons is the default, so Enter always activates one of
            // them.
            OkButton.IsDefault = okIsDefault;
            CancelButton.IsDefault = !okIsDefault;
            CancelButton.Content = LanguageManager.CurrentLanguage == "en" ? "Cancel" : "キャンセル";
            MouseLeftButtonDown += (_, e) =>
            {
                if (e.ButtonState == MouseButtonState.Pressed) DragMove();
            };
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult can only be set on a window shown with ShowDialog, which Show below
            // always uses.
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Closing the window any other way also makes ShowDialog return something other than
            // true.
            DialogResult = false;
            Close();
        }

        /// <summary>True only when OK was pressed.</summary>
        public static bool Show(Window owner, string title, string message, string okText, bool okIsDefault)
            => new ConfirmDialog(title, message, okText, okIsDefault) { Owner = owner }.ShowDialog() == true;
    }
}
