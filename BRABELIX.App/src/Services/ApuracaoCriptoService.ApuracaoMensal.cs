using System.Text.Json;
using Dapper;
using BRABELIX.Contracts;
using BRABELIX.Data.Services;
using BRABELIX.Motores;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// Apuração de criptoativos por MÊS: varre as alienações do mês em <c>cripto_operacao</c>, acumula por
/// CUSTÓDIA (nacional e exterior nunca se misturam) e o motor devolve o ganho e o imposto de cada uma.
/// </summary>
public sealed class ApuracaoCriptoService
{
    private readonly SqliteConnection _conn;
    private readonly CriptoPosicaoService _posicao;
    private readonly CriptoMotor _motor = new();

    public ApuracaoCriptoService(SqliteConnection conn)
    {
        _conn = conn;
        // The position service gets null as its second argument here.
        _posicao = new CriptoPosicaoService(conn, null);
    }

    /// <summary>As alienações do mês = vendas e permutas.</summary>
    private static readonly string[] Alienacoes = ["venda", "permuta"];

    /// <summary>Converte o número guardado como texto no banco (cultura invariante); vazio vale 0.</summary>
    internal static decimal R(string? s) =>
        string.IsNullOrWhiteSpace(s) ? 0m : decimal.Parse(s, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>O resumo da apuração em JSON: totais e, por custódia, volume, custo, ganho, imposto e isenção.</summary>
    public static string ComputadoJson(ApuracaoCripto a) =>
        JsonSerializer.Serialize(new
        {
            a.GanhoTotal,
            a.ImpostoTotal,
            PorCustodia = a.PorCustodia.Select(c => new { c.Custodia, c.VolumeAlienacoes, c.CustoTotal, c.Ganho, c.Imposto, c.Isento })
        });

    /// <summary>CPF da tela: onze dígitos em máscara; "CPF não cadastrado" quando o banco não traz um CPF completo.</summary>
    internal static string CpfDaTela(string? cpf)
    {
        var d = new string((cpf ?? "").Where(char.IsAsciiDigit).ToArray());
        return d.Length == 11 ? $"CPF {d[..3]}.{d[3..6]}.{d[6..9]}-{d[9..]}" : "CPF não cadastrado";
    }

    /// <summary>A apuração do mês por CPF: uma linha por pessoa com alienação no mês, em ordem de nome,
    /// e ao fim a linha das alienações sem dono.</summary>
    public IReadOnlyList<ApuracaoCriptoDoCpf> ApurarMesPorCpf(int ano, int mes)
    {
        var donos = DonosNoMes(ano, mes);
        var porCpf = new List<ApuracaoCriptoDoCpf>();
        foreach (var dono in donos.Where(d => d.HasValue))
        {
            var (nome, cpf) = _conn.QuerySingleOrDefault<(string? Nome, string? Cpf)>(
                "SELECT nome AS Nome, cpf AS Cpf FROM pessoa WHERE id=@dono", new { dono });
            // A person id with no pessoa row still gets a row, labelled with its id, and an
            // unknown or incomplete CPF shows as not registered.
            porCpf.Add(new ApuracaoCriptoDoCpf(dono, nome ?? $"#{dono}", CpfDaTela(cpf),
                ApurarMes(ano, mes, dono) with { SemDono = 0 }));
        }
        // Ordering happens before the ownerless row is appended, which keeps that row last
        // whatever its label sorts as.
        porCpf = porCpf.OrderBy(b => b.Nome, StringComparer.CurrentCulture).ToList();
        // As alienações sem dono entram numa linha própria, fora dos CPFs.
        if (donos.Contains(null))
            porCpf.Add(new ApuracaoCriptoDoCpf(null, "Sem dono informado", "sem CPF: em Cripto, edite a operação e diga de quem é",
                ApurarMes(ano, mes, null, soSemDono: true)));
        return porCpf;
    }

    /// <summary>Os donos das alienações (vendas e permutas) do mês; <c>null</c> é a alienação sem CPF.</summary>
    public IReadOnlyList<long?> DonosNoMes(int ano, int mes)
    {
        // The LIKE prefix relies on data being stored as text starting with yyyy-MM; a different
        // date format matches nothing.
        var prefixo = $"{ano:D4}-{mes:D2}%";
        return _conn.Query<long?>(
            """SELECT DISTINCT pessoa_id FROM cripto_operacao WHERE data LIKE @p AND tipo IN ('venda','permuta') ORDER BY pessoa_id""",
            new { p = prefixo }).ToList();
    }

    /// <summary>Há no mês alguma alienação com dono?</summary>
    public bool ConsolidadoEhPorCpf(int ano, int mes) => DonosNoMes(ano, mes).Any(d => d.HasValue);

    /// <summary>Recusa a apuração consolidada (sem pessoa) quando o mês tem alienações com CPF: cada pessoa
    /// apura e grava o próprio mês.</summary>
    public string? RecusaDoConsolidado(int ano, int mes, long? pessoaId)
        => pessoaId is null && ConsolidadoEhPorCpf(ano, mes)
            ? $"A apuração de cripto é por CPF: em {mes:D2}/{ano} cada pessoa tem o próprio limite de R$ 35.000, o próprio ganho e o próprio DARF. "
              + "Escolha a pessoa no campo Contribuinte, apure e grave o mês dela."
            : null;

    /// <summary>Apura o MÊS por custódia — nacional e exterior separados — de todas as alienações.</summary>
    public ApuracaoCripto ApurarMes(int ano, int mes) => ApurarMes(ano, mes, null);

    /// <summary>Apura o MÊS por custódia; <paramref name="pessoaId"/> nulo = o consolidado.</summary>
    public ApuracaoCripto ApurarMes(int ano, int mes, long? pessoaId) => ApurarMes(ano, mes, pessoaId, soSemDono: false);

    /// <param name="soSemDono">Só as alienações <b>sem CPF</b> — o recorte da linha "Sem dono informado".</param>
    private ApuracaoCripto ApurarMes(int ano, int mes, long? pessoaId, bool soSemDono)
    {
        var prefixo = $"{ano:D4}-{mes:D2}";
        var ops = _conn.Query(
            """
            SELECT o.id AS Id, o.cripto_ativo_id AS AtivoId, o.tipo AS Tipo, o.data AS Data,
                   o.quantidade AS Quantidade, o.preco_unitario AS Preco, o.custos AS Custos,
                   o.custodia AS Custodia, o.valor_mercado_permuta AS ValorPermuta
              FROM cripto_operacao o
             WHERE o.data LIKE @p AND o.tipo IN ('venda','permuta')
               AND (@sd = 1 AND o.pessoa_id IS NULL OR @sd = 0 AND (@pid IS NULL OR o.pessoa_id = @pid))
             ORDER BY o.data, o.id
            """, new { p = prefixo + "%", pid = pessoaId, sd = soSemDono ? 1 : 0 }).ToList();

        // Quantas alienações do mês não têm dono — informadas na apuração de uma pessoa.
        var semDono = pessoaId is null ? 0 : _conn.ExecuteScalar<int>(
            $"""SELECT count(*) FROM cripto_operacao WHERE data LIKE @p AND tipo IN ('venda','permuta') AND pessoa_id IS NULL""",
            new { p = prefixo + "%" });

        var acum = new Dictionary<string, (decimal Volume, decimal Custo, decimal Custos, int Qtd)>();
        // A corretagem por operação entra quando a própria operação não traz custos.
        var semLaco = ops.Count == 0
            ? new Dictionary<long, decimal>()
            : CorretagemDaCripto.PorOperacao(_conn);
        foreach (var o in ops)
        {
            var par = (string)o.Custodia ?? "";          // custódia da operação
            var q = R((string?)o.Quantidade);
            // Venda: quantidade × preço. Permuta: o valor de mercado da troca.
            var valor = (string)o.Tipo == "permuta" ? R((string?)o.ValorPermuta) : q * R((string?)o.Preco);
            // The average price is taken as of this operation's date and id and for the same
            // custody and person, so earlier sales in the month already reduce the position; the
            // query's ORDER BY data, id matters for that.
            var precoMedio = _posicao.Posicao((long)o.AtivoId, par == "" ? null : par, (string)o.Data,
                (long)o.Id, (string)o.Data, pessoaId).PrecoMedio;
            if (!acum.TryGetValue(par, out var a)) a = (0, 0, 0, 0);
            var custos = R((string?)o.Custos);
            // Brokerage from CorretagemDaCripto is used only when the operation's own custos parse
            // to zero, so a recorded cost is never doubled.
            if (custos == 0m && semLaco.TryGetValue((long)o.Id, out var bc)) custos = bc;
            acum[par] = (a.Volume + valor, a.Custo + q * precoMedio, a.Custos + custos, a.Qtd + 1);
        }

        // Exterior is left out of the split and is computed on its own below; only national
        // custodies, including the empty one, share the single tax.
        var grupos = acum.Where(k => k.Key != "exterior")
            .OrderBy(k => k.Key is { Length: 0 } ? 1 : 0).ThenBy(k => k.Key).ToList();
        // Ganho de cada custódia nacional, sem deixar o prejuízo de uma abater o ganho de outra.
        var ganhoPorGrupo = grupos.ToDictionary(k => k.Key, k => Math.Max(0m, k.Value.Volume - (k.Value.Custo + k.Value.Custos)));
        ResultadoCripto? somado = null;
        var alocado = new Dictionary<string, decimal>();
        if (grupos.Count > 1)
        {
            var volSoma = grupos.Sum(k => k.Value.Volume);
            var ganhoSoma = ganhoPorGrupo.Values.Sum();
            // With more than one national custody, the engine runs once on the summed volume and
            // summed gain, so the exemption limit and the tax are judged for the whole national
            // total, not per custody. The cost passed is volSoma - ganhoSoma, so the engine sees
            // exactly the sum of the clamped per-custody gains.
            somado = _motor.Apurar(new CenarioCripto(M07Custodia.nacional, M07Operacao.venda,
                volSoma, M07TipoAtivo.altcoin,
                false, volSoma - ganhoSoma, "cripto-" + prefixo + "-nacional-somado"));

            // Rateio do imposto único entre as custódias nacionais, proporcional ao ganho, a 2 casas;
            // a última parcela absorve o resíduo.
            decimal acumulado = 0;
            for (var i = 0; i < grupos.Count; i++)
            {
                var chave = grupos[i].Key;
                // The last national custody takes the single tax minus what was already allocated,
                // so the shares always add up to somado.Imposto exactly. Example: tax 100.00 split
                // three ways by equal gain gives 33.33, 33.33 and 34.34 minus nothing extra, i.e.
                // 33.34.
                var imp = (i == grupos.Count - 1) ? somado.Imposto - acumulado :
                          (ganhoSoma == 0m ? 0m : Math.Round(somado.Imposto * ganhoPorGrupo[chave] / ganhoSoma, 2, MidpointRounding.AwayFromZero));
                alocado[chave] = imp;
                acumulado += imp;
            }
        }

        var custodias = new List<ApuracaoCriptoCustodia>();
        // O "" = sem custódia: vai por último e é tratado como nacional.
        foreach (var (custodia, (volume, custo, custos, qtd)) in acum
        .OrderBy(k => k.Key is { Length: 0 } ? 1 : 0).ThenBy(k => k.Key))
        {
            var cen = new CenarioCripto(custodia == "exterior" ? M07Custodia.exterior : M07Custodia.nacional,
                M07Operacao.venda, volume, M07TipoAtivo.altcoin,
                false, custo + custos, "cripto-" + prefixo + "-" + (custodia == "" ? "sem-custodia" : custodia));
            var res = _motor.Apurar(cen);
            // Com mais de uma custódia nacional, o imposto de cada uma é a sua parcela do imposto único.
            if (somado is not null && custodia != "exterior")
                res = res with { Imposto = alocado[custodia], Isento = somado.Isento,
                    GeraDarf4600 = !somado.Isento && alocado[custodia] > 0m };
            custodias.Add(new ApuracaoCriptoCustodia(custodia, volume, custo, custos, qtd, cen, res));
        }
        return new ApuracaoCripto(ano, mes, custodias, semDono);
    }
}
