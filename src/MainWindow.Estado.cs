using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Net.Http;
using FenneMex.Core;
using FenneMex.Models;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Clipboard = System.Windows.Clipboard;
using Cursors = System.Windows.Input.Cursors;
using MenuItem = System.Windows.Controls.MenuItem;
using TimeSpan = System.TimeSpan;
using UserControl = System.Windows.Controls.UserControl;

namespace FenneMex;

public partial class MainWindow : Wpf.Ui.Controls.FluentWindow, System.ComponentModel.INotifyPropertyChanged
{
    // HttpClient estático e dedicado para a consulta de versão, com timeout de 20s.
    private static readonly HttpClient _httpVersaoSvc = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly TimeSpan TimeoutSemDados = TimeSpan.FromSeconds(30);

    // Estado da operação lido pelo motor de execução (MainWindow.Motor.cs).
    private List<ItemBase> _itens = new();
    private readonly SemaphoreSlim _downloadSem = new(2); // máx 2 downloads simultâneos
    private readonly FilaInstalacao _filaInstalacao = new();
    private readonly Dictionary<string, TaskCompletionSource> _tasksItens = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Corta o texto em <paramref name="max"/> caracteres, terminando com reticências.</summary>
    private static string Limitar(string texto, int max)
        => texto.Length <= max ? texto : texto[..(max - 1)] + "…";

    /// <summary>Mensagem curta da falha para a linha do item: a primeira linha da mensagem.</summary>
    private static string MensagemResumo(Exception ex)
        => ex.Message.Split('\n')[0].Trim();

    private void MainWindow_LocationChanged(object sender, EventArgs e)
    {
        var wa = SystemParameters.WorkArea;
        if (Top < wa.Top || Top + ActualHeight > wa.Bottom)
        {
            Top = wa.Top + 5;
        }
    }

    private async void MainWindow_Loaded(object sender, EventArgs e)
    {
        await AtualizarVersoesPeriodicoAsync();
    }

    internal static bool ModuloJaTemUltimaVersao(Modulo m)
        => (m.Status == StatusItem.JaInstalado || !string.IsNullOrEmpty(m.VersaoLocal)) && !m.TemAtualizacao;
}
