/*
 * Lets the statement screen undo a deleted batch, move entries to another account in bulk,
 * transfer between accounts, and open or cancel the edit of one entry. Write paths call
 * ExigirEscrita before changing anything, do the change through the entry, transfer and account
 * services or direct queries on _conn, then call Recarregar and set ResultadoLancamento or
 * ResultadoTransferencia. Those result properties have plain setters, so each change is followed
 * by an explicit OnPropertyChanged. Failures are caught and turned into text by
 * MensagemDeErroDaBase. Opening an edit fills the Nova* form fields and the per-line panels;
 * cancelling clears them in the same shape.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using Microsoft.Data.Sqlite;
using BRABELIX.App.Services;
using BRABELIX.Vocabulario;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Services;

namespace BRABELIX.App.ViewModels;

public sealed partial class ExtratoViewModel : ViewModelBase, IOfereceSelecao
{
    /// <summary>
    /// Reinserts every entry held in _loteExcluido as a new row, then reattaches the dependents and
    /// relationship snapshots stored under each old id to the id the insert returned.
    /// </summary>
    private void DesfazerOLote()
    {
        try
        {
            ExigirEscrita();
            var lote = _loteExcluido;
            // Both counts are taken from the old rows before the restore, because attachments are
            // not carried over and the message has to say how many were lost.
            var comComprovante = lote.Count(TinhaComprovante);
            var conciliados = lote.Count(EstavaConciliado);
            // Restaurar o lote inteiro OU nada, como na exclusão: um erro no meio desfaz as linhas
            // já reinseridas.
            BRABELIX.Data.Infra.Atomico.Executar(_conn, "desfazer_lote", () =>
            {
                foreach (var antigo in lote)
                {
                    // Id 0 makes Inserir create a fresh row, and the attachment link is dropped.
                    // This is why the message says receipts do not come back.
                    var novo = _lanc.Inserir(antigo with { Id = 0, AnexoId = null }, null);
                    // The dictionaries are keyed by the old id, so the lookups must use antigo.Id
                    // while the restore targets novo.Id.
                    if (_dependentesDoLote.TryGetValue(antigo.Id, out var dependentes))
                        RestaurarDependentes(dependentes, novo.Id);
                    if (_retratosDoLote.TryGetValue(antigo.Id, out var retrato))
                        RestaurarRetrato(retrato, novo.Id);
                }
            });
            // The stored batch is cleared only after every row was reinserted. If an insert
            // throws, nothing stays reinserted and the batch stays, so the undo can be tried again.
            _loteExcluido = new List<Lancamento>();
            _dependentesDoLote = new Dictionary<long, DependentesDoExcluido>();
            _retratosDoLote = new Dictionary<long, RelacionamentosDoLancamento.Retrato>();
            Recarregar();
            // Example: 0 reconciled rows gives an empty suffix, 1 gives the singular sentence, and
            // 3 gives "3 estavam CONCILIADOS…".
            var conferidos = conciliados switch
            {
                1 => " 1 estava CONCILIADO e voltou conferido — se algo mudou no extrato da instituição, confira de novo.",
                > 1 => $" {conciliados} estavam CONCILIADOS e voltaram conferidos — se algo mudou no extrato da instituição, confira de novo.",
                _ => ""
            };
            // The alert suffix takes each restored month once, orders them by ChaveDoMes with
            // ordinal comparison, and applies Distinct again to the alert texts so that months
            // producing the same alert show it only once.
            ResultadoLancamento = Plural.De(lote.Count, "lançamento restaurado", "lançamentos restaurados")
                + ". Saldo: " + SaldoFinalFmt
                + (comComprovante > 0 ? " " + Plural.De(comComprovante, "comprovante", "comprovantes") + " não voltam — anexe de novo." : "")
                + conferidos
                + string.Concat(lote.Select(MesDoLancamento).Distinct()
                    .OrderBy(ChaveDoMes, StringComparer.Ordinal)
                    .Select(AlertaDoMesRestaurado).Distinct());
            OnPropertyChanged(nameof(ResultadoLancamento));
            // Raised by name so bindings re-read it now that the stored batch is empty.
            OnPropertyChanged("PodeDesfazerExclusao");
        }
        catch (Exception ex)
        {
            // The batch fields are reassigned only after the atomic block, so on this path they
            // keep their contents.
            ResultadoLancamento = "Não deu para desfazer: " + MensagemDeErroDaBase.Para(ex, "gravação");
            OnPropertyChanged(nameof(ResultadoLancamento));
        }
    }

    /// <summary>
    /// Moves each listed entry to contaId one by one and reports how many moved, how many stayed,
    /// any change of account owner, and the recorded-assessment alerts for the affected months.
    /// </summary>
    public void MoverContaEmLote(IReadOnlyList<long> ids, long contaId)
    {
        try
        {
            ExigirEscrita();
            // Months are read before moving. The first seven characters of the ISO date give the
            // year-month part; missing entries and dates shorter than seven characters are
            // skipped.
            var meses = ids.Select(id => _lanc.Obter(id)?.Data)
                .Where(d => d != null && d.Length >= 7)
                .Select(d => d!.Substring(0, 7))
                .Distinct()
                .OrderBy(m => m, StringComparer.Ordinal)
                .ToList();
            // Owner names are read before the move. ContaId is the account on screen and contaId
            // is the target; the two are compared as name strings, with null standing for an
            // account without an owner.
            var donoAntes = DonoDaConta(ContaId);
            var donoDepois = DonoDaConta(contaId);
            var movidos = 0;
            // MoverConta's results are summed as the moved count. Example: with 5 ids and 3 moved,
            // ficaram is 2, and the message blames transfers and installments for those that
            // stayed.
            foreach (var lancId in ids)
                movidos += _lanc.MoverConta(lancId, contaId);
            var ficaram = ids.Count - movidos;
            Recarregar();
            var nome = ContasDestino.FirstOrDefault(c => c.Id == contaId)?.Nome ?? "a outra conta";
            var frase = $"{Plural.De(movidos, "lançamento", "lançamentos")} {(movidos == 1 ? "foi" : "foram")} para «{nome}» — o saldo das duas contas mudou.";
            var ficou = ficaram > 0
                ? $" {ficaram} ficaram aqui: transferência e parcelas (de financiamento ou de compra parcelada) não se movem sozinhas."
                : "";
            var declarante = movidos > 0 && donoAntes != donoDepois
                ? $" O declarante mudou: de {donoAntes ?? "conta sem dono"} para {donoDepois ?? "conta sem dono"} — a apuração e a declaração de cada um mudam."
                : "";
            ResultadoLancamento = frase + ficou + declarante
                + (movidos > 0 ? string.Concat(meses.Select(m => AlertaDeApuracaoGravada(m + "-01")).Distinct()) : "");
            OnPropertyChanged(nameof(ResultadoLancamento));
        }
        catch (Exception ex)
        {
            ResultadoLancamento = "Não deu para mover em lote: " + MensagemDeErroDaBase.Para(ex, "gravação");
            OnPropertyChanged(nameof(ResultadoLancamento));
        }
    }

    /// <summary>
    /// Returns the name of the person linked to the account. The LEFT JOIN gives null for an
    /// account with no person, and a SqliteException also yields null.
    /// </summary>
    private string DonoDaConta(long id)
    {
        try
        {
            return _conn.ExecuteScalar<string>(
                "SELECT p.nome FROM conta c LEFT JOIN pessoa p ON p.id = c.pessoa_id WHERE c.id = @id", new { id });
        }
        catch (SqliteException)
        {
            return null;
        }
    }

    /// <summary>
    /// Creates the transfer through the transfer service and reloads the statement so balances
    /// reflect it. The created transfer is returned to the caller.
    /// </summary>
    public Transferencia Transferir(string data, decimal valor, long origemId, long destinoId, string descricao = null)
    {
        ExigirEscrita();
        var transferencia = _transf.Criar(data, valor, origemId, destinoId, descricao);
        Recarregar();
        return transferencia;
    }

    /// <summary>
    /// Rebuilds the destination list from active accounts other than the one on screen.
    /// _pessoaDaConta is refreshed before the labels are built with DeQuem.
    /// </summary>
    private void RecarregarContasDestino()
    {
        ContasDestino.Clear();
        _pessoaDaConta = this.PessoaDaConta();
        foreach (var conta in _contas.Listar().Where(c => c.Id != ContaId && c.Ativa))
            ContasDestino.Add(new ContaDestinoVM(conta.Id, conta.Nome + DeQuem(conta.Id)));
    }

    public ContaDestinoVM TransfDestino
    {
        get => _transfDestino;
        set => SetProperty(ref _transfDestino, value);
    }

    public string TransfData
    {
        get => _transfData;
        set => SetProperty(ref _transfData, value);
    }

    public string TransfValor
    {
        get => _transfValor;
        set => SetProperty(ref _transfValor, value);
    }

    public string ResultadoTransferencia { get; private set; }

    /// <summary>
    /// Checks run in order: destination, then date, then amount, then the amount ceiling. The first
    /// failure sets the message and nothing is written. On success the amount and destination are
    /// cleared while the date is kept, and the notification at the end runs on every path,
    /// including the catches.
    /// </summary>
    public RelayCommand TransferirCommand => _cmdTransferirCommand ??= new RelayCommand(() =>
    {
        try
        {
            ExigirEscrita();
            if (TransfDestino is null)
            {
                ResultadoTransferencia = "Escolha a conta de DESTINO — para pagar a fatura, o destino é o cartão.";
            }
            else
            {
                var iso = DataDoDominio.LerParaIso(TransfData);
                // A date that LerParaIso rejects, that DateTime cannot parse, or whose year falls
                // outside 1900–2100 inclusive is refused with the date message.
                if (iso == null || !DateTime.TryParse(iso, out var data) || data.Year < 1900 || data.Year > 2100)
                {
                    ResultadoTransferencia = VozDaDataRecusada(TransfData);
                }
                else
                {
                    var lido = DinheiroDigitado.Ler(TransfValor, false);
                    if (!lido.EhOk || lido.Valor <= 0m)
                    {
                        ResultadoTransferencia = "Informe o valor a transferir — positivo (ex.: 1.234,56).";
                    }
                    else if (lido.Valor >= 1_000_000_000_000m)
                    {
                        ResultadoTransferencia = VozDoTetoDoValor;
                    }
                    else
                    {
                        ResultadoTransferencia = TransferirEDizer(data, lido.Valor, TransfDestino, null);
                        TransfValor = "";
                        TransfDestino = null;
                    }
                }
            }
        }
        catch (CrossMoedaException ex)
        {
            ResultadoTransferencia = MensagemDeErroDaBase.Para(ex, "gravação");
        }
        catch (Exception ex)
        {
            // ArgumentException messages end in " (Parameter 'name')"; splitting on that marker
            // keeps only the readable part. CrossMoedaException messages are kept whole.
            ResultadoTransferencia = MensagemDeErroDaBase.Para(ex, "gravação").Split(" (Parameter")[0];
        }
        OnPropertyChanged(nameof(ResultadoTransferencia));
    });

    /// <summary>
    /// Formats the date as ISO, transfers from the account on screen to the destination, and builds
    /// the message. It has a header, a budget note that depends on whether the destination is a
    /// card, and a warning when the origin's balance on that date is below zero.
    /// </summary>
    private string TransferirEDizer(DateTime d, decimal valor, ContaDestinoVM destino, string descricao)
    {
        var iso = d.ToString("yyyy-MM-dd");
        Transferir(iso, valor, ContaId, destino.Id, descricao);
        // A card origin is given a balance of 0, so the negative-balance warning never appears for
        // it.
        var saldo = _contas.Obter(ContaId)?.Tipo == "cartao" ? 0m : _lanc.Saldo(ContaId, iso);
        var br = CultureInfo.GetCultureInfo("pt-BR");
        var cabecalho = $"Transferência de {valor.ToString("N2", br)} enviada para «{destino.Nome}» "
            + $"em {DataDoDominio.ParaTela(iso)}. ";
        // The destination type is read straight from the conta table by id. Only the value
        // "cartao" selects the invoice-payment wording.
        var paraCartao = _conn.ExecuteScalar<string>("SELECT tipo FROM conta WHERE id = @id", new { id = destino.Id }) == "cartao";
        return cabecalho
            + (paraCartao
                ? "Dinheiro trocando de bolso não é despesa: pagamento de fatura não conta duas vezes no orçamento (as compras já contaram)."
                : "Dinheiro trocando de bolso não é despesa nem receita: não entra no orçamento.")
            + (saldo < 0m
                ? $" Atenção: com ela, o saldo de «{NomeDaConta}» nessa data ficou negativo ({saldo.ToString("N2", br)}). Confira o valor ou a conta de origem."
                : "");
    }

    /// <summary>
    /// Transfer path used by the inclusion form. It checks the destination and amount itself, sends
    /// the trimmed description (or null when blank), and on success resets the form with today's
    /// date and asks both trunks for focus on the inclusion field.
    /// </summary>
    private void TransferirPelaInclusao(DateTime d, decimal valor)
    {
        var destino = TransfDestino;
        if (destino is null)
        {
            ResultadoLancamento = "Escolha a conta em «Para a conta» (para pagar a fatura, é o cartão). Nada foi gravado.";
            return;
        }
        if (valor <= 0m)
        {
            ResultadoLancamento = "Informe o valor a transferir, maior que zero (ex.: 1.234,56). Nada foi gravado.";
            return;
        }
        try
        {
            ResultadoLancamento = TransferirEDizer(d, valor, destino,
                string.IsNullOrWhiteSpace(NovaDescricao) ? null : NovaDescricao.Trim());
            NovaDescricao = "";
            NovoValor = "";
            TransfDestino = null;
            NovaData = HojeNaTela();
            Tronco.PedirFocoNaInclusao();
            TroncoEspelho?.PedirFocoNaInclusao();
        }
        catch (CrossMoedaException ex)
        {
            ResultadoLancamento = MensagemDeErroDaBase.Para(ex, "gravação");
        }
        catch (Exception ex)
        {
            ResultadoLancamento = "Não deu para transferir: " + MensagemDeErroDaBase.Para(ex, "gravação").Split(" (Parameter")[0];
        }
    }

    public long? EditandoLancamentoId { get; private set; }

    /// <summary>
    /// CompraEm is non-empty only while an entry is being edited, and TemCompraEm follows it.
    /// </summary>
    public string RotuloLancar => EmEdicaoDeLancamento ? "Gravar a edição" : "Registrar o lançamento";
    public string CompraEm => EditandoLancamentoId.HasValue ? _compraEm : "";
    public bool TemCompraEm => CompraEm.Length > 0;

    /// <summary>
    /// Builds the "compra em DD/MM" note for an entry whose purchase date differs from its posting
    /// date. The year is appended as "/YYYY" when the years differ or the posting date is shorter
    /// than four characters. A query error, a missing row (default tuple), a purchase date shorter
    /// than ten characters, or equal dates give "".
    /// </summary>
    public static string FraseDaCompra(SqliteConnection conn, long id)
    {
        (string Data, string Compra) linha;
        try
        {
            linha = conn.QuerySingleOrDefault<(string Data, string Compra)>(
                "SELECT data AS Data, data_compra AS Compra FROM lancamento WHERE id=@id", new { id });
        }
        catch (SqliteException)
        {
            return "";
        }
        var compra = linha.Compra;
        if (compra == null || compra.Length < 10 || compra.Substring(0, 10) == linha.Data)
            return "";
        var ano = linha.Data is { Length: >= 4 } data && data.Substring(0, 4) == compra.Substring(0, 4)
            ? ""
            : "/" + compra.Substring(0, 4);
        // The ISO purchase date is cut by position: characters 8–9 are the day, 5–6 the month, 0–3
        // the year.
        return $"compra em {compra.Substring(8, 2)}/{compra.Substring(5, 2)}{ano}";
    }

    /// <summary>
    /// Loads an entry into the inclusion form for editing. An id that no longer exists only sets a
    /// message and notifies.
    /// </summary>
    public void EditarLancamentoPelaTela(long id)
    {
        var l = _lanc.Obter(id);
        if (l is null)
        {
            ResultadoLancamento = $"Lançamento {id} não existe mais.";
            NotificarEdicaoDeLancamento();
            return;
        }
        EditandoLancamentoId = id;
        _salvarLancPendente = null;
        var br = CultureInfo.GetCultureInfo("pt-BR");
        _sinalPeloTipo = true;
        _tipoEscolhidoAMao = true;
        _antesDaTransferencia = null;
        // The sign picks the type: a positive value gives type 1 and transfer sign 1, while zero
        // or negative gives 0 and −1. The form then shows the absolute value.
        _tipoDoNovo = l.Valor > 0m ? 1 : 0;
        _sinalDaTransferenciaNaEdicao = l.Valor > 0m ? 1 : -1;
        NovaData = DataDoDominio.ParaTela(l.Data);
        _compraEm = FraseDaCompra(_conn, id);
        NovaDescricao = l.Descricao ?? "";
        NovoValor = Math.Abs(l.Valor).ToString("N2", br);
        NovoIrRetido = l.IrRetido is { } ir ? ir.ToString("N2", br) : "";
        NovoInssRetido = l.InssRetido is { } inss ? inss.ToString("N2", br) : "";
        NovaFontePagadora = l.FontePagadora ?? "";
        NovaCategoria = OpcaoDaCategoriaDaLinha(l.CategoriaId);
        var paraQuemEd = _conn.ExecuteScalar<long?>("SELECT para_quem_id FROM lancamento WHERE id=@id", new { id });
        // When the stored recipient is not among the options, the first option is used, or null if
        // there are none. The beneficiary below follows the same fallback.
        NovoParaQuem = ParaQuemOpcoes.FirstOrDefault(o => o.Id == paraQuemEd)
            ?? (ParaQuemOpcoes.Count > 0 ? ParaQuemOpcoes[0] : null);
        VaiParaOIrDaPessoa = PagamentoDaEmpresaNoIr.Marcado(_conn, id);
        BuscaBeneficiario = "";
        NovoBeneficiario = BeneficiariosDoLancamento.FirstOrDefault(o => o.Id == l.BeneficiarioId)
            ?? (BeneficiariosDoLancamento.Count > 0 ? BeneficiariosDoLancamento[0] : null);
        var aviso = $"Editando o lançamento #{id} — ajuste data, descrição, valor ou CATEGORIA e clique «Gravar a edição». Observação e TAGs não mudam por aqui.";
        var paraQuem = MostraParaQuem ? " Quem recebeu e para quem foi a despesa também se ajustam aqui." : "";
        var categoria = NovaCategoria;
        // A category marked as belonging to the edited line is hidden. Its name is shown without
        // the " (oculta)" suffix.
        ResultadoLancamento = aviso + paraQuem
            + (categoria is { DaLinhaEmEdicao: true }
                ? " A categoria «" + categoria.Nome.Replace(" (oculta)", "") + "» está oculta: ela continua nesta linha."
                : "");
        // Each panel loader runs after the main fields are set, and the notifications come last so
        // bindings read the finished state.
        CarregarDivisao(id);
        CarregarVinculoDeAplicacao(id);
        RecarregarDestinosDaLinha();
        CarregarEntreEmpresaESocio(id);
        CarregarDespesaDaEmpresa(id);
        CarregarDividendo(id);
        CarregarEmprestimo(id);
        CarregarEmprestimoTomado(id);
        NotificarEdicaoDeLancamento();
        NotificarTipoDoNovo();
    }

    public EntreEmpresaESocioService.OpcaoDaLinha EntreEmpresaESocioEscolhida
    {
        get => _entreEscolhida;
        set => SetProperty(ref _entreEscolhida, value);
    }

    public bool TemEntreEmpresaESocio => OpcoesEntreEmpresaESocio.Count > 0;

    /// <summary>
    /// A null id clears the options and the choice. Otherwise the options and current code come
    /// from the service, and the choice is the option with that code, or null when none matches.
    /// </summary>
    private void CarregarEntreEmpresaESocio(long? id)
    {
        (IReadOnlyList<EntreEmpresaESocioService.OpcaoDaLinha> Opcoes, string Codigo)? linha =
            id is { } lancId ? new EntreEmpresaESocioService(_conn).OpcoesDaLinha(lancId) : null;
        OpcoesEntreEmpresaESocio = linha?.Opcoes ?? Array.Empty<EntreEmpresaESocioService.OpcaoDaLinha>();
        EntreEmpresaESocioEscolhida = OpcoesEntreEmpresaESocio.FirstOrDefault(o => o.Codigo == linha?.Codigo);
        OnPropertyChanged(nameof(OpcoesEntreEmpresaESocio));
        OnPropertyChanged(nameof(TemEntreEmpresaESocio));
    }

    /// <summary>
    /// Needs an entry being edited and a chosen option. The service returns success and a phrase,
    /// and the statement reloads only on success.
    /// </summary>
    public RelayCommand GravarEntreEmpresaESocioCommand => _cmdGravarEntreEmpresaESocio ??= new RelayCommand(() =>
    {
        try
        {
            ExigirEscrita();
            if (EditandoLancamentoId is not { } id || EntreEmpresaESocioEscolhida is not { } opcao)
            {
                ResultadoLancamento = "Escolha o que foi este dinheiro.";
                OnPropertyChanged(nameof(ResultadoLancamento));
                return;
            }
            var (ok, frase) = new EntreEmpresaESocioService(_conn).Classificar(id, opcao.Codigo);
            ResultadoLancamento = ok ? "Gravado: " + frase + "." : "Não gravei: " + frase + ".";
            OnPropertyChanged(nameof(ResultadoLancamento));
            if (ok)
                Recarregar();
        }
        catch (Exception ex)
        {
            ResultadoLancamento = "Não deu para gravar: " + MensagemDeErroDaBase.Para(ex, "gravação");
            OnPropertyChanged(nameof(ResultadoLancamento));
        }
    });

    /// <summary>
    /// Undoes what EditarLancamentoPelaTela set: the edit id and pending save, the form fields, the
    /// recipient and beneficiary (back to the first option), the investment link and every per-line
    /// panel. Unlike a finished transfer, this sets the date to "" rather than today.
    /// </summary>
    public RelayCommand CancelarEdicaoLancamentoCommand => _cmdCancelarEdicaoLancamentoCommand ??= new RelayCommand(() =>
    {
        EditandoLancamentoId = null;
        _salvarLancPendente = null;
        TirarAsOpcoesDaLinha();
        NovaData = "";
        NovaDescricao = "";
        NovoValor = "";
        NovoIrRetido = "";
        NovoInssRetido = "";
        NovaFontePagadora = "";
        NovoBeneficiario = BeneficiariosDoLancamento.Count > 0 ? BeneficiariosDoLancamento[0] : null;
        NovoParaQuem = ParaQuemOpcoes.Count > 0 ? ParaQuemOpcoes[0] : null;
        ResultadoLancamento = "Edição cancelada — nada mudou.";
        CarregarDivisao(null);
        VinculoTipo = 0;
        AplicacaoVinculada = null;
        CarregarEntreEmpresaESocio(null);
        CarregarDespesaDaEmpresa(null);
        LimparDividendo();
        LimparEmprestimo();
        LimparEmprestimoTomado();
        NotificarEdicaoDeLancamento();
        SairDoTipoDaEdicao();
    });
}
