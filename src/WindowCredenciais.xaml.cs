/*
 * Edits the username and password stored at a service's credentials path. The constructor loads
 * any saved pair into the form, or closes the window at once if the service has no path. Two
 * password controls, one masked and one plain, are kept in sync so the eye button can swap them
 * without losing text. Saving checks the pair with AccountRights before writing it through
 * CredentialStore. Saving and removing both notify the service and close with DialogResult true.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using FenneMex.Core;
using FenneMex.Models;

namespace FenneMex;

public partial class WindowCredenciais
{
    private readonly Servico _servico;
    /// <summary>
    /// Set while one password control is copying into the other, so the change event that copy
    /// raises does not copy back again.
    /// </summary>
    private bool _sincronizandoSenha;
    public bool Alterado { get; private set; }

    public WindowCredenciais(Servico servico)
    {
        InitializeComponent();
        _servico = servico;
        txtTitulo.Text = "Credenciais — " + servico.Nome;

        if (string.IsNullOrEmpty(servico.CaminhoCredenciais))
        {
            MessageBox.Show("Serviço não tem caminho de credenciais configurado.",
                "Credenciais", MessageBoxButton.OK, MessageBoxImage.Error);
            // Closing is deferred to Loaded so the window shuts right after it is shown; the
            // return skips reading from an empty path.
            Loaded += (_, _) => Close();
            return;
        }

        var atual = CredentialStore.Ler(servico.CaminhoCredenciais);
        // The Remove button is shown only when a saved pair was read.
        if (atual != null)
        {
            txtUsuario.Text = atual.Usuario;
            txtSenha.Password = atual.Senha;
            txtSenhaVisivel.Text = atual.Senha;
            btnRemover.Visibility = Visibility.Visible;
        }

        Loaded += (_, _) => txtUsuario.Focus();
    }

    /// <summary>Senha atual nos dois controles — o que a pessoa vê e digita.</summary>
    private string SenhaAtual => txtSenha.Visibility == Visibility.Visible
        ? txtSenha.Password
        : txtSenhaVisivel.Text;

    private void Senha_Changed(object sender, RoutedEventArgs e)
    {
        // Without this check, each edit would bounce between the two controls' change events.
        if (_sincronizandoSenha) return;
        _sincronizandoSenha = true;
        txtSenhaVisivel.Text = txtSenha.Password;
        _sincronizandoSenha = false;
    }

    private void SenhaVisivel_Changed(object sender, TextChangedEventArgs e)
    {
        if (_sincronizandoSenha) return;
        _sincronizandoSenha = true;
        txtSenha.Password = txtSenhaVisivel.Text;
        _sincronizandoSenha = false;
    }

    /// <summary>
    /// Both controls already hold the same text, so only visibility changes; Hidden keeps the
    /// layout space of the control being hidden.
    /// </summary>
    private void VerSenha_Click(object sender, RoutedEventArgs e)
    {
        if (txtSenhaVisivel.Visibility == Visibility.Visible)
        {
            txtSenha.Visibility = Visibility.Visible;
            txtSenhaVisivel.Visibility = Visibility.Hidden;
            btnVerSenha.Content = "👁";
            btnVerSenha.ToolTip = "Mostrar senha";
            txtSenha.Focus();
        }
        else
        {
            txtSenhaVisivel.Visibility = Visibility.Visible;
            txtSenha.Visibility = Visibility.Hidden;
            btnVerSenha.Content = "🙈";
            btnVerSenha.ToolTip = "Ocultar senha";
            txtSenhaVisivel.Focus();
            txtSenhaVisivel.SelectAll();
        }
    }

    private void BuscarUsuario_Click(object sender, RoutedEventArgs e)
    {
        // The trimmed current name goes to the picker so it can preselect a matching user.
        var janela = new WindowSelecionarUsuario(txtUsuario.Text.Trim()) { Owner = this };
        if (janela.ShowDialog() == true && !string.IsNullOrEmpty(janela.UsuarioSelecionado))
        {
            txtUsuario.Text = janela.UsuarioSelecionado;
            txtSenha.Focus();
        }
    }

    /// <summary>
    /// Checks run in a fixed order: empty user, empty password, then the credential check. Only
    /// after these does the pair reach CredentialStore, so nothing is written for blank fields or a
    /// rejected login.
    /// </summary>
    private void Salvar_Click(object sender, RoutedEventArgs e)
    {
        var usuario = txtUsuario.Text.Trim();
        var senha = SenhaAtual;

        if (string.IsNullOrEmpty(usuario))
        {
            MessageBox.Show(this, "Informe o usuário.", "Credenciais",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            txtUsuario.Focus();
            return;
        }
        if (string.IsNullOrEmpty(senha))
        {
            MessageBox.Show(this, "Informe a senha.", "Credenciais",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            txtSenha.Focus();
            return;
        }

        var resultado = AccountRights.ValidarCredencial(usuario, senha, out var detalhe);
        if (resultado == AccountRights.ResultadoValidacao.CredencialInvalida)
        {
            MessageBox.Show(this,
                $"Credenciais inválidas.\n\n{detalhe}\n\nVerifique usuário e senha.",
                "Credenciais", MessageBoxButton.OK, MessageBoxImage.Error);
            txtSenha.Focus();
            return;
        }
        // A network failure lets the user save an unchecked pair; No is the default button, so
        // pressing Enter does not save.
        if (resultado == AccountRights.ResultadoValidacao.ErroRede)
        {
            var resp = MessageBox.Show(this,
                $"Não foi possível validar agora — sem rede / DC inalcançável?\n\n{detalhe}\n\nDeseja salvar mesmo assim?",
                "Credenciais (não validado)", MessageBoxButton.YesNo, MessageBoxImage.Warning,
                MessageBoxResult.No);
            if (resp != MessageBoxResult.Yes) return;
        }

        try
        {
            // The constructor closes the window on load when the path is empty, so the path is set
            // here.
            CredentialStore.Salvar(_servico.CaminhoCredenciais!, usuario, senha);
            _servico.NotificarCredenciaisAlteradas();
            Alterado = true;
            DialogResult = true;
            Close();
        }
        catch (System.Exception ex)
        {
            MessageBox.Show(this, "Falha ao salvar credenciais:\n" + ex.Message,
                "Credenciais", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Remover_Click(object sender, RoutedEventArgs e)
    {
        var resp = MessageBox.Show(this,
            "Remover as credenciais salvas?\n\n" +
            "O serviço não vai conseguir autenticar até serem definidas novamente.",
            "Remover credenciais", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (resp != MessageBoxResult.Yes) return;

        try
        {
            // A missing file is not an error: the service is still notified and the dialog still
            // reports a change.
            if (!string.IsNullOrEmpty(_servico.CaminhoCredenciais) && File.Exists(_servico.CaminhoCredenciais!))
            {
                File.Delete(_servico.CaminhoCredenciais!);
                Log.Info($"Credenciais removidas: {_servico.CaminhoCredenciais}");
            }
            _servico.NotificarCredenciaisAlteradas();
            Alterado = true;
            DialogResult = true;
            Close();
        }
        catch (System.Exception ex)
        {
            MessageBox.Show(this, "Falha ao remover credenciais:\n" + ex.Message,
                "Credenciais", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Cancelar_Click(object sender, RoutedEventArgs e)
    {
        // Cancelling leaves Alterado false, so the caller can tell nothing was saved.
        DialogResult = false;
        Close();
    }
}
