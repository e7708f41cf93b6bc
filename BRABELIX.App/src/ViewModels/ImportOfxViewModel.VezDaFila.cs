using Avalonia;
using BRABELIX.App.Services;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Import.Ofx;
using BRABELIX.Import.Pipeline;
using Microsoft.Data.Sqlite;
using Dapper;
using BRABELIX.Motores;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// Importação de OFX — no AvaloniaUI o diálogo é a tela inteira.
/// Analisar → verificar a prévia → importar.
/// </summary>
public sealed partial class ImportOfxViewModel : ViewModelBase
{
    // ── a fila de arquivos ───────────────────────────────────────────────────

    /// <summary>A linha da fila que está na vez.</summary>
    public ArquivoDaFila? Vez => LinhasDaFila.FirstOrDefault(l => l.EhAVez);

    public bool TemVez => ModoFila && Vez is not null;

    public IReadOnlyList<ArquivoDaFila> LinhasAteAVez => _linhasAteAVez;

    public IReadOnlyList<ArquivoDaFila> LinhasDepoisDaVez => _linhasDepoisDaVez;

    public bool TemLinhasDepoisDaVez => _linhasDepoisDaVez.Count > 0;

    /// <summary>Deixa <paramref name="alvo"/> igual a <paramref name="desejadas"/> sem recriar as linhas que já estão lá.</summary>
    private static void Manter(ObservableCollection<ArquivoDaFila> alvo, IReadOnlyList<ArquivoDaFila> desejadas)
    {
        // Two passes keep rows that are already present instead of recreating them. The first pass
        // drops rows that are no longer wanted, walking backwards so that removals do not shift
        // indexes not yet visited. The second inserts each wanted row at its position. If
        // desejadas holds the same row twice, Contains still keeps the first copy and the loop
        // inserts the second.
        if (alvo.SequenceEqual(desejadas)) return;

        for (int i = alvo.Count - 1; i >= 0; i--)
        {
            if (!desejadas.Contains(alvo[i])) alvo.RemoveAt(i);
        }
        for (int i = 0; i < desejadas.Count; i++)
        {
            if (i >= alvo.Count || !ReferenceEquals(alvo[i], desejadas[i])) alvo.Insert(i, desejadas[i]);
        }
    }

    /// <summary>Separa a fila em duas: até a vez (inclusive) e depois dela.</summary>
    private void SincronizarLinhas()
    {
        ArquivoDaFila? vez = Vez;
        // With no current file, every row counts as "up to the current one", so the "after" list
        // ends up empty. Example: with 5 rows and the current one at index 1, ateAVez is 2. Two
        // rows go above and three go below.
        int ateAVez = vez is not null ? LinhasDaFila.IndexOf(vez) + 1 : LinhasDaFila.Count;
        Manter(_linhasAteAVez, LinhasDaFila.Take(ateAVez).ToList());
        Manter(_linhasDepoisDaVez, LinhasDaFila.Skip(ateAVez).ToList());
    }

    public bool FilaTerminada => ModoFila && LinhasDaFila.All(l => l.Tratado);

    public bool FilaEmAndamento => ModoFila && !FilaTerminada;

    public bool MostraEscolherAPasta => TemSeletor && Previa is null;

    /// <summary>Liga a fila às mudanças do VM e dos itens da prévia.</summary>
    private void LigarFila()
    {
        PropertyChanged += (_, e) =>
        {
            switch (e.PropertyName)
            {
                case nameof(CaminhoArquivo):
                    AtualizarAVez();
                    break;
                case nameof(TemSeletor):
                    OnPropertyChanged(nameof(MostraEscolherAPasta));
                    break;
                case nameof(ContaEscolhida):
                    SincronizarContaDaVez();
                    NotificarFila();
                    break;
                case nameof(Previa):
                case nameof(TemPrevia):
                case "PodeImportar":
                case nameof(FaltamContas):
                case "ResultadoImport":
                case nameof(PodeCategorizar):
                case "ParouParaConferir":
                case nameof(PodeCriarContaDoArquivo):
                case nameof(TemRevisaoDaFila):
                case nameof(PodeDesfazerEstaImportacao):
                case nameof(ResultadoDoArquivoAnterior):
                case nameof(Marcados):
                case nameof(TransferenciasAUnir):
                    NotificarFila();
                    break;
            }
        };

        Itens.CollectionChanged += (sender, e) =>
        {
            // The counter changes on every change to the list, so the early return in
            // SincronizarVisiveis cannot reuse a stale filter.
            _geracaoDosItens++;
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                // A Reset means a new preview is coming. Dropping the cached preview forces
                // OpcoesDeParaQuem to read the people again.
                _previaDoParaQuem = null;
            }
            // A Reset or a Remove carries no new items. In that case only the counter and the
            // cache change.
            if (e.NewItems is null) return;

            foreach (ItemOfxVM item in e.NewItems)
            {
                // Each new item gets the options list and the rule here. Items that arrive later
                // through Add are set up the same way.
                item.ParaQuemOpcoes = OpcoesDeParaQuem();
                item.CategoriaPedeParaQuem = PedeParaQuem;
                item.PropertyChanged += (_, ev) =>
                {
                    if (ev.PropertyName is "Incluir" or "Categoria" or "CartaoQueRecebe" or "Unir"
                        or "EhPagamentoDeFatura" or "VaiTransferir" or "NovaContaNome" or "TransferirPara")
                    {
                        // Only these properties change the summary of the current file. Other
                        // property changes do not trigger a recount.
                        OnPropertyChanged(nameof(ResumoDaVez));
                    }
                    if (ev.PropertyName == "Categoria")
                    {
                        OnPropertyChanged(nameof(RotuloSoSemCategoria));
                    }
                };
            }
        };
    }

    /// <summary>O código da instituição como a base guarda; números, CSV, CARTAO e «of:» não contam.</summary>
    private static string? InstituicaoDoLeitor(string? bankId)
    {
        // The code is null for empty text, for text made only of ASCII digits, for CSV, for CARTAO
        // and for anything that starts with "of:". The prefix check is case-sensitive.
        return bankId is { Length: > 0 } r && !r.All(char.IsAsciiDigit) && r != "CSV" && r != "CARTAO" && !r.StartsWith("of:", StringComparison.Ordinal)
            ? r
            : null;
    }

    /// <summary>O leitor de PDF usado pela importação.</summary>
    public Func<byte[], IReadOnlyList<BRABELIX.Import.Pdf.LinhaDeTexto>>? LeitorDePdf
    {
        get => _import.LeitorDePdf;
        set => _import.LeitorDePdf = value;
    }

    /// <summary>Deixa a lista visível igual aos itens que cabem no filtro, sem recriar os que já estão lá.</summary>
    private void SincronizarVisiveis()
    {
        // The early return applies only to the no-category filter. Other filters are recomputed
        // each time, because an item's fields can change without changing the counter.
        if (_filtro == FiltroSemCategoria && _filtroSincronizado == _filtro && _geracaoSincronizada == _geracaoDosItens) return;

        _filtroSincronizado = _filtro;
        _geracaoSincronizada = _geracaoDosItens;
        List<ItemOfxVM> desejados = Itens.Where(CabeNoFiltro).ToList();
        if (desejados.Count == _itensVisiveis.Count
            && desejados.SequenceEqual<object>(_itensVisiveis, ReferenceEqualityComparer.Instance)) return;

        // Reference equality is used so that two items that compare as equal are still treated as
        // distinct rows.
        HashSet<ItemOfxVM> ficam = new(desejados, ReferenceEqualityComparer.Instance);
        for (int i = _itensVisiveis.Count - 1; i >= 0; i--)
        {
            if (!ficam.Contains(_itensVisiveis[i])) _itensVisiveis.RemoveAt(i);
        }
        for (int i = 0; i < desejados.Count; i++)
        {
            if (i >= _itensVisiveis.Count || !ReferenceEquals(_itensVisiveis[i], desejados[i])) _itensVisiveis.Insert(i, desejados[i]);
        }
    }

    /// <summary>As opções de «para quem» da prévia atual: o dono da conta, as pessoas e a divisão.</summary>
    private IReadOnlyList<ExtratoViewModel.ParaQuemOpcao> OpcoesDeParaQuem()
    {
        // An empty cache is never reused. Even when the preview is the same, the query runs again
        // until at least one option exists.
        if (ReferenceEquals(_previaDoParaQuem, Previa) && _opcoesDeParaQuem.Count > 0) return _opcoesDeParaQuem;

        _previaDoParaQuem = Previa;
        List<ExtratoViewModel.ParaQuemOpcao> opcoes = [new ExtratoViewModel.ParaQuemOpcao(null, "o dono da conta")];
        try
        {
            opcoes.AddRange(_conn.Query<(long Id, string Nome)>("SELECT id, nome FROM pessoa ORDER BY nome COLLATE NOCASE")
                .Select(p => new ExtratoViewModel.ParaQuemOpcao(p.Id, p.Nome)));
            // The set of payslip categories is refreshed together with the people. If the query
            // fails, the previous set stays.
            _categoriasDaFicha = _conn.Query<long>("SELECT id FROM categoria WHERE ficha_pagamento IS NOT NULL").ToHashSet();
        }
        catch (SqliteException)
        {
            // sem as tabelas, ficam só as opções fixas
        }
        // The split option always comes last, after the people, including when the query fails.
        opcoes.Add(ItemOfxVM.DividirEntre);
        return _opcoesDeParaQuem = opcoes;
    }

    /// <summary>A categoria pede «para quem» quando é dedutível ou vai para a ficha de pagamento.</summary>
    private bool PedeParaQuem(CategoriaDaLista? c) =>
        c is not null && c.Id > 0
        && (c.Tratamento is "dedutivel_integral" or "dedutivel_limitado" || _categoriasDaFicha.Contains(c.Id));

    /// <summary>Tira a foto do que a prévia diz antes de importar: para quem, divisões, regras e proventos.</summary>
    private FotoDaPrevia FotoDoQueALinhaDiz()
    {
        List<(string Ide, long Pessoa)> linhas = Itens
            .Where(i => i.Incluir && i.MostraParaQuem && i.ParaQuemId is long)
            .Select(i => (i.Item.IdExterno, i.ParaQuemId!.Value))
            .ToList();

        List<(string Ide, long Categoria, List<(decimal Valor, long Pessoa)> Partes)> divisoes = [];
        foreach (ItemOfxVM item in Itens.Where(i => i.Incluir && i.MostraDivisao))
        {
            IReadOnlyList<ParteDaPessoa> marcadas = item.Marcadas;
            // A split with only one person ticked is saved as a plain "for whom" for that person,
            // not as a split.
            if (marcadas.Count == 1)
            {
                linhas.Add((item.Item.IdExterno, marcadas[0].PessoaId));
                continue;
            }
            // A split that does not add up, or that has no category, stops the snapshot before
            // anything is saved. The exception message says so.
            if (!item.DivisaoFecha || item.Item.CategoriaId is not { } categoria)
            {
                throw new InvalidOperationException($"A divisão da linha «{item.Descricao}» ({item.DataFmt}) não fecha: {item.DivisaoTxt} Nada foi gravado.");
            }
            // Each part takes the sign of the transaction. Example: a transaction of -100 with
            // parts of 60 and 40 typed by the user is saved as -60 and -40.
            decimal sinal = item.Item.Transacao.Valor < 0 ? -1m : 1m;
            divisoes.Add((item.Item.IdExterno, categoria,
                marcadas.Select(p => (sinal * Math.Abs(DinheiroDigitado.Ler(p.Valor, true).Valor), p.PessoaId)).ToList()));
        }

        return new FotoDaPrevia(
            linhas,
            Itens.Where(i => i.Incluir && i.EnsinaRegra && !i.VaiUnir && !i.VaiTransferir && !i.VaiPagarFatura
                             && i.Item.CategoriaId is long && i.Chave.Length > 0)
                .Select(i => (i.Chave, i.ParaQuemId))
                .ToList(),
            Itens.Where(i => i.VaiRegistrarProvento)
                .Select(i => (i.Item.IdExterno, DataIso(i.Item.Transacao.DataIso), i.Item.Transacao.Valor,
                              (i.Item.Transacao.Memo ?? "").Trim(), i.TipoDeProvento, i.AtivoDoProvento))
                .ToList(),
            divisoes);
    }

    /// <summary>Quantas divisões a última importação gravou.</summary>
    public int UltimasDivisoes { get; private set; }

    /// <summary>Os dez primeiros caracteres (a data) de um texto ISO; o que for mais curto volta como veio.</summary>
    private static string? DataIso(string? d) => d is { Length: >= 10 } ? d[..10] : d;

    /// <summary>Grava o que a prévia dizia nos lançamentos importados: para quem, regras, proventos e divisões.</summary>
    /// <param name="conta">conta do arquivo</param>
    /// <param name="gravados">os lançados no arquivo; sem nenhum, nada se grava</param>
    /// <returns>quantos lançamentos receberam o «para quem»</returns>
    private int GravarOQueALinhaDiz(FotoDaPrevia foto, long conta, int gravados)
    {
        // Zero or a negative number saved means nothing is written. In that case UltimosProventos
        // and UltimasDivisoes keep their previous values.
        if (gravados <= 0) return 0;
        LancamentoRepository repo = new(_conn!);

        // When the same external id appears more than once in the account, the most recent entry
        // (the highest id) wins.
        long? Lancamento(string ide) =>
            _conn!.QuerySingleOrDefault<long?>("SELECT id FROM lancamento WHERE conta_id=@conta AND id_externo=@ide ORDER BY id DESC LIMIT 1",
                new { conta, ide });

        int gravada = 0;
        foreach ((string ide, long pessoa) in foto.Linhas)
        {
            // Lines that were not saved for this account are skipped silently and do not count in
            // the total.
            if (Lancamento(ide) is not { } id) continue;
            repo.DefinirParaQuem(id, pessoa);
            gravada++;
        }

        foreach ((string chave, long? pessoa) in foto.Regras)
        {
            _regras!.DefinirParaQuem(chave, pessoa, conta);
        }

        UltimosProventos = 0;
        ProventosDoOpenFinance dividendos = new(_conn!);
        foreach ((string ide, string dataIso, decimal valor, string memo, string tipoDeProvento, OpcaoDeAtivo ativo) in foto.Proventos)
        {
            if (Lancamento(ide) is not { } id) continue;
            // An asset that is not in the portfolio (id of 0 or less) is resolved or created from
            // the ticker before the dividend is recorded.
            long ativoId = ativo.Id > 0
                ? ativo.Id
                : dividendos.AtivoDoTicker(ativo.Ticker, out _).AtivoId;

            // Withheld tax is computed only for JCP, from the net amount and the date. For any
            // other type, or when the law gives no rate, it is 0.
            decimal irrf = tipoDeProvento == "jcp" && AliquotasDaLei.JcpPeloLiquido(valor, dataIso) is { } jcp
                ? jcp.Irrf
                : 0m;
            dividendos.Registrar(
                new ProventoAchado(
                    $"lancamento:{id.ToString(System.Globalization.CultureInfo.InvariantCulture)}",
                    dataIso, valor, memo, tipoDeProvento, ativo.Ticker, ativoId, LancamentoId: id),
                tipoDeProvento, ativoId, irrf);
            UltimosProventos++;
        }

        UltimasDivisoes = 0;
        UltimasDivisoesRecusadas.Clear();
        LancamentoParteRepository partes = new(_conn!);
        foreach ((string ide, long categoria, List<(decimal Valor, long Pessoa)> pessoas) in foto.Divisoes)
        {
            if (Lancamento(ide) is not { } id) continue;
            try
            {
                partes.Dividir(id, pessoas.Select(p => new ParteNova(p.Valor, categoria, null, p.Pessoa)).ToList());
                UltimasDivisoes++;
            }
            catch (ArgumentException e) { UltimasDivisoesRecusadas.Add(e.Message.Split(" (Parameter")[0]); }
        }
        return gravada;
    }

    /// <summary>Quantos proventos entraram na carteira na última importação, para o painel do resultado.</summary>
    public int UltimosProventos { get; private set; }

    /// <summary>Prepara as opções de ativo dos créditos e já sugere o ticker lido do memo.</summary>
    private void PrepararProventos()
    {
        // Every importable credit is a dividend candidate. Debits never receive asset options.
        List<ItemOfxVM> proventos = Itens.Where(i => i.EhImportavel && i.Item.Transacao.Valor > 0).ToList();
        if (proventos.Count == 0) return;

        List<OpcaoDeAtivo> opcoesCarteira;
        try
        {
            opcoesCarteira = _conn!.Query<(long Id, string Ticker, string? Nome)>("SELECT id, ticker, nome FROM ativo ORDER BY ticker")
                .Select(a => new OpcaoDeAtivo(a.Id, a.Ticker, a.Nome, false))
                .ToList();
        }
        catch (SqliteException)
        {
            return;   // base sem a tabela de ativos: não há o que sugerir.
        }

        ProventosDoOpenFinance dividendos = new(_conn!);
        foreach (ItemOfxVM item in proventos)
        {
            long? id = dividendos.AtivoPeloTexto(item.Item.Transacao.Memo ?? "", out string? ticker);

            List<OpcaoDeAtivo> opcoes = [OpcaoDeAtivo.SemAtivo];
            OpcaoDeAtivo? sugerido = null;
            if (id is { } a)
            {
                // If the asset id from the memo is not in the list, the suggestion becomes
                // SemAtivo.
                sugerido = opcoesCarteira.FirstOrDefault(o => o.Id == a);
            }
            else if (ticker is { Length: > 0 } ticker2)
            {
                // The id of -1 marks a ticker that is not in the portfolio. On save it is resolved
                // by AtivoDoTicker.
                OpcaoDeAtivo sozinho = new(-1, ticker2, null, true);
                opcoes.Add(sozinho);
                sugerido = sozinho;
            }
            opcoes.AddRange(opcoesCarteira);
            item.OpcoesDeAtivo = opcoes;
            item.SugerirAtivo(sugerido ?? OpcaoDeAtivo.SemAtivo);
        }
    }

    /// <summary>Sugere o «para quem» pela regra que venceu na categoria de cada item.</summary>
    private void SugerirParaQuem()
    {
        // Sem poder ler as regras, segue sem sugerir.
        IReadOnlyDictionary<long, long> aPessoa;
        try { aPessoa = _regras!.ParaQuemDasRegras(); }
        catch (SqliteException) { return; }
        if (aPessoa.Count == 0) return;

        IReadOnlyList<RegraDeCategoria> regras = new MotorDeRegrasDeCategoria(_conn!).Regras();
        foreach (ItemOfxVM item in Itens.Where(i => i.EhImportavel && i.Item.CategoriaId is not null && !i.CategoriaPeloUsuario))
        {
            ResultadoDasRegras r = MotorDeRegrasDeCategoria.Avaliar(regras, item.Chave, ContaMapeada ?? ContaEscolhida?.Id, item.Item.Transacao.Valor, true, false);
            // The suggestion applies only when the winning rule gives the same category as the
            // item and its person is among the options. Categories chosen by the user are left
            // alone.
            if (r is not null && r.CategoriaId == item.Item.CategoriaId && aPessoa.TryGetValue(r.Vencedora.Id, out long pessoa)
                && item.ParaQuemOpcoes.FirstOrDefault(o => o.Id == pessoa) is { } opcao)
            {
                item.SugerirParaQuem(opcao);
            }
        }
    }

    /// <summary>Monta a lista dos arquivos e põe na vez o arquivo aberto. Mantém as linhas que já existiam.</summary>
    private void MontarLinhasDaFila()
    {
        List<string> caminhos = [];
        if (!string.IsNullOrWhiteSpace(CaminhoArquivo)) caminhos.Add(CaminhoArquivo!);
        // The open file comes first, and the queue does not repeat it. The comparison ignores
        // case, as paths do on Windows.
        caminhos.AddRange(FilaDeArquivos.Where(f => !caminhos.Contains(f, StringComparer.OrdinalIgnoreCase)));
        // A single file with no queue already built does not create rows.
        if (LinhasDaFila.Count == 0 && caminhos.Count < 2) { NotificarFila(); return; }

        foreach (string caminho in caminhos)
        {
            // Existing rows are kept, with their state and account, and only new paths are added.
            if (LinhasDaFila.Any(l => string.Equals(l.Caminho, caminho, StringComparison.OrdinalIgnoreCase))) continue;
            ArquivoDaFila linha = new()
            {
                Caminho = caminho,
                DataDoNome = LoteDeArquivos.DataNoNome(caminho),
                Contas = ContasDoApp,
            };
            linha.AnalisarCommand = AnalisarDaFilaCommand;
            linha.IgnorarCommand = IgnorarDaFilaCommand;
            linha.ContaTrocada += AoTrocarAContaDaLinha;
            LinhasDaFila.Add(linha);
        }
        AtualizarAVez();
    }

    /// <summary>Toda a lista tratada: aqui a fila se fecha.</summary>
    private void EncerrarFila()
    {
        LinhasDaFila.Clear();
        FilaDeArquivos.Clear();
        _revisaoPorArquivo.Clear();
        RevisaoDaFila.Clear();
        _linhaDaUltimaImportacao = null;
        VozDoRodape = null;

        OnPropertyChanged(nameof(TemFila));
        OnPropertyChanged(nameof(RotuloDoProximo));
        NotificarRevisao();
        NotificarFila();
    }

    /// <summary>A linha do arquivo aberto vira a vez, se ainda não foi tratada.</summary>
    private void AtualizarAVez()
    {
        if (LinhasDaFila.Count == 0) { NotificarFila(); return; }

        // A vez que não é mais o arquivo aberto volta para a fila.
        foreach (ArquivoDaFila linha in LinhasDaFila.Where(l => l.EhAVez
            && !string.Equals(l.Caminho, CaminhoArquivo, StringComparison.OrdinalIgnoreCase)))
        {
            // A row that is no longer the open file goes back to "to import", even if it was the
            // current one before.
            linha.Estado = EstadoNaFila.AImportar;
        }
        ArquivoDaFila? atual = LinhasDaFila.FirstOrDefault(l => string.Equals(l.Caminho, CaminhoArquivo, StringComparison.OrdinalIgnoreCase));
        // A row that has already been handled never becomes the current one again.
        if (atual is { Tratado: false })
        {
            atual.Estado = EstadoNaFila.AVez;
        }

        // O seletor de contas acompanha a linha da vez.
        SincronizarContaDaVez();
        NotificarFila();
    }

    /// <summary>Leva a conta escolhida para a linha da vez.</summary>
    private void SincronizarContaDaVez()
    {
        if (Vez is not { } linha) return;
        linha.PorConta(ContaEscolhida, true);
    }

    private void AoTrocarAContaDaLinha(ArquivoDaFila linha)
    {
        // A conta trocada na linha da vez vira a conta escolhida.
        if (!linha.EhAVez || linha.Conta is not { } escolhida) return;
        ContaDoApp? mesma = ContasDoApp.FirstOrDefault(c => c.Id == escolhida.Id);
        // The comparison avoids assigning the same account again. Assigning it would fire
        // PropertyChanged and run SincronizarContaDaVez in a loop.
        if (mesma is not null && !Equals(ContaEscolhida, mesma))
        {
            ContaEscolhida = mesma;
        }
    }

    /// <summary>Guarda a revisão desta linha; a que já tinha é substituída.</summary>
    internal void GuardarDaRevisao(string caminho, ContaDaFila linha, string? deIso)
    {
        // Unlike the rows, this key is compared with the dictionary's own comparer.
        _revisaoPorArquivo[caminho] = linha;
        if (LinhasDaFila.FirstOrDefault(l => string.Equals(l.Caminho, caminho, StringComparison.OrdinalIgnoreCase)) is { } a
            && deIso is { Length: >= 10 } d && DateTime.TryParseExact(d[..10], "yyyy-MM-dd",
                   System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime dt))
        {
            // The period always starts on the first day of the month of the date given. Example:
            // 2024-03-17 becomes 2024-03-01. A date that is invalid or shorter than 10 characters
            // leaves it unchanged.
            a.InicioDoPeriodo = new DateTime(dt.Year, dt.Month, 1);
        }
    }
}
