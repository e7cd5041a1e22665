/*
 * Runs the beta activation dialog. It shows a shortened machine hash and validates the typed key
 * through LicenseManager; on success it saves the key, exposes it with the server result and
 * closes with DialogResult true. A failure shows a message mapped from the result code and
 * re-enables the inputs for another try, and Cancel closes with false.
 */
using System.Threading.Tasks;
using System.Windows;

namespace CyvoBex;

public partial class LicenseWindow : Window
{
    public string ActivatedLicenseKey { get; private set; } = "";

    public LicenseResult? LicenseResult { get; private set; }

    private readonly LicenseManager _licenseManager = new();

    public LicenseWindow()
    {
        InitializeComponent();

        var machineId = _licenseManager.MachineHash;

        // MachineHash is 64 hex characters, so the first branch applies: the first 16 are shown
        // upper-cased with an ellipsis.
        MachineIdText.Text = machineId.Length >= 16
            ? machineId.Substring(0, 16).ToUpperInvariant() + "..."
            : machineId.ToUpperInvariant();

        Loaded += (_, _) =>
        {
            LicenseKeyTextBox.Focus();
        };
    }

    private async void ActivateButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        var key = LicenseManager.NormalizeKey(
            LicenseKeyTextBox.Text);

        if (string.IsNullOrWhiteSpace(key))
        {
            ShowError("Ingresá la clave Beta suministrada por SolviRia.");
            return;
        }

        // Inputs stay disabled during the request, so a second click cannot start another
        // validation and Cancel cannot close the dialog mid-check.
        ActivateButton.IsEnabled = false;
        CancelButton.IsEnabled = false;
        LicenseKeyTextBox.IsEnabled = false;

        StatusText.Foreground =
            System.Windows.Media.Brushes.LightSteelBlue;

        StatusText.Text = "Verificando licencia...";

        var result = await _licenseManager.ValidateAsync(key);

        // Set before branching, so the outcome, including a failure, is readable from
        // LicenseResult after the dialog closes.
        LicenseResult = result;

        if (result.Ok)
        {
            ActivatedLicenseKey = key;

            LicenseManager.SaveLicenseKey(key);

            StatusText.Foreground =
                System.Windows.Media.Brushes.LightGreen;

            // Only the activated code gets the first-activation wording; any other successful code
            // gets the remaining-days wording.
            if (result.Code == "activated")
            {
                StatusText.Text =
                    $"Beta activada correctamente. " +
                    $"Disponés de {result.DaysRemaining} días de prueba.";
            }
            else
            {
                StatusText.Text =
                    $"Licencia válida. " +
                    $"Quedan {result.DaysRemaining} días de Beta.";
            }

            ActivateButton.Content = "ACTIVADA";

            // The delay leaves the success text on screen before closing; the controls stay
            // disabled in the meantime.
            await Task.Delay(800);

            DialogResult = true;
            Close();

            return;
        }

        // Codes not listed, such as license_blocked, server_error or the unknown_error built by
        // ValidateAsync, show the result's own message when it has one.
        switch (result.Code)
        {
            case "machine_mismatch":
                ShowError(
                    "Esta clave Beta ya está asociada a otra computadora.");
                break;

            case "expired":
                ShowError(
                    "El período Beta de 30 días ha finalizado.");
                break;

            case "key_not_found":
                ShowError(
                    "La clave ingresada no es válida.");
                break;

            case "network_error":
            case "timeout":
                ShowError(
                    "No fue posible conectar con el servidor de licencias. " +
                    "Comprobá tu conexión a Internet.");
                break;

            default:
                ShowError(
                    string.IsNullOrWhiteSpace(result.Message)
                        ? "No fue posible validar la licencia."
                        : result.Message);
                break;
        }

        // Inputs are restored only on failure; the success path has already returned after
        // closing.
        ActivateButton.IsEnabled = true;
        CancelButton.IsEnabled = true;
        LicenseKeyTextBox.IsEnabled = true;

        LicenseKeyTextBox.Focus();
    }

    private void CancelButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void ShowError(string message)
    {
        StatusText.Foreground =
            System.Windows.Media.Brushes.IndianRed;

        StatusText.Text = message;
    }
}
