/*
 * Shows a WPF window whose accept button simply closes it.
 */
using System.Windows;

namespace CyvoBex;

public partial class ExpirationWindow : Window
{
    public ExpirationWindow()
    {
        // Loads the XAML layout; named elements exist only after this call.
        InitializeComponent();
    }

    private void AcceptButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
