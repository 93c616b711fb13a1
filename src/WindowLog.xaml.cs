using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FenneMex.Core;

namespace FenneMex;

/// <summary>
/// Exibe o log do dia selecionado, com a linha mais nova no topo.
/// O log do dia de hoje é acompanhado ao vivo.
/// </summary>
public partial class WindowLog
{
    private DateTime _dataSelecionada;

    public WindowLog()
    {
        _dataSelecionada = DateTime.Now.Date;
        InitializeComponent();

        // Combo de datas — dias com arquivo no disco.
        // Sem nenhum arquivo, mostra ao menos o dia de hoje.
        var datas = Log.DatasDisponiveis();
        if (datas.Count == 0) datas.Add(DateTime.Now.Date);
        var hoje = DateTime.Now.Date;
        var ontem = hoje.AddDays(-1);
        var itens = datas.Select(d => new EntradaData
        {
            Data = d,
            Rotulo = d == hoje ? $"Hoje ({d:dd/MM})"
                   : d == ontem ? $"Ontem ({d:dd/MM})"
                   : d.ToString("dd/MM/yyyy"),
        }).ToList();
        cbData.ItemsSource = itens;
        cbData.SelectedIndex = 0;

        // Tempo real — o handler filtra pela data selecionada.
        Log.OnLog += OnLogLinha;
        Closed += (_, _) => Log.OnLog -= OnLogLinha;
    }

    private void cbData_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (cbData.SelectedItem is not EntradaData entrada) return;
        _dataSelecionada = entrada.Data;
        CarregarDia(entrada.Data);
    }

    private void CarregarDia(DateTime dia)
    {
        txtCaminho.Text = Log.CaminhoDoDia(dia);
        var linhas = Log.LerDia(dia).Replace("\r\n", "\n").Split('\n');
        // A linha mais nova vai no topo — mesmo comportamento da grade da tela principal.
        Array.Reverse(linhas);
        txtLog.Text = string.Join(Environment.NewLine, linhas).TrimStart();
        Dispatcher.BeginInvoke(() => scrollLog.ScrollToHome());
    }

    private void OnLogLinha(string linha)
    {
        // Só atualiza ao vivo se o dia selecionado é o de hoje.
        // Para visualizar outro dia, re-selecionar no combo ou fechar e reabrir.
        if (_dataSelecionada != DateTime.Now.Date) return;

        Dispatcher.BeginInvoke(() =>
        {
            // A linha mais nova vai no topo — mesmo comportamento da grade da tela principal.
            txtLog.Text = linha + Environment.NewLine + txtLog.Text;
            scrollLog.ScrollToHome();
        });
    }

    private sealed class EntradaData
    {
        public DateTime Data { get; init; }
        public string Rotulo { get; init; } = "";
        public override string ToString() => Rotulo;
    }

    private void AbrirNoNotepad_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo("notepad.exe",
                Log.CaminhoDoDia(_dataSelecionada)) { UseShellExecute = true });
        }
        catch { }
    }

    private void Fechar_Click(object sender, RoutedEventArgs e) => Close();
}
