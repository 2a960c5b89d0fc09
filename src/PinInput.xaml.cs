/*
 * Collects a PIN in a modal dialog and, when it is accepted, stores it in a static field so the
 * caller can read it after the dialog closes. Typed text is filtered to hex digits, and the space
 * key is blocked. The Yes button checks a minimum length and, if confirmation is enabled, that
 * both boxes match. On failure it shows a resource-based error message instead of closing.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SWriter
{
    /// <summary>
    /// Interaction logic for PinInput.xaml
    /// </summary>
    public partial class PinInput : Window
    {
        private bool enConfirm = false;
        /// <summary>
        /// Matches only text made entirely of hex digits, so any typed composition containing
        /// another character is rejected as a whole.
        /// </summary>
        static Regex regExp = new Regex("^[0-9A-Fa-f]+$");

        /// <summary>
        /// Static and written only after a successful check, so after a cancel it still holds
        /// whatever PIN an earlier dialog accepted.
        /// </summary>
        public static string PinCode = "";

        public PinInput()
        {
            InitializeComponent();
        }

        public PinInput(Window win, bool enableConfirm, string title = null)
        {
            InitializeComponent();
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Owner = win;
            if (title != null)
            {
                Title = title;
            }
            Lb_confirm.Visibility = enableConfirm ? Visibility.Visible : Visibility.Collapsed;
            TB_confirm.Visibility = enableConfirm ? Visibility.Visible : Visibility.Collapsed;
            enConfirm = enableConfirm;
            Lb_ErrorMsg.Visibility = Visibility.Collapsed;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;
            switch (button.Name)
            {
                case "Btn_Yes":
                    if (CheckPinFormat())
                    {
                        // Setting DialogResult to true closes the modal dialog and makes
                        // ShowDialog return true.
                        PinCode = TB_Pin.Text;
                        DialogResult = true;
                    }
                    break;
                case "Btn_No":
                    DialogResult = false;
                    break;
            }
        }

        private bool CheckPinFormat()
        {
            // The length check runs first, so a five-character PIN reports the length error even
            // when the confirmation also differs.
            if (TB_Pin.Text.Length < 6)
            {
                Lb_ErrorMsg.Content = FindResource("PinErr_Length").ToString();
                Lb_ErrorMsg.Visibility = Visibility.Visible;
                return false;
            }
            // Compares only when confirmation was enabled at construction, so a hidden confirm box
            // is never checked.
            if (enConfirm)
            {
                if (TB_Pin.Text != TB_confirm.Text)
                {
                    Lb_ErrorMsg.Content = FindResource("PinErr_Confirm").ToString();
                    Lb_ErrorMsg.Visibility = Visibility.Visible;
                    return false;
                }
            }
            return true;
        }

        private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !regExp.Match(e.Text).Success;
        }

        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Space is rejected here at the key level, separately from the hex text filter.
            if (e.Key == Key.Space)
            {
                e.Handled = true;
            }
        }
    }
}
