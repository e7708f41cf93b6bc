using Microsoft.Data.Sqlite;
using BRABELIX.Data.Repositories;

namespace BRABELIX.App.Services;

/// <summary>
/// A sobra que entra na conta de qual tela fica escolha do usuario — uma
/// preferencia, nao convencao de codigo. O valor e gravado e lido como texto
/// pelo repositorio de preferencias, sob a <see cref="Chave"/>.
/// </summary>
public static class QualSobra
{
    public const string Chave = "sobra.qual_ver";

    /// <summary>Cada tela com a sua conta (o comportamento padrao).</summary>
    public const string CadaTela = "cada_tela";

    /// <summary>Vale a conta de Metas, sem os lancamentos sem categoria.</summary>
    public const string DeMetas = "metas";

    /// <summary>Vale a conta de Relatorios, com os gastos sem categoria na despesa.</summary>
    public const string DeRelatorios = "relatorios";

    public static readonly IReadOnlyList<Opcao> Opcoes = new[]
    {
        new Opcao(CadaTela, "Cada tela com a sua conta (o padrão)"),
        new Opcao(DeMetas, "A de Metas: sem os lançamentos sem categoria"),
        new Opcao(DeRelatorios, "A de Relatórios: com os gastos sem categoria na despesa"),
    };

    public static string Ler(SqliteConnection c)
    {
        try
        {
            var v = new PreferenciaRepository(c).Obter(Chave);
            // A stored value that matches no option, such as text left by an older choice, reads
            // as the default instead of failing.
            return v != null && Opcoes.Any(o => o.Valor == v) ? v : CadaTela;
        }
        catch (SqliteException)
        {
            return CadaTela;
        }
    }

    public static Opcao OpcaoAtual(SqliteConnection c)
    {
        var v = Ler(c);
        // Never throws: Ler only returns a value present in Opcoes, falling back to CadaTela, so
        // First always finds a match.
        return Opcoes.First(o => o.Valor == v);
    }

    /// <summary>O chamador de tela fala a verdade: excecao de banco, solta.</summary>
    public static void Gravar(SqliteConnection c, string valor)
    {
        if (Opcoes.All(o => o.Valor != valor))
            throw new ArgumentException($"Escolha desconhecida para a sobra: «{valor}».", nameof(valor));
        new PreferenciaRepository(c).Definir(Chave, valor);
    }

    /// <summary>
    /// Os doze ultimos meses fechados, como referencias aaaa-MM (do primeiro
    /// ao ultimo).
    /// </summary>
    public static (string De, string Ate) DozeMesesFechados(string hojeIso)
    {
        // Only the year and month are read, and the day is forced to 1, so "2025-03-17" becomes
        // March 1, 2025; the input must be at least seven characters long.
        var hoje = new DateOnly(int.Parse(hojeIso[..4]), int.Parse(hojeIso.Substring(5, 2)), 1);
        var ultimo = hoje.AddMonths(-1);
        // Counting back eleven more from the last closed month gives twelve months: from
        // "2025-03-17" the result is ("2024-03", "2025-02").
        return (ultimo.AddMonths(-11).ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture),
                ultimo.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture));
    }

    public sealed record Opcao(string Valor, string Rotulo)
    {
        /// <summary>
        /// The label is returned so that a list showing the option displays readable text.
        /// </summary>
        public override string ToString() => Rotulo;
    }
}
