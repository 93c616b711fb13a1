using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FenneMex.Core;

/// <summary>Usuário e senha salvos para a conta de um serviço.</summary>
internal sealed record CredencialSalva(string Usuario, string Senha);

/// <summary>
/// Credenciais da conta de serviço, no arquivo <c>CaminhoCredenciais</c> do serviço.
/// A senha é gravada protegida pela DPAPI do Windows no escopo da máquina, para que o
/// instalador rodando com outro administrador ainda consiga lê-la.
/// </summary>
internal static class CredentialStore
{
    private sealed record Arquivo(string Usuario, string SenhaProtegida);

    /// <summary>A credencial salva, ou null quando não há arquivo ou ele não pode ser lido.</summary>
    public static CredencialSalva? Ler(string caminho)
    {
        try
        {
            if (!File.Exists(caminho)) return null;
            var dados = JsonSerializer.Deserialize<Arquivo>(File.ReadAllText(caminho));
            if (dados is null) return null;
            var senha = ProtectedData.Unprotect(Convert.FromBase64String(dados.SenhaProtegida), null, DataProtectionScope.LocalMachine);
            return new CredencialSalva(dados.Usuario, Encoding.UTF8.GetString(senha));
        }
        catch (Exception ex)
        {
            Log.Aviso($"Credenciais em {caminho} não puderam ser lidas: {ex.Message}");
            return null;
        }
    }

    public static void Salvar(string caminho, string usuario, string senha)
    {
        var protegida = ProtectedData.Protect(Encoding.UTF8.GetBytes(senha), null, DataProtectionScope.LocalMachine);
        Directory.CreateDirectory(Path.GetDirectoryName(caminho)!);
        File.WriteAllText(caminho, JsonSerializer.Serialize(new Arquivo(usuario, Convert.ToBase64String(protegida))));
        Log.Info($"Credenciais salvas: {caminho} (usuário {usuario}).");
    }
}
