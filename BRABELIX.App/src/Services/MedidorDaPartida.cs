using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace BRABELIX.App.Services;

/// <summary>
/// Mede, em milissegundos desde que o processo começou, quanto custa cada etapa da
/// abertura do programa.
///
/// <para>Inerte por padrão: <see cref="Ligado"/> só é true quando a variável de ambiente
/// pede, e cada chamada aqui retorna na primeira instrução — nenhuma etapa ganha custo.
/// Liga-se sem recompilar:</para>
/// <example>
///   setx BRABELIX_MEDIR_PARTIDA 1
/// </example>
/// <para>O registro vai para <c>brabelix_partida.log</c>, na pasta temporária do usuário.
/// Falhas ao medir ou gravar são ignoradas: o medidor nunca atrapalha a abertura.</para>
/// </summary>
public static class MedidorDaPartida
{
    /// <summary>True só quando a variável de ambiente pede. Uma leitura, checada uma vez.</summary>
    public static readonly bool Ligado =
        Environment.GetEnvironmentVariable("BRABELIX_MEDIR_PARTIDA") == "1";

    /// <summary>
    /// Marca can be called from any thread, so the shared buffer is only touched while holding this
    /// lock.
    /// </summary>
    private static readonly object Trava = new();
    private static readonly StringBuilder Linhas = new();

    /// <summary>
    /// Registra uma etapa com o relógio de parede desde o início do processo — o tempo que
    /// o usuário espera olhando a tela.
    /// </summary>
    public static void Marca(string etapa)
    {
        // This check happens before the try, so a disabled meter costs one field read per call.
        if (!Ligado) return;
        try
        {
            // Local time minus the process StartTime, which is also local, so both sides share one
            // clock; if StartTime cannot be read, the throw is swallowed and that mark is lost.
            var ms = (DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds;
            lock (Trava) Linhas.AppendLine($"{ms,8:0} ms  {etapa}");
        }
        catch { }
    }

    /// <summary>
    /// Descarrega o registro: acrescenta ao arquivo um bloco com a data e hora da rodada
    /// seguido das etapas marcadas.
    /// </summary>
    public static void Gravar()
    {
        if (!Ligado) return;
        try
        {
            string texto;
            // The lock is held only long enough to snapshot the buffer, so file I/O never blocks
            // Marca. The buffer is not cleared, so calling this again rewrites earlier marks.
            lock (Trava) texto = Linhas.ToString();
            // Each run appends a new block instead of overwriting, and the UTF-8 output is written
            // without a BOM.
            File.AppendAllText(
                Path.Combine(Path.GetTempPath(), "brabelix_partida.log"),
                $"=== {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n{texto}",
                new UTF8Encoding(false));
        }
        catch { }
    }
}
