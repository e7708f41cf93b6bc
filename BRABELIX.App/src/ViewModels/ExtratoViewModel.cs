using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using BRABELIX.App.Services;
using BRABELIX.Data;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Services;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.ViewModels;

public sealed partial class ExtratoViewModel : ViewModelBase, IOfereceSelecao
{
    public MarcaDaInstituicao Marca { get; }

    public string Titulo => (_modoConferir ? "Conferir com o extrato" : "Extrato") + (string.IsNullOrWhiteSpace(NomeDaConta) ? "" : " — " + NomeDaConta);

    public ItemSelecionado Selecionado =>
        new("conta", ContaId, NomeDaConta, null);

    // Nos dois sentidos: abrir/fechar a inclusão numa espelha na outra.
    public TroncoDoExtratoVM? TroncoEspelho { get; set; }

    public event Action? Recarregou;

    /// <summary>"dd/MM/yyyy", a data DE HOJE no banco — a desta abertura. ""
    /// se o chamador não disse (o ano 1).</summary>
    private string HojeNaTela() => _hojeIso != "0001-01-01"
        ? DataDoDominio.ParaTela(_hojeIso) : "";

    // O saldo de agora na conta (v1.40): o ledger corte da conta por
    // data-efetiva ATÉ HOJE — HOJE DA BASE desta abertura —, conciliados e
    // abertos inclusive (lançar sem conferir não esconde a despesa de hoje),
    // o que já está lançado para depois não entra — o saldo projetado é o
    // outro campo. "—" ("não se sabe") sem nada lançado na conta.
    public string SaldoFinalFmt => SemMovimento
        ? "—"
        : (_hojeIso == "0001-01-01"
            ? _extrato.SaldoConta(ContaId)
            : _extrato.SaldoContaDeHoje(ContaId, _hojeIso))
            .ToString("N2", CultureInfo.GetCultureInfo("pt-BR"));

    /// <summary>O rótulo do saldo leva o DIA dele ("Saldo em 16/07:"). SEM
    /// hoje hidratado: o genérico honesto daqui.</summary>
    public string RotuloDoSaldo =>
        HojeNaTela() is { Length: 10 } hoje ? "Saldo em " + hoje[..5] + ":" : "Saldo:";

    // O aviso do que veio do import antigo: lançamento com DATA do mês 13
    // ou dia 0 fica FORA do ledger e de todo saldo. A linha não fica muda: diz.
    public string? AvisoDataImpossivel { get; private set; }

    // O que JÁ está lançado para depois da data de hoje (não-pago, data
    // maior que hoje) — dinheiro PROMETIDO, comprometido. Fora do saldo
    // ("o futuro não é saldo"); sem nada em aberto, "—".
    public string SaldoProjetadoFmt => _previsao.AbertoDaContaAte(ContaId, Ate) == 0
        ? "—"
        : _previsao.ProjetadoDaConta(ContaId, Ate)
            .ToString("N2", CultureInfo.GetCultureInfo("pt-BR"));

    public bool TemProjecao => _previsao.AbertoDaContaAte(ContaId, Ate) != 0;

    public string DicaDoProjetado =>
        "O saldo real mais os compromissos em aberto até "
        + DataDoDominio.ParaTela(Ate) + ": é uma projeção, o saldo ao lado não muda com ela";

    public bool MostraFormularioDeBaixo => _formularioAberto && !EmEdicaoDeLancamento && !Tronco.IncluindoNaLinha;
    public bool FormularioAberto
    {
        get => _formularioAberto;
        set
        {
            if (SetProperty(ref _formularioAberto, value))
            {
                OnPropertyChanged(nameof(MostraFormularioDeBaixo));
                OnPropertyChanged(nameof(RotuloDoFormulario));
            }
        }
    }
    // O formulário de baixo e a escrita na linha NÃO convivem: SEM o botão,
    // a linha aberta fica papel do lançamento.
    public bool MostraBotaoDoFormulario => !EmEdicaoDeLancamento && !Tronco.IncluindoNaLinha;
    public string RotuloDoFormulario => _formularioAberto
        ? "Fechar o formulário"
        : "Registrar com todos os campos ou transferir";

    public RelayCommand AlternarFormularioCommand => _cmdAlternarFormularioCommand
        ??= new RelayCommand(() => FormularioAberto = !FormularioAberto);

    /// <summary>Abre a inclusão na linha: limpa os campos, põe a data de hoje,
    /// volta o tipo para despesa e pede o foco na linha (também no espelho).</summary>
    public void ComecarInclusaoNaLinha()
    {
        // Only one editor is open at a time: an edit already in progress is cancelled before the
        // inline inclusion opens.
        if (EmEdicaoDeLancamento) // duas escritas não abertas de uma vez
            CancelarEdicaoLancamentoCommand.Execute(null);
        NovaData = HojeNaTela();
        NovaDescricao = "";
        NovoValor = "";
        NovasParcelas = "";
        NovaParcelaAtual = "";
        LimparRepeticao();
        // While the inline inclusion is open, the sign comes from the chosen type, and the type
        // starts as expense until the user picks another.
        _sinalPeloTipo = true;
        _tipoEscolhidoAMao = false;
        _tipoDoNovo = 0;
        TransfDestino = null;
        NotificarTipoDoNovo();
        NovaCategoria = CategoriasDoLancamento.Count > 0 ? CategoriasDoLancamento[0] : null;
        ResultadoLancamento = AjudaDaInclusao;
        _vozDeGesto = false;
        // The mirror trunk is opened too, so both views show the same inclusion state.
        Tronco.IncluindoNaLinha = true;
        if (TroncoEspelho is { } espelho)
            espelho.IncluindoNaLinha = true;
        OnPropertyChanged(nameof(ResultadoLancamento));
        OnPropertyChanged(nameof(MostraFormularioDeBaixo));
        OnPropertyChanged(nameof(MostraBotaoDoFormulario));
        _rascunhoAvisado = null;
        Tronco.PedirFocoNaInclusao();
        TroncoEspelho?.PedirFocoNaInclusao();
    }

    // O Despesa/Receita/Transferência do formulário: 0 despesa, 1 receita,
    // 2 transferência.
    public int TipoDoNovo
    {
        get => _tipoDoNovo;
        set => EscolherTipoDoNovo(value);
    }
    public bool NovoEhDespesa
    {
        get => _tipoDoNovo == 0;
        set { if (value) EscolherTipoDoNovo(0); else NotificarTipoDoNovo(); }
    }
    public bool NovoEhReceita
    {
        get => _tipoDoNovo == 1;
        set { if (value) EscolherTipoDoNovo(1); else NotificarTipoDoNovo(); }
    }
    public bool NovoEhTransferencia
    {
        get => _tipoDoNovo == 2;
        set { if (value) EscolherTipoDoNovo(2); else NotificarTipoDoNovo(); }
    }
    public bool MostraCategoriaNoNovo => _tipoDoNovo != 2;
    public string RotuloDaInclusao => _tipoDoNovo == 2
        ? "Registrar a transferência"
        : "Registrar o lançamento";

    private void EscolherTipoDoNovo(int tipo)
    {
        if (tipo is < 0 or > 2) return;
        // Switching to transfer is refused when there is no other side. Notifying anyway makes the
        // radio buttons fall back to the type that is actually in effect.
        if (tipo == 2 && tipo != _tipoDoNovo && !PodeEscolherTransferencia)
        { NotificarTipoDoNovo(); return; } // não troca, e diz POR QUÊ
        // Clicking the type that is already selected still counts as a manual choice before
        // returning.
        _tipoEscolhidoAMao = true;
        if (tipo == _tipoDoNovo) { NotificarTipoDoNovo(); return; }
        int anterior = _tipoDoNovo;
        _tipoDoNovo = tipo;
        if (tipo == 2)
        {
            // Na EDIÇÃO guarda categoria e retenções para devolver no
            // arrependimento.
            if (EmEdicaoDeLancamento)
                _antesDaTransferencia = (NovaCategoria, NovoIrRetido, NovoInssRetido, NovaFontePagadora);
            if (CategoriasDoLancamento.Count > 0) NovaCategoria = CategoriasDoLancamento[0];
            NovasParcelas = ""; NovaParcelaAtual = ""; // transferência não parcela
            NovoIrRetido = ""; NovoInssRetido = ""; NovaFontePagadora = "";
        }
        else
        {
            // Choosing expense or income also sets the sign a later transfer will follow: expense
            // gives an outgoing (−1) transfer and income an incoming one.
            _sinalDaTransferenciaNaEdicao = tipo == 0 ? -1 : 1;
            if (EmEdicaoDeLancamento && anterior == 2)
            {
                // Ao voltar, restaura o que a categoria tinha antes de ir
                // para a transferência.
                if (_antesDaTransferencia is var s && s.HasValue)
                {
                    NovaCategoria = s.Value.Item1;
                    NovoIrRetido = s.Value.Item2;
                    NovoInssRetido = s.Value.Item3;
                    NovaFontePagadora = s.Value.Item4;
                    _antesDaTransferencia = null;
                }
                // Returning from transfer in an edit resets the linked destination to the first
                // option in the list.
                if (TransferenciaDaLinha is { Id: not 0 } && DestinosDaLinha.Count > 0)
                    TransferenciaDaLinha = DestinosDaLinha[0];
            }
        }
        NotificarTipoDoNovo();
    }

    private void NotificarTipoDoNovo()
    {
        foreach (var n in new[] { nameof(TipoDoNovo), nameof(NovoEhDespesa), nameof(NovoEhReceita), nameof(NovoEhTransferencia), nameof(MostraCategoriaNoNovo), nameof(RotuloDaInclusao), nameof(PertinenciaDoNovo), nameof(PodeEscolherTransferencia), nameof(MotivoSemTransferencia), nameof(TemMotivoSemTransferencia), nameof(MostraDestinoDaEdicao), nameof(RotuloDoDestinoDaEdicao) })
            OnPropertyChanged(n);
        if (NovaCategoria is not null) NotificarEmprestimoTomado();
    }

    /// <summary>A Transferência do formulário pede o OUTRO LADO — e na conta sem outra conta
    /// ativa o lado não existe: a opção fica indisponível e o motivo é dito.</summary>
    public bool PodeEscolherTransferencia
        => EmEdicaoDeLancamento ? MostraTransferenciaDaLinha : ContasDestino.Count > 0;

    public string MotivoSemTransferencia => PodeEscolherTransferencia
        ? ""
        : EmEdicaoDeLancamento && VinculaAplicacao
            ? "A transferência não se aplica: esta linha é aporte, resgate ou rendimento de uma aplicação, e o dinheiro já troca de lugar pela aplicação."
            : "A transferência não se aplica: não há outra conta ativa para o dinheiro ir ou vir.";

    public bool TemMotivoSemTransferencia => MotivoSemTransferencia.Length > 0;

    /// <summary>O destino da Transferência na EDIÇÃO aparece só com a Transferência
    /// escolhida e quando a linha admite transferência.</summary>
    public bool MostraDestinoDaEdicao =>
        EmEdicaoDeLancamento && _tipoDoNovo == 2 && MostraTransferenciaDaLinha;

    /// <summary>O rótulo segue o SINAL da linha: "Veio da conta" numa linha
    /// positiva, "Para a conta" numa negativa.</summary>
    public string RotuloDoDestinoDaEdicao =>
        _sinalDaTransferenciaNaEdicao >= 0 ? "Veio da conta" : "Para a conta";

    /// <summary>O valor com o sinal do tipo: despesa negativa, receita positiva;
    /// a Transferência segue o sinal da linha (§8.3).</summary>
    public decimal ValorComSinalDoTipo(decimal digitado)
    {
        // The typed sign is ignored: only the type decides whether the value is positive or
        // negative.
        var absoluto = Math.Abs(digitado);
        return _tipoDoNovo switch
        {
            0 => -absoluto,
            1 => absoluto,
            _ => _sinalDaTransferenciaNaEdicao < 0 ? -absoluto : absoluto,
        };
    }

    // Na inclusão, o valor JÁ DIGITADO vale tanto quanto o do botão: o
    // gesto do teclado (Enter no valor) e o escreva do extrato (v1.39).
    private decimal? ValorDoFormularioComSinal()
    {
        var lido = DinheiroDigitado.Ler(NovoValor ?? "", true);
        if (!lido.EhOk) return null;
        // Outside of sign-by-type mode, the typed value keeps the sign it was entered with. An
        // unreadable value gives null and nothing is recorded.
        return _sinalPeloTipo ? ValorComSinalDoTipo(lido.Valor) : lido.Valor;
    }

    /// <summary>Sai do tipo da edição: o sinal pelo tipo só vale com uma
    /// inclusão na linha aberta; fora dela volta ao clássico despesa.</summary>
    private void SairDoTipoDaEdicao()
    {
        _antesDaTransferencia = null;
        // Sign-by-type stays on only if either trunk still has an inline inclusion open. Otherwise
        // the type goes back to expense.
        _sinalPeloTipo = Tronco.IncluindoNaLinha || TroncoEspelho is { IncluindoNaLinha: true };
        if (!_sinalPeloTipo) _tipoDoNovo = 0;
        NotificarTipoDoNovo();
    }

    /// <summary>Fecha a linha criada para o lançamento. Com rascunho, avisa
    /// uma vez (o que está na tela e não foi gravado) e fecha na segunda.</summary>
    public RelayCommand FecharInclusaoNaLinhaCommand => _cmdFecharInclusaoNaLinhaCommand
        ??= new RelayCommand(() =>
        {
            // The draft is keyed by description and value together. A single "|" means both are
            // empty and the line closes without asking. After a warning, editing either field arms
            // the warning again.
            var rascunho = NovaDescricao + "|" + NovoValor;
            // The first close with something typed only warns. A second close with the same draft
            // discards it.
            if (rascunho != "|" && _rascunhoAvisado != rascunho)
            {
                _rascunhoAvisado = rascunho;
                ResultadoLancamento =
                    "Há um lançamento digitado nesta linha e ele não foi gravado. "
                    + "Para descartar, feche de novo (o botão «Fechar a inclusão» ou Esc).";
                OnPropertyChanged(nameof(ResultadoLancamento));
                return;
            }
            _rascunhoAvisado = null;
            Tronco.IncluindoNaLinha = false;
            if (TroncoEspelho is { } espelho) espelho.IncluindoNaLinha = false;
            _sinalPeloTipo = false;
            _tipoDoNovo = 0;
            NotificarTipoDoNovo();
            NovaData = "";
            NovaDescricao = "";
            NovoValor = "";
            NovasParcelas = "";
            NovaParcelaAtual = "";
            ResultadoLancamento = "";
            OnPropertyChanged(nameof(ResultadoLancamento));
            OnPropertyChanged(nameof(MostraFormularioDeBaixo));
            OnPropertyChanged(nameof(MostraBotaoDoFormulario));
        });

    // As importações que trouxeram lançamentos a esta conta.
    public bool TemImportacoes => ImportacoesDaConta.Count > 0;
    public string ImportacoesRotulo => Plural.De(ImportacoesDaConta.Count, "importação", "importações");

    public string? ResultadoImportacoes
    {
        get => _resultadoImportacoes;
        private set => SetProperty(ref _resultadoImportacoes, value);
    }

    public ImportacaoDaConta? ImportacaoEscolhida
    {
        get => _importacaoEscolhida;
        set
        {
            if (SetProperty(ref _importacaoEscolhida, value))
            {
                OnPropertyChanged(nameof(ImportacaoSemPergunta));
                OnPropertyChanged(nameof(ImportacaoTemPergunta));
            }
        }
    }
    public bool ImportacaoSemPergunta => ImportacaoEscolhida is { SemPergunta: true };
    public bool ImportacaoTemPergunta => ImportacaoEscolhida is { TemPergunta: true };

    // O desfazer da importação apaga linhas de dinheiro real do extrato:
    // dois toques — o primeiro arma com o teor na tela e na pergunta, o
    // segundo desfaz.
    private void RecarregarImportacoes()
    {
        // A pending undo takes precedence over the current selection when restoring it, so after
        // the list is rebuilt the row holding the armed question is the one still selected.
        var escolhidaAntes = _desfazerPendente is { } pend ? pend : ImportacaoEscolhida?.OrigemId;
        ImportacoesDaConta.Clear();
        // As MAIS recentes primeiro (ORDER BY o.id DESC), doze no máximo.
        // O tipo no rótulo, e não no nome: a escolha entre desfazer um import
        // do OFX e um da CORRETAGEM andava pela lupa (id e data).
        foreach (var (id, tipo, importadoEm, qtd) in _conn.Query<(long, string, string, long)>(
            "SELECT o.id, o.tipo, o.importado_em, count(l.id) FROM origem_import o "
            + "JOIN lancamento l ON l.origem_id = o.id WHERE l.conta_id = @c "
            + "GROUP BY o.id ORDER BY o.id DESC LIMIT 12", new { c = ContaId }))
        {
            // The stored timestamp is read as UTC and shown in local time. If it can't be parsed,
            // the raw text is shown as it is rather than dropped.
            var quando = DateTimeOffset.TryParse(importadoEm, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var at)
                ? at.ToLocalTime().ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture)
                : importadoEm;
            var origem = tipo switch
            {
                "open-finance" => "Open Finance",
                "ofx" => "arquivo OFX",
                "nota" => "nota de corretagem",
                _ => tipo,
            };
            ImportacoesDaConta.Add(new ImportacaoDaConta(
                // O primeiro toque diz O QUE vai apagar.
                id,
                $"{quando} · {origem} · {Plural.De(qtd, "lançamento", "lançamentos")}",
                _desfazerPendente == id
                    ? $"Desfazer esta importação? Os {Plural.De(qtd, "lançamento", "lançamentos")} dela saem desta conta (os já conferidos com o extrato impedem)."
                    : null));
        }
        // O id escolhido antes do Recarregar: o clear zera a seleção, e o
        // FirstOrDefault de baixo pegaria a primeira da lista.
        ImportacaoEscolhida = ImportacoesDaConta.FirstOrDefault(i => i.OrigemId == escolhidaAntes)
            ?? ImportacoesDaConta.FirstOrDefault();
        OnPropertyChanged(nameof(TemImportacoes));
        OnPropertyChanged(nameof(ImportacoesRotulo));
    }

    public RelayCommand<long?> DesfazerImportacaoCommand => _cmdDesfazerImportacaoCommand
        ??= new RelayCommand<long?>((id) =>
        {
            if (id is not { } origemId) return;
            // The first tap on a different import only arms it and shows the question. Only a
            // second tap on the same id deletes anything. Arming another import replaces the one
            // that was pending.
            if (_desfazerPendente != origemId)
            {
                _desfazerPendente = origemId;
                ResultadoImportacoes = "";
                RecarregarImportacoes(); // o rótulo do arquivo aparece na pergunta
                return;
            }
            // The pending state is cleared before the attempt, so a failure never leaves a second
            // tap waiting to delete.
            _desfazerPendente = null;
            try
            {
                ExigirEscrita();
                var svc = new BRABELIX.Import.Pipeline.ImportService(_conn);
                var r = svc.Desfazer(origemId);
                ResultadoImportacoes = r.Conciliados > 0
                    ? $"Nada foi desfeito: {Plural.De(r.Conciliados, "lançamento", "lançamentos")} desta importação já foram conferidos com o extrato."
                    : $"Importação desfeita: {Plural.De(r.Removidos, "lançamento", "lançamentos")} saíram desta conta."
                      + (r.ParesDesfeitos > 0
                          ? $" {Plural.De(r.ParesDesfeitos, "transferência desfeita", "transferências desfeitas")} — a linha da outra conta ficou."
                          : "");
            }
            catch (Exception ex)
            {
                ResultadoImportacoes = "Não deu para desfazer: " + MensagemDeErroDaBase.Para(ex, "gravação");
            }
            // The whole screen reloads whether the undo worked or failed, because balances, lines
            // and the import list may all have changed.
            Recarregar();
        });

    public RelayCommand<long?> CancelarDesfazerImportacaoCommand => _cmdCancelarDesfazerImportacaoCommand
        ??= new RelayCommand<long?>(_ =>
        {
            _desfazerPendente = null;
            ResultadoImportacoes = "Nada foi desfeito.";
            RecarregarImportacoes();
        });

    private void RecarregarAvisoTortos()
    {
        var tortos = _extrato.LancamentosComDataImpossivel(ContaId);
        if (tortos.Count == 0) { AvisoDataImpossivel = null; return; }
        var brt = CultureInfo.GetCultureInfo("pt-BR");
        // At most three of the impossible-date entries are listed. Any beyond that are only hinted
        // at with "(e mais…)".
        var quais = string.Join(" · ", tortos.Take(3).Select(t => $"«{t.Data} · {(string.IsNullOrWhiteSpace(t.Descricao) ? "sem descrição" : t.Descricao)} · {t.Valor.ToString("N2", brt)}»"));
        AvisoDataImpossivel = $"{Plural.De(tortos.Count, "lançamento", "lançamentos")} com DATA IMPOSSÍVEL estão fora de todo saldo: {quais}"
            + (tortos.Count > 3 ? " (e mais…)" : "")
            + " — vieram de import antigo; corrija a data ou exclua a linha.";
    }

    public bool SemMovimento => Linhas.Count == 0;

    public string MensagemVazio => "Nenhum lançamento neste período. Importe um extrato OFX ou lance manualmente.";

    public int PeriodoMeses => MesesDoGrafico;

    private static bool MesmaCompetencia(string competencia, DateTime mes)
        => competencia == mes.ToString("MM/yyyy", CultureInfo.InvariantCulture)
           || competencia == mes.ToString("yyyy-MM", CultureInfo.InvariantCulture);

    /// <summary>O fim do período é HOJE da BASE por inteiro (v1.32): o mês
    /// corrente é a cabeça da linha. Sem base hidratada (HOJE do ano 1), o
    /// relógio local.</summary>
    private void RecarregarGrafico()
    {
        GraficoBarras.Clear();
        var hoje = HojeDaTela.De(_hojeIso);
        // The period covers PeriodoMeses months and ends with the current month. With 12 months
        // and today in 07/2025, it starts in 08/2024 and ends on 31/07/2025.
        var ini = hoje.AddMonths(-(PeriodoMeses - 1));
        // The period ends on the last day of the current month, so entries already dated later
        // this month also count toward the bar.
        var fim = new DateTime(hoje.Year, hoje.Month, DateTime.DaysInMonth(hoje.Year, hoje.Month));
        var meses = _extrato.ResultadoMensal(ContaId, $"{ini:yyyy-MM}-01", fim.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        GraficoSemMovimento = meses.Count == 0;
        if (!GraficoSemMovimento)
        {
            var maior = 0m;
            foreach (var m in meses)
            {
                var a = Math.Abs(m.Resultado);
                if (a > maior) maior = a;
            }
            // When every month sums to zero the divisor becomes 1, so the bar heights come out 0
            // and nothing divides by zero.
            if (maior == 0m) maior = 1; // barras vazias de meses zerados
            // Both the floor and the top start at the first month, so even a single month has a
            // defined range. The variable named atual ends up holding the highest accumulated
            // balance in the period.
            var minAcum = meses[0].Acumulado;
            var atual = meses[0].Acumulado;
            foreach (var m in meses)
            {
                if (m.Acumulado < minAcum) minAcum = m.Acumulado;
                if (m.Acumulado > atual) atual = m.Acumulado;
            }
            var escala = atual - minAcum;
            // With a flat accumulated balance the range becomes 1, so every point gets Y = 0 and
            // there is no division by zero.
            if (escala == 0) escala = 1; // período sem variação
            // O topo da linha é o maior acumulado, o chão o menor: a linha
            // ocupa a altura toda das barras (2×AlturaMeia).
            var porCompetencia = meses.ToDictionary(r => r.Competencia);
            var pontos = new StringBuilder();
            var pontosValidos = 0;
            double ultimoX = 0, ultimoY = 0;
            var BRT = CultureInfo.GetCultureInfo("pt-BR");
            // O rótulo de acumulado de CADA mês das barras (o saldo); o mês
            // parado repete o último valor. A competência se acha PELO MÊS,
            // não pela posição na lista.
            string acumuladoMes = "";
            for (var i = 0; i < PeriodoMeses; i++)
            {
                var mes = ini.AddMonths(i);
                // The month is matched by value and not by position in the list, because
                // ResultadoMensal may skip empty months and MesmaCompetencia accepts both
                // "MM/yyyy" and "yyyy-MM" keys.
                var chave = porCompetencia.Keys.FirstOrDefault(k => MesmaCompetencia(k, mes));
                if (chave is null)
                {
                    // O eixo CONTÍNUO: o mês sem movimento entra VAZIO.
                    GraficoBarras.Add(new BarraMesVM(
                        mes.ToString("yyyy-MM", CultureInfo.InvariantCulture), "", true, 0, 0,
                        true, "—", acumuladoMes));
                    continue;
                }
                var m = porCompetencia[chave];
                // Bar height is proportional to the month's result against the largest absolute
                // result, capped at AlturaMeiaPx. Example with the largest month at 2.000,
                // AlturaMeiaPx 40 and a month of −500: 500/2.000 × 40 = 10 px, drawn below the
                // axis.
                var altura = (double)(Math.Abs(m.Resultado) / maior) * AlturaMeiaPx;
                // Any nonzero month gets at least 3 px. A month of 1,00 next to a largest of
                // 10.000 would otherwise come out a fraction of a pixel tall and look the same as
                // a month with zero movement.
                if (m.Resultado != 0m && altura < 3) altura = 3; // barra invisível num mês pequeno
                // A month without movement reuses the last accumulated label, which is empty
                // before the first month that has movement.
                acumuladoMes = "acum. " + (m.Acumulado < 0 ? "−" : "") + Math.Abs(m.Acumulado).ToString("N0", BRT);
                GraficoBarras.Add(new BarraMesVM(
                    m.Competencia,
                    m.Resultado.ToString("N2", BRT),
                    m.Resultado >= 0,
                    m.Resultado >= 0 ? altura : 0,
                    m.Resultado < 0 ? altura : 0,
                    false,
                    (m.Resultado < 0 ? "−" : "+") + Math.Abs(m.Resultado).ToString("N0", BRT),
                    acumuladoMes));
                // O ponto centrado na barra: X = posição da coluna + centro.
                var times = i * LarguraBarraPx + 8;
                // The line's Y is measured down from the highest accumulated balance: the peak
                // month sits at 0 and the lowest at 2×AlturaMeiaPx. Example with AlturaMeiaPx 40,
                // accumulated values running 100 to 500 and a month at 300: (500−300)/400 × 80 =
                // 40 px.
                var topo = (double)((atual - m.Acumulado) / escala) * (AlturaMeiaPx * 2);
                pontos.AppendFormat(CultureInfo.InvariantCulture, "{0:0.#},{1:0.#} ", times, topo);
                pontosValidos++;
                ultimoX = times;
                ultimoY = topo;
            }
            // Ponto único não traça a linha: vira um traço curto de 8 px em
            // volta dele.
            if (pontosValidos == 1)
                pontos.Clear().AppendFormat(CultureInfo.InvariantCulture, "{0:0.#},{1:0.#} {2:0.#},{3:0.#}", ultimoX - 4, ultimoY, ultimoX + 4, ultimoY);
            PontosLinha = pontos.ToString().TrimEnd();
        }
        else
            PontosLinha = "";
        OnPropertyChanged(nameof(GraficoSemMovimento));
        OnPropertyChanged(nameof(PontosLinha));
        OnPropertyChanged(nameof(GraficoValoresFmt));
        OnPropertyChanged(nameof(TemGraficoValores));
    }

    // Os valores dos meses com movimento, em ordem — a calha dos leitores
    // de tela E o rodapé VISÍVEL do gráfico. O vazio mente: "—", nunca zero.
    public string GraficoValoresFmt
    {
        get
        {
            var partes = GraficoBarras.Where(b => !b.SemMovimento).Select(b => b.Rotulo).ToList();
            // Months without movement are left out entirely rather than shown as zero.
            return partes.Count == 0 ? "" : string.Join(" · ", partes);
        }
    }

    public bool TemGraficoValores => GraficoBarras.Any(b => !b.SemMovimento);
    public string GraficoMensagemVazio => "Sem lançamentos no período — o gráfico fica vazio de propósito (ausência não é zero).";
}
