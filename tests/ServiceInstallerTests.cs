/*
 * Tests ServiceInstaller.ColocarArquivos on a temporary root that each test instance creates and
 * Dispose deletes. For a zip, it must empty the install folder except the names in
 * ArquivosPreservar, extract every entry including subfolders, copy ArquivosAdicionais from the
 * zip's own folder, and create PastasExtras. For a gzip, it must write one file named after the
 * archive without .gz, or named SalvarComo when that is set.
 */
using System.IO.Compression;
using FenneMex.Core;
using FenneMex.Models;

namespace FenneMex.Tests;

public class ServiceInstallerTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own root.
    /// </summary>
    private readonly string _raiz = Directory.CreateTempSubdirectory("fennemex_").FullName;

    public void Dispose() => Directory.Delete(_raiz, recursive: true);

    [Fact]
    public void AtualizacaoZipLimpaAPastaMasPreservaOsArquivosDaLista()
    {
        var pasta = Path.Combine(_raiz, "MDS");
        Directory.CreateDirectory(Path.Combine(pasta, "Logs"));
        File.WriteAllText(Path.Combine(pasta, "appsettings.json"), "configuração do cliente");
        File.WriteAllText(Path.Combine(pasta, "Logs", "ontem.log"), "log");
        File.WriteAllText(Path.Combine(pasta, "antigo.dll"), "versão velha");

        var downloads = Directory.CreateDirectory(Path.Combine(_raiz, "Downloads")).FullName;
        var zip = Path.Combine(downloads, "MDS.zip");
        // Disposing the archive writes it out before ColocarArquivos opens it.
        using (var arquivo = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            Escrever(arquivo, "MDS.exe", "novo exe");
            // The zip carries a default appsettings.json, and the preserved client copy must win
            // over it.
            Escrever(arquivo, "appsettings.json", "configuração padrão");
            Escrever(arquivo, "wwwroot/index.html", "página");
        }
        // The additional file sits beside the zip, not inside it.
        File.WriteAllText(Path.Combine(downloads, "licenca.txt"), "adicional");

        var servico = new Servico
        {
            Id = "svc", Nome = "MDS", Arquivo = "MDS.zip", EhZip = true, PastaInstalacao = pasta,
            ArquivosPreservar = ["appsettings.json", "Logs"], ArquivosAdicionais = ["licenca.txt"],
            PastasExtras = [Path.Combine(pasta, "Temp")],
        };
        ServiceInstaller.ColocarArquivos(servico, zip);

        Assert.False(File.Exists(Path.Combine(pasta, "antigo.dll")));
        Assert.Equal("configuração do cliente", File.ReadAllText(Path.Combine(pasta, "appsettings.json")));
        // A preserved folder keeps its content too.
        Assert.True(File.Exists(Path.Combine(pasta, "Logs", "ontem.log")));
        Assert.Equal("novo exe", File.ReadAllText(Path.Combine(pasta, "MDS.exe")));
        Assert.Equal("página", File.ReadAllText(Path.Combine(pasta, "wwwroot", "index.html")));
        Assert.Equal("adicional", File.ReadAllText(Path.Combine(pasta, "licenca.txt")));
        Assert.True(Directory.Exists(Path.Combine(pasta, "Temp")));
    }

    [Fact]
    public void GzipDescompactaComONomeDoExecutavelOuSalvarComo()
    {
        var gz = Path.Combine(_raiz, "Conexao.exe.gz");
        using (var saida = new GZipStream(File.Create(gz), CompressionLevel.Fastest))
            saida.Write("binário"u8);

        var conexao = new Servico { Id = "c", Nome = "Conexão", Arquivo = "Conexao.exe.gz", EhGzip = true, PastaInstalacao = Path.Combine(_raiz, "A") };
        ServiceInstaller.ColocarArquivos(conexao, gz);
        Assert.Equal("binário", File.ReadAllText(Path.Combine(_raiz, "A", "Conexao.exe")));

        var renomeada = new Servico { Id = "r", Nome = "Outra", Arquivo = "Conexao.exe.gz", EhGzip = true, SalvarComo = "Outra.exe", PastaInstalacao = Path.Combine(_raiz, "B") };
        ServiceInstaller.ColocarArquivos(renomeada, gz);
        // Only Outra.exe may exist: SalvarComo replaces the name derived from the archive instead
        // of adding a second copy.
        Assert.Equal(["Outra.exe"], Directory.GetFiles(Path.Combine(_raiz, "B")).Select(Path.GetFileName));
    }

    private static void Escrever(ZipArchive zip, string nome, string conteudo)
    {
        // Disposing the writer closes the entry, which Create mode requires before the next entry
        // can be opened.
        using var escrita = new StreamWriter(zip.CreateEntry(nome).Open());
        escrita.Write(conteudo);
    }
}
