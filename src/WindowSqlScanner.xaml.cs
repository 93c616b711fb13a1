/*
 * Finds SQL Server machines on the network and lets the user copy the name of one to the
 * clipboard. The scan button runs SqlScanner.ScanearTodosAsync with an optional subnet, shows
 * status text from the scan and fills the list. _cts ties each scan to a token that a later scan
 * or closing the window cancels. A manual test tries one address on TCP port 1433 with a
 * three-second limit and adds it to the same list, while the selection drives the copy button and
 * label.
 */
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;
using FenneMex.Core;
using FenneMex.Models;
using Clipboard = System.Windows.Clipboard;

namespace FenneMex;

public partial class WindowSqlScanner : FluentWindow
{
    /// <summary>
    /// Token source of the scan in flight, replaced on each scan and cancelled by a new scan or by
    /// Fechar_Click.
    /// </summary>
    private CancellationTokenSource? _cts;

    public WindowSqlScanner()
    {
        InitializeComponent();
        listaServidores.SelectionChanged += (_, _) => AtualizarSelecao();
    }

    private async void Escanear_Click(object sender, RoutedEventArgs e)
    {
        // Cancels an earlier scan still running, so a second click replaces the first one.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        btnEscanear.IsEnabled = false;
        btnEscanear.Content = "Escaneando…";
        barraProgresso.Visibility = Visibility.Visible;
        listaServidores.ItemsSource = null;
        btnCopiar.IsEnabled = false;
        txtSelecionado.Text = "";

        // Progress captures the UI context here, so messages the scan reports update txtStatus on
        // the UI thread.
        var progresso = new Progress<string>(msg => txtStatus.Text = msg);

        try
        {
            // Blank or whitespace input passes null; any other text is trimmed before the scan
            // uses it.
            var sub = string.IsNullOrWhiteSpace(txtSubnet.Text) ? null : txtSubnet.Text.Trim();
            var lista = await SqlScanner.ScanearTodosAsync(sub, progresso, _cts.Token);
            listaServidores.ItemsSource = lista;
            txtStatus.Text = lista.Count > 0
                ? $"{lista.Count} servidor(es) encontrado(s)"
                : "Nenhum SQL Server encontrado na rede.";
        }
        catch (OperationCanceledException)
        {
            txtStatus.Text = "Escaneamento cancelado.";
        }
        catch (Exception ex)
        {
            txtStatus.Text = $"Erro: {ex.Message}";
            Log.Erro("Falha no scan SQL", ex);
        }
        finally
        {
            // Runs after success, cancellation or error alike, so the scan button and progress bar
            // are always restored.
            barraProgresso.Visibility = Visibility.Collapsed;
            btnEscanear.IsEnabled = true;
            btnEscanear.Content = "Escanear";
        }
    }

    private void AtualizarSelecao()
    {
        // Copy stays enabled only while the selected item is a SqlServerEncontrado; clearing the
        // selection disables it and empties the label.
        if (listaServidores.SelectedItem is SqlServerEncontrado sel)
        {
            txtSelecionado.Text = $"Selecionado: {sel.NomeCompleto}";
            btnCopiar.IsEnabled = true;
        }
        else
        {
            txtSelecionado.Text = "";
            btnCopiar.IsEnabled = false;
        }
    }

    private void Copiar_Click(object sender, RoutedEventArgs e)
    {
        if (listaServidores.SelectedItem is SqlServerEncontrado sel)
        {
            Clipboard.SetText(sel.NomeCompleto);
            txtSelecionado.Text = $"Copiado: {sel.NomeCompleto}";
            Log.Info($"SQL Server copiado para clipboard: {sel.NomeCompleto}");
        }
    }

    private async void TestarIp_Click(object sender, RoutedEventArgs e)
    {
        var ip = txtIpManual.Text?.Trim() ?? "";
        if (string.IsNullOrEmpty(ip)) return;

        btnTestarIp.IsEnabled = false;
        btnTestarIp.Content = "Testando…";
        txtStatus.Text = $"Testando {ip}:1433…";

        try
        {
            using var client = new System.Net.Sockets.TcpClient();
            var connectTask = client.ConnectAsync(ip, 1433);
            // Races the connect against a 3000 ms delay; if the delay wins, the using disposes the
            // client when the method exits.
            var result = await Task.WhenAny(connectTask, Task.Delay(3000));

            // A connect that fails quickly also finishes first but leaves Connected false, so it
            // shows the same no-response message.
            if (result == connectTask && client.Connected)
            {
                var servidor = new SqlServerEncontrado
                {
                    Servidor = ip,
                    Instancia = "",
                    Versao = "",
                    Origem = "Manual"
                };

                // Reuses the list from the scan when there is one, so manual hits appear next to
                // scanned ones; an address already listed under Servidor is not added twice.
                var lista = listaServidores.ItemsSource as List<SqlServerEncontrado>
                    ?? new List<SqlServerEncontrado>();

                if (!lista.Any(s => s.Servidor == ip))
                    lista.Add(servidor);

                // Clearing ItemsSource first makes the list rebuild, because a plain List raises
                // no change events.
                listaServidores.ItemsSource = null;
                listaServidores.ItemsSource = lista;
                txtStatus.Text = $"✓ {ip} respondeu na porta 1433";
                Log.Info($"Teste manual: {ip}:1433 OK");
            }
            else
            {
                txtStatus.Text = $"✗ {ip} não respondeu na porta 1433 (timeout 3s)";
                Log.Info($"Teste manual: {ip}:1433 sem resposta");
            }
        }
        catch (Exception ex)
        {
            txtStatus.Text = $"✗ {ip}: {ex.Message}";
        }
        finally
        {
            btnTestarIp.IsEnabled = true;
            btnTestarIp.Content = "Testar";
        }
    }

    private void Fechar_Click(object sender, RoutedEventArgs e)
    {
        // Stops a scan that is still running before the window closes.
        _cts?.Cancel();
        Close();
    }
}
