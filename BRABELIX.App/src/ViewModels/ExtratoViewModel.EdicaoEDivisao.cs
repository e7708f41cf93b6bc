using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// O extrato de uma conta: selecciona a conta e lê os lançamentos dela, com a categoria
/// (Alimentação…) e a subcategoria (Supermercado…) de cada um — que se materializam em
/// <c>comp_categoria</c> e <c>comp_subcategoria</c>.
/// </summary>
public sealed partial class ExtratoViewModel : ViewModelBase, IOfereceSelecao
{
    /// <summary>Grava a edição do lançamento em curso. O que não mudou continua como estava.</summary>
    private void SalvarEdicaoDeLancamento(long id, string iso, decimal valor)
    {
        // Reads the current row first: every check below compares the form against what is stored,
        // and a row deleted meanwhile stops here without touching anything.
        Lancamento? antes = _lanc.Obter(id);
        if (antes is null)
        {
            ResultadoLancamento = $"Lançamento {id} não existe mais.";
            NotificarEdicaoDeLancamento();
            return;
        }

        if (antes.TransferenciaId is not null)
        {
            // As duas pernas de uma transferência andam juntas (valor e data). Editar uma só
            // aqui deixaria o par divergente sem ninguém saber — a edição entra pelo extrato
            // de uma das contas ou a transferência se desune primeiro.
            ResultadoLancamento = "Esta linha é uma transferência entre contas: edite pelo " +
                "extrato da conta (o par muda junto) ou desuna. Nada foi gravado.";
            NotificarEdicaoDeLancamento();
            return;
        }

        // Either contract link blocks the edit, the installment plan or the financed contract
        // alike; both are checked before the reconciled confirmation so a blocked row never asks
        // for a second click.
        if (antes.ParcelaId is not null || antes.CompraParceladaId is not null)
        {
            // Uma parcela muda pelo contrato (financiamento ou compra parcelada): a linha do
            // extrato é o espelho, e editar aqui deixaria o plano desaprumado.
            ResultadoLancamento = "Esta linha é parte de uma parcela (financiamento ou compra " +
                "parcelada): ela muda pelo contrato, não por aqui. Nada foi gravado.";
            NotificarEdicaoDeLancamento();
            return;
        }

        // Lançamento conciliado: a edição continua possível (o dono manda), mas a conferência
        // foi sobre o valor e a data que estavam lá — então a gravação exige um segundo
        // toque na mesma edição, e diz por que.
        if (antes.Conciliado && _salvarLancPendente != id)
        {
            // Remembers which row asked for confirmation; a second click on the same id passes, a
            // click on another reconciled row asks again.
            _salvarLancPendente = id;
            ResultadoLancamento = "Este lançamento está CONCILIADO — editar desfaz o sentido " +
                "da conferência. Clique «Gravar a edição» de novo para gravar mesmo assim.";
            NotificarEdicaoDeLancamento();
            return;
        }
        // Cleared on every pass that gets this far, so the confirmation is spent once used and
        // does not carry over to a later edit of the same row.
        _salvarLancPendente = null;

        // A divisão amarrou a soma das partes ao valor do lançamento. Quem quer mudar o
        // valor assim decide se fica dividido — e não vem o sistema estragar a divisão
        // calada.
        if (valor != antes.Valor && _partes.EstaDividido(id))
        {
            ResultadoLancamento = "Este lançamento está dividido em partes, e a soma " +
                "delas é o valor dele: ajuste as partes (ou desfaça a divisão) antes de " +
                "mudar o valor. Nada foi gravado.";
            NotificarEdicaoDeLancamento();
            return;
        }

        // Categoria de CLASSE na edição: a mesma barreira do cadastro rápido — classe é
        // agrupamento, o dinheiro cai na folha.
        ExtratoViewModel.CategoriaOpcao? cat = NovaCategoria;
        if (cat is not null && cat.EhClasse)
        {
            ResultadoLancamento = $"«{cat.Nome.Trim()}» é uma CLASSE — o dinheiro cai na " +
                $"específica: {cat.Folhas}.";
            NotificarEdicaoDeLancamento();
            return;
        }

        // Each reader below only validates and hands back parsed values; nothing is written until
        // every one of them, and the refusals after them, has passed.
        string? erroIr = LerIrRetido(valor, out decimal? irRetido);
        if (erroIr is not null)
        {
            ResultadoLancamento = erroIr;
            NotificarEdicaoDeLancamento();
            return;
        }

        string? erroCc = LerContracheque(valor, out decimal? contraOrigem, out string? fontePagadora);
        if (erroCc is not null)
        {
            ResultadoLancamento = erroCc;
            NotificarEdicaoDeLancamento();
            return;
        }

        // Antes de gravar NADA: uma recusa do vínculo com a aplicação barra o lançamento
        // inteiro.
        string? recusa = RecusaDoVinculoDeAplicacao(valor);
        if (recusa is not null)
        {
            ResultadoLancamento = recusa;
            NotificarEdicaoDeLancamento();
            return;
        }

        // Dividendo: o que ele recusa também barra antes de gravar; o que ele aceita entra
        // depois, junto com o lançamento.
        string? erroDiv = RecusaDoDividendo(valor, iso,
            out (long AtivoId, int Ano, int Mes, string Composicao)? dividendo);
        if (erroDiv is not null)
        {
            ResultadoLancamento = erroDiv;
            NotificarEdicaoDeLancamento();
            return;
        }

        // O mesmo para o empréstimo tomado.
        string? erroEmpT = RecusaDoEmprestimoTomado(valor);
        if (erroEmpT is not null)
        {
            ResultadoLancamento = erroEmpT;
            NotificarEdicaoDeLancamento();
            return;
        }

        string? descricao = string.IsNullOrWhiteSpace(NovaDescricao) ? null : NovaDescricao.Trim();
        // Como o salvar novo: o par (tipo, inclui o ativo) manda sobre a categoria do seletor,
        // senão as fichas divergem do lançamento quando os dois estão preenchidos.
        long? categoriaId = VinculaAplicacao
            ? (CategoriaDoVinculo(VinculoTipo) ?? NovaCategoria?.Id)
            : NovaCategoria?.Id;

        // The row is written before the links below, because they all take its id and expect the
        // edited values to be stored already.
        EditarLancamento(id, iso, descricao, categoriaId, valor, irRetido, contraOrigem, fontePagadora);
        ExigirEscrita();

        // Para quem: só quando o seletor aparece; senão fica sem ninguém.
        _lanc.DefinirParaQuem(id, MostraParaQuem ? NovoParaQuem?.Id : null);

        // Runs before the "for whom" selector is reset on the next line.
        GravarOSimDoIr(id);
        NovoParaQuem = ParaQuemOpcoes.Count > 0 ? ParaQuemOpcoes[0] : null;

        _beneficiarios.VincularALancamento(id, NovoBeneficiario?.Id);
        // Warnings from each link are concatenated in this order and appended to the final
        // message; an empty string means that link had nothing to say.
        string avisos = AplicarVinculoDeAplicacao(id, iso, valor);
        avisos += AplicarTransferenciaDaLinha(id, iso, valor);
        avisos += AplicarDividendo(id, dividendo);
        avisos += AplicarEmprestimo(id);
        avisos += AplicarEmprestimoTomado(id);
        // The one-shot link fields are cleared only after all of them have been applied, because
        // the Aplicar calls read them.
        LimparDividendo();
        LimparEmprestimo();
        LimparEmprestimoTomado();
        TransferenciaDaLinha = DestinosDaLinha.Count > 0 ? DestinosDaLinha[0] : null;
        VinculoTipo = 0;
        AplicacaoVinculada = null;

        // O aviso da ficha fala da categoria que ficou gravada.
        string comFicha = AvisoDaFicha(categoriaId, NovoBeneficiario?.Id);
        NovoBeneficiario = BeneficiariosDoLancamento.Any() ? BeneficiariosDoLancamento[0] : null;

        // Só aprende a classificação quando a categoria mudou.
        string aprendeu = categoriaId != antes.CategoriaId
            ? AprenderCategoria(descricao, categoriaId, id, false) : "";

        EditandoLancamentoId = null;
        TirarAsOpcoesDaLinha();
        NovaData = "";
        NovaDescricao = "";
        NovoValor = "";
        NovoIrRetido = "";
        NovoInssRetido = "";
        NovaFontePagadora = "";
        ResultadoLancamento = $"Lançamento #{id} editado. Saldo: {SaldoFinalFmt}" + aprendeu + comFicha + avisos;
        // Passing null clears the parts on screen and hides the split panel, so nothing from this
        // row leaks into the next edit.
        CarregarDivisao(null);
        NotificarEdicaoDeLancamento();
        SairDoTipoDaEdicao();
    }
    private bool _mostrarDivisao;

    /// <summary>
    /// Quer dividir este lançamento em mais de uma categoria. Ligar, na edição e sem partes
    /// ainda, abre a primeira parte com o valor inteiro do lançamento e a categoria do seletor.
    /// </summary>
    public bool MostrarDivisao
    {
        get => _mostrarDivisao;
        set
        {
            // Does nothing when the value did not change, so turning it on twice never adds a
            // second first part.
            if (!SetProperty(ref _mostrarDivisao, value)) return;
            if (value && PartesDaDivisao.Count == 0)
            {
                long? editando = EditandoLancamentoId;
                // The first part is created only while editing and only when the row may be split;
                // otherwise the panel opens empty and the reason is shown.
                if (editando is not null && _divisaoRecusa.Length == 0)
                    PartesDaDivisao.Add(NovaParte(
                        Math.Abs(TotalDaDivisao).ToString("N2", BrDaDivisao),
                        NovaCategoria?.Id, "", null));
            }
            NotificarDivisao();
        }
    }

    /// <summary>
    /// Só a edição de um lançamento gravado divide, e só quando o lançamento não tem
    /// motivo para recusar a divisão.
    /// </summary>
    public bool PodeDividir
        => EditandoLancamentoId is not null && _divisaoRecusa.Length == 0;

    /// <summary>Por que não dá para dividir — o aviso no lugar certo da tela, não um trilho oculto.</summary>
    public string MotivoDeNaoDividir
        => EditandoLancamentoId is null ? "" : _divisaoRecusa;

    public bool TemMotivoDeNaoDividir => MotivoDeNaoDividir.Length > 0;

    /// <summary>Esta linha já está dividida em partes gravadas.</summary>
    public bool EstaDividido => _divisaoGravada;

    /// <summary>
    /// O TOTAL que a divisão reparte, e a soma das partes tem de fechar nele. Na edição é
    /// o valor lido do FORMULÁRIO (ao vivo), senão a tela congela com o valor antigo; sem
    /// valor no formulário, vale o do banco.
    /// </summary>
    private decimal TotalDaDivisao
    {
        get
        {
            if (EditandoLancamentoId is not null)
            {
                decimal? aMao = ValorDoFormularioComSinal();
                // A zero or unreadable form value falls back to the stored total, so clearing the
                // field while typing does not make every part look excessive.
                if (aMao is { } v && v != 0m) return v;
            }
            return _divisaoTotal;
        }
    }

    /// <summary>A conta da divisão como a repartição a faz: soma das partes e o que falta dela fechar.</summary>
    private ContaDasPartes ContaDaDivisao()
        => ContaDasPartes.De(
            TotalDaDivisao,
            PartesDaDivisao.Select(p => p.Valor));

    /// <summary>
    /// Quanto falta (ou passou) de distribuir, ou o aviso de que a divisão só fecha com
    /// mais de uma parte.
    /// </summary>
    public string DivisaoRestaTxt
    {
        get
        {
            if (PartesDaDivisao.Count == 0) return "";
            ContaDasPartes n = ContaDaDivisao();
            string F(decimal v) => v.ToString("N2", BrDaDivisao);
            // A total closed by a single part is still not a split, hence the separate message
            // asking for a second part.
            if (n.Fecha)
                return PartesDaDivisao.Count < 2
                    ? $"Valor do lançamento: {F(n.Total)}. Diminua esta parte e inclua " +
                      "outra — dividir é separar em duas ou mais."
                    : $"As partes fecham o valor do lançamento ({F(n.Total)}).";
            if (n.Falta > 0m)
                return $"Valor do lançamento: {F(n.Total)} · distribuído: {F(n.Distribuido)} · " +
                       $"falta distribuir: {F(n.Falta)}.";
            return $"Valor do lançamento: {F(n.Total)} · distribuído: {F(n.Distribuido)} · " +
                   $"passou do valor em: {F(n.Passou)}.";
        }
    }

    /// <summary>Uma parte da divisão nascendo, com o valor, a categoria e a etiqueta dadas.</summary>
    private ParteDaDivisaoVM NovaParte(string valor, long? categoriaId, string etiqueta, long? paraQuemId = null)
    {
        // The callback removes the part from this list and refreshes the totals, so a part deletes
        // itself without knowing the list.
        var parte = new ParteDaDivisaoVM(CategoriasDoLancamento, NotificarDivisao, p =>
        {
            PartesDaDivisao.Remove(p);
            NotificarDivisao();
        })
        {
            Valor = valor,
            Etiqueta = etiqueta,
            Pertinencia = PertinenciaDoNovo,   // a pertinência que a parte herda
            Categoria = categoriaId is { } c ? OpcaoDaCategoriaDaLinha(c) : null,
            ParaQuemOpcoes = ParaQuemOpcoes.ToList(),
            PedeParaQuem = PedeParaQuemDaCategoria,
            ParaQuem = paraQuemId is { } q ? ParaQuemOpcoes.FirstOrDefault(o => o.Id == q) : null,
        };
        return parte;
    }

    /// <summary>
    /// Null-tolerant: with no category chosen every test is false, so no "for whom" is asked for.
    /// </summary>
    private bool PedeParaQuemDaCategoria(CategoriaOpcao? c)
        => c?.Tratamento == "dedutivel_integral"
           || c?.Tratamento == "dedutivel_limitado"
           || (c?.Id is { } catId && _fichaPorCategoria.ContainsKey(catId));

    /// <summary>
    /// Põe na tela a divisão já gravada do lançamento em edição (e liga o mostrar quando há).
    /// Sem lançamento, limpa tudo.
    /// </summary>
    private void CarregarDivisao(long? id)
    {
        // Resets every piece of split state before reading, so a missing row or a null id leaves
        // the panel empty with no refusal reason.
        PartesDaDivisao.Clear();
        _divisaoTotal = 0m;
        _divisaoRecusa = "";
        _divisaoGravada = false;
        if (id is { } l)
        {
            Lancamento? atual = _lanc.Obter(l);
            if (atual is not null)
            {
                _divisaoTotal = atual.Valor;
                _divisaoRecusa = LancamentoParteRepository.RecusaDeDividir(atual) ?? "";
                IReadOnlyList<ParteDoLancamento> gravadas = _partes.Do(l);
                _divisaoGravada = gravadas.Count > 0;
                foreach (ParteDoLancamento p in gravadas)
                    PartesDaDivisao.Add(NovaParte(
                        Math.Abs(p.Valor).ToString("N2", BrDaDivisao), p.CategoriaId, p.Tag ?? "", p.ParaQuemId));
            }
        }
        // Gravada com partes: as partes visíveis de pronto; sem divisão, fica escondida.
        _mostrarDivisao = _divisaoGravada;
        OnPropertyChanged(nameof(MostrarDivisao));
        NotificarDivisao();
    }

    private void NotificarDivisao()
    {
        foreach (string nome in new[]
        {
            nameof(PodeDividir), nameof(MotivoDeNaoDividir), nameof(TemMotivoDeNaoDividir),
            nameof(EstaDividido), nameof(DivisaoRestaTxt),
        })
            OnPropertyChanged(nome);
    }

    private void DizerDaDivisao(string voz)
    {
        ResultadoLancamento = voz;
        OnPropertyChanged(nameof(ResultadoLancamento));
    }

    /// <summary>Acrescenta uma parte, sugerindo no valor o que ainda falta distribuir.</summary>
    public RelayCommand AdicionarParteCommand => _cmdAdicionarParte ??= new RelayCommand(() =>
    {
        // The suggestion is the amount still missing; when nothing is missing or the total is
        // exceeded, the new part starts blank.
        decimal falta = ContaDaDivisao().Falta;
        PartesDaDivisao.Add(NovaParte(
            falta > 0m ? falta.ToString("N2", BrDaDivisao) : "",
            null, ""));
        NotificarDivisao();
    });

    /// <summary>
    /// Grava a divisão da edição em curso: as partes ditas (categoria + valor assinado
    /// com o sentido do lançamento). Uma parte sem valor ou sem categoria, ou com uma
    /// classe, barra tudo e diz qual.
    /// </summary>
    public RelayCommand GravarDivisaoCommand => _cmdGravarDivisao ??= new RelayCommand(() =>
    {
        try
        {
            ExigirEscrita();
            if (EditandoLancamentoId is not { } id)
            {
                DizerDaDivisao("Abra a edição do lançamento (o lápis da linha) antes de dividir.");
                return;
            }
            if (_divisaoRecusa.Length > 0)
            {
                DizerDaDivisao(_divisaoRecusa + " Nada foi gravado.");
                return;
            }

            // Cada parte segue o sentido do lançamento: o sinal de menos digitado na parte
            // é ignorado, e a tela diz isso em vez de calar.
            decimal sinal = _divisaoTotal < 0m ? -1m : 1m;

            var partes = new List<ParteNova>();
            var diz = new List<string>();
            int nParte = 0;
            bool sinalIgnorado = false;
            foreach (var p in PartesDaDivisao)
            {
                nParte++;
                // Any unreadable part stops the whole save, so a split is never stored partly.
                DinheiroLido l = DinheiroDigitado.Ler(p.Valor, true);
                if (!l.EhOk)
                {
                    DizerDaDivisao($"Parte {nParte}: {l.Mensagem} Nada foi gravado.");
                    return;
                }

                if (l.Valor == 0m)
                {
                    DizerDaDivisao($"Parte {nParte}: o valor está zero — cada parte leva " +
                        "um pedaço do valor do lançamento. Nada foi gravado.");
                    return;
                }
                long? catId = p.Categoria?.Id;
                if (catId is not { } cid)
                {
                    DizerDaDivisao($"Parte {nParte}: escolha a categoria — dividir é dizer " +
                        "a categoria de cada parte. Nada foi gravado.");
                    return;
                }

                // Classe na divisão: a MESMA barreira do cadastro e da edição de 1 parte —
                // classe é agrupamento, a parte tem de dizer a subcategoria.
                if (p.Categoria!.EhClasse)
                {
                    DizerDaDivisao($"Parte {nParte}: «{p.Categoria.Nome.Trim()}» é uma CLASSE — o dinheiro " +
                        $"cai na específica: {p.Categoria.Folhas}. Nada foi gravado.");
                    return;
                }
                decimal valorFolha = Math.Abs(l.Valor);
                // The typed minus sign is dropped and only noted, so the message below can say it
                // was ignored.
                if (l.Valor < 0m) sinalIgnorado = true;
                partes.Add(new ParteNova(sinal * valorFolha, cid,
                    string.IsNullOrWhiteSpace(p.Etiqueta) ? null : p.Etiqueta.Trim(),
                    p.ParaQuemId));
                diz.Add($"{p.Categoria.Nome.Trim()} {valorFolha.ToString("N2", BrDaDivisao)}");
            }

            // Written only after every part has passed; whether the sum closes is left to the
            // repository.
            _partes.Dividir(id, partes);

            // O dividendo ligado ao lançamento acompanha a divisão.
            string avisoDaDivisaoPrincipal = ReligarDividendoDaDivisao(id);

            Recarregar();
            // Reloads from storage, so the screen shows what was stored, not what was typed.
            CarregarDivisao(id);   // a etiqueta, na linha, de cara sem fechar o lançamento
            DizerDaDivisao($"Lançamento #{id} dividido em {partes.Count} partes: " +
                           $"{string.Join(" · ", diz)}. A soma fecha o valor do lançamento " +
                           $"({Math.Abs(_divisaoTotal).ToString("N2", BrDaDivisao)}); o saldo da conta não muda." +
                           avisoDaDivisaoPrincipal +
                           (sinalIgnorado
                                ? " O sinal de menos das partes foi ignorado: cada parte segue " +
                                  "o sentido do lançamento."
                                : ""));
        }
        catch (Exception ex)
        {
            // Keeps only the text before " (Parameter", dropping the parameter suffix that
            // argument exceptions add to their message.
            DizerDaDivisao(MensagemDeErroDaBase.Para(ex, "gravação").Split(" (Parameter", StringSplitOptions.None)[0]);
        }
    });

    /// <summary>
    /// Desfaz a divisão da edição em curso: saem as partes e o lançamento volta a ter uma
    /// categoria só (a da primeira parte) — que aparece no seletor de cima, onde o usuário
    /// pode refinar. O valor e a data não mudam.
    /// </summary>
    public RelayCommand DesfazerDivisaoCommand => _cmdDesfazerDivisao ??= new RelayCommand(() =>
    {
        try
        {
            ExigirEscrita();
            if (EditandoLancamentoId is not { } id)
            {
                DizerDaDivisao("Abra a edição do lançamento (o lápis da linha) antes de " +
                               "desfazer a divisão.");
                return;
            }
            // A return of zero means there were no parts, so nothing was changed and the steps
            // below are skipped.
            if (_partes.Desfazer(id) == 0)
            {
                DizerDaDivisao("Este lançamento não está dividido. Nada foi alterado.");
                return;
            }
            // The category is read after the undo, because the row keeps the category of the first
            // part.
            long? catFinal = _lanc.Obter(id)?.CategoriaId;
            string? primeira = catFinal is { } c
                ? CategoriasDoLancamento.FirstOrDefault(o => o.Id == c)?.Nome.Trim()
                : null;
            // O dividendo ligado ao lançamento acompanha a categoria que ficou.
            string avisoDestravo = ReligarDividendoDaDivisao(id);
            Recarregar();
            CarregarDivisao(id);   // nenhuma parte — a etiqueta some da linha de cara
            // O seletor vai junto de cara — da categoria que ficou na primeira parte
            NovaCategoria = CategoriasDoLancamento
                .FirstOrDefault(o => o.Id == _lanc.Obter(id)?.CategoriaId)
                ?? NovaCategoria;
            DizerDaDivisao("Divisão desfeita: o lançamento volta a ter uma categoria só" +
                (primeira is null
                    ? "."
                    : $" — «{primeira}» (a da primeira parte).") +
                " Troque-a no campo da categoria, se for o caso." + avisoDestravo);
        }
        catch (Exception ex)
        {
            DizerDaDivisao(MensagemDeErroDaBase.Para(ex, "gravação").Split(" (Parameter", StringSplitOptions.None)[0]);
        }
    });

    /// <summary>
    /// O texto da categoria de um lançamento dividido: quantas partes e as categorias delas,
    /// sem repetir; a categoria que sumiu aparece como removida.
    /// </summary>
    public static string CategoriaDoDividido(
        IReadOnlyList<ParteDoLancamento> partes,
        IReadOnlyDictionary<long, string> nomes)
        => $"dividido em {partes.Count}: " + string.Join(" · ",
            partes.Select(p => nomes.TryGetValue(p.CategoriaId, out string? n)
                ? n.Trim()
                : "(categoria removida)").Distinct());

    /// <summary>
    /// A legenda da divisão como a tela mostra: as etiquetas do <paramref name="doLancamento"/>
    /// acrescidas das que cada parte carrega e ele ainda não disse, sem repetir.
    /// </summary>
    public static string? EtiquetasComAsDasPartes(
        string? doLancamento, IReadOnlyList<ParteDoLancamento> partes)
    {
        // A null list returns the row's own tags unchanged.
        if (partes is null) return doLancamento;
        // Tags are split and joined with the same separator, and duplicates are removed ignoring
        // case in the current culture, so "Casa" and "casa" show once.
        var juntas = (doLancamento?.Split(" · ", StringSplitOptions.RemoveEmptyEntries)
                          ?? Enumerable.Empty<string>())
            .Concat(partes.Where(p => !string.IsNullOrWhiteSpace(p.Tag)).Select(p => p.Tag!))
            .Distinct(StringComparer.CurrentCultureIgnoreCase);
        return string.Join(" · ", juntas);
    }

    /// <summary>
    /// O que muda na edição de um lançamento precisa sair do formulário na hora — "Compra
    /// em" e os avisos de cartão leem o lançamento aberto para editar, e o título do
    /// botão, também; senão ficam velhos até algo mais acontecer na tela (o que o usuário
    /// viu como "o botão não mudou").
    /// </summary>
    private void NotificarEdicaoDeLancamento()
    {
        foreach (string nome in new[]
        {
            nameof(ResultadoLancamento), nameof(EditandoLancamentoId),
            nameof(EmEdicaoDeLancamento), nameof(RotuloLancar),
            nameof(CompraEm), nameof(TemCompraEm),
        })
            OnPropertyChanged(nome);

        // O tronco e o espelho dele acompanham o lançamento em edição.
        Tronco.EditandoId = EditandoLancamentoId;
        if (TroncoEspelho is { } acompanha)
            acompanha.EditandoId = EditandoLancamentoId;
        // Em edição, nenhum dos dois está incluindo na linha.
        if (EditandoLancamentoId is not null)
        {
            Tronco.IncluindoNaLinha = false;
            if (TroncoEspelho is { } a) a.IncluindoNaLinha = false;
        }
        OnPropertyChanged(nameof(MostraFormularioDeBaixo));
        OnPropertyChanged(nameof(MostraBotaoDoFormulario));
    }
    // ── Despesa da empresa paga pelo sócio — o controle fica nesta linha ─────

    public OpcaoDaDespesaDaEmpresa? EmpresaDaDespesa
    {
        get => _empresaDaDespesa;
        set => SetProperty(ref _empresaDaDespesa, value);
    }

    /// <summary>A categoria da despesa, na árvore da empresa.</summary>
    public OpcaoDaDespesaDaEmpresa? CategoriaDaDespesaDaEmpresa
    {
        get => _categoriaDaDespesa;
        set => SetProperty(ref _categoriaDaDespesa, value);
    }

    public bool TemDespesaDaEmpresa { get; private set; }

    /// <summary>
    /// Abre as empresas e as categorias de despesa delas para a linha em edição — só
    /// quando a linha pode ser marcada. Com uma empresa só, ela já vem escolhida.
    /// </summary>
    private void CarregarDespesaDaEmpresa(long? id)
    {
        var svc = new DespesaDaEmpresaPagaPeloSocioService(_conn);
        // Marking is offered only when editing and when the service allows this row; otherwise
        // both lists are empty.
        TemDespesaDaEmpresa = id is { } l && svc.PodeMarcar(l);
        EmpresasDaDespesa = TemDespesaDaEmpresa
            ? svc.Empresas().Select(e => new OpcaoDaDespesaDaEmpresa(e.Id, e.Nome.Trim())).ToList()
            : Array.Empty<OpcaoDaDespesaDaEmpresa>();
        CategoriasDaDespesaDaEmpresa = TemDespesaDaEmpresa
            ? svc.CategoriasDaEmpresa().Select(c => new OpcaoDaDespesaDaEmpresa(c.Id, c.Nome.Trim())).ToList()
            : Array.Empty<OpcaoDaDespesaDaEmpresa>();
        EmpresaDaDespesa = EmpresasDaDespesa.Count == 1 ? EmpresasDaDespesa[0] : null;
        // The category always starts unchosen, so a choice from another row cannot carry over.
        CategoriaDaDespesaDaEmpresa = null;
        OnPropertyChanged(nameof(TemDespesaDaEmpresa));
        OnPropertyChanged(nameof(EmpresasDaDespesa));
        OnPropertyChanged(nameof(CategoriasDaDespesaDaEmpresa));
    }

    /// <summary>
    /// Registra a despesa na empresa; a linha original vira o empréstimo à empresa. Tudo
    /// está na regra do serviço. Fora da edição, nada acontece.
    /// </summary>
    public RelayCommand RegistrarDespesaDaEmpresaCommand
        => _cmdDespesaDaEmpresa ??= new RelayCommand(() =>
        {
            try
            {
                ExigirEscrita();
                // Outside of editing the command does nothing and shows no message.
                if (EditandoLancamentoId is not { } id) return;
                if (EmpresaDaDespesa is not { } e || CategoriaDaDespesaDaEmpresa is not { } c)
                {
                    ResultadoLancamento = "Escolha a empresa e a categoria da despesa dela.";
                    OnPropertyChanged(nameof(ResultadoLancamento));
                    return;
                }
                DespesaPagaPeloSocio par =
                    new DespesaDaEmpresaPagaPeloSocioService(_conn).Marcar(id, e.Id, c.Id);
                ResultadoLancamento = $"Gravado: a despesa «{c.Nome}» entrou em {e.Nome}, " +
                    "na conta «Pago pelos sócios»" +
                    (par.CriouAConta ? " (criada agora)" : "") +
                    ". Nesta linha ficou «empréstimo à empresa», fora do seu consumo: é o que " +
                    "a empresa passa a dever a você. Quando ela devolver, classifique a " +
                    "transferência como «empréstimo de sócio devolvido».";
                OnPropertyChanged(nameof(ResultadoLancamento));
                Recarregar();
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
            {
                ResultadoLancamento = "Não gravei: " + ex.Message;
                OnPropertyChanged(nameof(ResultadoLancamento));
            }
            catch (Exception ex)
            {
                ResultadoLancamento = "Não deu para gravar: " + MensagemDeErroDaBase.Para(ex, "gravação");
                OnPropertyChanged(nameof(ResultadoLancamento));
            }
        });

    /// <summary>
    /// A linha curta do saldo da conta até hoje, na moeda da conta. Sem data de hoje, sem
    /// série ou sem traço para desenhar, o gráfico fica vazio.
    /// </summary>
    private void RecarregarLinhaDoSaldo()
    {
        // This fixed value stands for "no today date", and the chart is emptied.
        if (_hojeIso == "0001-01-01")
        {
            GraficoDoSaldo.Esvaziar();
            return;
        }
        decimal saldoDeHoje = _extrato.SaldoContaDeHoje(ContaId, _hojeIso);
        if (!LinhaCurtaDoSaldo.Series(_conn, new Dictionary<long, decimal> { [ContaId] = saldoDeHoje },
                _hojeIso, DiasDaLinhaDoSaldo).TryGetValue(ContaId, out var serie))
        {
            GraficoDoSaldo.Esvaziar();
            return;
        }
        string? moeda = _contas.Obter(ContaId)?.Moeda;
        string descricao = Graficos.DescreverLinhaCurta(serie, v => DinheiroDaConta.NaMoeda(v, moeda));
        DesenhoDoGrafico desenho = Graficos.LinhaCurta(serie, descricao, LarguraDaLinhaDoSaldo, AlturaDaLinhaDoSaldo);
        // A series whose drawing has no lines also leaves the chart empty rather than showing a
        // bare frame.
        if (desenho.Tracos.Count == 0)
        {
            GraficoDoSaldo.Esvaziar();
            return;
        }
        GraficoDoSaldo.Mostrar(desenho, descricao, Graficos.TabelaDeLinha(serie, "saldo"));
    }

    private bool DividendoDisponivel
    {
        get
        {
            // Checked once and then cached, so later reads do not query availability again.
            bool v = _dividendoDisponivel ?? new DividendoDoLancamento(_conn).Disponivel;
            _dividendoDisponivel = v;
            return v;
        }
    }
}
