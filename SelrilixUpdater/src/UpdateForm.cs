/*
 * Shows a small fixed, always-on-top window with a title, a progress bar and a status line for the
 * update. Its public methods may be called from any thread. Each one checks InvokeRequired and
 * runs its change on the UI thread through Invoke. GetString supplies all visible text by key and
 * language code, and the update steps pass it to SetStatus.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// A form with no user controls. Closing is driven entirely from code through InvokeClose.
/// </summary>
class UpdateForm : Form
{
    private readonly Label _statusLabel;
    private readonly ProgressBar _progressBar;
    private readonly Label _titleLabel;

    /// <summary>
    /// The language code only chooses the title and initial status text. Later texts come in
    /// through SetStatus, already translated by the caller.
    /// </summary>
    public UpdateForm(string language)
    {
        Text = "Selrilix";
        Size = new Size(420, 180);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        TopMost = true;
        BackColor = Color.FromArgb(30, 30, 30);
        ForeColor = Color.White;

        // The title fills the top 50 pixels. The progress bar at 60 and the status label at 80 sit
        // below it at fixed positions, 30 pixels from the left and 340 wide.
        _titleLabel = new Label
        {
            Text = GetString(language, "title"),
            Font = new Font("Segoe UI", 14, FontStyle.Bold),
            ForeColor = Color.White,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter,
            Dock = DockStyle.Top,
            Height = 50
        };

        // The bar starts in marquee mode because no percentage is known until the download begins.
        // SetProgress switches between the two modes.
        _progressBar = new ProgressBar
        {
            Style = ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 30,
            Height = 6,
            Dock = DockStyle.None,
            Left = 30,
            Width = 340,
            Top = 60
        };

        _statusLabel = new Label
        {
            Text = GetString(language, "preparing"),
            Font = new Font("Segoe UI", 9),
            ForeColor = Color.FromArgb(180, 180, 180),
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter,
            Dock = DockStyle.None,
            Left = 30,
            Width = 340,
            Top = 80,
            Height = 30
        };

        Controls.Add(_titleLabel);
        Controls.Add(_progressBar);
        Controls.Add(_statusLabel);
    }

    public void SetStatus(string text)
    {
        // Invoke blocks the calling thread until the label has been updated on the UI thread, so
        // status changes appear in the order they are called.
        if (InvokeRequired)
            Invoke(() => _statusLabel.Text = text);
        else
            _statusLabel.Text = text;
    }

    public void SetProgress(int percent)
    {
        if (InvokeRequired)
        {
            // The method calls itself through Invoke, so the mode switch and the value assignment
            // below always run on the UI thread.
            Invoke(() => SetProgress(percent));
            return;
        }

        // Any negative value selects marquee mode and leaves Value unchanged.
        if (percent < 0)
        {
            _progressBar.Style = ProgressBarStyle.Marquee;
        }
        else
        {
            _progressBar.Style = ProgressBarStyle.Continuous;
            // Clamping keeps Value inside the bar's range of 0 to 100. For example, 105 becomes
            // 100 and is not rejected.
            _progressBar.Value = Math.Clamp(percent, 0, 100);
        }
    }

    public void InvokeClose()
    {
        // Calling Close from a worker thread goes through Invoke. Closing the form ends
        // Application.Run in Main.
        if (InvokeRequired)
            Invoke(Close);
        else
            Close();
    }

    /// <summary>
    /// Looks up text by key first and then by language code. An unknown language falls back to
    /// English, and an unknown key returns the key itself, so GetString("de", "x") yields "x".
    /// </summary>
    internal static string GetString(string language, string key) => key switch
    {
        "title" => language switch
        {
            "cs" => "Aktualizace Selrilix",
            "de" => "Selrilix wird aktualisiert",
            "es" => "Actualizando Selrilix",
            "fr" => "Mise à jour de Selrilix",
            "pl" => "Aktualizacja Selrilix",
            "sk" => "Aktualizácia Selrilix",
            _ => "Updating Selrilix"
        },
        "preparing" => language switch
        {
            "cs" => "Příprava aktualizace...",
            "de" => "Aktualisierung wird vorbereitet...",
            "es" => "Preparando actualización...",
            "fr" => "Préparation de la mise à jour...",
            "pl" => "Przygotowywanie aktualizacji...",
            "sk" => "Príprava aktualizácie...",
            _ => "Preparing update..."
        },
        "waiting" => language switch
        {
            "cs" => "Čekám na ukončení aplikace...",
            "de" => "Warten auf das Beenden der Anwendung...",
            "es" => "Esperando a que se cierre la aplicación...",
            "fr" => "En attente de la fermeture de l'application...",
            "pl" => "Oczekiwanie na zamknięcie aplikacji...",
            "sk" => "Čakám na ukončenie aplikácie...",
            _ => "Waiting for application to close..."
        },
        "downloading" => language switch
        {
            "cs" => "Stahování aktualizace...",
            "de" => "Aktualisierung wird heruntergeladen...",
            "es" => "Descargando actualización...",
            "fr" => "Téléchargement de la mise à jour...",
            "pl" => "Pobieranie aktualizacji...",
            "sk" => "Sťahovanie aktualizácie...",
            _ => "Downloading update..."
        },
        "verifying" => language switch
        {
            "cs" => "Ověřování integrity...",
            "de" => "Integrität wird überprüft...",
            "es" => "Verificando integridad...",
            "fr" => "Vérification de l'intégrité...",
            "pl" => "Weryfikacja integralności...",
            "sk" => "Overovanie integrity...",
            _ => "Verifying integrity..."
        },
        "installing" => language switch
        {
            "cs" => "Instalace aktualizace...",
            "de" => "Aktualisierung wird installiert...",
            "es" => "Instalando actualización...",
            "fr" => "Installation de la mise à jour...",
            "pl" => "Instalowanie aktualizacji...",
            "sk" => "Inštalácia aktualizácie...",
            _ => "Installing update..."
        },
        "launching" => language switch
        {
            "cs" => "Spouštění Selrilix...",
            "de" => "Selrilix wird gestartet...",
            "es" => "Iniciando Selrilix...",
            "fr" => "Lancement de Selrilix...",
            "pl" => "Uruchamianie Selrilix...",
            "sk" => "Spúšťanie Selrilix...",
            _ => "Launching Selrilix..."
        },
        "error" => language switch
        {
            "cs" => "Aktualizace se nezdařila.",
            "de" => "Aktualisierung fehlgeschlagen.",
            "es" => "La actualización ha fallado.",
            "fr" => "La mise à jour a échoué.",
            "pl" => "Aktualizacja nie powiodła się.",
            "sk" => "Aktualizácia zlyhala.",
            _ => "Update failed."
        },
        "checksum_error" => language switch
        {
            "cs" => "Stažený soubor je poškozený. Zkuste to znovu.",
            "de" => "Die heruntergeladene Datei ist beschädigt. Bitte versuchen Sie es erneut.",
            "es" => "El archivo descargado está dañado. Inténtelo de nuevo.",
            "fr" => "Le fichier téléchargé est corrompu. Veuillez réessayer.",
            "pl" => "Pobrany plik jest uszkodzony. Spróbuj ponownie.",
            "sk" => "Stiahnutý súbor je poškodený. Skúste to znova.",
            _ => "Downloaded file is corrupted. Please try again."
        },
        _ => key
    };
}
