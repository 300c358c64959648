/*
 * Dialog code-behind that records the user's yes or no in Success and then closes; Success stays
 * null when the window is closed any other way, and PaymentSense.Verify reads it once ShowDialog
 * returns.
 */
using System.Windows;

namespace Brarovo.Front.Api.PaymentSensePlugin {
    /// <summary>
    /// Логика взаимодействия для CardWindow.xaml
    /// </summary>
    public partial class CardWindow : Window {
        public bool? Success { get; set; }

        public CardWindow() {
            InitializeComponent();
            Success = null;
        }

        private void YesClick(object sender, RoutedEventArgs e) {
            Success = true;
            this.Close();
        }

        private void NoClick(object sender, RoutedEventArgs e) {
            Success = false;
            this.Close();
        }
    }
}
