using System.Collections.Concurrent;
using Serilog;

namespace BRABELIX.Data.Infra;

/// <summary>
/// O sinal de que o BANCO mudou. Quem grava anuncia; quem exibe escuta <see cref="Escreveu"/> e recarrega.
/// <para>
/// <see cref="Anunciar"/> só dispara para operações cujo nome é de escrita; <see cref="AnunciarDoBanco"/>
/// dispara sempre, seja qual for o provedor que gravou.
/// </para>
/// </summary>
public static class SinalDeEscrita
{
    /// <summary>
    /// Verbos que, no início do último segmento do nome da operação, marcam uma MUDANÇA
    /// (<c>SalvarX</c>, <c>ExcluirX</c>, <c>AtualizarX</c>, <c>RemoverX</c>, <c>GravarX</c>, <c>CriarX</c>,
    /// <c>RegistrarX</c>, <c>DefinirX</c>...). Ler é <c>Buscar/Listar/Obter/Contar</c> — fica de
    /// fora, e é por isso que <c>BuscarSaldosPorContaEPeriodo</c> não dispara.
    /// </summary>
    private static readonly string[] Verbos = new[]
    {
        "Inserir", "Atualizar", "Excluir", "Remover", "Gravar", "Salvar", "Criar", "Registrar", "Definir",
        "Encerrar", "Migrar", "Importar", "Confirmar"
    };

    /// <summary>
    /// Disparado quando o banco foi escrito. As telas que escutam o sinal chamam o mesmo
    /// <c>Recarregar</c> de quando salvam.
    /// </summary>
    public static event Action? Escreveu;

    /// <summary>É escrita? Exposta para o teste fixar a divisão sem precisar de banco.</summary>
    public static bool EhEscrita(string operacao)
    {
        // "TimedExecutor.Run.SalvarLote" — o último segmento é o que importa; "SalvarVinculoExportar"
        // começa com "Salvar" e conta, o que é o desejado: salvou é salvo.
        var j = operacao.LastIndexOf('.');
        // Without a dot, the whole name is the segment. A trailing dot leaves an empty segment,
        // which matches no verb and so counts as a read.
        var nome = j >= 0 ? operacao[(j + 1)..] : operacao;
        // Only a prefix match counts, ignoring case, so "salvarLote" is a write, but a verb that
        // appears later in the segment is not.
        foreach (var v in Verbos)
            if (nome.StartsWith(v, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    public static void Anunciar(string operacao)
    {
        // Reads return here and never reach the subscribers.
        if (!EhEscrita(operacao)) return;
        // The event field is read once, so a concurrent Zerar cannot cause a null call. A
        // subscriber that throws stops the ones after it, and the exception is swallowed.
        try { Escreveu?.Invoke(); }
        // Notificar ninguém pode derrubar a gravação que a chamou: a escrita no banco aconteceu, e o
        // `finally` que nos chama não pode virar exceção em cima de exceção (isso sim mascara a falha
        // que está subindo). Sem a guarda, notificar falhando MARCARIA a operação como falha.
        catch { }
    }

    /// <summary>
    /// Ponto único em que o BANCO registra que mudou, sem olhar o nome da operação: uma escrita por
    /// provedor sem repositório também dispara o sinal.
    /// </summary>
    public static void AnunciarDoBanco()
    {
        // There is no name filter here, so every call reaches the subscribers, including calls
        // made from inside Anunciar's own path.
        try { Escreveu?.Invoke(); }
        // Notificar ninguém derruba a gravação que o chamou: o banco já gravou, e uma exceção aqui
        // mascararia uma falha que estivesse subindo.
        catch { }
    }

    /// <summary>Solta os inscritos — para o teste não acusar um sinal de outro.</summary>
    public static void Zerar() => Escreveu = null;
}
