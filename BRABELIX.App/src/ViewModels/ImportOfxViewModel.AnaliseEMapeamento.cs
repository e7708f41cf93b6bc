using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Import.Pipeline;
using BRABELIX.Vocabulario;
using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

public sealed partial class ImportOfxViewModel : ViewModelBase
{
    /// <summary>Duas exportações são da mesma família quando estão na mesma pasta e coincidem
    /// as oito primeiras letras do nome do arquivo.</summary>
    public static bool MesmaFamilia(string? a, string? b)
    {
        // Null or blank paths never match, not even each other.
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
            return false;
        if (!string.Equals(System.IO.Path.GetDirectoryName(a), System.IO.Path.GetDirectoryName(b),
                           StringComparison.OrdinalIgnoreCase))
            return false;   // pastas diferentes não são de uma mesma família
        var x = System.IO.Path.GetFileNameWithoutExtension(a);
        var y = System.IO.Path.GetFileNameWithoutExtension(b);
        // Names shorter than eight characters never form a family, even when the two names are
        // identical.
        return x.Length >= 8 && y.Length >= 8
            && string.Equals(x[..8], y[..8], StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Grava o saldo final que o arquivo declara para a conta. Devolve a frase para a
    /// mensagem da importação, ou nulo quando nada foi gravado (arquivo sem saldo, ou com um
    /// mais recente já guardado).</summary>
    public string? GuardarSaldoDoArquivo(Previa previa, long contaId)
    {
        // Nothing is stored without a declared ledger balance or a positive account id, or when
        // the bank id starts with "of:". A null bank id counts as empty here.
        if (previa?.LedgerBal is not decimal saldo || contaId <= 0
            || (previa.BankId ?? "").StartsWith("of:", StringComparison.Ordinal))
            return null;
        var ate = previa.Ate;
        // Only the first ten characters of the end date are kept, so "2024-03-31T23:59" becomes
        // "2024-03-31". A shorter or invalid date stores nothing.
        var data = ate != null && ate.Length >= 10 ? ate[..10] : null;
        if (data is null || !DataCalendario.EhValida(data))
            return null;
        // Um arquivo já lançado em outras contas não traz o saldo desta.
        var contas = _conn.Query<long>(
            "SELECT DISTINCT l.conta_id FROM lancamento l JOIN origem_import o ON o.id = l.origem_id WHERE o.arquivo_hash=@h",
            new { h = previa.ArquivoHash }).ToList();
        // An empty list means the file was never posted, so the balance may go to any account.
        // Otherwise the account must be one of the accounts already holding the file's entries.
        if (contas.Count > 0 && !contas.Contains(contaId))
            return null;
        var repo = new SaldoDaInstituicao(_conn);
        var atual = repo.Obter(contaId);
        // The comparison is ordinal on the first ten characters. It orders correctly only while
        // both dates share a zero-padded year-first form.
        if (atual?.InformadoEm is { Length: >= 10 } jaInformado
            && string.CompareOrdinal(jaInformado[..10], data) >= 0)
            return null;   // um saldo informado na mesma data ou depois vale mais
        // This is reached only when the file's date is strictly later than the stored one, or when
        // there is no stored date.
        repo.Gravar(contaId, saldo, data, $"arquivo: {previa!.ArquivoNome}");
        return $"o saldo final do arquivo ({saldo.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"))} em {DataDoDominio.ParaTela(data)}) ficou guardado para a conferência";
    }

    /// <summary>O arquivo diz o número da conta quando não é planilha (CSV) e o número traz
    /// ao menos quatro dígitos.</summary>
    private bool ArquivoDizONumeroDaConta
    {
        get
        {
            // A spreadsheet never carries an account number, so a "CSV" bank id is ruled out
            // before the digits are checked.
            if (BankId is null or "CSV")
                return false;
            // Only ASCII digits count. For example, "12-34" yields four digits and passes.
            var digitos = new string((AcctId ?? "").Where(char.IsAsciiDigit).ToArray());
            return digitos.Length >= 4;
        }
    }

    public string? BankId => Previa?.BankId;
    public string? AcctId => Previa?.AcctId;
    /// <summary>
    /// With no preview both halves are empty and the key is "|". The lookup then runs against that
    /// literal key.
    /// </summary>
    public string ChaveOrigem => $"{BankId}|{AcctId}";
    public long? ContaMapeada { get; private set; }
    public bool PrecisaMapear => ContaMapeada is null;

    public void Analisar(byte[] bytes, string nomeArquivo)
    {
        // Cada análise começa sem os dados do Open Finance.
        SugestoesExternas = null;
        DocumentosExternos = null;
        EstabelecimentosExternos = null;
        LerCabecalhoDoArquivo(bytes);
        var previa = _import.Analisar(bytes, nomeArquivo);
        if (previa.Itens.Count == 0)
        {
            BRABELIX.App.Services.TipoDeArquivo? tipo = null;
            // If recognition fails, the file is treated as unrecognised and the empty-file message
            // below is used instead.
            try { tipo = BRABELIX.App.Services.ReconhecedorDeArquivo.Reconhecer(bytes, nomeArquivo); }
            catch (Exception) { tipo = null; }
            if (tipo is not null && tipo.Rota != "tela.import-ofx")
            {
                // O arquivo é de outra tela: a análise segue e procura-se a importação certa.
                AnalisarPrevia(previa);
                ProcurarOutraImportacao(bytes, nomeArquivo);
                return;
            }
            // Only the first 4096 bytes are decoded. That covers the header, which is enough to
            // tell an OFX with no transactions from an unreadable file.
            var pareceOfx = System.Text.Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, 4096))
                              .Contains("<OFX", StringComparison.OrdinalIgnoreCase);
            // The preview is cleared so the screen cannot offer to import a file that has no rows.
            Previa = null;
            ErroLeitura = pareceOfx
                ? $"O arquivo «{nomeArquivo}» é um OFX sem nenhuma transação: confira o período pedido na instituição. Nada foi importado."
                : $"O arquivo «{nomeArquivo}» não é legível: não há nenhuma transação nele. Confira se é o extrato em OFX, baixado de novo da instituição. Nada foi importado.";
            OnPropertyChanged(nameof(Previa));
            OnPropertyChanged(nameof(ErroLeitura));
            return;
        }
        AnalisarPrevia(previa);
        ProcurarOutraImportacao(bytes, nomeArquivo);
    }

    /// <summary>Carrega uma prévia já lida: casa-a com a conta lembrada, monta as linhas e faz
    /// as sugestões.</summary>
    public void AnalisarPrevia(Previa previa)
    {
        Previa = previa;
        // A newly loaded preview has not been imported yet, so the consumed flag is reset.
        _previaConsumida = false;
        ParouParaConferir = false;
        var contaLembrada = ContaLembradaDe(ChaveOrigem);
        // Each matching step runs only when the source key already has a remembered account.
        // Without one, the counts are zero and the period note is null.
        ParcelasCasadas = contaLembrada is { } lembrada0 ? _import.CasarComParcelas(previa, lembrada0) : 0;
        JaLancados = ContaLembradaDe(ChaveOrigem) is { } lembrada1
            ? _import.CasarComOutraFonte(previa, lembrada1) : 0;
        VozDoPeriodoJaNaConta = ContaLembradaDe(ChaveOrigem) is { } lembrada2
            ? _import.VozDoPeriodoJaNaConta(previa, lembrada2) : null;
        if (ContaLembradaDe(ChaveOrigem) is { } lembrada3)
        {
            _import.RedecidirSinteticosPelaConta(previa, lembrada3);
            _import.MarcarPossiveisRepeticoes(previa, lembrada3);
            _import.DesmarcarAntesDoSaldoInicial(previa, lembrada3);
        }

        // The categories are reloaded before the rows are built, because each row takes its option
        // list from them.
        Itens.Clear();
        CarregarCategoriasDoApp();
        foreach (var item in Previa.Itens)
        {
            // Saídas escolhem primeiro entre as categorias de saída; entradas, entre as de entrada.
            var vm = new ItemOfxVM(item)
            {
                Opcoes = item.Transacao.Valor < 0 ? CategoriasParaSaida : CategoriasParaEntrada,
            };
            // These handlers are attached to each new row. The old rows are only removed from
            // Itens here.
            vm.CategoriaEscolhida += AoEscolherCategoria;
            vm.PropertyChanged += AoMudarLinha;
            vm.PediuTransferencia += AbrirTransferenciaPeloUsuario;
            vm.PediuPagamentoDeFatura += _ => MarcarPagamentosDeFatura();
            Itens.Add(vm);
        }
        // The mapping is set before the pertinence step and before the account pick, because both
        // read ContaMapeada first.
        ContaMapeada = ContaLembradaDe(ChaveOrigem);
        AtualizarPertinencias();
        CarregarContasDoApp();
        if (ContaMapeada is { } lembrada
            && ContasDoApp.FirstOrDefault(c => c.Id == lembrada) is { } daLembranca)
            ContaEscolhida = daLembranca;   // a lembrança vence
        // A spreadsheet has no account number, so the user is warned that the chosen account comes
        // only from a header match.
        AvisoDaContaLembrada = BankId == "CSV" && ContaEscolhida is { } lembradaCsv
            ? $"Planilha sem o número da conta: «{lembradaCsv.Nome}» é a conta lembrada para planilhas com este mesmo cabeçalho. Se este arquivo é de outra conta, troque a conta antes de importar."
            : null;

        // The order below matters. Transfer, holder and card-payment marks are set first, so
        // SugerirCategorias skips those rows.
        ProporContaDoArquivo();
        DetectarTransferencias();
        MarcarPeloTitularSemConta();
        MarcarPagamentosDeFatura();
        SugerirCategorias();
        SugerirParaQuem();
        SugerirEmpresaDaRegra();
        PrepararProventos();
        PrepararAplicacoes();
        PreviaNovaComResultado();
        NotificarResumo();
    }

    /// <summary>Dados que o Open Finance trouxe, por transação: a categoria sugerida, o documento
    /// e o estabelecimento.</summary>
    public IReadOnlyDictionary<string, string>? SugestoesExternas { get; set; }
    public IReadOnlyDictionary<string, string>? DocumentosExternos { get; set; }
    public IReadOnlyDictionary<string, string>? EstabelecimentosExternos { get; set; }

    /// <summary>Liga aos beneficiários cadastrados, pelo CNPJ, os lançamentos desta origem que
    /// ainda não têm beneficiário. Devolve quantos foram ligados.</summary>
    public static int LigarBeneficiarios(
        SqliteConnection conn, long origemId, IReadOnlyDictionary<string, string> cnpjs)
    {
        // Só os CNPJs salvos em um único beneficiário.
        var portador = conn.Query<(long Id, string Documento)>(
                "SELECT id AS Id, documento AS Documento FROM beneficiario")
            .GroupBy(b => new string((b.Documento ?? "").Where(char.IsDigit).ToArray()))
            .Where(g => g.Key.Length == 14 && g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.Single().Id);
        if (portador.Count == 0)
            return 0;
        var feitos = 0;
        // Rows that already have a payee are left untouched. The count is the number of rows
        // actually updated, so a fitId with no row adds zero.
        foreach (var (fitId, cnpj) in cnpjs)
            if (portador.TryGetValue(cnpj, out var bid))
                feitos += conn.Execute(
                    "UPDATE lancamento SET beneficiario_id=@bid " +
                    "WHERE origem_id=@origemId AND id_externo=@ide AND beneficiario_id IS NULL",
                    new { bid, origemId, ide = fitId });
        return feitos;
    }

    /// <summary>Entre os estabelecimentos livres, o único cujo documento é o informado; nulo sem
    /// documento, com menos de dois livres, ou quando não há exatamente um.</summary>
    public static (long Id, string Nome, string Bairro, string Documento)? EscolherPeloDocumento(
        IReadOnlyList<(long Id, string Nome, string Bairro, string Documento)> livres, string? documento)
    {
        // With fewer than two free establishments this returns null, even when the only one
        // matches. The caller is expected to take a single free one without this check.
        if (documento is null || livres.Count < 2)
            return null;
        // The stored document is reduced to its digits, but the given document is compared as
        // passed. It must therefore already be digits only.
        var da_rede = livres.Where(x => new string((x.Documento ?? "").Where(char.IsDigit).ToArray()) == documento).ToList();
        return da_rede.Count == 1 ? da_rede[0] : null;
    }

    public int ComCategoria => Itens.Count(i => i.Categoria is not null);

    /// <summary>O plano de categorias do app, nas listas das linhas.</summary>
private void CarregarCategoriasDoApp()
    {
        var todas   = new CategoriaRepository(_conn).Listar().Where(c => c.Ativa).ToList();
        // A parent id present in this set marks that category as having children. Only active
        // categories are considered.
        var comFilhas = todas.Where(c => c.PaiId is not null)
                             .Select(c => c.PaiId!.Value).ToHashSet();
        var porId = todas.ToDictionary(c => c.Id);

        // As opções de não-categoria começam a lista: transferência e pagamento de fatura;
        // «sem categoria» segue logo após.
        var lista = new List<CategoriaDaLista>
        {
            ItemOfxVM.OpcaoTransferencia,
            ItemOfxVM.OpcaoPagamentoDeFatura,
            new CategoriaDaLista(0, "— sem categoria —", null, null, null),
        };
        lista.AddRange(todas
            .Where(c => c.PaiId is not null)   // só as folhas escolhem-se
            .Select(c => new CategoriaDaLista(c.Id,
                TemFilhasFiscais(c.Id, comFilhas, porId) ? $"{c.Nome} [integra o fiscal]" : c.Nome,
                Codigo: CodigoDaFolha(c, comFilhas, porId),
                Tratamento: c.Tratamento,
                Natureza: c.Natureza) { Fiscal = ClassificaFiscal(c, comFilhas, porId, out _) })
            .OrderBy(c => c.Rotulo, StringComparer.CurrentCultureIgnoreCase));

        CategoriasDoApp = lista;
        // Each direction's list is reordered by its own memory position, so the most-used options
        // come first for outflows and for inflows separately.
        CategoriasParaSaida = lista.OrderBy(c => PosicaoNaMemoria(c, 0)).ToList();
        CategoriasParaEntrada = lista.OrderBy(c => PosicaoNaMemoria(c, 1)).ToList();
        OnPropertyChanged(nameof(CategoriasDoApp));
        // As filhas podem ter mudado no cadastro: a árvore relida na próxima pertinência.
        _arvoreDaPertinencia = null;
    }

    /// <summary>Calcula, para cada linha, a pertinência das categorias à conta (pelo titular, pela
    /// contraparte e pelo sentido do valor); em erro, as linhas ficam sem ela.</summary>
private void AtualizarPertinencias()
    {
        var contaId = ContaMapeada ?? ContaEscolhida?.Id;
        try
        {
            _arvoreDaPertinencia ??= BRABELIX.App.Services.CategoriasPertinentes.LerArvore(_conn);
            var (titularNome, contraparte) = BRABELIX.App.Services.CategoriasPertinentes.LerConta(_conn, contaId);
            // The result depends only on the direction of the value. It is computed once per
            // direction, and a null direction is keyed as empty.
            var cache = new Dictionary<string, BRABELIX.App.Services.PertinenciaDeCategorias>();
            foreach (var linha in Itens)
            {
                var sentido = BRABELIX.App.Services.ContextoDoLancamento.SentidoDoValor(linha.Item.Transacao.Valor);
                if (!cache.TryGetValue(sentido ?? "", out var resultado))
                    cache[sentido ?? ""] = resultado = BRABELIX.App.Services.CategoriasPertinentes.Calcular(
                        _arvoreDaPertinencia,
                        new BRABELIX.App.Services.ContextoDoLancamento(titularNome, contraparte, sentido));
                linha.Pertinencia = resultado;
            }
        }
        catch (Exception)
        {
            // If any step fails, every row is left without pertinence, so there are no partial
            // results.
            foreach (var linha in Itens) linha.Pertinencia = null;
        }
    }

private void SugerirCategorias()
    {
        var porCodigo = CategoriasDoApp.Where(c => c.Codigo is not null)
                                       .GroupBy(c => c.Codigo!).ToDictionary(g => g.Key, g => g.First());
        var regras = new BRABELIX.Data.Services.MotorDeRegrasDeCategoria(_conn).Regras();
        foreach (var linha in Itens)
        {
            // Each rule below ends with continue, so the first match wins. The order runs: saved
            // rule, tax text, loan, asset payment, Open Finance, app seed, then tax seed.
            if (!linha.EhImportavel || linha.PeloNomeDoTitular || linha.EhPagamentoDeFatura || linha.EhModoTransferencia) continue;   // estas linhas não recebem sugestão
            // Uma regra salva, quando casa, decide antes de tudo.
            if (BRABELIX.Data.Services.MotorDeRegrasDeCategoria.Avaliar(
                    regras, linha.Chave, ContaMapeada ?? ContaEscolhida?.Id,
                    linha.Item.Transacao.Valor, true, false) is { } peloMotor
                && CategoriasDoApp.Any(c => c.Id == peloMotor.CategoriaId))
            {
                linha.Sugerir(peloMotor.CategoriaId, OrigemPelaRegra(peloMotor));
                continue;
            }
            // O texto da linha, quando diz o imposto, sugere a categoria da declaração
            if (BRABELIX.Data.Services.SementeDeSugestoes.FiscalAutomaticoDe(linha.Chave, linha.Item.Transacao.Valor > 0) is { } fiscal
                && porCodigo.TryGetValue(fiscal.Item1, out var categoriaDoFiscal))
            {
                linha.Sugerir(categoriaDoFiscal.Id,
                    $"«{categoriaDoFiscal.Rotulo}» pelo texto da linha (entra sozinha; troque na lista se não for)");
                continue;
            }
            // O texto da linha que diz um empréstimo recebido: é dívida, não receita.
            if (BRABELIX.Data.Services.SementeDeSugestoes.EmprestimoRecebidoDe(
                linha.Chave, linha.Item.Transacao.Valor > 0) is { } codigoDoEmprestimo
                && porCodigo.TryGetValue(codigoDoEmprestimo, out var categoriaDoEmprestimo))
            {
                linha.Sugerir(categoriaDoEmprestimo.Id,
                    $"«{categoriaDoEmprestimo.Rotulo}» pelo texto da linha: é dívida, não receita. " +
                    "Depois de importar, «Para revisar» oferece «Registrar o empréstimo»; " +
                    "troque na lista se não for");
                continue;
            }
            // O pagamento a uma financeira de veículo ou a um consórcio é amortização do passivo.
            if (linha.Item.Transacao.Valor < 0
                && BRABELIX.Data.Services.SementeDeSugestoes.EhPagamentoDeBem(linha.Chave)
                && porCodigo.TryGetValue("V2-11-05-07", out var amortizacao))
            {
                linha.Sugerir(amortizacao.Id,
                    "pagamento de bem (financeira de veículo ou consórcio): ligue-o ao bem em Bens; confirme");
                continue;
            }
            // A categoria que o Open Finance trouxe, quando a tradução está ligada e tem
            // equivalente no plano do app.
            if (TraducaoDaPluggyLigada
                && SugestoesExternas is not null
                && SugestoesExternas.TryGetValue(linha.Item.Transacao.FitId, out var entrante)
                && BRABELIX.App.Services.TraducaoDaPluggy.CodigoPara(entrante, linha.Item.Transacao.Valor)
                       is { } codigoDaTraducao
                && porCodigo.TryGetValue(codigoDaTraducao, out var categoriaDoANaoTitular))
            {
                // Uma categoria fiscal, salvo a do cashback, leva o aviso de fiscal.
                if (categoriaDoANaoTitular.Fiscal && categoriaDoANaoTitular.Codigo != CodigoDoCashback)
                    linha.Sugerir(categoriaDoANaoTitular.Id,
                        $"sugerida pelo Open Finance, categoria fiscal: troque na lista se não for");
                else
                    linha.Sugerir(categoriaDoANaoTitular.Id, "sugerida pelo Open Finance");
                continue;
            }
            // A semente do app para a descrição.
            if (_regras.DaSemente(linha.Chave, linha.Item.Transacao.Valor > 0) is { } semente
                && CategoriasDoApp.Any(c => c.Id == semente))
            {
                linha.Sugerir(semente,
                    BRABELIX.Data.Services.SementeDeSugestoes.EhMovimentoDeCripto(linha.Chave)
                        ? OrigemDaCripto
                        : "sugestão do BRABELIX — confirme");
                continue;
            }
            if (BRABELIX.Data.Services.SementeDeSugestoes.FiscalDe(
                    linha.Chave, linha.Item.Transacao.Valor > 0) is not { } fiscalDaSemente
                || !porCodigo.TryGetValue(fiscalDaSemente, out var categoriaFiscal))
                continue;
            linha.Sugerir(categoriaFiscal.Id, "sugestão do BRABELIX, categoria fiscal: troque na lista se não for");
        }
        OnPropertyChanged(nameof(ComCategoria));
    }

    /// <summary>Quantos pares que se anulam o lote trouxe.</summary>
    public int UltimosParesQueSeAnulam { get; private set; }

    /// <summary>De onde veio a sugestão, em palavras: a regra, e o nome ou a etiqueta que ela dá
    /// ao importar.</summary>
    private static string OrigemPelaRegra(BRABELIX.Data.Services.ResultadoDasRegras r)
    {
        var origem = "pela sua regra";
        if (r.Nome is { } nome)
            origem += $"; ao importar, o nome passa a ser «{nome}»";
        return origem + (r.Etiqueta is { } etiqueta ? $"; ao importar, ganha a etiqueta «{etiqueta}»" : "");
    }

    private void AoEscolherCategoria(ItemOfxVM origem)
    {
        // Uma regra em suspenso não conta como escolha.
        if (origem.Item.CategoriaId is { } escolhida && origem.Chave.Length > 0 && !origem.RegraEmSuspenso)
        {
            foreach (var other in Itens)
            {
                // Choices the user made are never overwritten, and transfer and card-payment rows
                // are left alone.
                if (ReferenceEquals(other, origem) || !other.EhImportavel || other.CategoriaPeloUsuario
                    || other.Chave != origem.Chave || other.EhPagamentoDeFatura || other.EhModoTransferencia)
                    continue;
                // A mesma descrição no sinal oposto não é a mesma despesa.
                if (!BRABELIX.Data.Services.SementeDeSugestoes.CabeNoSinal(
                        origem.Categoria?.Codigo, other.Item.Transacao.Valor > 0))
                    continue;
                other.Sugerir(escolhida, "como a linha com a mesma descrição");
            }
        }
        OnPropertyChanged(nameof(ComCategoria));
    }

    public void DefinirMapeamento(long contaId)
    {
        _mapa.Definir(ChaveOrigem, contaId);
        ContaMapeada = contaId;
        // A new mapping changes which accounts count as the user's own, so transfers and card
        // payments are marked again. Category suggestions are not rerun.
        DetectarTransferencias();
        MarcarPagamentosDeFatura();
        OnPropertyChanged(nameof(ContaMapeada));
        OnPropertyChanged(nameof(PrecisaMapear));
    }

    public int CandidatosTransferencia => Itens.Count(i => i.EhCandidatoTransferencia);
    public bool TemCandidatos => CandidatosTransferencia > 0;

    /// <summary>A transferência é da mesma pessoa quando o Open Finance a marca assim, ou quando o
    /// CPF da contraparte é o de uma pessoa cadastrada.</summary>
    private bool EhDaMesmaPessoa(ItemOfxVM vm, string? docContraparte)
    {
        // The Open Finance label is matched as a case-insensitive prefix of the suggested category
        // text.
        if (vm.Item.Transacao.FitId is { } id && SugestoesExternas?.TryGetValue(id, out var sugestao) is true
            && sugestao.StartsWith("Same person transfer", StringComparison.OrdinalIgnoreCase))
            return true;
        // Only an 11-digit document (a CPF) counts here. A CNPJ counterpart never makes a
        // same-person transfer through this path.
        return docContraparte is { Length: 11 }
            && PessoaDaBase(docContraparte) is not null;
    }

    /// <summary>A pessoa ativa cujo CPF (ou CNPJ) é este: só quando uma só o tem.</summary>
    private string? PessoaDaBase(string documento)
    {
        var candidatas = _conn.Query<(string Nome, string? Cpf, string? Cnpj)>(
            "SELECT nome AS Nome, cpf AS Cpf, cnpj AS Cnpj FROM pessoa WHERE estado_ciclo='ativa'")
            .Where(p => new string(((documento.Length == 11 ? p.Cpf : p.Cnpj) ?? "").Where(char.IsDigit).ToArray()) == documento)
            .ToList();
        // No match or several matches give null, so a duplicated document never names a person.
        return candidatas.Count == 1 ? candidatas[0].Nome : null;
    }

    /// <summary>As palavras que distinguem uma instituição: com três letras ou mais, fora as
    /// genéricas.</summary>
    private static HashSet<string> PalavrasDaInstituicao(string? nome)
        => BRABELIX.Data.Repositories.RegraDeCategoriaRepository.Normalizar(nome)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(p => p.Length >= 3 && !PalavrasGenericas.Contains(p))
            .ToHashSet(StringComparer.Ordinal);
}
