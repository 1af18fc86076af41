/*
 * Shows a fixed dialog with three component checkboxes and runs the checked ones one at a time in
 * a set order: local user, then RDP, then PC client. The user and client payloads are extracted
 * from the loaded bundle into a per-run temp folder, launched, and awaited until they exit. The
 * RDP option either configures native RDP on a worker thread or saves the bundled RDP archive to
 * Downloads, depending on whether the manifest has an "rdp" payload. While work is in progress,
 * _running disables the controls and blocks closing. Failures are collected per component and
 * reported together at the end, and the temp folder is deleted afterwards.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Valvatro.Rede.Bundle;

internal sealed class BundleForm : Form
{
    /// <summary>
    /// Loaded once in the constructor. Its manifest decides the RDP mode, and its Extract call
    /// writes each payload to disk.
    /// </summary>
    private readonly BundlePackage _package;
    private readonly CheckBox _valvatroUserCheck;
    private readonly CheckBox _rdpCheck;
    private readonly CheckBox _pcClienteCheck;
    private readonly Button _runButton;
    private readonly Button _cancelButton;
    private readonly Label _statusLabel;
    private readonly ProgressBar _progress;
    private readonly bool _rdpSupported;
    /// <summary>
    /// True when the manifest lists a payload keyed "rdp" in any letter case. The RDP checkbox then
    /// delivers that archive instead of configuring Windows' own RDP.
    /// </summary>
    private readonly bool _bundledRdp;
    /// <summary>
    /// Changed only through SetRunning. While true, the FormClosing handler cancels closing and
    /// RunSelectedAsync returns immediately.
    /// </summary>
    private bool _running;

    public BundleForm()
    {
        _package = BundlePackage.LoadCurrent();
        _bundledRdp = _package.Manifest.Payloads.Any(payload =>
            string.Equals(payload.Key, "rdp", StringComparison.OrdinalIgnoreCase));
        Text = "GalraNix - Instalador unificado v10.15.0";
        ClientSize = new Size(610, 470);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = true;

        var title = new Label
        {
            Text = "Instalador GalraNix",
            Font = new Font("Segoe UI", 19F, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(28, 22),
        };

        var subtitle = new Label
        {
            Text = "Marque os componentes que deseja executar neste computador.",
            Font = new Font("Segoe UI", 10F),
            ForeColor = Color.DimGray,
            AutoSize = true,
            Location = new Point(30, 62),
        };

        var options = new GroupBox
        {
            Text = "Componentes",
            Location = new Point(28, 96),
            Size = new Size(554, 220),
            Font = new Font("Segoe UI", 10F, FontStyle.Bold),
        };

        _valvatroUserCheck = CreateOption(
            "Valvatro User",
            "Cadastrar usuário local do Windows.",
            30);
        _rdpCheck = CreateOption(
            _bundledRdp ? "GalraNix RDP" : "RDP nativo do Windows",
            _bundledRdp
                ? "Entregar o pacote do RDP específico do GalraNix na pasta Downloads."
                : "Configurar ou reparar o RDP do Windows Pro, sem RDP Wrapper.",
            92);
        _pcClienteCheck = CreateOption(
            "Valvatro PC Cliente",
            "Instalar o agente do posto, WireGuard e acesso remoto GalraNix.",
            154);

        options.Controls.AddRange([_valvatroUserCheck, _rdpCheck, _pcClienteCheck]);

        // The || below skips IsSupportedEdition when the RDP package is bundled, so the out call
        // never assigns edition and it needs this initial value. In that case it is never read,
        // because _rdpSupported is already true.
        string edition = "Windows";
        _rdpSupported = _bundledRdp || NativeRdpConfigurator.IsSupportedEdition(out edition);
        if (!_rdpSupported)
        {
            // Unchecking as well as disabling keeps an unsupported RDP option out of the
            // selection, and SetRunning keeps it disabled after a run.
            _rdpCheck.Checked = false;
            _rdpCheck.Enabled = false;
            _rdpCheck.Text = $"RDP nativo indisponível\r\n{edition}: use a Tela Remota GalraNix.";
        }

        _statusLabel = new Label
        {
            Text = "Os componentes serão abertos um de cada vez. O PC Cliente será executado por último.",
            Location = new Point(30, 331),
            Size = new Size(550, 42),
            ForeColor = Color.DimGray,
        };

        _progress = new ProgressBar
        {
            Location = new Point(30, 374),
            Size = new Size(552, 8),
            Style = ProgressBarStyle.Marquee,
            Visible = false,
        };

        _runButton = new Button
        {
            Text = "Executar selecionados",
            Location = new Point(316, 404),
            Size = new Size(170, 40),
            BackColor = Color.FromArgb(37, 99, 235),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
        };
        _runButton.FlatAppearance.BorderSize = 0;
        // The handler awaits the run, so the UI thread stays free and the marquee bar animates
        // while each component runs.
        _runButton.Click += async (_, _) => await RunSelectedAsync();

        _cancelButton = new Button
        {
            Text = "Cancelar",
            Location = new Point(492, 404),
            Size = new Size(90, 40),
        };
        _cancelButton.Click += (_, _) => Close();

        Controls.AddRange([title, subtitle, options, _statusLabel, _progress, _runButton, _cancelButton]);
        AcceptButton = _runButton;
        CancelButton = _cancelButton;

        // Cancels any close, whether from the Cancel button or the window frame, only while a run
        // is in progress.
        FormClosing += (_, e) =>
        {
            if (!_running)
            {
                return;
            }

            e.Cancel = true;
            MessageBox.Show(
                "Finalize ou feche o componente que está aberto antes de sair.",
                "GalraNix - Instalador",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        };
    }

    /// <summary>
    /// Every option starts checked, so all available components run by default. The tops 30, 92 and
    /// 154 space the 52-pixel boxes 62 pixels apart inside the group box.
    /// </summary>
    private static CheckBox CreateOption(string title, string description, int top)
    {
        return new CheckBox
        {
            Text = $"{title}\r\n{description}",
            Checked = true,
            Font = new Font("Segoe UI", 10F, FontStyle.Regular),
            CheckAlign = ContentAlignment.TopLeft,
            TextAlign = ContentAlignment.TopLeft,
            Location = new Point(22, top),
            Size = new Size(510, 52),
            Padding = new Padding(4, 0, 0, 0),
        };
    }

    private async Task RunSelectedAsync()
    {
        if (_running)
        {
            return;
        }

        // The order of these checks sets the execution order, so the client always runs last, as
        // the status text tells the user.
        var selected = new List<ComponentSelection>();
        if (_valvatroUserCheck.Checked)
        {
            selected.Add(new ComponentSelection("usuario", "Valvatro User", ComponentMode.Execute));
        }
        if (_rdpCheck.Checked)
        {
            selected.Add(_bundledRdp
                ? new ComponentSelection("rdp", "GalraNix RDP", ComponentMode.DeliverRdpPackage)
                : new ComponentSelection("rdp", "RDP nativo do Windows", ComponentMode.ConfigureNativeRdp));
        }
        if (_pcClienteCheck.Checked)
        {
            selected.Add(new ComponentSelection("cliente", "Valvatro PC Cliente", ComponentMode.Execute));
        }

        if (selected.Count == 0)
        {
            MessageBox.Show(
                "Marque pelo menos um componente.",
                "GalraNix - Instalador",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        SetRunning(true);
        // A new Guid folder name ("N" format, 32 hex digits) keeps each run's extractions apart.
        // The finally block removes it on every path.
        var temporaryDirectory = Path.Combine(
            Path.GetTempPath(),
            "GalraNix",
            "Instalador",
            Guid.NewGuid().ToString("N"));

        var failures = new List<string>();
        // Stays null unless native RDP configuration ran. After the loop it selects the closing
        // message and decides whether to offer a restart.
        NativeRdpResult? rdpResult = null;
        try
        {
            for (var index = 0; index < selected.Count; index++)
            {
                var component = selected[index];
                SetStatus($"Preparando {component.DisplayName} ({index + 1} de {selected.Count})...");

                // Each component has its own try block, so an exception is added to failures and
                // the loop moves on to the next component.
                try
                {
                    if (component.Mode == ComponentMode.ConfigureNativeRdp)
                    {
                        SetStatus("Configurando o RDP nativo e verificando o serviço...");
                        // Runs on a pool thread to keep the dialog responsive. The continuation
                        // resumes on the UI thread, where SetStatus updates the label directly.
                        rdpResult = await Task.Run(NativeRdpConfigurator.Configure);
                        SetStatus(rdpResult.Ready
                            ? "RDP nativo configurado e testado com sucesso."
                            : "RDP reparado; reinicie o Windows para concluir.");
                        continue;
                    }

                    if (component.Mode == ComponentMode.DeliverRdpPackage)
                    {
                        var downloadsDirectory = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                            "Downloads");
                        SetStatus("Salvando o pacote GalraNix RDP na pasta Downloads...");
                        var savedPath = await Task.Run(() => _package.Extract(
                            component.Key,
                            downloadsDirectory,
                            "GalraNix-rdp.rar"));
                        // Explorer's /select switch opens Downloads with the saved archive
                        // highlighted, because this mode only delivers the file for manual
                        // installation.
                        Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{savedPath}\"")
                        {
                            UseShellExecute = true,
                        });
                        SetStatus("GalraNix RDP salvo em Downloads para instalação manual.");
                        continue;
                    }

                    // Every executable is extracted into the run's temp folder, which is also the
                    // working directory of the launched process.
                    var executablePath = await Task.Run(() => _package.Extract(component.Key, temporaryDirectory, null));
                    SetStatus($"{component.DisplayName} aberto. Conclua ou feche a janela para continuar.");
                    var startInfo = new ProcessStartInfo(executablePath)
                    {
                        UseShellExecute = true,
                        WorkingDirectory = temporaryDirectory,
                    };
                    // Process.Start may return null instead of a process. That is turned into an
                    // exception, which is recorded as a failure for this component only.
                    using var process = Process.Start(startInfo)
                        ?? throw new InvalidOperationException($"Não foi possível abrir {component.DisplayName}.");
                    // Waiting for exit is what makes components run strictly one after another. A
                    // non-zero exit code is recorded but does not stop the remaining components.
                    await process.WaitForExitAsync();

                    if (process.ExitCode != 0)
                    {
                        failures.Add($"{component.DisplayName} retornou o código {process.ExitCode}");
                    }
                }
                catch (Exception exception)
                {
                    failures.Add(FormatFailure(component.DisplayName, exception));
                }
            }

            // Only a run with no failures shows the RDP details and may offer a restart. With any
            // failure, the warning list is shown and the form stays open.
            if (failures.Count == 0)
            {
                SetStatus("Todos os componentes selecionados foram finalizados.");
                var message = rdpResult is null
                    ? ""
                    : rdpResult.Ready
                        ? $"\r\n\r\nRDP nativo verificado em {rdpResult.WindowsEdition}."
                        : $"\r\n\r\nO RDP foi reparado. Reinicie o Windows para concluir.\r\nBackup: {rdpResult.BackupPath}";
                MessageBox.Show(
                    "Processo concluído." + message,
                    "GalraNix - Instalador",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                if (rdpResult?.RestartRequired == true)
                {
                    OfferRestart();
                }
                // _running must be cleared before Close; otherwise FormClosing would cancel the
                // close and show the "finish first" message.
                SetRunning(false);
                Close();
                return;
            }

            SetStatus("Processo finalizado com avisos.");
            MessageBox.Show(
                "Alguns componentes não finalizaram corretamente:\r\n\r\n" + string.Join("\r\n", failures),
                "GalraNix - Instalador",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
        finally
        {
            // Also runs after the early return that follows Close, so extracted executables are
            // removed on every path. Deletion errors are swallowed inside TryDeleteDirectory.
            TryDeleteDirectory(temporaryDirectory);
            SetRunning(false);
        }
    }

    private void SetRunning(bool running)
    {
        _running = running;
        _valvatroUserCheck.Enabled = !running;
        // The RDP box is re-enabled only when the bundle or the Windows edition supports it.
        _rdpCheck.Enabled = !running && _rdpSupported;
        _pcClienteCheck.Enabled = !running;
        _runButton.Enabled = !running;
        _cancelButton.Enabled = !running;
        _progress.Visible = running;
    }

    private void SetStatus(string text)
    {
        // Calls from other threads are queued onto the UI thread with BeginInvoke, which does not
        // wait for the label to change.
        if (InvokeRequired)
        {
            BeginInvoke(() => SetStatus(text));
            return;
        }

        _statusLabel.Text = text;
    }

    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch
        {
            // Limpeza best-effort do extrator temporário.
        }
    }

    private static string FormatFailure(string displayName, Exception exception)
    {
        // A Win32 error 225 raised while launching gets a message saying Windows Security blocked
        // the file. Any other exception shows its own message after the component name.
        if (exception is Win32Exception { NativeErrorCode: 225 })
        {
            return $"{displayName}: o Windows Security bloqueou o arquivo como vírus ou aplicativo potencialmente indesejado.";
        }

        return $"{displayName}: {exception.Message}";
    }

    private static void OfferRestart()
    {
        var answer = MessageBox.Show(
            "O serviço RDP usava um componente antigo e precisa reiniciar o Windows para carregar o serviço nativo.\r\n\r\nReiniciar agora?",
            "GalraNix - Reinicialização necessária",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Information);
        if (answer != DialogResult.Yes)
        {
            return;
        }

        try
        {
            // Schedules a restart after 5 seconds with an explanatory message and no console
            // window. A launch failure is ignored because the repair has already finished.
            Process.Start(new ProcessStartInfo("shutdown.exe", "/r /t 5 /c \"GalraNix concluiu o reparo do RDP nativo.\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            });
        }
        catch
        {
            // O reparo já foi concluído; o operador pode reiniciar manualmente.
        }
    }

    /// <summary>
    /// Execute extracts and runs a payload. The other two modes apply only to the RDP option and
    /// are chosen by whether the bundle has an RDP payload.
    /// </summary>
    private enum ComponentMode
    {
        Execute,
        ConfigureNativeRdp,
        DeliverRdpPackage,
    }

    /// <summary>
    /// Key is the payload key passed to Extract ("usuario", "rdp", "cliente"). DisplayName appears
    /// in status text and failure messages.
    /// </summary>
    private sealed record ComponentSelection(
        string Key,
        string DisplayName,
        ComponentMode Mode);
}
