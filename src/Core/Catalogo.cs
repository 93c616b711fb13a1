/*
 * Builds the installer's catalogue as in-memory lists: prerequisites, product modules, services
 * and apps, remote connections and report packages. Each factory method creates new objects on
 * every call. Each item's Detectar delegate calls Detector (registry, service, MSI or file checks)
 * only when invoked, not while the list is built. Items point to one another through Id strings in
 * DependeDe, RuntimesNecessarios, RequerModuloId and OcultarSeModuloId, and are grouped by shared
 * GrupoExclusivo values, so those strings must match the Ids defined here. Only CriarPreReqs
 * changes items after building them.
 */
using System.IO;
using FenneMex.Models;

namespace FenneMex.Core;

/// <summary>
/// Catálogo do instalador: as cinco listas da tela, criadas de novo a cada chamada.
/// Fica em código porque os delegates de detecção não vêm de arquivo.
/// Os nomes de arquivo são os publicados na pasta do servidor de atualização.
/// </summary>
internal static class Catalogo
{
    /// <summary>
    /// Silent install with no reboot, shared by both Visual C++ 2015-2022 entries and every runtime
    /// made by NovoRuntime, so editing it changes all of them. The SSMS entry writes the same text
    /// as its own literal and is not affected.
    /// </summary>
    private const string ArgumentosRuntime = "/install /quiet /norestart";

    /// <summary>
    /// Returns a new list on each call, so changing Visivel on one result never touches a list
    /// another caller holds; items keep the order of the initializer below.
    /// </summary>
    public static List<PreReq> CriarPreReqs()
    {
        var lista = new List<PreReq>
        {
            new()
            {
                // Ids here are keys that other entries name: "dotnet35" is in DependeDe of both
                // Crystal Reports 13 runtimes, Crystal 11.5 and WSE 3.0, and "netfx48" is in
                // DependeDe of every module from CriarModulos. The two SQL Server 2025 entries
                // share GrupoExclusivo "sql2025". Renaming an Id means updating those strings too.
                Id = "vcredist2005_x86", Nome = "Visual C++ 2005 SP1 (x86)", Arquivo = "vcredist2005_x86.exe",
                ArgumentosExe = "/q", Descricao = "Runtime exigido pelo Crystal Reports.",
                Detectar = () => Detector.ProgramaInstalado("Visual C++ 2005"),
            },
            new()
            {
                Id = "vcredist_x86", Nome = "Visual C++ 2015-2022 (x86)", Arquivo = "vc_redist.x86.exe",
                Origem = Origem.Url, UrlDireta = "https://aka.ms/vs/17/release/vc_redist.x86.exe",
                ArgumentosExe = ArgumentosRuntime, Detectar = () => Detector.VcRedist14Instalado("x86"),
            },
            new()
            {
                Id = "vcredist_x64", Nome = "Visual C++ 2015-2022 (x64)", Arquivo = "vc_redist.x64.exe",
                Origem = Origem.Url, UrlDireta = "https://aka.ms/vs/17/release/vc_redist.x64.exe",
                ArgumentosExe = ArgumentosRuntime, ObrigatorioSe64Bits = true,
                Detectar = () => Detector.VcRedist14Instalado("x64"),
            },
            new()
            {
                Id = "netfx48", Nome = ".NET Framework 4.8", Arquivo = "ndp48-x86-x64-allos-enu.exe",
                ArgumentosExe = "/q /norestart", IgnorarForcar = true, Detectar = Detector.NetFramework48Instalado,
            },
            new()
            {
                Id = "dotnet35", Nome = ".NET Framework 3.5", Arquivo = "dism.exe", Origem = Origem.Sistema,
                ArgumentosExe = "/online /enable-feature /featurename:NetFx3 /all /norestart",
                Descricao = "Recurso do Windows, habilitado pelo DISM.", IgnorarForcar = true,
                Detectar = Detector.NetFramework35Instalado,
            },
            NovoRuntime("netdesktop10", ".NET 10 Desktop Runtime", "windowsdesktop-runtime", 10, Detector.NetDesktop10Instalado),
            NovoRuntime("netdesktop11", ".NET 11 Desktop Runtime", "windowsdesktop-runtime", 11, Detector.NetDesktop11Instalado),
            NovoRuntime("aspnetcore11", "ASP.NET Core 11 Runtime", "aspnetcore-runtime", 11, Detector.AspNetCore11Instalado),
            new()
            {
                Id = "sql2025_express", Nome = "SQL Server 2025 Express", Arquivo = "SQL2025-SSEI-Expr.exe",
                GrupoExclusivo = "sql2025", IgnorarForcar = true,
                ArgumentosExe = @"/ACTION=Install /QUIET /IACCEPTSQLSERVERLICENSETERMS /INSTANCENAME=SQLEXPRESS /MEDIAPATH=C:\Dordetec\Downloads\SQL2025",
                Detectar = () => Detector.ServicoInstalado("MSSQL$SQLEXPRESS"),
            },
            new()
            {
                Id = "sql2025_dev", Nome = "SQL Server 2025 Developer", Arquivo = "SQL2025-SSEI-Dev.exe",
                GrupoExclusivo = "sql2025", IgnorarForcar = true,
                ArgumentosExe = @"/ACTION=Install /QUIET /IACCEPTSQLSERVERLICENSETERMS /INSTANCENAME=MSSQLSERVER /MEDIAPATH=C:\Dordetec\Downloads\SQL2025",
                Detectar = () => Detector.ServicoInstalado("MSSQLSERVER"),
            },
            new()
            {
                Id = "ssms", Nome = "SQL Server Management Studio", Arquivo = "SSMS-Setup-PTB.exe",
                ArgumentosExe = "/install /quiet /norestart",
                Detectar = () => Detector.ProgramaInstalado("SQL Server Management Studio"),
            },
            new()
            {
                Id = "crystal13_x86", Nome = "Crystal Reports Runtime 13 (32 bits)", Arquivo = "CRRuntime_32bit_13_0.msi",
                Tipo = TipoArquivo.Msi, AlternavelArquitetura = true, ObrigatorioSe32Bits = true, DependeDe = "dotnet35",
                Detectar = () => Detector.ProgramaInstalado("Crystal Reports runtime engine", "32-bit"),
            },
            new()
            {
                Id = "crystal13_x64", Nome = "Crystal Reports Runtime 13 (64 bits)", Arquivo = "CRRuntime_64bit_13_0.msi",
                Tipo = TipoArquivo.Msi, AlternavelArquitetura = true, ObrigatorioSe64Bits = true, DependeDe = "dotnet35",
                Detectar = () => Detector.ProgramaInstalado("Crystal Reports runtime engine", "64-bit"),
            },
            new()
            {
                Id = "crystal115", Nome = "Crystal Reports 11.5 Runtime", Arquivo = "CRRedist115_x86.msi",
                Tipo = TipoArquivo.Msi, DependeDe = "dotnet35",
                Detectar = () => Detector.ProgramaInstalado("Crystal Reports", "11.5"),
            },
            new()
            {
                Id = "wse3", Nome = "Microsoft WSE 3.0 Runtime", Arquivo = "WSE3_Runtime.msi",
                Tipo = TipoArquivo.Msi, DependeDe = "dotnet35",
                Detectar = () => Detector.ProgramaInstalado("WSE 3.0"),
            },
        };

        // O item da outra arquitetura começa oculto (o link "Outra arquitetura" o traz de volta).
        var x64 = Detector.EhWindows64Bits();
        // Worked case: on 64-bit Windows x64 is true, so only crystal13_x86 (ObrigatorioSe32Bits)
        // is hidden. On 32-bit Windows, vcredist_x64 and crystal13_x64 are hidden instead. Items
        // with neither flag are never touched, and this loop only sets Visivel to false, never
        // back to true.
        foreach (var p in lista.Where(p => (p.ObrigatorioSe64Bits && !x64) || (p.ObrigatorioSe32Bits && x64)))
            p.Visivel = false;
        return lista;
    }

    /// <summary>
    /// Five MSI modules with fixed UpgradeCodes and CodPrograma 1 to 5. The four with principal:
    /// true share GrupoExclusivo "principal", while Dashboard BI gets none.
    /// </summary>
    public static List<ItemBase> CriarModulos() =>
    [
        NovoModulo("erp", "Dordetec ERP", "DordetecERP.msi", "{87A54F64-301F-4794-9166-C352D0594C6A}", 1, principal: true),
        NovoModulo("fabrica", "Dordetec Fábrica", "DordetecFabrica.msi", "{260E4200-288A-4F9C-9966-1ECA62267222}", 2, principal: true),
        NovoModulo("terminal", "Dordetec Windows Terminal", "DordetecTerminal.msi", "{43A8D457-7949-4548-9917-4DA9E64233A5}", 3, principal: true),
        NovoModulo("estoque", "Estoque.net", "EstoqueNet.msi", "{14296C39-E732-413C-9818-E77BEC4B33DF}", 4, principal: true),
        NovoModulo("dashboard_bi", "Dashboard BI", "DashboardBI.msi", "{B14E2456-DC18-49A3-9BA7-059B0AC350D9}", 5, principal: false),
    ];

    /// <summary>
    /// Three entries are Windows services whose Detectar checks the same name set in
    /// NomeServicoWindows. The MDS Viewer has RegistrarComoServico = false and is detected by its
    /// executable's path instead. That path repeats PastaInstalacao plus ExecutavelPrincipal, so
    /// changing the folder means changing it in both places.
    /// </summary>
    public static List<Servico> CriarServicos() =>
    [
        new()
        {
            // RuntimesNecessarios holds the Id of the NovoRuntime prerequisite ("aspnetcore11"),
            // and RuntimeDisponivel is that same prerequisite's detection method. The two must
            // name the same runtime.
            Id = "svc_core", Nome = "Dordetec Service Core", Arquivo = "DordetecServiceCore.exe",
            NomeServicoWindows = "DordetecServiceCore",
            DescricaoServico = "Integrações do Dordetec e cadastro do acesso remoto.",
            PastaInstalacao = @"C:\Dordetec\ServiceCore", ExecutavelPrincipal = "DordetecServiceCore.exe",
            ArquivosPreservar = ["appsettings.json"],
            RuntimesNecessarios = ["aspnetcore11"], RuntimeDisponivel = Detector.AspNetCore11Instalado,
            RequerCredenciais = true, CaminhoCredenciais = @"C:\Dordetec\FenneMex\Credenciais\svc_core.dat",
            Detectar = () => Detector.ServicoInstalado("DordetecServiceCore"),
        },
        new()
        {
            Id = "svc_mds", Nome = "Dordetec MDS", Arquivo = "DordetecMDS.zip", EhZip = true,
            NomeServicoWindows = "DordetecMDS", DisplayName = "Dordetec MDS (servidor de dados)",
            DescricaoServico = "Servidor de dados dos terminais Dordetec.",
            PastaInstalacao = @"C:\Dordetec\MDS", ExecutavelPrincipal = "DordetecMDS.exe",
            PastasExtras = [@"C:\Dordetec\MDS\Logs"], ArquivosPreservar = ["appsettings.json", "Logs"],
            PortaFirewall = 5080, FailureAction = "restart", StartType = "automatic", EhServidor = true,
            RuntimesNecessarios = ["aspnetcore11"], RuntimeDisponivel = Detector.AspNetCore11Instalado,
            Detectar = () => Detector.ServicoInstalado("DordetecMDS"),
        },
        new()
        {
            Id = "svc_backup", Nome = "Dordetec Backup", Arquivo = "DordetecBackup.exe",
            NomeServicoWindows = "DordetecBackup", DescricaoServico = "Backup agendado dos bancos SQL Server do Dordetec.",
            PastaInstalacao = @"C:\Dordetec\Backup", ExecutavelPrincipal = "DordetecBackup.exe",
            ArquivosPreservar = ["DordetecBackup.exe.config"], EhSsmsClient = true,
            RequerCredenciais = true, CaminhoCredenciais = @"C:\Dordetec\FenneMex\Credenciais\svc_backup.dat",
            Detectar = () => Detector.ServicoInstalado("DordetecBackup"),
        },
        new()
        {
            Id = "app_mdsviewer", Nome = "Dordetec MDS Viewer", Arquivo = "DordetecMDSViewer.exe",
            RegistrarComoServico = false, PastaInstalacao = @"C:\Dordetec\MDSViewer",
            ExecutavelPrincipal = "DordetecMDSViewer.exe", NomeAtalho = "MDS Viewer",
            ArquivosLegadosParaRemover = [@"C:\Dordetec\DordetecMDSViewer.exe"],
            ArquivoVersaoRemota = "DordetecMDSViewer_versao.txt",
            RuntimesNecessarios = ["netdesktop10"], RuntimeDisponivel = Detector.NetDesktop10Instalado,
            Detectar = () => File.Exists(@"C:\Dordetec\MDSViewer\DordetecMDSViewer.exe"),
        },
    ];

    /// <summary>
    /// Both connections are built by NovaConexao, which derives their folder, published file name
    /// and detection from the executable name.
    /// </summary>
    public static List<Servico> CriarConexoes() =>
    [
        NovaConexao("con_remota", "Dordetec Conexão Remota", "DordetecConexaoRemota.exe", "Conexão Remota"),
        NovaConexao("con_mobile", "Dordetec Conexão Mobile", "DordetecConexaoMobile.exe", "Conexão Mobile"),
    ];

    /// <summary>
    /// requerModulo and ocultarSeModulo are module Ids from CriarModulos. For example, the
    /// Estoque.net reports require "estoque" and name "fabrica" as the module that hides them.
    /// </summary>
    public static List<Modulo> CriarRelatorios() =>
    [
        NovoRelatorio("rel_erp", "Relatórios do Dordetec ERP", "RelatoriosERP.exe", requerModulo: "erp"),
        NovoRelatorio("rel_fabrica", "Relatórios da Fábrica", "RelatoriosFabrica.exe", requerModulo: "fabrica"),
        NovoRelatorio("rel_estoque", "Relatórios do Estoque.net", "RelatoriosEstoque.exe", requerModulo: "estoque", ocultarSeModulo: "fabrica"),
    ];

    /// <summary>Runtime .NET baixado do endereço oficial (aka.ms) da versão maior.</summary>
    private static PreReq NovoRuntime(string id, string nome, string pacote, int versao, Func<bool> detectar) => new()
    {
        Id = id, Nome = nome, Arquivo = $"{pacote}-{versao}-win-x64.exe", Origem = Origem.Url,
        UrlDireta = $"https://aka.ms/dotnet/{versao}.0/{pacote}-win-x64.exe",
        ArgumentosExe = ArgumentosRuntime, IgnorarForcar = true, Detectar = detectar,
    };

    /// <summary>
    /// Detectar captures upgradeCode, so each module is detected by its own MSI UpgradeCode.
    /// principal selects both the Principal flag and the "principal" exclusive group; false leaves
    /// GrupoExclusivo null.
    /// </summary>
    private static Modulo NovoModulo(string id, string nome, string arquivo, string upgradeCode, int codPrograma, bool principal) => new()
    {
        Id = id, Nome = nome, Arquivo = arquivo, Tipo = TipoArquivo.Msi,
        UpgradeCode = upgradeCode, CodPrograma = codPrograma, Principal = principal,
        GrupoExclusivo = principal ? "principal" : null, DependeDe = "netfx48",
        Detectar = () => Detector.MsiInstalado(upgradeCode),
    };

    /// <summary>Conexão: executável publicado em .gz, em pasta própria, com atalho.</summary>
    private static Servico NovaConexao(string id, string nome, string exe, string atalho)
    {
        // Example: "DordetecConexaoRemota.exe" gives the folder
        // C:\Dordetec\Conexoes\DordetecConexaoRemota. Detectar captures this same value, so
        // install folder and detection always agree.
        var pasta = Path.Combine(@"C:\Dordetec\Conexoes", Path.GetFileNameWithoutExtension(exe));
        // The published file is the executable name plus ".gz" (e.g.
        // "DordetecConexaoMobile.exe.gz"), while ExecutavelPrincipal and detection use the
        // uncompressed name.
        return new()
        {
            Id = id, Nome = nome, Arquivo = exe + ".gz", EhGzip = true, RegistrarComoServico = false,
            PastaInstalacao = pasta, ExecutavelPrincipal = exe, NomeAtalho = atalho,
            Detectar = () => File.Exists(Path.Combine(pasta, exe)),
        };
    }

    /// <summary>Pacote de relatórios: setup com versão local gravada após instalar e versão publicada no servidor.</summary>
    private static Modulo NovoRelatorio(string id, string nome, string arquivo, string requerModulo, string? ocultarSeModulo = null)
    {
        // Example: "RelatoriosERP.exe" gives "RelatoriosERP", so the local version file is
        // C:\Dordetec\Relatorios\RelatoriosERP.versao and the published one is
        // RelatoriosERP_versao.txt.
        var baseNome = Path.GetFileNameWithoutExtension(arquivo);
        // DependeDe names both Crystal Reports 13 runtimes, separated by a semicolon, with the
        // same Ids used in CriarPreReqs.
        return new()
        {
            Id = id, Nome = nome, Arquivo = arquivo, ArgumentosExe = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART",
            ArquivoVersaoLocal = $@"C:\Dordetec\Relatorios\{baseNome}.versao", ArquivoVersaoRemota = $"{baseNome}_versao.txt",
            RequerModuloId = requerModulo, OcultarSeModuloId = ocultarSeModulo,
            DependeDe = "crystal13_x86;crystal13_x64",
        };
    }
}
