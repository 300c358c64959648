/*
 * Shows a WPF window that records a yes or no answer in Success and closes itself; Success stays
 * null unless YesClick or NoClick runs, so a dismissed window differs from an answer.
 */
using System.Windows;

namespace Brarovo.Front.Api.PaymentSenseHospitalityPlugin
{
    /// <summary>
    /// Interaction logic for CardWindow.xaml
    /// </summary>
    public partial class CardWindow : Window
    {
        public bool? Success { get; set; }

        public CardWindow()
        {
            InitializeComponent();
            Success = null;
        }

        private void YesClick(object sender, RoutedEventArgs e)
        {
            // Set before Close so code that reacts to the window closing already sees the answer.
            Success = true;
            Close();
        }

        private void NoClick(object sender, RoutedEventArgs e)
        {
            Success = false;
            Close();
        }
    }
}
