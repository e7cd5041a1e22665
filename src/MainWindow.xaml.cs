using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace CyvoBex;

/// <summary>
/// Encoder window: captures the default input device, runs it through the dynamics processor and
/// hands it to the AAC/Icecast streamer. Transmission starts only once the Beta licence has been
/// checked, and the licence watchdog can stop it.
/// </summary>
public partial class MainWindow : Window
{
    private const int SampleRate = 48000;

    private readonly AacIcecastStreamer _streamer = new();
    private readonly AudioDynamicsProcessor _processor = new(SampleRate);
    private readonly DispatcherTimer _gainReductionTimer;
    private readonly LicenseWatchdog _licenseWatchdog;
    private WasapiCapture? _capture;
    private bool _licenseChecked;
    private bool _licenseRevoked;
    private bool _offlineGraceExpired;

    public MainWindow(string licenseKey)
    {
        InitializeComponent();

        ModeComboBox.ItemsSource = Enum.GetValues<DynamicsMode>();
        ModeComboBox.SelectedItem = _processor.Mode;

        // The streamer raises both events from its own threads.
        _streamer.LogMessage += message => Dispatcher.BeginInvoke(() => AppendLog(message));
        _streamer.ErrorMessage += message => Dispatcher.BeginInvoke(() => OnStreamerError(message));

        _gainReductionTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(250)
        };
        _gainReductionTimer.Tick += (_, _) =>
        {
            GainReductionText.Text =
                $"Compresor: -{_processor.CompressorGainReductionDb:0.0} dB   " +
                $"Limitador: -{_processor.LimiterGainReductionDb:0.0} dB";
        };
        _gainReductionTimer.Start();

        _licenseWatchdog = new LicenseWatchdog(licenseKey);
        _licenseWatchdog.StateChanged += (_, args) =>
        {
            // Raised on whatever thread finished the check.
            if (Dispatcher.CheckAccess())
                OnLicenseStateChanged(args);
            else
                Dispatcher.BeginInvoke(() => OnLicenseStateChanged(args));
        };
        _licenseWatchdog.Start();

        Loaded += OnLoaded;
        Closed += OnClosed;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        var result = await _licenseWatchdog.ValidateNowAsync();
        _licenseChecked = true;

        // A refusal has already shown its own message through StateChanged.
        if (result.Ok)
            ShowStatus("Licencia Beta verificada. Listo para transmitir.", Brushes.LightSteelBlue);

        UpdateStartButton();
    }

    private async void OnLicenseStateChanged(LicenseWatchdogEventArgs e)
    {
        switch (e.State)
        {
            case LicenseWatchdogState.Expired:
            case LicenseWatchdogState.MachineMismatch:
            case LicenseWatchdogState.Blocked:
            case LicenseWatchdogState.Invalid:
                _licenseRevoked = true;
                // Stopped, so that the dialog does not come back with every check.
                _licenseWatchdog.Stop();
                // The next start asks for a key again.
                LicenseManager.DeleteLicenseKey();
                ShowError(e.Message);

                if (_streamer.IsRunning)
                    await StopTransmissionAsync();

                var expirationWindow = new ExpirationWindow { Owner = this };
                expirationWindow.MessageText.Text = e.Message;
                expirationWindow.ShowDialog();
                break;

            case LicenseWatchdogState.OfflineGraceExpired:
                _offlineGraceExpired = true;
                ShowError(e.Message);

                if (_streamer.IsRunning)
                    await StopTransmissionAsync();
                break;

            case LicenseWatchdogState.Valid:
                _offlineGraceExpired = false;
                ShowStatus(e.Message, Brushes.LightGreen);
                break;

            case LicenseWatchdogState.GracePeriod:
                ShowStatus(e.Message, Brushes.Khaki);
                break;
        }

        UpdateStartButton();
    }

    private void UpdateStartButton()
    {
        StartButton.IsEnabled =
            _licenseChecked && !_licenseRevoked && !_offlineGraceExpired && !_streamer.IsRunning;
    }

    private async void StartButton_Click(object sender, RoutedEventArgs e)
    {
        StartButton.IsEnabled = false;
        ShowStatus("Conectando con Icecast...", Brushes.LightSteelBlue);

        try
        {
            // An unparsable port stays 0, which the streamer rejects with its own message.
            int.TryParse(PortTextBox.Text.Trim(), out var port);

            await _streamer.StartAsync(
                HostTextBox.Text.Trim(),
                port,
                MountTextBox.Text.Trim(),
                UserTextBox.Text.Trim(),
                SourcePasswordBox.Password);

            StartCapture();

            StopButton.IsEnabled = true;
            ShowStatus("Transmitiendo.", Brushes.LightGreen);
        }
        catch (Exception ex)
        {
            // A capture that failed to start leaves the streamer running.
            if (_streamer.IsRunning)
                await StopTransmissionAsync();

            ShowError(ex.Message);
            UpdateStartButton();
        }
    }

    private async void StopButton_Click(object sender, RoutedEventArgs e)
    {
        await StopTransmissionAsync();
        ShowStatus("Transmisión detenida.", Brushes.LightSteelBlue);
    }

    private void ModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ModeComboBox.SelectedItem is DynamicsMode mode)
            _processor.SetMode(mode);
    }

    private void StartCapture()
    {
        // Shared mode converts the device's own format to this one.
        var capture = new WasapiCapture
        {
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, 2)
        };

        capture.DataAvailable += OnCaptureDataAvailable;
        _capture = capture;
        capture.StartRecording();
    }

    private void StopCapture()
    {
        var capture = _capture;
        _capture = null;

        if (capture is null)
            return;

        capture.DataAvailable -= OnCaptureDataAvailable;
        capture.StopRecording();
        capture.Dispose();
    }

    /// <summary>
    /// Runs on the capture thread; the streamer only copies the buffer into its queue.
    /// </summary>
    private void OnCaptureDataAvailable(object? sender, WaveInEventArgs e)
    {
        _processor.ProcessFloat32Stereo(e.Buffer, 0, e.BytesRecorded);
        _ = _streamer.WritePcmAsync(e.Buffer, 0, e.BytesRecorded);
    }

    private async Task StopTransmissionAsync()
    {
        StopButton.IsEnabled = false;
        StopCapture();
        await _streamer.StopAsync();
        UpdateStartButton();
    }

    private async void OnStreamerError(string message)
    {
        ShowError(message);
        // Cleans the failed session up so that start works again.
        await StopTransmissionAsync();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        _gainReductionTimer.Stop();
        _licenseWatchdog.Dispose();
        StopCapture();
        _streamer.Dispose();
    }

    private void AppendLog(string message)
    {
        LogTextBox.AppendText($"{DateTime.Now:HH:mm:ss} {message}{Environment.NewLine}");
        LogTextBox.ScrollToEnd();
    }

    private void ShowStatus(string message, Brush brush)
    {
        StatusText.Foreground = brush;
        StatusText.Text = message;
    }

    private void ShowError(string message)
    {
        ShowStatus(message, Brushes.IndianRed);
    }
}
