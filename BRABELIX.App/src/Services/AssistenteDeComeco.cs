using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// O retrato da base que o Assistente de início usa para dizer onde você está e o que falta no passo seguinte.
/// Sai de um punhado de <c>SELECT count(*)</c> e <c>min/max</c>. É guardado pela Memória da base com a chave
/// "assistente.retrato". Uma tabela que falta conta zero.
/// </summary>
public sealed record RetratoDaBase(
    bool DeclaracaoImportada,
    int Pessoas,
    int Dependentes,
    int Contas,
    int Bens,
    int Aplicacoes,
    int Financiamentos,
    int InstituicoesConectadas, // algum conector do Open Finance sincronizou ao menos uma vez (of_bruto por item distinto)
    int Lancamentos,
    string? PrimeiroLancamento,
    string? UltimoLancamento,
    int Ativos,
    int Operacoes,
    int Categorias)
{
    /// <summary>
    /// Starting point when nothing has been counted yet. Every count is zero and both launch dates
    /// are null, so DeveComecar would open the assistant for it.
    /// </summary>
    public static readonly RetratoDaBase Vazio =
        new(false, 0, 0, 0, 0, 0, 0, 0, 0, null, null, 0, 0, 0);
}

/// <summary>Os passos do assistente de começo, as preferências em que ele se guarda e o retrato da base que ele lê.</summary>
public static class AssistenteDeComeco
{
    /// <summary>
    /// Step numbers run 1 to 9 with no gaps. They are both the order on the horizontal ruler and
    /// the value written under ChavePasso. Renumbering one changes the meaning of progress already
    /// saved, unless NaReguaDeAgora also learns the old series.
    /// </summary>
    public const int Declaracao = 1;
    public const int Pessoas = 2;
    public const int Contas = 3;
    public const int Lancamentos = 4;
    public const int Categorias = 5;
    public const int Achados = 6;
    public const int Bolsa = 7;
    public const int OpenFinance = 8;
    public const int Pronto = 9;
    /// <summary>
    /// Upper bound that PassoGravado checks a saved step against. It must stay equal to the last
    /// step, Pronto.
    /// </summary>
    public const int Total = 9;

    /// <summary>A preferência com o passo em que o assistente parou.</summary>
    public const string ChavePasso = "assistente.passo";

    /// <summary>"1" depois de Pronto. Sem ela o assistente volta sempre que faltar pessoa ou conta na base.</summary>
    public const string ChaveConcluido = "assistente.concluido";

    /// <summary>Os passos pulados com "Agora não".</summary>
    public const string ChavePulados = "assistente.pulados";

    /// <summary>A série de passos em que o passo gravado foi escrito. Faltando, a série é a antiga.</summary>
    public const string ChaveEtapas = "assistente.etapas";

    /// <summary>A série de passos de agora.</summary>
    public const string ReguaDeAgora = "9-extratos";

    /// <summary>Tradução de um passo gravado em uma série anterior para os passos de agora. Sem série gravada, o 8
    /// antigo era o encerramento; na série "9", os passos 4 e 5 estavam trocados.</summary>
    public static int NaReguaDeAgora(int passoGravado, string? etapasGravadas) => (passoGravado, etapasGravadas) switch
    {
        (8, null) => Pronto,
        (4, "9") => Categorias,
        (5, "9") => Lancamentos,
        _ => passoGravado,
    };

    /// <summary>O retrato da base, lembrado pela Memória da base enquanto ninguém gravar.</summary>
    public static RetratoDaBase Retratar(SqliteConnection c) =>
        MemoriaDaBase.Lembrar<RetratoDaBase>(c, "assistente.retrato", () => RetratarDaBase(c));

    /// <summary>
    /// Runs fourteen separate queries on one connection. Each one fails alone, so a base missing
    /// some tables still yields a full snapshot.
    /// </summary>
    private static RetratoDaBase RetratarDaBase(SqliteConnection c)
    {
        // The three launch queries must keep the same filter, so that the first and last dates
        // bound exactly the launches that are counted. Launches in category 'V2-11-05-02' are left
        // out; launches with no category are kept.
        return new RetratoDaBase(
            DeclaracaoImportada: Contar("SELECT count(*) FROM origem_import WHERE tipo = 'dirpf'") > 0,
            Pessoas: Contar("SELECT count(*) FROM pessoa"),
            Dependentes: Contar("SELECT count(*) FROM pessoa WHERE papel LIKE 'dependente%' OR dependente_irpf = 1"),
            Contas: Contar("SELECT count(*) FROM conta"),
            Bens: Contar("SELECT count(*) FROM bem"),
            Aplicacoes: Contar("SELECT count(*) FROM aplicacao_financeira"),
            Financiamentos: Contar("SELECT count(*) FROM contrato_financiamento"),
            InstituicoesConectadas: Contar("SELECT count(DISTINCT item) FROM of_bruto"),
            Lancamentos: Contar("SELECT count(*) FROM lancamento WHERE " + DataCalendario.SqlLente("data") + " AND (categoria_id IS NULL OR categoria_id NOT IN (SELECT id FROM categoria WHERE codigo = 'V2-11-05-02'))"),
            PrimeiroLancamento: Escalar("SELECT min(data) FROM lancamento WHERE " + DataCalendario.SqlLente("data") + " AND (categoria_id IS NULL OR categoria_id NOT IN (SELECT id FROM categoria WHERE codigo = 'V2-11-05-02'))"),
            UltimoLancamento: Escalar("SELECT max(data) FROM lancamento WHERE " + DataCalendario.SqlLente("data") + " AND (categoria_id IS NULL OR categoria_id NOT IN (SELECT id FROM categoria WHERE codigo = 'V2-11-05-02'))"),
            Ativos: Contar("SELECT count(*) FROM ativo"),
            Operacoes: Contar("SELECT count(*) FROM operacao"),
            Categorias: Contar("SELECT count(*) FROM categoria"));

        int Contar(string sql)
        {
            try
            {
                // count(*) comes back from SQLite as a 64-bit integer. The cast to int keeps only
                // the low 32 bits.
                return (int)c.ExecuteScalar<long>(sql);
            }
            catch (SqliteException)
            {
                // Only SqliteException is swallowed, for example a missing table or column. Any
                // other error still reaches the caller.
                return 0;
            }
        }

        string? Escalar(string sql)
        {
            try
            {
                // Gives null when the table has no rows that match, because min/max over an empty
                // set is NULL.
                return c.ExecuteScalar<string>(sql);
            }
            catch (SqliteException)
            {
                return null;
            }
        }
    }

    /// <summary>Em que passo o assistente parou, traduzido para os passos de agora. Sem passo gravado, ou com um passo
    /// fora da régua, é o primeiro.</summary>
    public static int PassoGravado(SqliteConnection c)
    {
        var preferencias = new PreferenciaRepository(c);
        if (int.TryParse(preferencias.Obter(ChavePasso), out var guardado))
        {
            // The series is read only when the step parses. A non-numeric or missing step skips
            // the translation entirely.
            var passo = NaReguaDeAgora(guardado, preferencias.Obter(ChaveEtapas));
            // A mapped step outside 1..9 falls through to the first step instead of being passed
            // on. For example, a saved 0 or 12 gives Declaracao.
            if (passo is >= Declaracao and <= Total) return passo;
        }
        return Declaracao;
    }

    /// <summary>Já chegou em "Pronto"?</summary>
    public static bool Concluido(SqliteConnection c) =>
        new PreferenciaRepository(c).Obter(ChaveConcluido) == "1";

    /// <summary>Há o que perguntar a quem chegou? Sem conclusão gravada, quando falta pessoa ou conta na base.</summary>
    public static bool DeveComecar(SqliteConnection c)
    {
        // Once Pronto is recorded, the assistant never opens again, even if people or accounts are
        // later deleted.
        if (Concluido(c)) return false;
        var retrato = Retratar(c);
        // Either gap is enough to start. A base with 3 people and 0 accounts still opens the
        // assistant.
        return retrato.Pessoas == 0 || retrato.Contas == 0;
    }

    /// <summary>Os nove passos do assistente.</summary>
    public static readonly IReadOnlyList<Etapa> Etapas =
    [
        new(Declaracao,    "A declaração do ano passado", Opcional: true,  Curto: "Declaração"),
        new(Pessoas,       "Quem declara",                Opcional: false, Curto: "Pessoas"),
        new(Contas,        "As suas contas",              Opcional: false, Curto: "Contas"),
        new(Lancamentos,   "Os extratos em arquivo",      Opcional: true,  Curto: "Extratos"),
        new(Categorias,    "As categorias",               Opcional: true,  Curto: "Categorias"),
        new(Achados,       "O que os 12 meses mostram",   Opcional: true,  Curto: "Recorrentes"),
        new(Bolsa,         "Bolsa, exterior e previdência", Opcional: true,  Curto: "Investimentos"),
        new(OpenFinance,   "Conectar pelo Open Finance",  Opcional: true,  Curto: "Open Finance"),
        new(Pronto,        "Pronto",                      Opcional: false, Curto: "Pronto"),
    ];

    /// <summary>
    /// Um passo do assistente. <c>Opcional</c> = o passo pode ser pulado. <c>Curto</c> é o rótulo da régua horizontal.
    /// </summary>
    public sealed record Etapa(int Numero, string Titulo, bool Opcional, string Curto)
    {
        /// <summary>
        /// For example, Numero 4 with Curto "Extratos" gives "4 · Extratos".
        /// </summary>
        public string Rotulo => $"{Numero} · {Curto}";
    }
}
