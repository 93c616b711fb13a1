using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using FenneMex.Models;

namespace FenneMex.Core;

/// <summary>
/// Versões dos módulos: a instalada (Windows Installer, pelo UpgradeCode) e a publicada
/// na pasta do servidor de atualização (arquivo Versao_{CodPrograma}.txt).
/// </summary>
internal static class VersionChecker
{
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiEnumRelatedProducts(string lpUpgradeCode, uint dwReserved, uint iProductIndex, StringBuilder lpProductBuf);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiGetProductInfo(string szProduct, string szProperty, StringBuilder lpValueBuf, ref uint pcchValueBuf);

    /// <summary>Versão do produto MSI instalado com este UpgradeCode (a maior, se houver mais de um); null quando nenhum.</summary>
    public static string? ObterVersaoInstalada(string? upgradeCode)
    {
        if (string.IsNullOrEmpty(upgradeCode)) return null;
        try
        {
            Version? maior = null;
            var produto = new StringBuilder(39);
            for (uint i = 0; MsiEnumRelatedProducts(upgradeCode, 0, i, produto) == 0; i++)
            {
                var valor = new StringBuilder(64);
                uint tamanho = (uint)valor.Capacity;
                if (MsiGetProductInfo(produto.ToString(), "VersionString", valor, ref tamanho) == 0
                    && Version.TryParse(valor.ToString(), out var v) && (maior is null || v > maior))
                    maior = v;
            }
            return maior?.ToString();
        }
        catch (Exception ex)
        {
            Log.Aviso($"Versão instalada do UpgradeCode {upgradeCode} não pôde ser lida: {ex.Message}");
            return null;
        }
    }

    /// <summary>Versões publicadas por CodPrograma; código sem versão publicada, ou com falha na consulta, fica de fora.</summary>
    public static async Task<Dictionary<int, string>> ObterVersoesRemotasAsync(IEnumerable<int> codigos)
    {
        var consultas = codigos.Distinct().Select(async codigo =>
        {
            try
            {
                var texto = (await _http.GetStringAsync(FtpConfig.UrlHttp($"Versao_{codigo}.txt"))).Trim();
                return (codigo, versao: Version.TryParse(texto, out _) ? texto : null);
            }
            catch (Exception ex)
            {
                Log.Aviso($"Versão publicada do módulo {codigo} indisponível: {ex.Message}");
                return (codigo, versao: (string?)null);
            }
        });
        return (await Task.WhenAll(consultas))
            .Where(r => r.versao is not null)
            .ToDictionary(r => r.codigo, r => r.versao!);
    }

    /// <summary>True só quando as duas versões são válidas e a remota é mais nova (partes ausentes valem 0).</summary>
    public static bool TemAtualizacao(string? local, string? remota)
        => Version.TryParse(local, out var vl) && Version.TryParse(remota, out var vr)
           && Servico.Normalizar(vr) > Servico.Normalizar(vl);
}
