using System.Globalization;
using System.Security.Cryptography;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Import.Btg;
using BRABELIX.Import.Ofx;
using BRABELIX.Import.Pdf;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Import.Avenue;

/// <summary>
/// Importa a conta em dólar da Avenue (e do BTG nos EUA): os extratos em CSV ou PDF, as notas de
/// confirmação, os recibos de câmbio e o relatório anual. A prévia junta tudo numa lista só, uma
/// linha por lançamento (a mesma linha vinda no PDF e no CSV, ou na nota e no extrato, fica uma);
/// a gravação lança cada linha na conta, numa origem só, e leva ao exterior o que é do imposto:
/// a compra (aporte), a venda (alienação), o dividendo (rendimento) e o imposto retido lá fora.
/// </summary>
public sealed class AvenueImportService
{
    public const string TipoOrigem = "avenue";

    /// <summary>As categorias das linhas que a gravação classifica.</summary>
    private const string CodigoCorretagem = "V2-11-01-01";
    private const string CodigoSaldoInicial = "V2-11-05-02";
    private const string DescricaoSaldoInicial = "Saldo inicial informado pela instituição";

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private readonly SqliteConnection _conn;

    public AvenueImportService(SqliteConnection conn) => _conn = conn;

    private enum Fonte { Pdf, Btg, Csv, Nota }

    /// <summary>Lê os arquivos e monta a prévia. Um arquivo que não é da Avenue vira erro na própria prévia.</summary>
    public AvenuePrevia Analisar(IReadOnlyList<(string Nome, byte[] Conteudo)> arquivos)
    {
        var erros = new List<string>();
        var cambios = new List<CambioAvenue>();
        var posicoes = new List<PosicaoAnualAvenue>();
        var notasAvenue = new List<NotaAvenue>();
        var notasBtg = new List<NotaAvenue>();
        var lidas = new List<(LinhaAvenue Linha, Fonte Fonte)>();
        // O saldo antes da primeira linha de cada extrato, para o saldo de abertura da conta.
        var aberturas = new List<(string De, decimal Saldo)>();
        foreach (var (nome, conteudo) in arquivos)
        {
            if (ExtratoDeArquivo.EhPdf(conteudo))
            {
                var texto = PdfTextoExtractor.Linhas(conteudo);
                if (AvenueNotaPdf.EhNota(texto)) notasAvenue.Add(AvenueNotaPdf.Ler(nome, texto, erros));
                else if (BtgEuaPdf.EhNota(texto)) notasBtg.Add(AvenueNotaPdf.Ler(nome, texto, erros));
                else if (BtgEuaPdf.EhExtrato(texto))
                {
                    var (linhas, saldo) = BtgEuaPdf.Ler(nome, texto, erros);
                    lidas.AddRange(linhas.Select(l => (l, Fonte.Btg)));
                    if (linhas.Count > 0 && saldo is { } s) aberturas.Add((linhas.Min(l => l.DataIso)!, s));
                }
                else if (AvenueCambioPdf.EhRecibo(texto))
                {
                    if (AvenueCambioPdf.Ler(nome, texto, erros) is { } recibo) cambios.Add(recibo.ParaCambio());
                }
                else if (AvenuePdf.EhRelatorioAnual(texto)) posicoes.Add(AvenuePdf.LerRelatorioAnual(nome, texto, erros));
                else if (AvenuePdf.EhExtratoMensal(texto))
                {
                    var (linhas, saldo) = AvenuePdf.LerExtratoMensal(nome, texto, erros);
                    lidas.AddRange(linhas.Select(l => (l, Fonte.Pdf)));
                    if (linhas.Count > 0) aberturas.Add((linhas.Min(l => l.DataIso)!, saldo ?? 0m));
                }
                else if (AvenueBankingPdf.EhExtrato(texto))
                    erros.Add($"«{nome}»: é o extrato do Avenue Banking, a conta corrente: importe-o em Importar extrato");
                else erros.Add($"«{nome}»: o PDF não é extrato, nota, recibo de câmbio nem relatório anual da Avenue ou do BTG nos EUA");
                continue;
            }
            var csv = EncodingDetector.DecodificarReal(conteudo);
            var cabecalho = csv.Split('\n')[0];
            if (AvenueCsv.EhExtrato(cabecalho))
            {
                var linhas = AvenueCsv.LerExtrato(nome, csv, erros);
                lidas.AddRange(linhas.Select(l => (l, Fonte.Csv)));
                if (SaldoAntesDoCsv(linhas) is { } abertura) aberturas.Add(abertura);
            }
            else if (AvenueCsv.EhCambio(cabecalho)) cambios.AddRange(AvenueCsv.LerCambios(nome, csv, erros));
            else erros.Add($"«{nome}»: não é o extrato da Avenue (avenue-report-statement.csv) nem o cambio.csv");
        }
        var dasNotas = AvenueNotaPdf.ParaLinhas(notasAvenue, erros).Select(l => (l, Fonte.Nota))
            .Concat(BtgEuaPdf.LinhasDaNota(notasBtg).Select(l => (l, Fonte.Nota))).ToList();

        // Uma linha por id: o PDF do extrato antes do CSV (a quantidade dele é a exata), e a nota
        // junta-se à linha do extrato, que fica com a quantidade dela.
        var unicas = new List<(LinhaAvenue Linha, Fonte Fonte)>();
        var porId = new Dictionary<string, int>(StringComparer.Ordinal);
        int unidasPdfECsv = 0, unidasNotaEExtrato = 0;
        foreach (var (l, f) in lidas.OrderBy(x => x.Fonte).Concat(dasNotas))
        {
            if (!porId.TryGetValue(l.IdExterno, out var k)) { porId[l.IdExterno] = unicas.Count; unicas.Add((l, f)); continue; }
            var (antes, fonteAntes) = unicas[k];
            if (f == Fonte.Nota && fonteAntes != Fonte.Nota)
            {
                unidasNotaEExtrato++;
                if (l.Quantidade is { } q) unicas[k] = (antes with { Quantidade = q }, fonteAntes);
            }
            else if (f == Fonte.Csv && fonteAntes == Fonte.Pdf) unidasPdfECsv++;
        }

        var jaNaBase = _conn.Query<string>(
            "SELECT id_externo FROM lancamento WHERE id_externo IS NOT NULL UNION SELECT id_externo FROM lancamento_id_externo_apelido")
            .ToHashSet(StringComparer.Ordinal);
        var itens = unicas.OrderBy(x => x.Linha.DataIso, StringComparer.Ordinal).ThenBy(x => x.Linha.Ordem)
            .Select(x => jaNaBase.Contains(x.Linha.IdExterno)
                ? new ItemAvenue { Linha = x.Linha, Status = StatusAvenue.Duplicata, Motivo = "já está no arquivo (mesmo lançamento importado antes)" }
                : new ItemAvenue { Linha = x.Linha, Status = StatusAvenue.Importavel, Incluir = true })
            .ToList();
        // O recibo do dia acompanha a linha do câmbio, para a tela.
        foreach (var i in itens.Where(i => i.Linha.Tipo is TipoAvenue.CambioEntrada or TipoAvenue.CambioSaida))
            i.Cambio = cambios.FirstOrDefault(c => c.DataIso == i.Linha.DataIso && c.CompraDeDolar == (i.Linha.Tipo == TipoAvenue.CambioEntrada));

        var daLista = unicas.Select(x => x.Fonte).ToList();
        var primeira = aberturas.OrderBy(a => a.De, StringComparer.Ordinal).FirstOrDefault();
        return new AvenuePrevia
        {
            Arquivos = arquivos.Select(a => a.Nome).ToList(),
            Hash = Convert.ToHexString(SHA256.HashData(arquivos.SelectMany(a => a.Conteudo).ToArray()), 0, 8).ToLowerInvariant(),
            Itens = itens,
            Cambios = cambios,
            Erros = erros,
            De = itens.Count == 0 ? null : itens[0].Linha.DataIso,
            Ate = itens.Count == 0 ? null : itens[^1].Linha.DataIso,
            SaldoAbertura = primeira.De is null ? 0m : primeira.Saldo,
            LinhasDePdf = daLista.Count(f => f is Fonte.Pdf or Fonte.Btg),
            SoDoBtgEua = (lidas.Count > 0 || notasBtg.Count > 0) && lidas.All(x => x.Fonte == Fonte.Btg) && notasAvenue.Count == 0,
            Notas = notasAvenue.Count + notasBtg.Count,
            LinhasDeNota = daLista.Count(f => f == Fonte.Nota),
            UnidasNotaEExtrato = unidasNotaEExtrato,
            RecibosDeCambio = cambios.Count,
            UnidasPdfECsv = unidasPdfECsv,
            Tickers = itens.Where(i => i.Incluir && i.Linha.Ticker is not null).Select(i => i.Linha.Ticker!).Distinct().OrderBy(t => t, StringComparer.Ordinal).ToList(),
            Posicoes = posicoes,
        };
    }

    /// <summary>O saldo antes da primeira linha do CSV: a linha do primeiro dia cujo saldo antes
    /// dela não é o saldo depois de outra linha do mesmo dia.</summary>
    private static (string De, decimal Saldo)? SaldoAntesDoCsv(IReadOnlyList<LinhaAvenue> linhas)
    {
        if (linhas.Count == 0) return null;
        var dia = linhas.Min(l => l.DataIso)!;
        var doDia = linhas.Where(l => l.DataIso == dia).ToList();
        var primeira = doDia.FirstOrDefault(l => !doDia.Any(o => !ReferenceEquals(o, l) && o.SaldoUsd == l.SaldoUsd - l.ValorUsd)) ?? doDia[0];
        return (dia, primeira.SaldoUsd - primeira.ValorUsd);
    }

    /// <summary>
    /// Grava a prévia na conta em dólar: o saldo de abertura (conta sem lançamento antes), cada
    /// linha marcada como lançamento (a compra, a venda e a corretagem já classificadas) e, no
    /// exterior, o evento de cada compra, venda, dividendo e imposto retido, convertido pela PTAX
    /// do dia (o imposto pela de compra). A linha já importada ganha a classificação e o evento
    /// que ainda não tinha. A compra de antes da declaração não vira evento: fica guardada para a
    /// conferência do custo. A posição de 31/12 do relatório anual abre o ativo que ainda não tem
    /// movimento até lá.
    /// </summary>
    public ResultadoAvenue Confirmar(AvenuePrevia previa, long contaId, long? selecaoId,
        Func<string, decimal?> ptaxVenda, Func<string, decimal?> ptaxCompra)
    {
        var r = new ResultadoAvenue();
        Atomico.Executar(_conn, "importar_avenue", () =>
        {
            var origem = new OrigemImportRepository(_conn).Inserir(OrigemImport.Nova(TipoOrigem,
                string.Join(", ", previa.Arquivos), previa.Hash));
            r.OrigemId = origem.Id;
            var (contaNome, donoDaConta) = _conn.QuerySingle<(string, long?)>("SELECT nome, pessoa_id FROM conta WHERE id=@contaId", new { contaId });
            var ctx = new Gravacao(_conn, origem.Id, contaNome, selecaoId ?? donoDaConta, r);
            var lancamentos = new LancamentoRepository(_conn);

            // O saldo de abertura, só na conta que começa com estes arquivos.
            if (previa.SaldoAbertura != 0 && previa.De is { } de
                && _conn.ExecuteScalar<long>("SELECT COUNT(*) FROM lancamento WHERE conta_id=@contaId AND data < @de", new { contaId, de }) == 0)
            {
                var dia = DateOnly.ParseExact(de, "yyyy-MM-dd", Inv).AddDays(-1).ToString("yyyy-MM-dd", Inv);
                lancamentos.Inserir(Lancamento.Novo(contaId, dia, previa.SaldoAbertura, Categoria(CodigoSaldoInicial), DescricaoSaldoInicial, origem.Id));
                r.SaldoAberturaGravado = previa.SaldoAbertura;
            }

            // As linhas: as novas entram; as já importadas nesta conta ganham a classificação.
            var aProcessar = new List<(LinhaAvenue Linha, long LancamentoId, bool Nova)>();
            foreach (var i in previa.Itens)
            {
                var l = i.Linha;
                if (i.Status == StatusAvenue.Importavel && i.Incluir)
                {
                    var novo = lancamentos.Inserir(Lancamento.Novo(contaId, l.DataIso, l.ValorUsd, Categoria(CodigoDe(l.Tipo)), l.Descricao, origem.Id, l.IdExterno));
                    r.Lancamentos++;
                    aProcessar.Add((l, novo.Id, true));
                }
                else if (i.Status == StatusAvenue.Duplicata
                         && _conn.QueryFirstOrDefault<(long Id, long? CategoriaId)?>(
                             "SELECT id, categoria_id FROM lancamento WHERE conta_id=@contaId AND id_externo=@IdExterno", new { contaId, l.IdExterno }) is { } ja)
                {
                    if (ja.CategoriaId is null && Categoria(CodigoDe(l.Tipo)) is { } categoria)
                    {
                        _conn.Execute("UPDATE lancamento SET categoria_id=@categoria WHERE id=@Id", new { categoria, ja.Id });
                        r.Classificadas++;
                    }
                    // Só a linha que ainda não tem o seu evento volta a ser vista.
                    if (_conn.ExecuteScalar<long>("SELECT COUNT(*) FROM evento_exterior WHERE lancamento_id=@Id", new { ja.Id }) == 0)
                        aProcessar.Add((l, ja.Id, false));
                }
            }
            ctx.Eventos(aProcessar, previa.Cambios, ptaxVenda, ptaxCompra);
            ctx.Aberturas(previa.Posicoes, aProcessar.Select(p => p.Linha).ToList());
        });
        return r;
    }

    private static string? CodigoDe(TipoAvenue tipo) => tipo switch
    {
        TipoAvenue.Compra => PernaDoDinheiroService.CodigoCompra,
        TipoAvenue.Venda => PernaDoDinheiroService.CodigoVenda,
        TipoAvenue.Corretagem => CodigoCorretagem,
        _ => null,
    };

    private long? Categoria(string? codigo) => codigo is null ? null
        : _conn.ExecuteScalar<long?>("SELECT id FROM categoria WHERE codigo=@codigo", new { codigo });

    /// <summary>A gravação dos eventos no exterior de uma confirmação.</summary>
    private sealed class Gravacao(SqliteConnection conn, long origemId, string contaNome, long? pessoaId, ResultadoAvenue r)
    {
        private readonly AplicacaoExteriorRepository _aplicacoes = new(conn);
        private readonly EventoExteriorRepository _eventos = new(conn);
        private readonly PernaDoDinheiroService _perna = new(conn);
        private readonly Dictionary<string, long> _porTicker = new(StringComparer.Ordinal);

        /// <summary>A ordem do dia: compra, dividendo, imposto, estorno e, por último, a venda.</summary>
        private static int OrdemNoDia(TipoAvenue t) => t switch
        {
            TipoAvenue.Compra => 0, TipoAvenue.Dividendo => 1, TipoAvenue.Imposto => 2, TipoAvenue.EstornoImposto => 3, _ => 4,
        };

        public void Eventos(IReadOnlyList<(LinhaAvenue Linha, long LancamentoId, bool Nova)> linhas, IReadOnlyList<CambioAvenue> cambios,
            Func<string, decimal?> ptaxVenda, Func<string, decimal?> ptaxCompra)
        {
            var comEvento = linhas.Where(x => x.Linha.Ticker is not null
                    && x.Linha.Tipo is TipoAvenue.Compra or TipoAvenue.Venda or TipoAvenue.Dividendo or TipoAvenue.Imposto
                    || x.Linha.Tipo == TipoAvenue.EstornoImposto && x.Nova && x.Linha.Ticker is not null)
                .OrderBy(x => x.Linha.DataIso, StringComparer.Ordinal).ThenBy(x => OrdemNoDia(x.Linha.Tipo)).ThenBy(x => x.Linha.Ordem).ToList();
            // A corretagem do dia entra no custo da primeira compra (ou sai da primeira venda) do
            // ativo, uma vez só.
            var corretagens = linhas.Where(x => x.Linha.Tipo == TipoAvenue.Corretagem && x.Linha.Ticker is not null)
                .GroupBy(x => (x.Linha.DataIso, x.Linha.Ticker!)).ToDictionary(g => g.Key, g => g.Sum(x => Math.Abs(x.Linha.ValorUsd)));
            var corretagemDe = new Dictionary<long, decimal>();
            foreach (var x in comEvento.Where(x => x.Linha.Tipo is TipoAvenue.Compra or TipoAvenue.Venda))
                if (corretagens.Remove((x.Linha.DataIso, x.Linha.Ticker!), out var doDia)) corretagemDe[x.LancamentoId] = doDia;
            decimal Corretagem(long lancamentoId) => corretagemDe.GetValueOrDefault(lancamentoId);
            // O custo em reais das compras: o câmbio dos recibos de antes, e o que faltar pela PTAX.
            var compras = comEvento.Where(x => x.Linha.Tipo == TipoAvenue.Compra).ToList();
            var dolarDeCompra = compras.Select(x => (x.Linha.DataIso, Usd: Math.Abs(x.Linha.ValorUsd) + Corretagem(x.LancamentoId))).ToList();
            var custos = CustoRefeitoDoExterior.PeloCambio(
                dolarDeCompra.Select(c => (c.DataIso, c.Usd, ptaxVenda(c.DataIso) ?? 0m)).ToList(),
                cambios.Where(c => c.CompraDeDolar).Select(c => (c.DataIso, c.ValorUsd, c.ValorBrl)));
            var rendimentos = new Dictionary<(long, string), long>();
            var cobertas = new Dictionary<long, List<CompraCoberta>>();

            foreach (var (l, lancamentoId, nova) in comEvento)
            {
                var aplicacaoId = Aplicacao(l.Ticker!, l.Ucits);
                var data = l.DataIso;
                var abertura = conn.ExecuteScalar<string?>(
                    "SELECT MAX(e.data) FROM evento_exterior e JOIN origem_import o ON o.id = e.origem_id WHERE e.aplicacao_exterior_id=@aplicacaoId AND e.tipo='aporte' AND o.tipo='dirpf'",
                    new { aplicacaoId });
                EventoExterior? evento = null;
                switch (l.Tipo)
                {
                    case TipoAvenue.Compra or TipoAvenue.Venda:
                    {
                        var compra = l.Tipo == TipoAvenue.Compra;
                        var quantidade = l.Quantidade ?? 0m;
                        var usd = compra ? Math.Abs(l.ValorUsd) + Corretagem(lancamentoId) : Math.Abs(l.ValorUsd) - Corretagem(lancamentoId);
                        decimal? brl; string fonte;
                        if (compra)
                        {
                            (var custo, fonte) = custos[compras.FindIndex(c => c.LancamentoId == lancamentoId)];
                            brl = fonte != "recibo" && ptaxVenda(data) is null ? null : custo;
                        }
                        else { brl = ptaxVenda(data) is { } p ? Math.Round(usd * p, 2, MidpointRounding.AwayFromZero) : null; fonte = "ptax"; }
                        if (brl is null) { SemPtax(l, r.SemPtax); break; }
                        if (compra && fonte == "recibo") r.ComprasPeloRecibo++;
                        else if (compra && fonte == "misto") r.ComprasMistas++;
                        else if (compra) r.ComprasPelaPtax++;
                        // De antes da declaração: a abertura já conta a posição; o movimento fica
                        // guardado para comparar o custo.
                        if (abertura is not null && string.CompareOrdinal(data, abertura) <= 0)
                        {
                            if (!cobertas.TryGetValue(aplicacaoId, out var lista)) cobertas[aplicacaoId] = lista = new();
                            lista.Add(new CompraCoberta(l.IdExterno, data, compra ? "compra" : "venda", quantidade, usd, brl.Value, fonte));
                            break;
                        }
                        evento = _eventos.Inserir(EventoExterior.Novo(aplicacaoId, compra ? "aporte" : "alienacao", data, usd,
                            usd == 0 ? 0m : Math.Round(brl.Value / usd, 8), brl.Value, null, origemId, quantidade));
                        break;
                    }
                    case TipoAvenue.Dividendo:
                    {
                        if (ptaxVenda(data) is not { } p) { SemPtax(l, r.SemPtax); break; }
                        var valor = Math.Abs(l.ValorUsd);
                        evento = _eventos.Inserir(EventoExterior.Novo(aplicacaoId, "rendimento", data, valor, p,
                            Math.Round(valor * p, 2, MidpointRounding.AwayFromZero), null, origemId));
                        rendimentos[(aplicacaoId, data)] = evento.Id;
                        break;
                    }
                    case TipoAvenue.Imposto:
                    {
                        if (ptaxCompra(data) is not { } p) { SemPtax(l, r.SemPtaxDeCompra); break; }
                        var valor = Math.Abs(l.ValorUsd);
                        evento = _eventos.Inserir(EventoExterior.Novo(aplicacaoId, "imposto_pago", data, valor, p,
                            Math.Round(valor * p, 2, MidpointRounding.AwayFromZero), false, origemId));
                        var rendimento = rendimentos.TryGetValue((aplicacaoId, data), out var doDia) ? doDia
                            : conn.ExecuteScalar<long?>("SELECT id FROM evento_exterior WHERE aplicacao_exterior_id=@aplicacaoId AND tipo='rendimento' AND data=@data ORDER BY id DESC LIMIT 1",
                                new { aplicacaoId, data });
                        if (rendimento is not null)
                            conn.Execute("UPDATE evento_exterior SET rendimento_id=@rendimento WHERE id=@Id", new { rendimento, evento.Id });
                        break;
                    }
                    case TipoAvenue.EstornoImposto:
                    {
                        // O estorno abate o imposto retido do dividendo original.
                        var valor = Math.Abs(l.ValorUsd);
                        var imposto = conn.QueryFirstOrDefault<(long Id, string Valor, string Cotacao)?>(
                            "SELECT id, valor_moeda, cotacao_informada FROM evento_exterior WHERE aplicacao_exterior_id=@aplicacaoId AND tipo='imposto_pago' "
                            + "AND data <= @data AND CAST(valor_moeda AS REAL) >= @v - 0.005 ORDER BY data DESC, id DESC LIMIT 1",
                            new { aplicacaoId, data, v = (double)valor });
                        if (imposto is not { } i) { r.Pulados.Add($"{DataDoDominio.ParaTela(data)} · {l.Descricao}: o imposto retido que ele estorna não está no BRABELIX"); break; }
                        var resto = decimal.Parse(i.Valor, NumberStyles.Number, Inv) - valor;
                        var cotacao = decimal.Parse(i.Cotacao, NumberStyles.Number, Inv);
                        conn.Execute("UPDATE evento_exterior SET valor_moeda=@resto, valor_brl=@brl WHERE id=@Id",
                            new { resto = resto.ToString(Inv), brl = Math.Round(resto * cotacao, 2, MidpointRounding.AwayFromZero).ToString(Inv), i.Id });
                        r.Estornos++;
                        break;
                    }
                }
                if (evento is null) continue;
                _perna.AmarrarEventoExterior(evento.Id, lancamentoId);
                if (nova) r.Eventos++;
                else r.EventosCompletados++;
            }
            foreach (var (aplicacaoId, lista) in cobertas)
            {
                r.ComprasCobertasGuardadas += CustoRefeitoDoExterior.Guardar(conn, aplicacaoId, lista);
                if (CustoRefeitoDoExterior.CompletarDolarDaAbertura(conn, aplicacaoId)) r.DolarDaAberturaCompletado++;
            }
        }

        /// <summary>A posição de 31/12 do relatório anual abre o ativo que, até aquele dia, não tem
        /// compra nem venda (nem no BRABELIX, nem nestes arquivos).</summary>
        public void Aberturas(IReadOnlyList<PosicaoAnualAvenue> posicoes, IReadOnlyList<LinhaAvenue> linhas)
        {
            foreach (var p in posicoes.Where(p => p.Ano > 0))
                foreach (var a in p.Ativos.Where(a => a.Quantidade > 0))
                {
                    var ticker = a.Ticker.Trim().ToUpperInvariant();
                    if (linhas.Any(l => l.Ticker == ticker && l.Tipo is TipoAvenue.Compra or TipoAvenue.Venda
                                        && string.CompareOrdinal(l.DataIso, p.DataIso) <= 0))
                        continue;
                    var aplicacaoId = Aplicacao(ticker, a.EhFundo);
                    if (conn.ExecuteScalar<long>(
                            "SELECT COUNT(*) FROM evento_exterior WHERE aplicacao_exterior_id=@aplicacaoId AND tipo IN ('aporte','alienacao') AND data <= @DataIso",
                            new { aplicacaoId, p.DataIso }) > 0)
                        continue;
                    _eventos.Inserir(EventoExterior.Novo(aplicacaoId, "aporte", p.DataIso, a.CustoUsd, a.Ptax, a.CustoBrl, null, origemId, a.Quantidade));
                    r.Aberturas++;
                }
        }

        private void SemPtax(LinhaAvenue l, List<string> datas)
        {
            datas.Add(l.DataIso);
            r.Pulados.Add($"{DataDoDominio.ParaTela(l.DataIso)} · {l.Descricao}: sem a PTAX do dia");
        }

        /// <summary>A aplicação no exterior do ativo, em dólar; sem ela, uma nova, da pessoa.</summary>
        private long Aplicacao(string ticker, bool fundo)
        {
            if (_porTicker.TryGetValue(ticker, out var id)) return id;
            id = conn.ExecuteScalar<long?>(
                     "SELECT id FROM aplicacao_exterior WHERE upper(ticker)=@ticker AND moeda='USD' ORDER BY ativa DESC, id LIMIT 1", new { ticker })
                 ?? NovaAplicacao(ticker, fundo);
            return _porTicker[ticker] = id;
        }

        private long NovaAplicacao(string ticker, bool fundo)
        {
            r.AplicacoesCriadas++;
            return _aplicacoes.Inserir(AplicacaoExterior.Nova($"{ticker} ({contaNome})", "USD", fundo ? "fundo" : "acao",
                fundo ? "Irlanda" : "Estados Unidos", pessoaId) with { Ticker = ticker }).Id;
        }
    }
}
