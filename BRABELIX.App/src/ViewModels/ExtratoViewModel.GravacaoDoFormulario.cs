/*
 * Saves the statement form of this view model as a new entry, an edit, a transfer or an
 * installment purchase, and reports the outcome in ResultadoLancamento. Form fields go through a
 * fixed chain of checks, and the first refusal writes its message and stops before anything is
 * written. The fields _compraIgualConfirmada and _aberturaRepetidaPendente each remember one
 * refused attempt, so clicking again with identical data confirms it. After a single entry is
 * created, side records such as observation, tags, dividend, loans and repetition are attached.
 * The form is then reset for the next entry. Small helpers read the form row, build category keys
 * and expose category options.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Media.Imaging;
using Microsoft.Data.Sqlite;
using BRABELIX.App.Services;
using BRABELIX.Data;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.ViewModels;

public sealed partial class ExtratoViewModel : ViewModelBase, BRABELIX.App.Services.IOfereceSelecao
{
    public static readonly TimeSpan VidaDoComprovanteAberto = TimeSpan.FromHours(12);

    private static readonly string[] TabelasQueCaem =
        { "lancamento_parte", "lancamento_id_externo_apelido", "of_pendente", "evento_aplicacao" };

    private static readonly string[] TabelasDoElo =
        { "darf", "operacao", "evento_exterior", "cripto_operacao" };

    /// <summary>
    /// new CultureInfo yields a separate writable pt-BR instance, while GetCultureInfo on the next
    /// line returns the shared cached read-only one; they are distinct objects even though both
    /// format as pt-BR.
    /// </summary>
    private static readonly CultureInfo BrDaDivisao = new CultureInfo("pt-BR");
    private static readonly CultureInfo BrBaixa = CultureInfo.GetCultureInfo("pt-BR");

    public static readonly IReadOnlyList<string> OpcoesDeRepeticao =
        new[] { "Não repete", "Todo mês", "A cada N meses" };

    /// <summary>
    /// A null Codigo becomes "~", so a category without a code ("~|Aluguel") keys differently from
    /// one with an empty code ("|Aluguel") and from one coded "3.1" ("3.1|Aluguel").
    /// </summary>
    internal static string ChaveDaCategoria(Categoria c) => (c.Codigo ?? "~") + "|" + c.Nome;

    /// <summary>O bem (Id + descrição) de imobilizado do lançamento, se dele provém.</summary>
    public sealed record BemOpcao(long? Id, string Descricao);

    public sealed partial record CategoriaOpcao(long? Id, string Nome, bool EhClasse = false, string Folhas = "",
        string Tratamento = null, string Natureza = null, string Icone = null, bool DaLinhaEmEdicao = false)
        : BRABELIX.App.Services.IOpcaoDeCategoria
    {
      string BRABELIX.App.Services.IOpcaoDeCategoria.IconeDaOpcao => Icone;
      /// <summary>
      /// Classes group leaf categories and cannot receive an entry, which is why
      /// GravarLancamentoDoFormulario refuses them.
      /// </summary>
      public bool Selecionavel => !EhClasse;
      long? BRABELIX.App.Services.IOpcaoDeCategoria.IdDaCategoria => Id;
      string BRABELIX.App.Services.IOpcaoDeCategoria.TextoDaOpcao => Nome.Trim();
      /// <summary>
      /// Indentation encodes depth at two spaces per level: "    Luz" has four leading spaces, so
      /// its level is 2, and TextoDaOpcao trims them away for display.
      /// </summary>
      int BRABELIX.App.Services.IOpcaoDeCategoria.NivelDaOpcao => Nome.TakeWhile(ch => ch == ' ').Count() / 2;
      public override string ToString() => Nome.Trim(); }

    /// <summary>
    /// Returns a text to show for a grid row, or "" when nothing applies. A non-empty result from
    /// ConcedidoNovoDaCelula wins and skips the borrowed-loan checks entirely.
    /// </summary>
    private string EmprestimoTomadoDaCelula(long id, long? categoriaId, decimal valor)
    {
        var concedido = ConcedidoNovoDaCelula(id, categoriaId, valor);
        if (!string.IsNullOrEmpty(concedido))
            return concedido;

        var tomado = new EmprestimoTomadoDoLancamento(_conn);
        // The timestamp is UTC in a fixed invariant ISO pattern, so the stored text does not
        // depend on the machine's culture.
        var agora = PerfilDoProcesso.Relogio().Agora.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

        // A positive inflow in a loan-received category with no contract yet is handed to review
        // as an incoming entry (true).
        if (EhEmprestimoRecebido(categoriaId) && valor > 0m && tomado.ContratoDaEntrada(id) is null)
            return tomado.ParaRevisar(id, true, agora);

        // A negative amount in a loan-payment or loan-received category whose debit has no
        // situation yet goes to review as an outgoing entry (false).
        if ((EhPagamentoDeEmprestimo(categoriaId) || EhEmprestimoRecebido(categoriaId))
            && valor < 0m && tomado.SituacaoDoDebito(id) == null)
            return tomado.ParaRevisar(id, false, agora);

        return "";
    }

    private decimal? ValorDaLinhaDoFormulario()
    {
        // Whitespace and a leading minus are stripped before parsing, so the typed sign never
        // matters here; unreadable or zero input gives null rather than a value.
        var lido = DinheiroDigitado.Ler((NovoValor ?? "").Trim().TrimStart('-'), false);
        if (!lido.EhOk || lido.Valor == 0m)
            return null;
        return Math.Abs(lido.Valor);
    }

    /// <summary>
    /// A null date field is read as an empty string instead of being passed on as null.
    /// </summary>
    private string DataDaLinhaDoFormulario() => DataDoDominio.LerParaIso(NovaData ?? "");

    /// <summary>
    /// Runs the whole save from the form. Every refusal writes ResultadoLancamento, and each early
    /// return raises its own property-change notice because it leaves before the final one. Any
    /// exception inside the try becomes a user message instead of escaping.
    /// </summary>
    private void GravarLancamentoDoFormulario()
    {
        ResultadoLancamento = null;
        if (Barrado(out var barrado))
        {
            ResultadoLancamento = barrado;
            OnPropertyChanged(nameof(ResultadoLancamento));
            return;
        }

        try
        {
            // Line breaks and the spaces around them collapse into one space: "Aluguel\r\n  março"
            // becomes "Aluguel março", keeping the description on a single line.
            if ((NovaDescricao ?? "").IndexOfAny(new[] { '\r', '\n' }) >= 0)
                NovaDescricao = Regex.Replace(NovaDescricao, @"\s*[\r\n]+\s*", " ");

            var iso = DataDoDominio.LerParaIso(NovaData);
            // Either the domain parser rejecting the text or DateTime.TryParse failing on its ISO
            // output leads to the same refusal message.
            if (iso == null || !DateTime.TryParse(iso, out var data))
            {
                ResultadoLancamento = VozDaDataRecusada(NovaData);
            }
            else if (data.Year < 1900 || data.Year > 2100)
            {
                ResultadoLancamento = $"Ano {data.Year} fora do intervalo 1900–2100 — confira a data digitada.";
            }
            else
            {
                var lido = DinheiroDigitado.Ler(NovoValor, true);
                if (!lido.EhOk)
                {
                    // The hint appended to a parse error depends on the mode: when the type gives
                    // the sign, the user is told amounts are always positive; otherwise that
                    // negative means an outflow.
                    ResultadoLancamento = lido.Mensagem + (_sinalPeloTipo
                        ? " (o valor é sempre positivo: Despesa, Receita ou Transferência dizem o sentido)."
                        : " (negativo para saída).");
                }
                else if (Math.Abs(lido.Valor) >= 1_000_000_000_000m)
                {
                    ResultadoLancamento = VozDoTetoDoValor;
                }
                else if (RecusaDaDescricao() is { } recusaDaDescricao)
                {
                    ResultadoLancamento = recusaDaDescricao;
                }
                else if (EditandoLancamentoId is long editando)
                {
                    // In edit mode a transfer (type 2) needs a destination account with a positive
                    // Id; otherwise nothing is saved and the edit state is notified.
                    if (_sinalPeloTipo && _tipoDoNovo == 2
                        && (TransferenciaDaLinha is null || TransferenciaDaLinha.Id <= 0))
                    {
                        ResultadoLancamento = "Escolha a conta em «" + RotuloDoDestinoDaEdicao
                            + "» (ou volte o tipo para Receita ou Despesa). Nada foi gravado.";
                        NotificarEdicaoDeLancamento();
                        return;
                    }
                    // When the type gives the sign, the typed amount is re-signed by
                    // ValorComSinalDoTipo before saving; otherwise it is saved as typed.
                    SalvarEdicaoDeLancamento(editando, data.ToString("yyyy-MM-dd"),
                        _sinalPeloTipo ? ValorComSinalDoTipo(lido.Valor) : lido.Valor);
                }
                else
                {
                    var conta = _contas.Obter(ContaId);
                    // An archived account refuses new entries; an account that Obter cannot find
                    // (null) passes this check.
                    if (conta != null && !conta.Ativa)
                    {
                        ResultadoLancamento = "A conta «" + conta.Nome
                            + "» está ARQUIVADA: ela não recebe lançamento novo. Reative-a em Cadastros › Contas. Nada foi gravado.";
                        OnPropertyChanged(nameof(ResultadoLancamento));
                        return;
                    }

                    // Records that a minus was typed while the type decides the sign, so
                    // VozDoSinalIgnorado can be appended to the success message later.
                    bool sinalIgnorado = _sinalPeloTipo && lido.Valor < 0m;
                    decimal valor = lido.Valor;
                    if (_sinalPeloTipo)
                    {
                        if (_tipoDoNovo == 2)
                        {
                            TransferirPelaInclusao(data, Math.Abs(valor));
                            // The sign notice is appended only when the transfer's message starts
                            // with "Transferência de"; any other message from
                            // TransferirPelaInclusao is left untouched.
                            if (sinalIgnorado && (ResultadoLancamento ?? "").StartsWith("Transferência de", StringComparison.Ordinal))
                                ResultadoLancamento += VozDoSinalIgnorado;
                            OnPropertyChanged(nameof(ResultadoLancamento));
                            return;
                        }
                        // Type 0 forces the amount negative and any other non-transfer type forces
                        // it positive: typing -50 with type 1 stores +50 and marks the sign as
                        // ignored.
                        valor = _tipoDoNovo == 0 ? -Math.Abs(valor) : Math.Abs(valor);
                    }

                    // The repetition is validated here, but it is applied only at the end, after
                    // the entry exists.
                    var recusaDaRepeticao = RecusaDaRepeticao(data, out var repeticao);
                    if (recusaDaRepeticao != null)
                    {
                        ResultadoLancamento = recusaDaRepeticao;
                        OnPropertyChanged(nameof(ResultadoLancamento));
                        return;
                    }

                    var categoria = NovaCategoria;
                    // Its Folhas text lists the leaf categories the user should pick instead.
                    if (categoria != null && categoria.EhClasse)
                    {
                        ResultadoLancamento = $"«{categoria.Nome.Trim()}» é uma CLASSE — o dinheiro cai na "
                            + $"específica, para o fiscal e o orçamento enxergarem: {categoria.Folhas}.";
                        OnPropertyChanged(nameof(ResultadoLancamento));
                        return;
                    }

                    // A non-blank field must parse to an integer of at least 1. A value of 1
                    // passes this check but matches neither installment branch below, so it is
                    // saved as a single entry.
                    if (!string.IsNullOrWhiteSpace(NovasParcelas)
                        && (!int.TryParse(NovasParcelas.Trim(), out var parcelasDigitadas) || parcelasDigitadas < 1))
                    {
                        ResultadoLancamento = "«" + NovasParcelas.Trim()
                            + "» não é um número de parcelas: digite de 2 a 120, ou deixe em branco para lançar à vista. Nada foi gravado.";
                        OnPropertyChanged(nameof(ResultadoLancamento));
                        return;
                    }

                    // Both the total and the current installment must be at least 2 to take this
                    // branch. With current 4 and total 10, installments 4/10 through 10/10 are
                    // created, one per statement starting from the typed date.
                    if (int.TryParse(NovasParcelas.Trim(), out var total) && total >= 2
                        && int.TryParse(NovaParcelaAtual.Trim(), out var atual) && atual >= 2)
                    {
                        var br = CultureInfo.GetCultureInfo("pt-BR");
                        var descricaoDaCompra = string.IsNullOrWhiteSpace(NovaDescricao) ? "compra parcelada" : NovaDescricao.Trim();
                        var compra = new ParcelamentoDeCartaoService(_conn).LancarParcelasQueFaltam(
                            ContaId, data.ToString("yyyy-MM-dd"), descricaoDaCompra, NovaCategoria?.Id, valor, atual, total);
                        // The reload comes before the message, so SaldoFinalFmt is read after the
                        // new installments are in place.
                        Recarregar();
                        ResultadoLancamento =
                            $"Parcelas que faltam lançadas: da {atual}/{total} à {total}/{total}, {Plural.De(compra.Filhas.Count, "parcela", "parcelas")} de {compra.Filhas[0].Valor.ToString("N2", br)}, uma por fatura a partir de {NovaData}. "
                            + "Quando a instituição mandar a parcela pelo Open Finance ou pelo extrato do cartão, ela casa com a daqui e não entra em dobro. Excluir qualquer parcela exclui a compra INTEIRA. Saldo: "
                            + SaldoFinalFmt
                            + AprenderCategoria(NovaDescricao, NovaCategoria?.Id, compra.Mae.Id, false);
                        // Only the installment, description and amount fields are cleared; the
                        // date and category stay for the next entry.
                        NovasParcelas = "";
                        NovaParcelaAtual = "";
                        NovaDescricao = "";
                        NovoValor = "";
                        OnPropertyChanged(nameof(ResultadoLancamento));
                        return;
                    }

                    if (int.TryParse(NovasParcelas.Trim(), out var parcelas) && parcelas >= 2)
                    {
                        var br = CultureInfo.GetCultureInfo("pt-BR");
                        // The key combines date, signed amount in invariant form, installment
                        // count and trimmed description. A second click with an identical key
                        // skips the duplicate check, while changing any of these fields re-arms
                        // it.
                        var chaveDaCompra = $"{data:yyyy-MM-dd}|{valor.ToString(CultureInfo.InvariantCulture)}|{parcelas}|{(NovaDescricao ?? "").Trim()}";
                        if (_compraIgualConfirmada != chaveDaCompra
                            && CompraIgualJaExiste(data.ToString("yyyy-MM-dd"), valor, parcelas,
                                string.IsNullOrWhiteSpace(NovaDescricao) ? "compra parcelada" : NovaDescricao.Trim()))
                        {
                            _compraIgualConfirmada = chaveDaCompra;
                            ResultadoLancamento = $"Já existe uma compra igual neste cartão: mesma data, mesmo valor, {parcelas} parcelas e a mesma descrição. Se é outra compra, clique de novo para gravar. Nada foi gravado.";
                            OnPropertyChanged(nameof(ResultadoLancamento));
                            return;
                        }
                        // The key is cleared once the check is passed or skipped, so a later
                        // identical purchase gets asked again.
                        _compraIgualConfirmada = null;

                        var descricaoDaCompra = string.IsNullOrWhiteSpace(NovaDescricao) ? "compra parcelada" : NovaDescricao.Trim();
                        var compra = new ParcelamentoDeCartaoService(_conn).Comprar(
                            ContaId, data.ToString("yyyy-MM-dd"), descricaoDaCompra, NovaCategoria?.Id, valor, parcelas);
                        Recarregar();
                        // The first and last installment values are read from the service result;
                        // the last is quoted separately only when it differs from the first.
                        var primeira = compra.Filhas[0].Valor;
                        var ultima = compra.Filhas[compra.Filhas.Count - 1].Valor;
                        ResultadoLancamento =
                            $"Compra parcelada #{compra.Mae.Id}: {parcelas} parcelas de {primeira.ToString("N2", br)}"
                            + (ultima != primeira ? " (última " + ultima.ToString("N2", br) + ")" : "")
                            + ", uma por fatura a partir de " + NovaData
                            + ". Excluir qualquer parcela exclui a compra INTEIRA. Saldo: " + SaldoFinalFmt
                            + AprenderCategoria(NovaDescricao, NovaCategoria?.Id, compra.Mae.Id, false);
                        NovasParcelas = "";
                        NovaDescricao = "";
                        NovoValor = "";
                        OnPropertyChanged(nameof(ResultadoLancamento));
                        return;
                    }

                    // These four readers run in order, and each one either refuses or fills out
                    // values (IRRF, INSS, paying source, dividend) that are used after the entry
                    // is created.
                    var recusaDoIr = LerIrRetido(valor, out var irRetido);
                    if (recusaDoIr != null)
                    {
                        ResultadoLancamento = recusaDoIr;
                        OnPropertyChanged(nameof(ResultadoLancamento));
                        return;
                    }

                    var recusaDoContracheque = LerContracheque(valor, out var inssRetido, out var fontePagadora);
                    if (recusaDoContracheque != null)
                    {
                        ResultadoLancamento = recusaDoContracheque;
                        OnPropertyChanged(nameof(ResultadoLancamento));
                        return;
                    }

                    var recusaDoDividendo = RecusaDoDividendo(valor, data.ToString("yyyy-MM-dd"), out var dividendo);
                    if (recusaDoDividendo != null)
                    {
                        ResultadoLancamento = recusaDoDividendo;
                        OnPropertyChanged(nameof(ResultadoLancamento));
                        return;
                    }

                    var recusaDoEmprestimo = RecusaDoEmprestimoTomado(valor);
                    if (recusaDoEmprestimo != null)
                    {
                        ResultadoLancamento = recusaDoEmprestimo;
                        OnPropertyChanged(nameof(ResultadoLancamento));
                        return;
                    }

                    // A second opening balance for an account that already has one is refused once
                    // per key (account, date, amount); clicking again with the same data goes
                    // through.
                    if (EhDescricaoDeAbertura(NovaDescricao) && SaldoInicialJaLancado() is { } saldoInicial)
                    {
                        var chaveDaAbertura = $"{ContaId}|{data:yyyy-MM-dd}|{valor}";
                        if (_aberturaRepetidaPendente != chaveDaAbertura)
                        {
                            _aberturaRepetidaPendente = chaveDaAbertura;
                            var br = CultureInfo.GetCultureInfo("pt-BR");
                            ResultadoLancamento =
                                $"Esta conta já tem saldo inicial: {saldoInicial.Item2.ToString("N2", br)} em {DataDoDominio.ParaTela(saldoInicial.Item1)}. Um segundo soma ao saldo. "
                                + $"Para gravar mesmo assim, clique em «{RotuloDaInclusao}» de novo; nada foi gravado ainda.";
                            OnPropertyChanged(nameof(ResultadoLancamento));
                            return;
                        }
                    }
                    // This reset runs on every save that reaches this point, so any different
                    // entry drops a pending opening confirmation.
                    _aberturaRepetidaPendente = null;

                    long? categoriaId = NovaCategoria?.Id;
                    bool ehAbertura = false;
                    // An opening description with no chosen category falls back to the
                    // opening-balance category. ehAbertura then makes the message skip
                    // AprenderCategoria.
                    if (!categoriaId.HasValue && EhDescricaoDeAbertura(NovaDescricao)
                        && CategoriaDoSaldoInicial() is long categoriaDoSaldoInicial)
                    {
                        categoriaId = categoriaDoSaldoInicial;
                        ehAbertura = true;
                    }

                    var lancamento = NovoLancamento(
                        data.ToString("yyyy-MM-dd"),
                        string.IsNullOrWhiteSpace(NovaDescricao) ? null : NovaDescricao.Trim(),
                        categoriaId, valor, NovoBem?.Id, NovoBeneficiario?.Id,
                        irRetido, inssRetido, fontePagadora);

                    if (!string.IsNullOrWhiteSpace(NovaObservacao))
                        _lanc.DefinirObservacao(lancamento.Id, NovaObservacao.Trim());

                    // The beneficiary for whom the expense is made is saved only while that
                    // selector is visible.
                    if (MostraParaQuem && NovoParaQuem?.Id is long paraQuem)
                        _lanc.DefinirParaQuem(lancamento.Id, paraQuem);

                    GravarOSimDoIr(lancamento.Id);

                    // Tags are split on commas, trimmed, and empty pieces dropped: "casa, ,
                    // viagem" yields "casa" and "viagem".
                    foreach (var tag in (NovasTags ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                        _tags.Etiquetar(lancamento.Id, tag);

                    if (!string.IsNullOrWhiteSpace(NovaObservacao) || !string.IsNullOrWhiteSpace(NovasTags))
                        Recarregar();

                    // The Aplicar* calls inside this concatenation do their work while the string
                    // is built, left to right, so dividend and loan links are created only on this
                    // single-entry path.
                    ResultadoLancamento =
                        $"Lançamento #{lancamento.Id} registrado. Saldo: {SaldoFinalFmt}"
                        + (valor == 0m ? " Valor zero: o lançamento fica no extrato como registro e não muda o saldo." : "")
                        + (ehAbertura
                            ? " É o saldo de abertura da conta: entra na categoria do saldo inicial, sem pedir categoria."
                            : AprenderCategoria(lancamento.Descricao, lancamento.CategoriaId, lancamento.Id, false))
                        + (irRetido is decimal ir
                            ? " IRRF retido " + ir.ToString("N2", CultureInfo.GetCultureInfo("pt-BR")) + " guardado (vai ao Espelho e ao ajuste anual)."
                            : "")
                        + (inssRetido is decimal inss
                            ? " INSS retido " + inss.ToString("N2", CultureInfo.GetCultureInfo("pt-BR")) + " guardado."
                            : "")
                        + (fontePagadora != null ? " Fonte pagadora «" + fontePagadora + "»." : "")
                        + (TemDividendoALigar(dividendo) ? AplicarDividendo(lancamento.Id, dividendo) : "")
                        + AplicarEmprestimo(lancamento.Id)
                        + AplicarEmprestimoTomado(lancamento.Id);
                    ResultadoLancamento += AvisoDaFicha(NovaCategoria?.Id, NovoBeneficiario?.Id);

                    if (NovoBem?.Id is long bemId && _bensSaidos.TryGetValue(bemId, out var comoSaiu))
                    {
                        ResultadoLancamento += " Este bem foi " + comoSaiu
                            + ": a despesa ficará sem vínculo patrimonial VIVO (o histórico antigo continua íntegro). Continuar pagando conta de bem que saiu pode ser DOAÇÃO NOVA — registre-a se for o caso.";
                    }

                    // The warning from AplicacaoJaContada and the repetition result are appended
                    // after the ficha and asset notices, in that order.
                    ResultadoLancamento += AplicacaoJaContada.Aviso(_conn, ContaId, data.ToString("yyyy-MM-dd"), valor, lancamento.Id);
                    ResultadoLancamento += AplicarRepeticao(lancamento, repeticao);
                    if (sinalIgnorado)
                        ResultadoLancamento += VozDoSinalIgnorado;

                    NovaData = "";
                    NovaDescricao = "";
                    NovoValor = "";
                    NovaObservacao = "";
                    NovasTags = "";
                    NovoIrRetido = "";
                    NovoInssRetido = "";
                    NovaFontePagadora = "";
                    // Each picker returns to its first option, or to null when its list is empty.
                    NovaCategoria = CategoriasDoLancamento.Count > 0 ? CategoriasDoLancamento[0] : null;
                    NovoBeneficiario = BeneficiariosDoLancamento.Count > 0 ? BeneficiariosDoLancamento[0] : null;
                    NovoParaQuem = ParaQuemOpcoes.Count > 0 ? ParaQuemOpcoes[0] : null;
                    LimparDividendo();
                    LimparEmprestimo();
                    LimparEmprestimoTomado();
                    // During inline inclusion on either view, the date is refilled with today
                    // instead of staying empty, and focus returns to the inclusion row.
                    if (Tronco.IncluindoNaLinha || (TroncoEspelho?.IncluindoNaLinha ?? false))
                        NovaData = HojeNaTela();
                    Tronco.PedirFocoNaInclusao();
                    TroncoEspelho?.PedirFocoNaInclusao();
                }
            }
        }
        catch (Exception ex)
        {
            // MensagemDeErroDaBase turns the exception into readable text for the "gravação"
            // context; the final notification below then publishes it.
            ResultadoLancamento = "Não deu para lançar: " + MensagemDeErroDaBase.Para(ex, "gravação");
        }
        OnPropertyChanged(nameof(ResultadoLancamento));
    }

    /// <summary>
    /// A month in year-month form gets "-01" appended, so the check receives the first day of that
    /// month.
    /// </summary>
    private string AlertaDeApuracaoDoMes(string m) => AlertaDeApuracaoGravada(m + "-01");
}
