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
        => m.Status == StatusItem.JaInstalado || !string.IsNullOrEmpty(m.VersaoLocal);
}
