// Substituto (stand-in) da biblioteca WPF-UI, que o registro NuGet daqui não serve.
// Só o que as janelas do instalador usam: FluentWindow, Button com Appearance,
// TextBox com PlaceholderText e o mapeamento do xmlns "ui:".
using System.Windows;
using System.Windows.Media;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]

namespace Wpf.Ui.Controls;

/// <summary>Janela base das telas do instalador (uma Window comum).</summary>
public class FluentWindow : Window
{
}

/// <summary>Aparência do botão: Primary destaca a ação principal da tela.</summary>
public enum AparenciaBotao { Secondary, Primary }

public class Button : System.Windows.Controls.Button
{
    public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register(
        nameof(Appearance), typeof(AparenciaBotao), typeof(Button),
        new PropertyMetadata(AparenciaBotao.Secondary, (d, _) => ((Button)d).AplicarAparencia()));

    public AparenciaBotao Appearance
    {
        get => (AparenciaBotao)GetValue(AppearanceProperty);
        set => SetValue(AppearanceProperty, value);
    }

    private void AplicarAparencia()
    {
        if (Appearance == AparenciaBotao.Primary)
        {
            Background = new SolidColorBrush(Color.FromRgb(0x0E, 0x74, 0xD0));
            Foreground = Brushes.White;
        }
        else
        {
            ClearValue(BackgroundProperty);
            ClearValue(ForegroundProperty);
        }
    }
}

public class TextBox : System.Windows.Controls.TextBox
{
    public static readonly DependencyProperty PlaceholderTextProperty = DependencyProperty.Register(
        nameof(PlaceholderText), typeof(string), typeof(TextBox),
        new PropertyMetadata("", (d, _) => ((TextBox)d).AtualizarDica()));

    /// <summary>Dica exibida enquanto a caixa está vazia.</summary>
    public string PlaceholderText
    {
        get => (string)GetValue(PlaceholderTextProperty);
        set => SetValue(PlaceholderTextProperty, value);
    }

    public TextBox()
    {
        TextChanged += (_, _) => AtualizarDica();
    }

    private void AtualizarDica()
    {
        if (string.IsNullOrEmpty(Text) && !string.IsNullOrEmpty(PlaceholderText))
        {
            var dica = new System.Windows.Controls.TextBlock
            {
                Text = PlaceholderText,
                Foreground = Brushes.Gray,
                Margin = new Thickness(3, 0, 0, 0),
            };
            Background = new VisualBrush(dica) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left };
        }
        else
        {
            ClearValue(BackgroundProperty);
        }
    }
}
