/*
 * Declares the three operation modes the main window distinguishes.
 */
using System.ComponentModel;
using Wpf.Ui.Controls;

namespace FenneMex;

public partial class MainWindow : FluentWindow, INotifyPropertyChanged
{
    private enum ModoOperacao { Baixar, Instalar, Tudo }
}
