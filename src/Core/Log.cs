using System.IO;

namespace FenneMex.Core;

/// <summary>
/// Log em arquivo, um arquivo por dia, mantendo os últimos 3 dias.
/// Pasta preferida: C:\Dordetec\FenneMex\Log. Se não der, cai para a pasta temporária.
/// Também dispara OnLog (linha a linha) para a aba Instalação se atualizar em tempo real.
/// </summary>
internal static class Log
{
    public static event Action<string>? OnLog;

    private static readonly object _lock = new();
    private static readonly string _pasta;

    // Convenção dos demais projetos do Dordetec (LibDordetec.Logger):
    //   FenneMex_yyyy-MM-dd.log — um arquivo por dia, nunca dbg.log.
    private const string Prefixo = "FenneMex_";
    private const string Sufixo = ".log";
    private const int DiasManter = 3;

    /// <summary>Pasta onde ficam os logs (para exibir na interface).</summary>
    public static string Pasta => _pasta;

    /// <summary>Caminho do log do dia de hoje.</summary>
    public static string Caminho => CaminhoDoDia(DateTime.Now);

    public static string CaminhoDoDia(DateTime dia)
        => Path.Combine(_pasta, $"{Prefixo}{dia:yyyy-MM-dd}{Sufixo}");

    static Log()
    {
        _pasta = EscolherPasta();
        LimparAntigos();
        try
        {
            File.AppendAllText(Caminho,
                $"{Environment.NewLine}================================================{Environment.NewLine}" +
                $"Sessão iniciada em {DateTime.Now:yyyy-MM-dd HH:mm:ss}{Environment.NewLine}" +
                $"================================================{Environment.NewLine}");
        }
        catch { }
    }

    public static void Info(string mensagem) => Gravar("INFO", mensagem);
    public static void Aviso(string mensagem) => Gravar("AVISO", mensagem);
    public static void Erro(string mensagem) => Gravar("ERRO", mensagem);
    public static void Erro(string mensagem, Exception ex) => Gravar("ERRO", $"{mensagem} :: {ex}");

    private static void Gravar(string nivel, string mensagem)
    {
        string linha = $"[{DateTime.Now:HH:mm:ss}] {nivel,-5} {mensagem}";
        lock (_lock)
        {
            try { File.AppendAllText(Caminho, linha + Environment.NewLine); }
            catch { /* log em arquivo nunca pode quebrar o instalador */ }
        }
        OnLog?.Invoke(linha);
    }

    /// <summary>Datas que têm log disponível, da mais recente para a mais antiga.</summary>
    public static List<DateTime> DatasDisponiveis()
    {
        var datas = new List<DateTime>();
        try
        {
            foreach (var f in Directory.GetFiles(_pasta, Prefixo + "*" + Sufixo))
                if (TentarData(f, out var d)) datas.Add(d);
        }
        catch { }
        datas.Sort((a, b) => b.CompareTo(a));
        return datas;
    }

    public static string LerDia(DateTime dia)
    {
        try
        {
            var caminho = CaminhoDoDia(dia);
            return File.Exists(caminho) ? File.ReadAllText(caminho) : "";
        }
        catch { return "(não foi possível ler o log deste dia)"; }
    }

    // ------------------------------------------------------------------

    private static string EscolherPasta()
    {
        try
        {
            // FIXO em C:\Dordetec. Se a gravação não
            // rolar, cai para a pasta temporária do sistema.
            string preferida = @"C:\Dordetec\FenneMex\Log";
            Directory.CreateDirectory(preferida);
            var teste = Path.Combine(preferida, ".teste_escrita");
            File.WriteAllText(teste, "");
            File.Delete(teste);
            return preferida;
        }
        catch
        {
            return Path.GetTempPath();
        }
    }

    private static void LimparAntigos()
    {
        try
        {
            var corte = DateTime.Now.Date.AddDays(-DiasManter);
            foreach (var f in Directory.GetFiles(_pasta, Prefixo + "*" + Sufixo))
            {
                if (TentarData(f, out var dia) && dia < corte)
                {
                    try { File.Delete(f); } catch { }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Extrai a data de "FenneMex_yyyy-MM-dd.log". Formato inválido → falso.
    /// </summary>
    private static bool TentarData(string caminho, out DateTime data)
    {
        string nome = Path.GetFileNameWithoutExtension(caminho); // FenneMex_yyyy-MM-dd
        string dataTexto = nome.Length > Prefixo.Length ? nome[Prefixo.Length..] : "";

        return DateTime.TryParseExact(dataTexto, "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out data);
    }
}
