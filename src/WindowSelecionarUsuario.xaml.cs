/*
 * Lets the user pick a local account from a filterable list and returns its name. The full list is
 * read once in the constructor, and each filter change builds a new subset from that copy. OK, or
 * a double-click, puts the selected name in UsuarioSelecionado and closes with DialogResult true.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using FenneMex.Core;

namespace FenneMex;

public partial class WindowSelecionarUsuario
{
    private readonly System.Collections.Generic.List<LocalUsers.UsuarioLocal> _todos;
    public string? UsuarioSelecionado { get; private set; }

    public WindowSelecionarUsuario(string? usuarioInicial = null)
    {
        InitializeComponent();

        try
        {
            // If listing fails, the error is logged and the list stays empty, so the dialog still
            // opens.
            _todos = LocalUsers.Listar();
        }
        catch (System.Exception ex)
        {
            Log.Erro("Falha ao listar usuários locais.", ex);
            _todos = new System.Collections.Generic.List<LocalUsers.UsuarioLocal>();
        }

        lstUsuarios.ItemsSource = _todos;

        if (!string.IsNullOrEmpty(usuarioInicial))
        {
            // A leading ".\" is stripped before a case-insensitive match, so ".\svc" selects the
            // user named "svc".
            var nome = usuarioInicial.StartsWith(@".\") ? usuarioInicial[2..] : usuarioInicial;
            var achado = _todos.FirstOrDefault(u =>
                string.Equals(u.Nome, nome, System.StringComparison.OrdinalIgnoreCase));
            if (achado != null) lstUsuarios.SelectedItem = achado;
        }

        Loaded += (_, _) => txtFiltro.Focus();
    }

    private void Filtro_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        var filtro = txtFiltro.Text.Trim();
        if (string.IsNullOrEmpty(filtro))
        {
            lstUsuarios.ItemsSource = _todos;
            return;
        }
        // Matches the short or the full name, case-insensitively, and replaces the list source, so
        // a selection outside the result disappears.
        lstUsuarios.ItemsSource = _todos
            .Where(u => u.Nome.Contains(filtro, System.StringComparison.OrdinalIgnoreCase)
                     || u.NomeCompleto.Contains(filtro, System.StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (lstUsuarios.SelectedItem is LocalUsers.UsuarioLocal u)
        {
            UsuarioSelecionado = u.Nome;
            DialogResult = true;
            Close();
            return;
        }
        MessageBox.Show(this, "Selecione um usuário da lista.",
            "Selecionar usuário", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void ListaUsuarios_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Reuses the OK path so both ways of choosing set the same result.
        if (lstUsuarios.SelectedItem != null) Ok_Click(sender, new RoutedEventArgs());
    }

    private void Cancelar_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
