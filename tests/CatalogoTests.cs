/*
 * Builds every catalog list and checks the ids, groups, flags and cross-references that the window
 * and the install engine read. It then checks that the other architecture's item starts hidden,
 * and that every Detector check answers false without throwing where it has nothing to read.
 */
using FenneMex.Core;
using FenneMex.Models;

namespace FenneMex.Tests;

public class CatalogoTests
{
    [Fact]
    public void ListasTemOsIdsEGruposQueAJanelaEOMotorLeem()
    {
        var preReqs = Catalogo.CriarPreReqs();
        var modulos = Catalogo.CriarModulos();
        var servicos = Catalogo.CriarServicos();
        var conexoes = Catalogo.CriarConexoes();
        var relatorios = Catalogo.CriarRelatorios();
        // Casting to ItemBase lets the five differently typed lists join into one sequence, so ids
        // and DependeDe are checked across all of them at once.
        var todos = preReqs.Cast<ItemBase>().Concat(modulos).Concat(servicos).Concat(conexoes).Concat(relatorios).ToList();
        var ids = todos.Select(i => i.Id).ToList();

        // O motor guarda uma conclusão por id: ids repetidos entre as listas quebrariam as dependências.
        Assert.Equal(ids.Count, ids.Distinct(StringComparer.OrdinalIgnoreCase).Count());

        // These ids must belong to prerequisites specifically; a module or service with the same
        // id would not pass.
        foreach (var id in new[] { "dotnet35", "ssms", "crystal13_x86", "crystal13_x64", "crystal115", "wse3" })
            Assert.Contains(id, preReqs.Select(p => p.Id));
        Assert.Equal(Origem.Sistema, preReqs.Single(p => p.Id == "dotnet35").Origem);
        // At least two prerequisites must share the sql2025 exclusive group, with no upper bound
        // on the count.
        Assert.True(preReqs.Count(p => p.GrupoExclusivo == "sql2025") >= 2);
        // Every id starting with crystal13, so both the x86 and the x64 variant, must be
        // switchable between architectures.
        Assert.All(preReqs.Where(p => p.Id.StartsWith("crystal13")), p => Assert.True(p.AlternavelArquitetura));

        // Only modules flagged Principal are checked for the principal group; non-principal
        // modules may sit in any group or none.
        var principais = modulos.OfType<Modulo>().Where(m => m.Principal).ToList();
        Assert.All(principais, m => Assert.Equal("principal", m.GrupoExclusivo));
        foreach (var id in new[] { "fabrica", "terminal", "estoque" })
            Assert.Contains(id, principais.Select(m => m.Id));
        Assert.Contains("dashboard_bi", modulos.Select(m => m.Id));
        // Every Modulo needs a positive CodPrograma and a non-empty UpgradeCode, so a zero or
        // negative code fails.
        Assert.All(modulos.OfType<Modulo>(), m => Assert.True(m.CodPrograma > 0 && !string.IsNullOrEmpty(m.UpgradeCode)));

        var core = servicos.Single(s => s.Id == "svc_core");
        // RuntimesNecessarios?.Count > 0 is false when the list is null, so svc_core must carry a
        // non-empty runtime list as well as a RuntimeDisponivel.
        Assert.True(core.RegistrarComoServico && core.RuntimesNecessarios?.Count > 0 && core.RuntimeDisponivel is not null);
        Assert.Contains(servicos, s => s.RequerCredenciais && !string.IsNullOrEmpty(s.CaminhoCredenciais));
        Assert.All(conexoes, c => Assert.True(c.EhGzip && c.ExecutavelPrincipal is not null && c.NomeAtalho is not null));

        // Toda referência entre itens aponta para um id que existe.
        var referencias = todos.SelectMany(i => (i.DependeDe ?? "").Split(';', ',', StringSplitOptions.RemoveEmptyEntries))
            .Concat(servicos.SelectMany(s => s.RuntimesNecessarios ?? []));
        // Referenced ids must match prerequisite ids exactly, because Assert.Contains compares
        // case-sensitively here, unlike the duplicate check above.
        Assert.All(referencias, id => Assert.Contains(id, preReqs.Select(p => p.Id)));
        Assert.All(relatorios, r =>
        {
            // A report may only require a principal module, and it must name both a local and a
            // remote version file.
            Assert.Contains(r.RequerModuloId, principais.Select(m => m.Id));
            Assert.False(string.IsNullOrEmpty(r.ArquivoVersaoLocal) || string.IsNullOrEmpty(r.ArquivoVersaoRemota));
        });
        // OcultarSeModuloId is optional, but when it is set it must also name a principal module.
        Assert.All(relatorios.Where(r => r.OcultarSeModuloId is not null), r => Assert.Contains(r.OcultarSeModuloId, principais.Select(m => m.Id)));
    }

    [Fact]
    public void ItemDaOutraArquiteturaComecaOculto()
    {
        var preReqs = Catalogo.CriarPreReqs();
        // Expected visibility follows the host's real bitness, so the same assertions hold on
        // 32-bit and 64-bit hosts.
        var x64 = Detector.EhWindows64Bits();

        // Exactly one Crystal 13 variant is visible: x86 on a 32-bit host, x64 on a 64-bit one.
        // crystal115 is visible either way.
        Assert.Equal(!x64, preReqs.Single(p => p.Id == "crystal13_x86").Visivel);
        Assert.Equal(x64, preReqs.Single(p => p.Id == "crystal13_x64").Visivel);
        Assert.True(preReqs.Single(p => p.Id == "crystal115").Visivel);
    }

    [Fact]
    public void DetectorRespondeFalseSemLancarOndeNaoConsegueLer()
    {
        // Checks that take an argument are wrapped in lambdas so that all of them fit one
        // Func<bool> array.
        Func<bool>[] verificacoes =
        [
            Detector.NetFramework48Instalado, Detector.NetFramework35Instalado, Detector.NetDesktop10Instalado,
            Detector.NetDesktop11Instalado, Detector.AspNetCore11Instalado, Detector.CurlDisponivel,
            Detector.WindowsUpdateAtivo, () => Detector.ProgramaInstalado("Visual C++"),
            () => Detector.MsiInstalado("{87A54F64-301F-4794-9166-C352D0594C6A}"),
            () => Detector.ServicoInstalado("wuauserv"), () => Detector.VcRedist14Instalado("x64"),
        ];

        // Each check must return false, and an exception thrown by a check fails this assertion
        // too.
        Assert.All(verificacoes, v => Assert.False(v()));
    }
}
