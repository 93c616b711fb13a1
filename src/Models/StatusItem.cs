namespace FenneMex.Models;

/// <summary>
/// Estado de um item da lista durante a detecção e a operação (baixar/instalar).
/// </summary>
public enum StatusItem
{
    Pendente,
    NaoInstalado,
    JaInstalado,
    Baixando,
    AguardandoInstalar,
    Instalando,
    Sucesso,
    Erro,
    Ignorado,
}
