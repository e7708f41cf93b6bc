using System.Globalization;
using System.Text.Json;
using Dapper;
using BRABELIX.Contracts;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;
using BRABELIX.Motores;

namespace BRABELIX.App.Services;

/// <summary>O ajuste anual da pessoa física (DAA): tudo que o ano inteiro deu, declarado antes na DIRPF, e o imposto a pagar na fonte, na carne-leão ou por carnê. Lê das apurações do próprio sistema e acrescenta, por cima, o que não tem origem aqui — a tela de mapear o DAA mostra de onde cada número veio ou que falta informar.</summary>
public sealed partial class AjusteAnualService
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    public const string RendTrib = "rend_trib", Irrf = "irrf", Inss = "inss", Dependentes = "dependentes",
        Saude = "saude", Instrucao = "instrucao", Pgbl = "pgbl", CarnePago = "carne_pago", DoacaoEca = "doacao_eca",
        RendaAmpla = "renda_ampla", Excluido = "excluido", IrExclusivo = "ir_exclusivo", IrDefinitivo = "ir_definitivo",
        Dividendos = "dividendos", IrrfDividendos = "irrf_dividendos", JcpEmpresa = "jcp_empresa";

    public const string MotivoDoConsolidado = "Cada pessoa declara em separado: com dois ou mais declarantes no ano, o ajuste anual é o de cada declarante, com os dependentes dele, e uma tabela só sobre a renda somada não é a declaração de ninguém. Escolha o declarante, ou veja o consolidado por pessoa.";

    private readonly SqliteConnection _conn;
    private readonly AjusteDaaRepository _ajustes;
    private readonly ApuracaoRepository _apuracoes;
    private readonly DaaMotor _motor = new DaaMotor();

    public AjusteAnualService(SqliteConnection conn)
    {
        _conn = conn;
        _ajustes = new AjusteDaaRepository(conn);
        _apuracoes = new ApuracaoRepository(conn);
    }

    /// <summary>
    /// An empty or null text reads as zero; any other text must parse in invariant culture, exponent
    /// notation included (a REAL sum's tiny residue), or an exception is thrown.
    /// </summary>
    private static decimal D(string? t) => string.IsNullOrEmpty(t) ? 0m : decimal.Parse(t, NumberStyles.Number | NumberStyles.AllowExponent, Inv);
    private decimal Soma(string sql, object p) => D(_conn.ExecuteScalar<string>(sql, p));
    private string Lente(string col) => BRABELIX.Data.Domain.DataCalendario.SqlLente(col);

    /// <summary>A renda que cada CPF traz no ano — serve para mostrar, quando a casa tem dois ou mais declarantes, que não dá uma
    /// conta só, e para escolher qual declarante receber o ajuste. No escopo de um titular só lê a dele.</summary>
    private List<RendaDoCpf> RendaPorCpf(EscopoDoEspelho escopo, string trib, string a, IReadOnlyList<Apuracao> carnes, IReadOnlyList<(long? Pessoa, decimal Valor)> pagos)
    {
        // Gross income per account owner adds back the tax and social security withheld to the net
        // amount, so it is the pre-withholding figure. The sum is taken as a floating-point REAL, cast
        // to TEXT and parsed with invariant culture, accepting exponent notation for tiny residues.
        Dictionary<long, decimal> bruto = _conn.Query<(long?, string)>($"""SELECT (SELECT cx.pessoa_id FROM conta cx WHERE cx.id = l.conta_id) AS Dono, CAST(COALESCE(SUM(CAST(l.valor AS REAL) + COALESCE(CAST(l.ir_retido AS REAL),0) + COALESCE(CAST(l.inss_retido AS REAL),0)),0) AS TEXT) AS Valor {trib} GROUP BY (SELECT cx.pessoa_id FROM conta cx WHERE cx.id = l.conta_id)""",
                new { a, col = "tributavel_tabela" }).ToDictionary(x => x.Item1 ?? -1, x => D(x.Item2));
        Dictionary<long, (long, string, string?)> pessoas = _conn.Query<(long, string, string?)>("SELECT id AS Id, nome AS Nome, cpf AS Cpf FROM pessoa WHERE id IN @ids", new { ids = escopo.Pessoas.ToArray() }).ToDictionary(x => x.Item1);
        decimal BrutoP(long p) => bruto.TryGetValue(p, out var v) ? v : 0m;
        decimal Carne(long? p) => carnes.Where(x => x.PessoaId == p).Sum(x =>
        {
            decimal renda = LerDoJson(x.ComputadoJson, "renda_bruta") ?? 0m;
            decimal? deducoes = LerDoJson(x.ComputadoJson, "deducoes");
            // With deductions present, the slip counts only its net base, never below zero: gross
            // 5000.00 with deductions 6200.00 gives 0, while gross 5000.00 with deductions 1200.00
            // gives 3800.00. Without a "deducoes" key the full gross counts.
            return deducoes.HasValue ? Math.Max(0m, renda - deducoes.Value) : renda;
        });

        // A lista segue o mesmo recorte do cálculo — a pessoa que aparece aqui, e a soma que dela se vê, são os do declarante.
        var saida = escopo.Pessoas.OrderBy(p => p == escopo.TitularId ? 0 : 1).ThenBy(p => pessoas.TryGetValue(p, out var n) ? n.Item2 : "", StringComparer.CurrentCulture)
            .Select(p => new RendaDoCpf(p, pessoas.TryGetValue(p, out var n) ? n.Item2 : $"#{p}", ApuracaoCriptoService.CpfDaTela(pessoas.TryGetValue(p, out var c) ? c.Item3 : null),
                p == escopo.TitularId, Round2(BrutoP(p) + Carne(p)), Round2(pagos.Where(x => x.Pessoa == p).Sum(x => x.Valor)))).ToList();
        if (escopo.SemDonoEntra)
        {
            // Rows whose account has no owner were keyed as -1 above (null pessoa_id becomes -1),
            // so they are read back from that key here and joined with the self-employed slips
            // that carry no person.
            decimal brutoNovo = Round2((bruto.TryGetValue(-1, out var b0) ? b0 : 0m) + Carne(null));
            decimal pago = Round2(pagos.Where(c => c.Pessoa == null).Sum(c => c.Valor));
            // The ownerless line only appears when it has income or payments; a pair of zeros is
            // left out of the list.
            if (brutoNovo != 0m || pago != 0m) saida.Add(new RendaDoCpf(null, "Sem dono", "sem CPF", false, brutoNovo, pago));
        }
        return saida;
    }

    /// <summary>Se o exercício abre por pessoa: na casa, com um declarante ou mais; sem titular, quando o ano tem dois ou mais declarantes e o recorte é o da casa.</summary>
    public bool AbrePorPessoa(int ano, long? titularId = null, bool daCasa = false)
    {
        int n = DeclarantesNoAno(ano);
        // Opening per person for a named declarant is always false here. Without one, it opens
        // only when the year has two or more declarants and the scope is the household.
        return daCasa ? n >= 1 : titularId != null ? false : n >= 2 && new EspelhoDirpfService(_conn).EscopoDoAno(ano).EhDaCasa;
    }

    /// <summary>Os dependentes fiscais ativos no fim do ano que não estão entre os cobertos por algum declarante.</summary>
    public IReadOnlyList<string> DependentesSemDeclarante(int ano, IEnumerable<long> cobertos)
    {
        var dentro = cobertos.ToHashSet();
        // Banco sem o que a consulta pede: não há o que listar.
        try { return _conn.Query<(long Id, string Nome)>("SELECT id AS Id, nome AS Nome FROM pessoa WHERE natureza='fisica' AND estado_ciclo='ativa' AND " + BRABELIX.Data.Services.VinculoDependenciaService.SqlDependenteFiscalEm("pessoa") + " ORDER BY nome", new { d = $"{ano:D4}-12-31" }).Where(x => !dentro.Contains(x.Id)).Select(x => x.Nome).ToList(); }
        catch (SqliteException) { return Array.Empty<string>(); }
    }

    /// <summary>Lê o ano no recorte pedido e roda o motor do ajuste sobre essa leitura.</summary>
    public (LeituraDaa Leitura, ResultadoDaa Resultado) Apurar(int ano, long? titularId = null, bool daCasa = false)
    {
        var leitura = Ler(ano, titularId, daCasa);
        return (leitura, _motor.Apurar(leitura.Cenario()));
    }

    /// <summary>O ajuste de cada declarante do ano — uma DIRPF por CPF. Dois CPFs não podem virar uma conta só.</summary>
    public IReadOnlyList<(Declarante Dono, LeituraDaa Leitura, ResultadoDaa Resultado)> ApurarPorDeclarante(int ano) =>
        new EspelhoDirpfService(_conn).Declarantes(ano).Select(d =>
        { var (l, r) = Apurar(ano, d.Id); return (d, l, r); }).ToList();

    /// <summary>Quantos declarantes o ano traz.</summary>
    public int DeclarantesNoAno(int ano) => new EspelhoDirpfService(_conn).Declarantes(ano).Count;

    public void Ajustar(int ano, string campo, decimal? valor, long? titularId = null)
    {
        var escopo = titularId is { } t ? new EspelhoDirpfService(_conn).EscopoDoAno(ano, t) : null;
        // The correction is stored per person only for a single declarant's scope with no
        // ownerless entries. Any other scope, or a call without titularId, writes the
        // household-level value.
        if (escopo is { EhDaCasa: false, SemDonoEntra: false, TitularId: { } tit })
            _ajustes.Definir(ano, campo, valor, tit);
        else
            _ajustes.Definir(ano, campo, valor);
    }

    /// <summary>O que o Carnê-Leão 0190 já pagou em DARF. Vale o DARF: status <c>pago</c> ou <c>pago_parcial</c>,
    /// pelo valor pago, partido pelo mês da competência. Só os do recorte.</summary>
    private List<(string Mes, decimal Valor)> CarnePagoPorDarf(string a, EscopoDoEspelho escopo) =>
        DarfsDoCarnePagos(_conn, a).Where(x => escopo.Inclui(x.Pessoa)).Select(x => (x.Mes, x.Valor)).ToList();
    private List<(long? Pessoa, decimal Valor)> CarnePagoPorDarfComPessoa(string a, EscopoDoEspelho escopo) =>
        DarfsDoCarnePagos(_conn, a).Where(x => escopo.Inclui(x.Pessoa)).Select(x => (x.Pessoa, x.Valor)).ToList();

    /// <summary>Os DARFs de carnê-leão 0190 que contam como pagos no ano: mês, dono e valor. Quem chama restringe ao recorte.</summary>
    internal static List<(string Mes, long? Pessoa, decimal Valor)> DarfsDoCarnePagos(SqliteConnection conn, string a)
    {
        try
        {
            // A slip counts as payment for code 0190 either by the tributo column or, when tributo
            // is null, by the code column. Only the paid amount counts, so a partially paid slip
            // contributes what was actually paid.
            return conn.Query<(string Competencia, long? PessoaId, string Pago)>("SELECT competencia AS Competencia, pessoa_id AS PessoaId, CAST(valor_pago AS TEXT) AS Pago FROM darf WHERE (tributo='carne_0190' OR (tributo IS NULL AND codigo='0190')) AND status IN ('pago','pago_parcial') AND valor_pago IS NOT NULL AND substr(competencia,1,4)=@a",
                new { a })
                .Select(x => (Mes: x.Competencia.Length >= 7 ? x.Competencia[5..7] : "00", x.PessoaId, Valor: D(x.Pago))).Where(x => x.Valor > 0).ToList();
        }
        catch (SqliteException) { return new(); }
    }

    /// <summary>Os DARFs do carnê-leão de <paramref name="a"/> que estão a recolher: mês, dono e valor. Vale a coluna do DARF (<c>pessoa_id</c>), não o da conta.</summary>
    internal static List<(string Mes, long? Pessoa, decimal Valor)> DarfsDoCarneARecolher(SqliteConnection conn, string a)
    {
        try
        {
            return conn.Query<(string Competencia, long? PessoaId, string Valor)>("SELECT competencia AS Competencia, pessoa_id AS PessoaId, CAST(valor AS TEXT) AS Valor FROM darf WHERE (tributo='carne_0190' OR (tributo IS NULL AND codigo='0190')) AND status IN ('a_recolher','abaixo_minimo') AND substr(competencia,1,4)=@a",
                new { a })
                .Select(x => (Mes: x.Competencia.Length >= 7 ? x.Competencia[5..7] : "00", x.PessoaId, Valor: D(x.Valor))).ToList();
        }
        catch (SqliteException) { return new(); }
    }

    private static string F(decimal v) => v.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"));
    /// <summary>
    /// Away-from-zero rounding: 0.125 becomes 0.13, where the default banker's rounding would give
    /// 0.12.
    /// </summary>
    private static decimal Round2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// When the text does not parse as a date, it is shown as given, or "?" when null.
    /// </summary>
    private static string DataCurta(string? iso) => DateTime.TryParse(iso, null, DateTimeStyles.RoundtripKind, out var dt) ? dt.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) : iso ?? "?";
    private static decimal? LerDoJson(string json, string chave)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty(chave, out var x)) return null;
            // A number stored as a JSON string or as a JSON number both read as decimal; any other
            // kind, a missing key or malformed JSON gives null.
            return x.ValueKind == JsonValueKind.String ? (decimal.TryParse(x.GetString(), NumberStyles.Number, Inv, out var v) ? v : null) : x.ValueKind == JsonValueKind.Number ? x.GetDecimal() : null;
        }
        catch { return null; }
    }
}
