using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Import.Pipeline;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Import.Nota;

/// <summary>
/// A importação da nota de corretagem: lê as notas de um PDF (uma prévia por nota, os custos
/// rateados pelos negócios), marca o que o BRABELIX já tem e grava os negócios marcados como
/// operações da corretora — o à vista e o exercício na carteira, a opção na série dela —, cada
/// nota na sua origem, com a perna do dinheiro do líquido.
/// </summary>
public sealed class NotaImportService
{
    public const string TipoOrigem = "nota";

    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

    private readonly SqliteConnection _conn;
    private readonly INotaExtractor _extrator;

    public NotaImportService(SqliteConnection conn, INotaExtractor extrator)
    {
        _conn = conn;
        _extrator = extrator;
    }

    /// <summary>
    /// Se a classe do ativo (ação, FII, ETF ou BDR, que mudam o imposto) precisa ser dita à mão antes
    /// de gravar: o catálogo não tem o ticker e o final dele não decide. O final 3 a 8 é ação, 32 a 35
    /// e 39 são BDR; o 11 serve a FII, ETF e units, e fica a rever.
    /// </summary>
    public static bool ClasseARever(SqliteConnection conn, string ticker)
    {
        var t = (ticker ?? "").Trim().ToUpperInvariant();
        if (t.Length == 0) return true;
        try
        {
            if (conn.ExecuteScalar<long>(
                    "SELECT COUNT(*) FROM catalogo_ativo WHERE ticker=@t AND vigencia_fim IS NULL", new { t }) > 0)
                return false;
        }
        catch (SqliteException)
        {
            // Base sem o catálogo: só o final do ticker decide.
        }
        var final = new string(t.Reverse().TakeWhile(char.IsAsciiDigit).Reverse().ToArray());
        return final switch
        {
            "3" or "4" or "5" or "6" or "7" or "8" => false,
            "32" or "33" or "34" or "35" or "39" => false,
            _ => true,
        };
    }

    /// <summary>Uma prévia por nota do PDF (as páginas sem número e sem negócio ficam de fora).</summary>
    public IReadOnlyList<NotaPrevia> Analisar(string arquivoNome, byte[] pdf)
    {
        var parser = new SinacorNotaParser();
        return SinacorNotaParser.SepararNotas(_extrator.Extrair(pdf))
            .Select(parser.Parse)
            .Where(n => n.NrNota.Length > 0 || n.Negocios.Count > 0)
            .Select(n => Previa(arquivoNome, n))
            .ToList();
    }

    private NotaPrevia Previa(string arquivoNome, NotaCorretagem nota)
    {
        var hash = DedupeHash(nota);
        var origemAntes = nota.NrNota.Length > 0
            ? _conn.ExecuteScalar<long?>("SELECT id FROM origem_import WHERE tipo=@TipoOrigem AND arquivo_hash=@hash ORDER BY id DESC LIMIT 1", new { TipoOrigem, hash })
            : null;
        var negocios = nota.Negocios;
        var custos = RateioCustos.Ratear(Math.Max(0m, nota.Custos), negocios.Select(n => n.Valor).ToList());
        // O IRRF da nota é das vendas: rateado só por elas.
        var irrfVendas = RateioCustos.Ratear(nota.Irrf, negocios.Where(n => !n.EhCompra).Select(n => n.Valor).ToList());
        var porQueNaoFecha = nota.Fecha ? null : PorQueNaoFecha(nota);
        var jaTomadas = new HashSet<long>();
        var itens = new List<ItemNota>();
        for (int i = 0, v = 0; i < negocios.Count; i++)
        {
            var n = negocios[i];
            var irrf = n.EhCompra ? 0m : irrfVendas[v++];
            StatusNegocio status; string motivo; bool incluir; long? deFora = null;
            if (porQueNaoFecha is not null) (status, motivo, incluir) = (StatusNegocio.NotaNaoFecha, porQueNaoFecha, false);
            else if (origemAntes is not null) (status, motivo, incluir) = (StatusNegocio.Duplicata, "esta nota já foi importada", false);
            else if ((deFora = JaGravada(n, nota.DataPregaoIso, jaTomadas)) is not null)
                (status, motivo, incluir) = (StatusNegocio.Duplicata, "o BRABELIX já tem esta operação (mesmo ativo, dia, quantidade e preço), vinda de outra importação", false);
            else if (!n.EhOpcao && new AtivoRepository(_conn).PorTicker(TickerDaCarteira(n)) is null && ClasseARever(_conn, TickerDaCarteira(n)))
                (status, motivo, incluir) = (StatusNegocio.Importavel,
                    $"o BRABELIX não tem a classe de {TickerDaCarteira(n)}, e ela muda o imposto (ação, FII, ETF e BDR têm regras diferentes): crie o ativo em Investimentos › Ativos, com a classe, e leia a nota de novo", false);
            else (status, motivo, incluir) = (StatusNegocio.Importavel, "", true);
            itens.Add(new ItemNota { Negocio = n, CustoRateado = custos[i], IrrfRateado = irrf, Status = status, Motivo = motivo, Incluir = incluir, OperacaoDeFora = deFora });
        }
        var (mudaram, porQueNao) = origemAntes is { } o && nota.Fecha ? CustosQueMudaram(o, itens) : ([], null);
        return new NotaPrevia
        {
            ArquivoNome = arquivoNome, Nota = nota, DedupeHash = hash, NotaJaImportada = origemAntes is not null,
            Itens = itens, CustosQueMudaram = mudaram, PorQueNaoRefaz = porQueNao,
        };
    }

    /// <summary>A mesma nota lida de outro PDF (ou do mesmo de novo): corretora, número e pregão.</summary>
    private static string DedupeHash(NotaCorretagem n)
        => "nota:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{n.Corretora}|{n.NrNota}|{n.DataPregaoIso}")), 0, 8).ToLowerInvariant();

    private static string PorQueNaoFecha(NotaCorretagem n)
    {
        var porque = n.Erros.Count > 0 ? string.Join("; ", n.Erros)
            : n.ResiduoTotal < 0 || n.Custos < 0 ? "os negócios somam mais do que o líquido da nota"
            : n.Custos > n.TetoCustos ? $"os custos lidos ({n.Custos.ToString("N2", Br)}) passam do teto prudente da nota ({n.TetoCustos.ToString("N2", Br)})"
            : "os negócios e o líquido não batem";
        return "a nota não fecha: " + porque + "; confira o PDF";
    }

    /// <summary>O ticker que a operação leva na carteira: o do à vista, ou o objeto do exercício.</summary>
    private static string TickerDaCarteira(NegocioNota n)
        => n.EhExercicio && CodigoDeOpcao.Ler(n.Ticker) is { } lido ? CodigoDeOpcao.Objeto(lido.Raiz, n.Especie ?? "") : Ativo.TickerDoLotePadrao(n.Ticker).ToUpperInvariant();

    /// <summary>
    /// A operação que o BRABELIX já tem para este negócio (a da B3 vem na liquidação, até cinco
    /// dias depois do pregão), ainda não tomada por outro negócio da nota.
    /// </summary>
    private long? JaGravada(NegocioNota n, string pregao, HashSet<long> jaTomadas)
    {
        var ids = n.EhOpcao
            ? _conn.Query<long>(
                "SELECT o.id FROM opcao_operacao o JOIN opcao_serie s ON s.id = o.serie_id WHERE s.codigo=@Ticker AND o.tipo=@Tipo AND o.data=@pregao "
                + "AND ABS(CAST(o.quantidade AS REAL) - @q) < 0.0001 AND ABS(CAST(o.premio AS REAL) - @p) < 0.005 ORDER BY o.id",
                new { n.Ticker, n.Tipo, pregao, q = (double)n.Quantidade, p = (double)n.Preco })
            : _conn.Query<long>(
                "SELECT o.id FROM operacao o JOIN ativo a ON a.id = o.ativo_id LEFT JOIN origem_import oi ON oi.id = o.origem_id "
                + "WHERE a.ticker=@ticker AND o.tipo=@Tipo AND ABS(CAST(o.quantidade AS REAL) - @q) < 0.0001 AND ABS(CAST(o.preco_unitario AS REAL) - @p) < 0.005 "
                + "AND (o.data=@pregao OR (COALESCE(oi.tipo, '') = 'b3' AND o.data > @pregao AND o.data <= date(@pregao, '+5 days'))) ORDER BY o.id",
                new { ticker = TickerDaCarteira(n), n.Tipo, pregao, q = (double)n.Quantidade, p = (double)n.Preco });
        foreach (var id in ids)
            if (jaTomadas.Add(id)) return id;
        return null;
    }

    /// <summary>
    /// Os custos gravados da nota já importada contra os lidos agora, operação a operação (ativo,
    /// tipo, quantidade e preço). Se as operações gravadas não são as que a nota traz, refazer só
    /// os custos não basta: o motivo vai junto.
    /// </summary>
    private (IReadOnlyList<CustoQueMudou>, string?) CustosQueMudaram(long origemId, IReadOnlyList<ItemNota> itens)
    {
        var gravadas = _conn.Query<(long Id, long AtivoId, string Ticker, string Tipo, decimal Quantidade, decimal Preco, decimal Custos)>(
            "SELECT o.id, o.ativo_id, a.ticker, o.tipo, o.quantidade, o.preco_unitario, o.custos FROM operacao o JOIN ativo a ON a.id = o.ativo_id "
            + "WHERE o.origem_id=@origemId ORDER BY o.id", new { origemId }).ToList();
        var mudaram = new List<CustoQueMudou>();
        var sobra = gravadas.ToList();
        var semPar = 0;
        foreach (var i in itens.Where(i => !i.Negocio.EhOpcao))
        {
            var n = i.Negocio;
            var par = sobra.FindIndex(g => g.Ticker == TickerDaCarteira(n) && g.Tipo == n.Tipo
                                           && Math.Abs(g.Quantidade - n.Quantidade) < 0.0001m && Math.Abs(g.Preco - n.Preco) < 0.005m);
            if (par < 0) { semPar++; continue; }
            var g = sobra[par];
            sobra.RemoveAt(par);
            if (Math.Abs(g.Custos - i.CustoRateado) >= 0.01m)
                mudaram.Add(new CustoQueMudou(g.Id, g.AtivoId, g.Ticker, g.Tipo, g.Quantidade, g.Preco, g.Custos, i.CustoRateado));
        }
        var porQue = mudaram.Count > 0 && (semPar > 0 || sobra.Count > 0)
            ? $"as operações gravadas desta nota não são as que ela traz agora ({Plural(semPar, "negócio lido sem operação gravada", "negócios lidos sem operação gravada")}, "
              + $"{Plural(sobra.Count, "operação gravada sem negócio lido", "operações gravadas sem negócio lido")}): refazer só os custos não acerta isso; confira a nota em Investimentos › Operações"
            : null;
        return (mudaram, porQue);
    }

    private static string Plural(int n, string um, string varios) => n + " " + (n == 1 ? um : varios);

    /// <summary>
    /// Grava os negócios marcados das notas que fecham na conta da corretora: cada nota numa
    /// origem, o à vista e o exercício como operações da carteira, a opção na série dela, e o
    /// líquido da nota como a perna do dinheiro. A nota que não fecha não entra.
    /// </summary>
    public ConfirmacaoEmLote Confirmar(IReadOnlyList<NotaPrevia> previas, long contaId)
    {
        int gravados = 0, pulados = 0, notas = 0, naoFecham = 0, exercicios = 0;
        Atomico.Executar(_conn, "importar_notas", () =>
        {
            var operacoes = new OperacaoRepository(_conn);
            var opcoes = new OpcaoRepository(_conn);
            var perna = new PernaDoDinheiroService(_conn);
            foreach (var p in previas)
            {
                if (!p.Fecha) { naoFecham++; continue; }
                var aGravar = p.Itens.Where(i => i.Incluir && i.Status == StatusNegocio.Importavel).ToList();
                pulados += p.Itens.Count - aGravar.Count;
                if (aGravar.Count == 0) continue;
                var nota = p.Nota;
                var origem = new OrigemImportRepository(_conn).Inserir(OrigemImport.Nova(TipoOrigem, p.ArquivoNome, p.DedupeHash, $"{nota.Corretora} · nota {nota.NrNota}"));
                foreach (var i in aGravar)
                {
                    var n = i.Negocio;
                    if (n.EhOpcao)
                    {
                        var serie = Serie(opcoes, n, nota.DataPregaoIso);
                        opcoes.Inserir(OpcaoOperacao.Nova(serie.Id, n.Tipo, nota.DataPregaoIso, n.Quantidade, n.Preco, i.CustoRateado, contaId, origem.Id, i.IrrfRateado));
                    }
                    else
                    {
                        var (ativo, _) = AtivoDoArquivo.Garantir(_conn, TickerDaCarteira(n));
                        var op = operacoes.Inserir(Operacao.Nova(ativo.Id, n.Tipo, nota.DataPregaoIso, n.Quantidade, n.Preco, i.CustoRateado, contaId, origem.Id, i.IrrfRateado));
                        // O exercício fica na série da opção, ligado à operação da ação.
                        if (n.EhExercicio && CodigoDeOpcao.EhOpcao(n.Ticker))
                        {
                            opcoes.Inserir(OpcaoOperacao.Nova(Serie(opcoes, n, nota.DataPregaoIso).Id, OpcaoOperacao.Exercicio, nota.DataPregaoIso,
                                n.Quantidade, 0m, contaId: contaId, origemId: origem.Id, operacaoAcaoId: op.Id));
                            exercicios++;
                        }
                    }
                    gravados++;
                }
                notas++;
                // A perna do dinheiro: o líquido da nota na liquidação.
                var liquidacao = nota.LiquidacaoIso ?? nota.DataPregaoIso;
                var linha = perna.GarantirDaNota(contaId, liquidacao, nota.DataPregaoIso, nota.LiquidoSigned,
                    $"Nota {nota.NrNota} · {nota.Corretora} · pregão {Dia(nota.DataPregaoIso)}", origem.Id);
                if (linha is not null) perna.AmarrarOperacoesDaOrigem(origem.Id, linha.LancamentoId);
            }
        });
        // O prêmio do exercício volta para o preço da ação.
        if (exercicios > 0) new OpcoesDeAcoesService(_conn).AplicarExercicios();
        return new ConfirmacaoEmLote(gravados, pulados, notas, naoFecham);
    }

    private static string Dia(string iso) => Vocabulario.DataDoDominio.ParaTela(iso) ?? iso;

    /// <summary>A série da opção: o objeto pela raiz e espécie, o vencimento sugerido pelo código e prazo.</summary>
    private static OpcaoSerie Serie(OpcaoRepository opcoes, NegocioNota n, string pregao)
    {
        var lido = CodigoDeOpcao.Ler(n.Ticker);
        var objeto = lido is null ? n.Ticker : CodigoDeOpcao.Objeto(lido.Raiz, n.Especie ?? "");
        return opcoes.GarantirSerie(OpcaoSerie.Nova(n.Ticker, objeto, n.TipoOpcao ?? lido?.Tipo ?? OpcaoSerie.Call, n.Strike,
            null!, CodigoDeOpcao.VencimentoIso(n.Ticker, n.Prazo, pregao)));
    }

    /// <summary>
    /// Regrava os custos da nota já importada que agora leem diferente (preço e quantidade ficam).
    /// Devolve quantas operações mudaram.
    /// </summary>
    public int RefazerCustos(NotaPrevia previa)
    {
        if (!previa.PodeRefazerCustos) return 0;
        return Atomico.Executar(_conn, "refazer_custos_da_nota", () =>
            previa.CustosQueMudaram.Sum(c => _conn.Execute("UPDATE operacao SET custos=@custo WHERE id=@OperacaoId",
                new { custo = c.CustoLido, c.OperacaoId })));
    }
}
