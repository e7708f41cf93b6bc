using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Import.B3;

/// Importa o que a B3 e as instituições entregam ao investidor: a planilha «Movimentação» da B3,
/// as planilhas do extrato do BTG e os PDFs de posição, de investimento e de nota de criptoativos.
/// A prévia marca o que o BRABELIX já tem, o que depende da classe do ativo e as vendas sem compra
/// que as sustente.
public sealed class B3ImportService
{
    private readonly SqliteConnection _conn;
    private readonly OrigemImportRepository _origens;
    private readonly AtivoRepository _ativos;
    private readonly OperacaoRepository _operacoes;
    private readonly ProventoRepository _proventos;

    public const string TipoOrigem = "b3";

    public const string CodigoDaCorretagem = "V2-11-01-01";

    private readonly PernaDoDinheiroService _perna;
    public B3ImportService(SqliteConnection conn)
    {
        _conn = conn;
        _perna = new PernaDoDinheiroService(conn);
        _origens = new OrigemImportRepository(conn);
        _ativos = new AtivoRepository(conn);
        _operacoes = new OperacaoRepository(conn);
        _proventos = new ProventoRepository(conn);
    }

    /// Lê o arquivo (PDF ou planilha .xlsx) e monta a prévia; um arquivo ilegível vira erro na
    /// própria prévia.
    public B3Previa Analisar(string nomeArquivo, byte[] bytes)
    {
        var erros = new List<string>();
        IReadOnlyList<LinhaB3> linhas;
        string hash;
        try
        {
            if (Btg.ExtratoDeArquivo.EhPdf(bytes))
            {
                // Computed here because the PDF branches return early and never reach the hash
                // below the try.
                hash = Convert.ToHexString(SHA256.HashData(bytes), 0, 8).ToLowerInvariant();
                var texto = Pdf.PdfTextoExtractor.Linhas(bytes);
                // Sem texto na primeira leitura, a posição da B3 ainda é procurada numa segunda
                // leitura, mais tolerante.
                var textoDaPosicao = texto.Count > 0 ? texto : Pdf.PdfTextoExtractor.Linhas(bytes, 2.5, true);
                if (B3PosicaoPdf.EhPosicao(textoDaPosicao))
                {
                    var errosDaPosicao = new List<string>();
                    var posicao = B3PosicaoPdf.Ler(textoDaPosicao, errosDaPosicao);
                    var previa = Previa(nomeArquivo, hash, B3PosicaoPdf.LinhasB3(posicao), errosDaPosicao);
                    // O CPF da posição, que o assistente compara com o do participante.
                    previa.CpfDaPosicao = posicao.Cpf;
                    return previa;
                }
                // PDF sem texto é imagem (uma digitalização, uma impressão em imagem): o fluxo
                // só lê texto, então o motivo vira a orientação de baixar o documento de novo.
                bool semTexto = texto.Count == 0;
                if (semTexto)
                {
                    erros.Add("o PDF não tem texto: é uma imagem (uma digitalização ou uma impressão em imagem), e o BRABELIX não lê imagem; baixe o documento em PDF de novo, direto da instituição, e importe esse arquivo. Se for o extrato de uma previdência, digite o saldo em Investimentos › Previdência (PGBL/VGBL), em «Registrar o plano»");
                    return Previa(nomeArquivo, hash, Array.Empty<LinhaB3>(), erros);
                }
                var previaDeInvestimento = AnalisarPdfDeInvestimento(nomeArquivo, texto, hash);
                if (previaDeInvestimento is not null)
                    return previaDeInvestimento;
                return AnalisarNotaCripto(nomeArquivo, texto, hash);
            }

            var abas = XlsxMinimo.LerAbas(bytes);
            var primeira = abas.Values.FirstOrDefault(a => a.Count > 0);
            // Only the first sheet with at least one row is inspected, and only its first row
            // decides whether this is a position spreadsheet; that path produces a message and no
            // lines.
            if (primeira is not null && B3PosicaoPdf.EhPlanilhaDePosicao(primeira[0]))
            {
                erros.Add(B3PosicaoPdf.VozDaPlanilha(B3PosicaoPdf.PlanilhaTemLinhas(abas)));
                linhas = Array.Empty<LinhaB3>();
            }
            else if (Btg.BtgRendaVariavel.EhExtratoDaContaInvestimento(abas))
            {
                linhas = LinhasDoBtg(abas, erros);
            }
            else
            {
                var movimentacao = XlsxMinimo.LerPrimeiraAba(bytes);
                linhas = B3Movimentacao.Ler(movimentacao, erros);
            }
        }
        catch (InvalidOperationException exProtegido) when (exProtegido.Message == "o PDF está protegido por senha ou danificado: abra-o, salve (ou imprima em PDF) sem a senha e importe esse arquivo")
        {
            erros.Add(exProtegido.Message); // o texto já é o aviso inteiro
            linhas = Array.Empty<LinhaB3>();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A zip container that failed to parse is reported as a damaged .xlsx; anything else
            // gets the generic advice about which B3 spreadsheet to download.
            erros.Add(Btg.ExtratoDeArquivo.EhZip(bytes) ? Btg.ExtratoDeArquivo.PlanilhaDanificada(".xlsx") : "o arquivo não é a planilha .xlsx da B3 nem a nota de criptoativos do BTG em PDF: baixe a planilha «Movimentação» ou «Proventos Recebidos» na área do investidor da B3 e importe esse arquivo");
            linhas = Array.Empty<LinhaB3>();
        }
        // Recomputed after the try so a file that failed to parse still gets a hash; it is the
        // first 8 bytes of SHA-256 as 16 lowercase hex digits, the same form the PDF branch
        // computed.
        hash = Convert.ToHexString(SHA256.HashData(bytes), 0, 8).ToLowerInvariant();
        // O hash do arquivo são os primeiros 8 bytes do SHA-256 do conteúdo (16 dígitos, hex minúsculo).
        return Previa(nomeArquivo, hash, linhas, erros);
    }
    /// Planilhas do extrato do BTG (abas da conta investimento): a renda variável e, se houver,
    /// as abas de criptoativos e de renda fixa, todas na mesma prévia.
    private static IReadOnlyList<LinhaB3> LinhasDoBtg(IReadOnlyDictionary<string, IReadOnlyList<string[]>> abas, List<string> erros)
    {
        var linhas = new List<LinhaB3>(Btg.BtgRendaVariavel.Ler(abas, erros));
        if (Btg.BtgCripto.TemAba(abas))
            linhas.AddRange(Btg.BtgCripto.Ler(abas, erros));
        if (Btg.BtgRendaFixa.TemAbas(abas))
            linhas.AddRange(Btg.BtgRendaFixa.Ler(abas, erros));
        return linhas;
    }

    /// Nota de negociação de criptoativos do BTG (PDF); outro PDF vira erro na prévia.
    public B3Previa AnalisarNotaCripto(string nomeArquivo, IReadOnlyList<Pdf.LinhaDeTexto> texto, string hash)
    {
        var erros = new List<string>();
        if (!Btg.BtgNotaCripto.EhNotaDeCripto(texto))
        {
            erros.Add("este PDF não é uma nota de negociação de criptoativos do BTG (a nota de ações e fundos imobiliários entra por Importar nota de corretagem)");
            return Previa(nomeArquivo, hash, Array.Empty<LinhaB3>(), erros);
        }
        return Previa(nomeArquivo, hash, Btg.BtgNotaCripto.Ler(texto, erros), erros);
    }

    /// PDF de investimento: o extrato das caixinhas do Nubank, a previdência do BTG, a posição do
    /// Itaú, a nota de aluguel do BTG ou o extrato do BTG. Nulo quando não é nenhum ⇒ o chamador
    /// segue a leitura de criptoativos.
    public B3Previa? AnalisarPdfDeInvestimento(string nomeArquivo, IReadOnlyList<Pdf.LinhaDeTexto> texto, string hash)
    {
        var erros = new List<string>();
        var linhas = Nubank.NubankCaixinhasPdf.EhExtrato(texto) ? Nubank.NubankCaixinhasPdf.Ler(texto, erros)
            : Btg.BtgPrevidenciaPdf.EhExtrato(texto) ? Btg.BtgPrevidenciaPdf.Ler(texto, erros)
            : Itau.ItauPosicaoPdf.EhPosicao(texto) ? Itau.ItauPosicaoPdf.Ler(texto, erros)
            : Btg.BtgNotaAluguelPdf.EhNota(texto) ? Btg.BtgNotaAluguelPdf.Ler(texto, erros)
            : Btg.BtgExtratoPdf.EhExtrato(texto) ? Btg.BtgExtratoPdf.LerCripto(texto, erros)
            : null;
        return linhas is null ? null : Previa(nomeArquivo, hash, linhas, erros);
    }

    /// Entrada da tela: as abas do extrato do BTG já decodificadas, pelo mesmo caminho da prévia
    /// da planilha dele.
    public B3Previa AnalisarAbas(string nomeArquivo, IReadOnlyDictionary<string, IReadOnlyList<string[]>> abas, string hash)
    {
        var erros = new List<string>();
        return Previa(nomeArquivo, hash, LinhasDoBtg(abas, erros), erros);
    }

    private B3Previa Previa(string nomeArquivo, string hash, IReadOnlyList<LinhaB3> linhas, List<string> erros)
    {
        // Loads every external id imported before, so a line seen in any earlier file is a
        // duplicate regardless of which file it came from.
        var jaLidos = _conn.Query<string>("SELECT id_externo FROM b3_linha_importada").ToHashSet(StringComparer.Ordinal);
        var itens = new List<ItemB3>();
        // Sorting by date (and by descending Ordem within a day) matters: MarcarVendasSemCompra
        // walks the items in this order and needs purchases to come before the sales they cover.
        foreach (var l in linhas.OrderBy(l => l.DataIso).ThenByDescending(l => l.Ordem))
        {
            // Each line gets exactly one status; the checks run from ignored, to same external id,
            // to an equivalent record in the database, to an unknown class, to a deposit already
            // held, and the first match wins.
            if (l.Destino == DestinoB3.Ignorado) { itens.Add(new ItemB3 { Linha = l, Status = StatusB3.Ignorado, Motivo = l.Motivo, Incluir = false }); continue; }
            if (jaLidos.Contains(l.IdExterno))
            { itens.Add(new ItemB3 { Linha = l, Status = StatusB3.Duplicata, Motivo = "já está no arquivo (mesma linha importada antes)", Incluir = false }); continue; }
            var marcar = JaExiste(l);
            if (marcar is not null)
            { itens.Add(new ItemB3 { Linha = l, Status = StatusB3.Duplicata, Motivo = marcar, Incluir = false }); continue; }
            if (l.Destino is DestinoB3.Compra or DestinoB3.Venda or DestinoB3.Jcp or DestinoB3.Dividendo
                || (l.Destino == DestinoB3.Rendimento && !l.Ticker.EndsWith("11", StringComparison.Ordinal)))
            {
                // Held back only when the asset does not exist yet and ClasseARever says its class
                // needs review; the item stays importable but unchecked.
                if (_ativos.PorTicker(l.Ticker) is null && Nota.NotaImportService.ClasseARever(_conn, l.Ticker))
                { itens.Add(new ItemB3 { Linha = l, Status = StatusB3.Importavel, Incluir = false,
                    Motivo = $"o BRABELIX não tem a classe de {l.Ticker}, e ela muda o imposto (ação, FII, ETF e BDR têm regras diferentes): crie o ativo em Investimentos › Ativos, com a classe, e leia o arquivo de novo" }); continue; }
            }
            // Compra sem dinheiro (depósito) de um ativo que o BRABELIX já tem ao menos nessa
            // quantidade: pode ser a posição trazida de outra corretora, e fica desmarcada, com o motivo.
            if (l.SemDinheiro && l.Destino == DestinoB3.Compra && l.Quantidade > 0)
            {
                var atDep = _ativos.PorTicker(l.Ticker);
                if (atDep is not null)
                {
                    decimal q = 0;
                    // Any failure while computing the position is swallowed and counts as zero, so
                    // the deposit stays checked.
                    try { q = new PosicaoService(_conn).Posicao(atDep.Id, l.DataIso).Quantidade; } catch { }
                    // Example: 100 already held and a 100-unit deposit gives 100 >= 100, so it is
                    // unchecked; 50 held and a 100-unit deposit stays checked.
                    if (q >= l.Quantidade)
                    { itens.Add(new ItemB3 { Linha = l, Status = StatusB3.Importavel, Incluir = false,
                        Motivo = $"o BRABELIX já tem {q.ToString("0.####", CultureInfo.GetCultureInfo("pt-BR"))} {l.Ticker} em carteira: se este depósito é a posição que veio de outra corretora, deixe desmarcado — marcar entraria em dobro" }); continue; }
                }
            }
            itens.Add(new ItemB3 { Linha = l, Status = StatusB3.Importavel, Incluir = true, Motivo = l.Motivo });
        }
        // Runs after every item is built because it reads the final Incluir flags and sets a
        // reason only on sales that are still included.
        MarcarVendasSemCompra(itens);
        return new B3Previa
        {
            ArquivoNome = nomeArquivo, ArquivoHash = hash, Itens = itens, Erros = erros,
            De = linhas.Count == 0 ? null : linhas.Min(l => l.DataIso),
            Ate = linhas.Count == 0 ? null : linhas.Max(l => l.DataIso),
        };
    }

    /// Grava o que a prévia marcou para entrar, numa origem só ("b3"): as compras e vendas como
    /// operações (cada instituição na sua conta), os proventos, as operações de cripto (na
    /// custódia escolhida), os movimentos e as posições das aplicações, a custódia da B3 e, por
    /// fim, os contratos de aluguel. Cada linha gravada fica em b3_linha_importada, e a mesma
    /// linha lida de novo vira duplicata.
    public ResultadoB3 Confirmar(B3Previa previa, long? contaId)
    {
        var r = new ResultadoB3();
        var aGravar = previa.Itens.Where(i => i.Incluir && i.Status == StatusB3.Importavel).ToList();
        if (aGravar.Count == 0) return r;
        var inv = CultureInfo.InvariantCulture;
        var gravadas = new List<string>();
        var alugueis = new List<LinhaB3>();
        Atomico.Executar(_conn, "importar_b3", () =>
        {
            var origem = _origens.Inserir(OrigemImport.Nova(TipoOrigem, previa.ArquivoNome, previa.ArquivoHash));
            r.OrigemId = origem.Id;
            var contas = ContasDasInstituicoes(aGravar, contaId, r);
            var pessoa = contaId is { } c0 ? _conn.ExecuteScalar<long?>("SELECT pessoa_id FROM conta WHERE id=@c0", new { c0 }) : null;
            // Os resgates gravados por aplicação, para o rendimento do fechamento no fim.
            var resgatadas = new Dictionary<long, string>();
            var comPosicao = new HashSet<long>();
            foreach (var i in aGravar)
            {
                var l = i.Linha;
                switch (l.Destino)
                {
                    case DestinoB3.Compra or DestinoB3.Venda when l.Quantidade is > 0:
                    {
                        var (ativo, criado) = Pipeline.AtivoDoArquivo.Garantir(_conn, l.Ticker, r.ClassesPresumidas);
                        if (criado) r.AtivosCriados++;
                        var preco = l.PrecoUnitario ?? Math.Round((l.Valor ?? 0) / l.Quantidade.Value, 8);
                        var conta = contas.TryGetValue(ChaveDaInstituicao(l.Instituicao), out var daInstituicao) ? daInstituicao : contaId;
                        _operacoes.Inserir(Operacao.Nova(ativo.Id, l.Destino == DestinoB3.Compra ? "compra" : "venda", l.DataIso,
                            l.Quantidade.Value, preco, l.Custos ?? 0m, conta, origem.Id));
                        r.Operacoes++;
                        if (r.PrimeiraDataRv is null || string.CompareOrdinal(l.DataIso, r.PrimeiraDataRv) < 0) r.PrimeiraDataRv = l.DataIso;
                        break;
                    }
                    case DestinoB3.Dividendo or DestinoB3.Jcp or DestinoB3.Rendimento:
                    {
                        var (ativo, criado) = Pipeline.AtivoDoArquivo.Garantir(_conn, l.Ticker, r.ClassesPresumidas);
                        if (criado) r.AtivosCriados++;
                        var (tipo, bruto, ir) = Provento(l);
                        _proventos.Inserir(BRABELIX.Data.Domain.Provento.Novo(ativo.Id, tipo, l.DataIso, bruto, ir, origem.Id));
                        r.Proventos++;
                        break;
                    }
                    case DestinoB3.CriptoCompra or DestinoB3.CriptoVenda when l.Quantidade is > 0:
                    {
                        // Sem a custódia escolhida a operação não entra: ela decide a apuração.
                        if (!CustodiaCripto.Existe(previa.CustodiaCripto)) { r.CriptoSemCustodia++; continue; }
                        var simbolo = l.Ticker.Trim().ToUpperInvariant();
                        var criptoId = _conn.ExecuteScalar<long?>("SELECT id FROM cripto_ativo WHERE upper(simbolo)=@simbolo", new { simbolo })
                            ?? new CriptoAtivoRepository(_conn).Inserir(CriptoAtivo.Novo(simbolo, l.Produto)).Id;
                        var preco = l.PrecoUnitario ?? Math.Round((l.Valor ?? 0) / l.Quantidade.Value, 8);
                        new CriptoOperacaoRepository(_conn).Inserir(CriptoOperacao.Nova(criptoId,
                            l.Destino == DestinoB3.CriptoCompra ? "compra" : "venda", l.DataIso, l.Quantidade.Value, preco,
                            l.Custos ?? 0m, l.Instituicao, origem.Id, previa.CustodiaCripto) with { PessoaId = pessoa });
                        r.Cripto++;
                        if (r.PrimeiraDataCripto is null || string.CompareOrdinal(l.DataIso, r.PrimeiraDataCripto) < 0) r.PrimeiraDataCripto = l.DataIso;
                        break;
                    }
                    case DestinoB3.AporteAplicacao or DestinoB3.ResgateAplicacao or DestinoB3.IrAplicacao or DestinoB3.PosicaoAplicacao:
                    {
                        var aplicacao = AplicacaoDaLinha(l, contaId, origem.Id, r);
                        if (aplicacao is null) continue;
                        if (l.Destino == DestinoB3.PosicaoAplicacao)
                        {
                            PosicaoInformada.Registrar(_conn, aplicacao.Value, l.Valor ?? 0m, l.DataIso);
                            comPosicao.Add(aplicacao.Value);
                            r.PosicoesInformadas++;
                            break;
                        }
                        new EventoAplicacaoRepository(_conn).Inserir(EventoAplicacao.Novo(aplicacao.Value, TipoDoEvento(l.Destino), l.DataIso, l.Valor ?? 0m, origem.Id));
                        r.EventosDeAplicacao++;
                        if (l.Destino == DestinoB3.ResgateAplicacao && !l.EhPrevidencia
                            && (!resgatadas.TryGetValue(aplicacao.Value, out var ultimo) || string.CompareOrdinal(l.DataIso, ultimo) > 0))
                            resgatadas[aplicacao.Value] = l.DataIso;
                        break;
                    }
                    case DestinoB3.CustodiaB3:
                        _conn.Execute(
                            "INSERT OR IGNORE INTO custodia_b3(data, ticker, instituicao, quantidade, preco, valor, cpf, origem_id, criado_em) "
                            + "VALUES(@DataIso, @ticker, @Instituicao, @q, @p, @v, @cpf, @o, @agora)",
                            new { l.DataIso, ticker = l.Ticker.Trim().ToUpperInvariant(), l.Instituicao, q = (l.Quantidade ?? 0m).ToString(inv),
                                  p = l.PrecoUnitario?.ToString(inv), v = l.Valor?.ToString(inv),
                                  cpf = previa.CpfDaPosicao is { } cpf ? new string(cpf.Where(char.IsAsciiDigit).ToArray()) : null,
                                  o = origem.Id, agora = Agora() });
                        r.CustodiasB3++;
                        break;
                    case DestinoB3.AluguelDoador or DestinoB3.AluguelTomador:
                        // Sem a conta da corretora o contrato não entra; os demais vão depois,
                        // pelo serviço do aluguel, que abre a própria transação.
                        if (contaId is null) r.AlugueisSemConta++;
                        else alugueis.Add(l);
                        continue;
                    default:
                        continue;
                }
                gravadas.Add(l.IdExterno);
            }
            // A aplicação que o arquivo zerou (saiu mais do que entrou, sem posição informada
            // depois): o que sobra do resgate é o rendimento, no dia do último resgate.
            foreach (var (aplicacaoId, dataDoResgate) in resgatadas.Where(x => !comPosicao.Contains(x.Key)))
            {
                var saldo = _conn.ExecuteScalar<double>(
                    "SELECT CAST(a.valor_aplicado AS REAL) + COALESCE((SELECT SUM(CASE e.tipo WHEN 'resgate' THEN -CAST(e.valor AS REAL) "
                    + "WHEN 'aporte' THEN CAST(e.valor AS REAL) WHEN 'rendimento' THEN CAST(e.valor AS REAL) ELSE 0 END) "
                    + "FROM evento_aplicacao e WHERE e.aplicacao_id = a.id), 0) FROM aplicacao_financeira a WHERE a.id=@aplicacaoId",
                    new { aplicacaoId });
                var rendimento = Math.Round(-(decimal)saldo, 2, MidpointRounding.AwayFromZero);
                if (rendimento <= 0) continue;
                new EventoAplicacaoRepository(_conn).Inserir(EventoAplicacao.Novo(aplicacaoId, "rendimento", dataDoResgate, rendimento, origem.Id));
                r.RendimentosNoFechamento++;
            }
            MarcarLidas(gravadas, origem.Id);
        });

        // Os contratos de aluguel: o serviço confere cada um e diz por que recusa.
        var aluguel = new AluguelService(_conn);
        var doAluguel = new List<string>();
        foreach (var l in alugueis)
        {
            var doador = l.Destino == DestinoB3.AluguelDoador;
            var registro = aluguel.RegistrarContrato(new EntradaDeAluguel(l.Ticker, contaId, doador ? AluguelContrato.Doador : AluguelContrato.Tomador,
                l.Quantidade ?? 0m, l.DataIso, string.IsNullOrEmpty(l.FimDoAluguel) ? null : l.FimDoAluguel,
                doador ? 0m : l.Valor ?? 0m, doador ? l.Valor ?? 0m : 0m, doador ? l.IrRetido : 0m, doador ? 0m : l.Custos ?? 0m));
            if (!registro.Gravou || registro.Id is not { } contratoId)
            {
                r.RecusasDoAluguel.Add($"{l.Ticker} ({DataDoDominio.ParaTela(l.DataIso)}): {registro.Frase}");
                continue;
            }
            _conn.Execute("UPDATE aluguel_contrato SET origem_id=@o WHERE id=@contratoId", new { o = r.OrigemId, contratoId });
            r.Alugueis++;
            if (l.Corretagem > 0)
            {
                var data = string.IsNullOrEmpty(l.LiquidacaoDoAluguel) ? l.DataIso : l.LiquidacaoDoAluguel;
                var custo = _perna.GarantirCusto(contaId!.Value, data, -l.Corretagem,
                    $"Corretagem do aluguel de {l.Ticker} · nota {l.NotaDoAluguel}", CodigoDaCorretagem, r.OrigemId);
                if (custo is null) r.CorretagensAguardandoOExtrato++;
                else r.CorretagensDoAluguel++;
            }
            doAluguel.Add(l.IdExterno);
        }
        if (doAluguel.Count > 0) MarcarLidas(doAluguel, r.OrigemId!.Value);
        return r;
    }

    /// As linhas gravadas, pelo id externo, ligadas à origem.
    private void MarcarLidas(IEnumerable<string> ids, long origemId)
    {
        var agora = Agora();
        foreach (var id in ids)
            _conn.Execute("INSERT OR IGNORE INTO b3_linha_importada(id_externo, origem_id, criado_em) VALUES(@id, @origemId, @agora)",
                new { id, origemId, agora });
    }

    private static string Agora() => DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

    /// A aplicação de um movimento ou posição: a do mesmo nome; sem ela, a previdência nasce do
    /// extrato (com o regime que ele diz), a renda fixa nasce com o movimento, e a posição de um
    /// fundo sem cadastro fica de fora. Null = a linha não entra (contada no resultado).
    private long? AplicacaoDaLinha(LinhaB3 l, long? contaId, long origemId, ResultadoB3 r)
    {
        var id = _conn.ExecuteScalar<long?>(
            "SELECT id FROM aplicacao_financeira WHERE nome=@Produto COLLATE NOCASE ORDER BY ativa DESC, id LIMIT 1", new { l.Produto });
        if (id is not null) return id;
        if (l.EhPrevidencia)
        {
            // Sem o regime o plano não pode nascer: o regime decide o imposto do resgate.
            if (string.IsNullOrEmpty(l.RegimeDaPrevidencia) && l.PlanoDaPrevidencia is "pgbl" or "vgbl")
            {
                if (l.Destino == DestinoB3.ResgateAplicacao) r.ResgatesSemRegime++;
                else r.PrevidenciasSemCadastro++;
                return null;
            }
            var plano = PlanoDoExtrato(l, contaId, origemId, r);
            if (plano is null) r.PrevidenciasSemCadastro++;
            return plano?.Id;
        }
        if (l.Destino == DestinoB3.PosicaoAplicacao) { r.PosicoesSemCadastro++; return null; }
        var tipo = l.TipoDaAplicacao is "cdb" or "lci" or "lca" or "tesouro" or "rdb" or "fundo_aberto" ? l.TipoDaAplicacao : "outro";
        r.AplicacoesCriadas++;
        return new AplicacaoFinanceiraRepository(_conn).Inserir(
            AplicacaoFinanceira.Nova(ClasseAplicacao.RendaFixa, tipo, l.Produto, 0m, l.DataIso, contaId: contaId, origemId: origemId)).Id;
    }

    /// Venda cujo volume passa do que o BRABELIX já tem mais as compras lidas antes dela: avisa,
    /// sem bloquear. Venda coberta segue sem aviso.
    private void MarcarVendasSemCompra(List<ItemB3> itens)
    {
        var pos = new PosicaoService(_conn);
        var mapa = new Dictionary<string, decimal>(StringComparer.Ordinal);
        // && binds tighter than ||, so this reads Incluir && Compra, or Venda && has a quantity;
        // an unchecked sale still enters the running balance.
        foreach (var i in itens.Where(i => i.Incluir && i.Linha.Destino is DestinoB3.Compra or DestinoB3.Venda && i.Linha.Quantidade is decimal))
        {
            var ticker = i.Linha.Ticker;
            if (!mapa.TryGetValue(ticker, out var saldo))
            {
                saldo = 0;
                // O saldo de partida é a posição que o BRABELIX já tem do ativo.
                var at = _ativos.PorTicker(ticker);
                if (at is not null)
                    try { saldo = pos.Posicao(at.Id, "9999-12-31").Quantidade; } catch (DomainException) { saldo = 0; }
            }
            if (i.Linha.Destino == DestinoB3.Compra) saldo += i.Linha.Quantidade!.Value;
            else
            {
                // Um aviso que a leitura já trouxe no campo não é sobreposto.
                if (i.Linha.Quantidade!.Value > saldo + 0.000001m && i.Motivo.Length == 0)
                    i.Motivo = "venda sem compra registrada que a sustente: entra, mas fica fora da apuração até a compra (ou o evento) entrar";
                // Subtracted even when uncovered, so the balance can go negative and every later
                // sale of that ticker is also flagged until enough purchases come in.
                saldo -= i.Linha.Quantidade.Value;
            }
            // The balance is kept per ticker across the whole file, so the second sale of the same
            // asset starts from what the first left.
            mapa[ticker] = saldo;
        }
    }

    /// Já existe o lançamento que esta linha traria? Chave por destino: custódia (dia, código,
    /// instituição, quantidade), posição ou movimento da aplicação, contrato de aluguel, operação
    /// de cripto, operação (mesmo ativo, tipo, quantidade e preço, inclusive a da nota de
    /// corretagem até cinco dias antes) ou provento (mesmo ativo, data, tipo e valor bruto).
    /// null = nada a fazer.
    private string? JaExiste(LinhaB3 l)
    {
        // This try covers only the custody, position and lending lookups; the checks after it have
        // no guard and let a SQLite error through.
        try
        {
        if (l.Destino == DestinoB3.CustodiaB3)
        {
            var n = _conn.ExecuteScalar<long>(
                "SELECT COUNT(*) FROM custodia_b3 WHERE data=@d AND upper(ticker)=upper(@t) AND instituicao=@i AND ABS(CAST(quantidade AS REAL)-@q) < 0.0001",
                new { d = l.DataIso, t = l.Ticker, i = l.Instituicao, q = (double)(l.Quantidade ?? 0) });
            return n > 0 ? "o BRABELIX já tem esta custódia da B3 (mesmo dia, código, instituição e quantidade)" : null;
        }
        if (l.Destino == DestinoB3.PosicaoAplicacao)
        {
            // Reconhecível por produto, data e valor (líquido ou bruto).
            var n = _conn.ExecuteScalar<long>(
                "SELECT COUNT(*) FROM posicao_informada_hist h JOIN aplicacao_financeira a ON a.id = h.aplicacao_id WHERE a.nome=@n COLLATE NOCASE AND h.data=@d AND (ABS(CAST(h.valor AS REAL)-@v) < 0.005 OR ABS(CAST(h.valor AS REAL)-@b) < 0.005)",
                new { n = l.Produto, d = l.DataIso, v = (double)(l.Valor ?? 0), b = (double)(l.ValorBruto ?? l.Valor ?? 0) });
            return n > 0 ? "o BRABELIX já tem esta posição da aplicação (mesmo nome, data e valor)" : null;
        }
        if (l.Destino is DestinoB3.AluguelDoador or DestinoB3.AluguelTomador)
        {
            // O contrato: mesma ação, lado, início e quantidade.
            var n = _conn.ExecuteScalar<long>(
                "SELECT COUNT(*) FROM aluguel_contrato k JOIN ativo a ON a.id = k.ativo_id WHERE a.ticker=@t AND k.lado=@lado AND k.data_inicio=@d AND ABS(CAST(k.quantidade AS REAL)-@q) < 0.0001",
                new { t = l.Ticker, lado = l.Destino == DestinoB3.AluguelDoador ? "doador" : "tomador", d = l.DataIso, q = (double)(l.Quantidade ?? 0) });
            return n > 0 ? "o BRABELIX já tem este contrato de aluguel (mesma ação, lado, início e quantidade)" : null;
        }
        }
        catch (SqliteException)
        {
            // O schema ainda não tem a tabela: a linha não é duplicata e entra normalmente.
            return null;
        }
        if (l.Destino is DestinoB3.AporteAplicacao or DestinoB3.ResgateAplicacao or DestinoB3.IrAplicacao)
        {
            var n = _conn.ExecuteScalar<long>(
                "SELECT COUNT(*) FROM evento_aplicacao e JOIN aplicacao_financeira a ON a.id = e.aplicacao_id WHERE a.nome=@n AND e.data=@d AND e.tipo=@t AND ABS(CAST(e.valor AS REAL)-@v) < 0.005",
                new { n = l.Produto, d = l.DataIso, t = TipoDoEvento(l.Destino), v = (double)(l.Valor ?? 0) });
            return n <= 0 ? null
                : "o BRABELIX já tem este movimento da aplicação (mesmo nome, data, tipo e valor)";
        }
        if (l.Destino is DestinoB3.CriptoCompra or DestinoB3.CriptoVenda)
        {
            var n = _conn.ExecuteScalar<long>(
                @"SELECT COUNT(*) FROM cripto_operacao o JOIN cripto_ativo a ON a.id=o.cripto_ativo_id
                WHERE a.simbolo=@s AND o.data=@d AND o.tipo=@t AND ABS(CAST(o.quantidade AS REAL)-@q) < 0.00000001",
                new { s = l.Ticker, d = l.DataIso, t = l.Destino == DestinoB3.CriptoCompra ? "compra" : "venda", q = (double)l.Quantidade!.Value });
            return n <= 0 ? null
                : "o BRABELIX já tem esta operação de cripto (mesmo ativo, data, tipo e quantidade)";
        }
        var at = _ativos.PorTicker(l.Ticker);
        // With no asset there can be no operation or income to compare; an unknown ticker never
        // counts as a duplicate.
        if (at is null) return null; // ativo novo: nada existe ainda
        switch (l.Destino)
        {
            case DestinoB3.Compra:
            case DestinoB3.Venda:
            {
                // Casa também a operação da nota de corretagem até cinco dias antes e a do
                // exercício de opção, cujo preço leva o ajuste do prêmio.
                var tipo = l.Destino == DestinoB3.Compra ? "compra" : "venda";
                var n = _conn.ExecuteScalar<long>(
                    "SELECT COUNT(*) FROM operacao o LEFT JOIN origem_import oi ON oi.id = o.origem_id "
                    + "WHERE o.ativo_id=@a AND o.tipo=@t AND ABS(o.quantidade-@q) < 0.0001 AND (ABS(o.preco_unitario-@p) < 0.005 "
                    + "OR EXISTS (SELECT 1 FROM opcao_operacao x WHERE x.tipo='exercicio' AND x.operacao_acao_id = o.id "
                    + "AND ABS(o.preco_unitario - (CASE WHEN o.tipo='compra' THEN 1.0 ELSE -1.0 END) * CAST(x.ajuste_premio AS REAL) / o.quantidade - @p) < 0.005)) "
                    + "AND (o.data=@d OR (COALESCE(oi.tipo, '') = 'nota' AND o.data < @d AND o.data >= date(@d, '-5 days')))",
                    new { a = at.Id, d = l.DataIso, t = tipo, q = l.Quantidade, p = l.PrecoUnitario });
                if (n > 0) return "o BRABELIX já tem esta operação (mesmo ativo, data, quantidade e preço — veio da nota de corretagem)";
                // One B3 line can stand for several partial fills that the note recorded
                // separately; the next check tries their sum.
                var somado = ExecucoesDoDiaSomadas(at.Id, tipo, l);
                if (somado is not null)
                    return $"o BRABELIX já tem estas operações (mesmo ativo e dia, as execuções de {somado} somadas dão a quantidade e o preço médio — vieram da nota de corretagem)";
                return null;
            }
            case DestinoB3.Jcp:
            case DestinoB3.Rendimento:
            case DestinoB3.Dividendo:
            {
                var (tipoP, bruto, _) = Provento(l);
                var n = _conn.ExecuteScalar<long>(
                    "SELECT COUNT(*) FROM provento WHERE ativo_id=@a AND data=@d AND tipo=@t AND ABS(valor_bruto-@v) < 0.005",
                    new { a = at.Id, d = l.DataIso, t = tipoP, v = bruto });
                return n > 0 ? "o BRABELIX já tem este provento (mesmo ativo, data, tipo e valor)" : null;
            }
            default: return null; // outros destinos: nada a comparar
        }
    }

    /// As execuções do mesmo ativo e tipo num mesmo dia (o da linha ou, vindas da nota de
    /// corretagem, até cinco dias antes) que, somadas, dão a quantidade da linha e o seu preço
    /// médio (ou o seu valor). Devolve o dia delas (dd/MM/aaaa), ou null.
    private string? ExecucoesDoDiaSomadas(long ativoId, string tipo, LinhaB3 l)
    {
        // Needs a positive quantity and a unit price; without either there is no sum to match.
        if (l.Quantidade is not decimal q || q <= 0 || l.PrecoUnitario is not decimal p) return null;
        var linhas = _conn.Query<(string Data, double Quantidade, double Preco)>(
            "SELECT o.data, CAST(o.quantidade AS REAL), CAST(o.preco_unitario AS REAL) FROM operacao o "
            + "LEFT JOIN origem_import oi ON oi.id = o.origem_id "
            + "WHERE o.ativo_id=@ativoId AND o.tipo=@tipo AND (o.data=@d OR (COALESCE(oi.tipo, '') = 'nota' AND o.data < @d AND o.data >= date(@d, '-5 days')))",
            new { ativoId, tipo, d = l.DataIso }).ToList();
        // Only days with two or more fills count, because a single fill was already tried by the
        // exact query.
        foreach (var grupo in linhas.GroupBy(x => x.Data).Where(g => g.Count() > 1))
        {
            var somaQ = (decimal)grupo.Sum(x => x.Quantidade);
            var somaFinanceiro = (decimal)grupo.Sum(x => x.Quantidade * x.Preco);
            // The somaQ == 0 guard protects the division for the average price below.
            if (Math.Abs(somaQ - q) >= 0.0001m || somaQ == 0) continue;
            // Mesma tolerância do preço da checagem prévia (0,005).
            if (Math.Abs(somaFinanceiro / somaQ - p) > 0.005m
                && (l.Valor is not decimal valor || Math.Abs(somaFinanceiro - valor) > 0.005m)) continue;
            // ISO yyyy-MM-dd becomes dd/MM/yyyy; a shorter key is returned unchanged.
            return grupo.Key.Length >= 10 ? $"{grupo.Key[8..10]}/{grupo.Key[5..7]}/{grupo.Key[..4]}" : grupo.Key;
        }
        return null;
    }

    /// <summary>
    /// Any destination other than deposit or withdrawal maps to ir_retido; only the three
    /// application destinations call this.
    /// </summary>
    private static string TipoDoEvento(DestinoB3 d) => d switch
    {
        DestinoB3.AporteAplicacao => "aporte",
        DestinoB3.ResgateAplicacao => "resgate",
        _ => "ir_retido",
    };

    /// Tipo, valor bruto e IR de um provento: o JCP pelo líquido (a alíquota da lei na data ou,
    /// sem ela, 15%), o rendimento com o IR retido, o dividendo sem IR.
    public static (string Tipo, decimal Bruto, decimal Ir) Provento(LinhaB3 l)
    {
        var liquido = l.Valor ?? 0;
        switch (l.Destino)
        {
            case DestinoB3.Jcp:
                // The legal rate for the date is used when it exists; otherwise 15% is assumed.
                // Example: net 85.00 gives gross 100.00 and tax 15.00.
                var jcp0 = BRABELIX.Data.Domain.AliquotasDaLei.JcpPeloLiquido(liquido, l.DataIso);
                return jcp0 is not null
                    ? ("jcp", jcp0.Bruto, jcp0.Irrf)
                    : ("jcp", Math.Round(liquido / 0.85m, 2, MidpointRounding.AwayFromZero), Math.Round(liquido / 0.85m, 2, MidpointRounding.AwayFromZero) - liquido);
            case DestinoB3.Rendimento:
                // The income value is taken as net, so gross is net plus the tax withheld.
                return ("rendimento", liquido + l.IrRetido, l.IrRetido);
            default:
                return ("dividendo", liquido, 0m);
        }
    }

    /// O plano de previdência (PGBL/VGBL) declarado no extrato: cria a aplicação numa conta do
    /// BTG da pessoa (a do CPF do participante, senão a da conta escolhida, senão o titular),
    /// criando essa conta quando não houver, e registra o saldo inicial. Null quando a linha não
    /// é de previdência.
    private AplicacaoFinanceira? PlanoDoExtrato(LinhaB3 l, long? contaId, long origemId, ResultadoB3 r)
    {
        // Only PGBL or VGBL lines build a plan; anything else returns null without touching the
        // database.
        if (!l.EhPrevidencia || l.PlanoDaPrevidencia is not ("pgbl" or "vgbl")) return null;
        // Wrapped atomically so the new account, the application and its starting balance are
        // written together or not at all.
        return Atomico.Executar(_conn, "previdencia_do_extrato", () =>
        {
            var pessoa = l.CpfDoParticipante is { } cpfP
                ? _conn.ExecuteScalar<long?>("SELECT id FROM pessoa WHERE cpf=@cpf ORDER BY id LIMIT 1", new { cpf = cpfP })
                : null;
            // The fallback order is the person with the participant's CPF, then the owner of the
            // chosen account, then the first holder; it can still end up null.
            var pessoaId = pessoa ?? (contaId is { } cEscolhida
                    ? _conn.ExecuteScalar<long?>("SELECT pessoa_id FROM conta WHERE id=@ce", new { ce = cEscolhida })
                    : null)
                ?? _conn.ExecuteScalar<long?>("SELECT id FROM pessoa WHERE papel='titular' ORDER BY id LIMIT 1");
            var contaInv = _conn.ExecuteScalar<long?>(
                    "SELECT id FROM conta WHERE ativa=1 AND COALESCE(pessoa_id,-1)=COALESCE(@pessoa,-1) AND tipo IN ('investimento','corretora','corrente') AND (upper(COALESCE(instituicao,'')) LIKE '%BTG%' OR upper(nome) LIKE '%BTG%') ORDER BY CASE tipo WHEN 'investimento' THEN 0 WHEN 'corretora' THEN 1 ELSE 2 END, id LIMIT 1",
                    new { pessoa = pessoaId })
                ?? new ContaRepository(_conn).Inserir(Conta.Nova("BTG Pactual · aplicações", "investimento", "BRL", "BTG Pactual"), pessoaId).Id;
            var inicio = l.InicioDoPeriodo ?? l.DataIso; // o início do período do extrato, ou a data da linha
            var saldoInicial = l.SaldoInicialDoPlano ?? 0;
            var aplicacao = new AplicacaoFinanceiraRepository(_conn).Inserir(AplicacaoFinanceira.NovaPrevidencia(l.Produto, saldoInicial, inicio, l.PlanoDaPrevidencia!, l.RegimeDaPrevidencia, contaInv) with { OrigemId = origemId });
            // A zero opening balance records no position; the application is still created.
            if (saldoInicial > 0) PosicaoInformada.Registrar(_conn, aplicacao.Id, saldoInicial, inicio);
            r.PrevidenciasCriadas.Add($"«{l.Produto}» ({l.PlanoDaPrevidencia.ToUpperInvariant()}, {l.RegimeDaPrevidencia ?? "regime ainda não escolhido"})");
            return aplicacao;
        });
    }

    private static IReadOnlyList<string> PalavrasDe(string? nome)
    {
        var sb = new StringBuilder();
        // FormD splits accented letters into a base letter plus a mark, so removing the marks
        // strips the accents. Example: "Câmbio" becomes CAMBIO.
        var n = (nome ?? "").Normalize(NormalizationForm.FormD);
        for (int i = 0; i < n.Length; i++)
        {
            var c = n[i];
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue; // sem acento
            // Every non-alphanumeric character turns into a space, so "S.A." splits into S and A,
            // both generic words.
            sb.Append(char.IsLetterOrDigit(c) ? char.ToUpperInvariant(c) : ' ');
        }
        return sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    }

    /// As palavras que dizem o tipo da instituição (banco, corretora, S.A. …), e não o nome dela.
    private static readonly HashSet<string> PalavrasDoTipoDeInstituicao = new(StringComparer.Ordinal)
    {
        "BANCO", "BCO", "S", "A", "SA", "LTDA", "CCTVM", "CTVM", "DTVM", "CCVM", "CVM", "CV", "CORRETORA",
        "CORRETAGEM", "DISTRIBUIDORA", "DE", "DO", "DA", "E", "VALORES", "MOBILIARIOS", "TITULOS",
        "CAMBIO", "INVESTIMENTOS", "INVESTIMENTO", "INVEST", "MULTIPLO", "AGENTE", "AUTONOMO",
    };

    public static string ChaveDaInstituicao(string? nome)
        => PalavrasDe(nome).FirstOrDefault(p => !PalavrasDoTipoDeInstituicao.Contains(p))
           ?? PalavrasDe(nome).FirstOrDefault() ?? "";

    /// Com mais de uma instituição nas compras e vendas a gravar, acha para cada uma a conta do
    /// BRABELIX que é dela (a escolhida, outra corretora ou conta de investimento da mesma pessoa
    /// ou, sem nenhuma, uma conta nova) e anota o vínculo no resultado.
    private Dictionary<string, long> ContasDasInstituicoes(IReadOnlyList<ItemB3> aGravar, long? contaId, ResultadoB3 r)
    {
        var mapa = new Dictionary<string, long>(StringComparer.Ordinal);
        // With no chosen account nothing is mapped, and the caller falls back to its default.
        if (contaId is not { } escolhida) return mapa;
        var chaves = aGravar
            .Where(i => i.Linha.Destino is DestinoB3.Compra or DestinoB3.Venda && i.Linha.Instituicao.Trim().Length > 0)
            .GroupBy(i => ChaveDaInstituicao(i.Linha.Instituicao), StringComparer.Ordinal)
            .OrderByDescending(g => g.Count()).ToList();
        if (chaves.Count <= 1) return mapa; // uma instituição só (ou nenhuma): a escolhida cobre
        var (nome, instituicao, pessoa) = _conn.QuerySingle<(string, string?, long?)>(
            "SELECT nome, instituicao, pessoa_id FROM conta WHERE id=@escolhida", new { escolhida });
        var contas = _conn.Query<(long Id, string Nome, string? Instituicao)>(
            "SELECT id, nome, instituicao FROM conta WHERE ativa=1 AND arquivada_em IS NULL AND tipo IN ('corretora','investimento') AND moeda='BRL' AND COALESCE(pessoa_id,-1)=COALESCE(@p,-1) ORDER BY (tipo='corretora') DESC, id",
            new { p = pessoa }).ToList();
        foreach (var g in chaves)
        {
            // Matching is whole-word on the key, not by substring.
            if (ContemPalavra(instituicao, g.Key) || ContemPalavra(nome, g.Key)) mapa[g.Key] = escolhida;
            else
            {
                // Outra conta da mesma pessoa cujo nome ou instituição traz a palavra.
                var cb = contas.FirstOrDefault(k => ContemPalavra(k.Instituicao, g.Key) || ContemPalavra(k.Nome, g.Key));
                // A default tuple has Id 0, which here means no account was found.
                if (cb.Id != 0) mapa[g.Key] = cb.Id;
            }
        }
        // This applies only when the chosen account is still unused and has no institution set.
        if (!mapa.Values.Contains(escolhida) && string.IsNullOrWhiteSpace(instituicao))
        { // a conta escolhida sem instituição fica com a primeira instituição ainda sem conta
            var semConta = chaves.FirstOrDefault(g => !mapa.ContainsKey(g.Key));
            if (semConta is not null) mapa[semConta.Key] = escolhida;
        }
        foreach (var g in chaves)
        {
            var nomeDaLinha = g.First().Linha.Instituicao.Trim();
            bool nova = !mapa.ContainsKey(g.Key);
            // Any institution still without an account gets a new brokerage account in BRL for the
            // same person as the chosen account.
            if (nova) mapa[g.Key] = new ContaRepository(_conn).Inserir(Conta.Nova(nomeDaLinha, "corretora", "BRL", nomeDaLinha), pessoa).Id;
            var nomeDaConta = _conn.ExecuteScalar<string>("SELECT nome FROM conta WHERE id=@id", new { id = mapa[g.Key] });
            // Every institution is written to the result, and new accounts are marked so the user
            // can check them.
            r.ContasPorInstituicao.Add(nomeDaLinha + " em «" + nomeDaConta + "»" + (nova ? " (conta nova: confira)" : ""));
        }
        return mapa;
    }

    internal static bool ContemPalavra(string? texto, string chave) => PalavrasDe(texto).Contains(chave, StringComparer.Ordinal);
}
