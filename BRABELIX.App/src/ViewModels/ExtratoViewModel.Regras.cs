using BRABELIX.App.Services;
using BRABELIX.Data.Repositories;

namespace BRABELIX.App.ViewModels;

public sealed partial class ExtratoViewModel
{
    // ─── REGRAS DE CATEGORIA ───
    // A categoria que o usuário põe num lançamento vira regra «descrição →
    // categoria»: as próximas importações e lançamentos partem dali, e as
    // linhas com a mesma descrição ainda sem categoria recebem a oferta de
    // aplicá-la. A classificação no extrato é ATO DE ESCRITA.

    /// <summary>
    /// Enquanto se define um NOVO lançamento, a categoria acompanha a regra da
    /// descrição: digitou uma que já tem regra → mostra a categoria de lá. Em
    /// edição a sugestão não entra, e ela só troca a categoria quando nenhuma
    /// foi escolhida ou quando a atual veio da própria regra: a escolha manual
    /// do usuário vale mais que a sugestão.
    /// </summary>
    private void SugerirCategoriaPelaRegra()
    {
        if (EditandoLancamentoId is not null || _regras is null)
        {
            return;
        }

        var chave = RegraDeCategoriaRepository.Normalizar(_novaDescricao);
        var apelido = RegraDeCategoriaRepository.DescricaoDeEntrada(chave);
        // Rules the user taught win over the seeded ones; an empty key never gets a suggestion, so
        // clearing the description does not pull a category from the seeds.
        var sugerida = chave.Length == 0 ? null : _regras.DoUsuario(chave)
                       ?? _regras.DaSemente(chave, apelido);
        var atual = NovaCategoria?.Id;
        // With nothing chosen there is no suggestion on screen to protect, so the stored marker is
        // dropped and a later manual pick is not mistaken for the rule's.
        if (atual is null)
        {
            _categoriaSugeridaPelaRegra = null;
        }

        // The suggestion only replaces an empty choice or one the rule itself put there, which
        // keeps a manual pick in place while the user keeps typing.
        if (sugerida is { } catSugerida && (atual is null || atual == _categoriaSugeridaPelaRegra))
        {
            var existente = CategoriasDoLancamento.FirstOrDefault(c => c.Id == catSugerida);
            // A suggested category missing from this entry's option list is ignored rather than
            // creating an option for it.
            if (existente is not null)
            {
                _categoriaSugeridaPelaRegra = catSugerida;
                NovaCategoria = existente;
                return;
            }
        }

        // Sem regra para a descrição de agora: a categoria que estava ali só por
        // sugestão sai (senão a tela mostrava uma categoria que não é mais a
        // sugerida).
        if (sugerida is null
            && atual is { } antiga
            && antiga == _categoriaSugeridaPelaRegra)
        {
            _categoriaSugeridaPelaRegra = null;
            // Falls back to the first option, the same default used when nothing is selected.
            NovaCategoria = CategoriasDoLancamento.Count > 0 ? CategoriasDoLancamento[0] : null;
        }
    }

    /// <summary>
    /// A opção da categoria da LINHA. Se ela não está na lista do lançamento
    /// (uma categoria oculta), entra como opção marcada «(oculta)», logo depois
    /// da primeira, para não trocar em silêncio a categoria gravada; sem
    /// categoria, vale a primeira opção da lista.
    /// </summary>
    private CategoriaOpcao? OpcaoDaCategoriaDaLinha(long? categoriaId)
    {
        // A lista do lançamento primeiro: a categoria que já tem opção é usada como está.
        var daConta = CategoriasDoLancamento.FirstOrDefault(c => c.Id == categoriaId);
        if (daConta is not null)
        {
            return daConta;
        }

        if (categoriaId is not null)
        {
            // Searches the full category list, including hidden ones, so a row's stored category
            // is still shown even when the entry's list leaves it out.
            var c = _categorias.Listar().FirstOrDefault(x => x.Id == categoriaId.Value);
            if (c is not null)
            {
                if (c.FichaPagamento is not null)
                {
                    // Caches the payment record of the hidden category so later lookups by id find
                    // it like any listed option.
                    _fichaPorCategoria[c.Id] = c.FichaPagamento;
                }

                // The last argument marks the option as belonging to the row being edited, which
                // is what lets the removal step drop it later.
                var op = new CategoriaOpcao(c.Id, c.Nome.Trim() + " (oculta)",
                    false, "", c.Tratamento, c.Natureza, null, true);
                // Goes second, or first when the list is empty; Math.Min keeps the index valid at
                // zero or one entries.
                CategoriasDoLancamento.Insert(Math.Min(1, CategoriasDoLancamento.Count), op);
                return op;
            }
        }

        return CategoriasDoLancamento.Count > 0 ? CategoriasDoLancamento[0] : null;
    }

    /// <summary>
    /// Tira da lista as opções acrescidas só para a linha em edição; se a
    /// selecionada era uma delas, volta para a primeira opção.
    /// </summary>
    private void TirarAsOpcoesDaLinha()
    {
        // ToList copies the matches first, because removing from the collection while enumerating
        // it would throw.
        foreach (var op in CategoriasDoLancamento.Where(c => c.DaLinhaEmEdicao).ToList())
        {
            CategoriasDoLancamento.Remove(op);
        }

        if (NovaCategoria is { DaLinhaEmEdicao: true })
        {
            NovaCategoria = CategoriasDoLancamento.Count > 0 ? CategoriasDoLancamento[0] : null;
        }
    }

    /// <summary>
    /// A categoria escolhida no popup da célula da categoria.
    /// </summary>
    public CategoriaOpcao? CategoriaDaCelula
    {
        get => _categoriaDaCelula;
        set => SetProperty(ref _categoriaDaCelula, value);
    }

    /// <summary>
    /// Abre o popup na célula da categoria da linha. A opção mostrada é a da
    /// categoria da linha, não a primeira da lista.
    /// </summary>
    private void AbrirCategoriaNaCelula(long id)
    {
        var lanc = _lanc.Obter(id);
        var categoriaId = lanc?.CategoriaId;
        _sentidoDaCelula = ContextoDoLancamento.SentidoDoValor(lanc?.Valor);
        // Keeps the category as it was before the popup, so the change can be compared with it on
        // confirm.
        _categoriaDaCelulaAntes = categoriaId;

        // O sentido acompanha o valor: categoria de débito em entrada de crédito
        // destaca na tela.
        OnPropertyChanged(nameof(PertinenciaDaCelula));

        CategoriaDaCelula = OpcaoDaCategoriaDaLinha(categoriaId);
    }

    /// <summary>
    /// Confirma o popup da célula. Só grava o que o usuário mexeu (as portas de
    /// sempre valem) e aprende a regra da descrição. Sem lançamento, sem opção
    /// ou com a mesma categoria, não grava nada e não aprende.
    /// </summary>
    public void GravarCategoriaNaCelula(long id)
    {
        try
        {
            if (Barrado(out var raio))
            {
                ResultadoLancamento = raio;
                OnPropertyChanged(nameof(ResultadoLancamento));
                return;
            }

            var l = _lanc.Obter(id);
            var opcao = CategoriaDaCelula;
            // The same category counts as no change: nothing is written and no rule is learned,
            // but the extra options added for the row still go.
            if (l is null || opcao is null || opcao.Id == l.CategoriaId)
            {
                TirarAsOpcoesDaLinha();
                return;
            }

            // A class only groups specific categories, so it is refused and the message lists its
            // leaves.
            if (opcao is not null && opcao.EhClasse)
            {
                ResultadoLancamento = $"«{opcao.Nome.Trim()}» é uma CLASSE — o " +
                    $"dinheiro cai na específica: {opcao.Folhas}. Nada foi gravado.";
                OnPropertyChanged(nameof(ResultadoLancamento));
                return;
            }

            if (l?.TransferenciaId is not null || l?.ParcelaId is not null)
            {
                ResultadoLancamento = "Transferência e parte de parcela de financiamento não " +
                    "recebem categoria. Nada foi gravado.";
                OnPropertyChanged(nameof(ResultadoLancamento));
                return;
            }

            // A split entry carries its category per part, so a single category on the parent is
            // refused.
            if (_partes.EstaDividido(id))
            {
                ResultadoLancamento = "Este lançamento está dividido em partes, e a categoria é " +
                    "a de cada parte: edite a divisão pelo ✎. Nada foi gravado.";
                OnPropertyChanged(nameof(ResultadoLancamento));
                return;
            }

            // The write check comes after every refusal, so refused attempts never reach it.
            ExigirEscrita();
            _lanc.Atualizar(l! with { CategoriaId = opcao?.Id });
            TirarAsOpcoesDaLinha();

            // The three follow-up messages run after the update, so they see the new category;
            // their text is added to the result in this order.
            var dividendo = DividendoDaCelula(id, opcao, l!.Valor);
            dividendo += EmprestimoDaCelula(id, opcao, l!.Valor);
            dividendo += EmprestimoTomadoDaCelula(id, opcao.Id, l!.Valor);
            // Reloads before the message is built; the rule offer is appended last so it survives
            // the reload.
            Recarregar();
            var nome = string.IsNullOrWhiteSpace(l?.Descricao) ? "o lançamento" : "«" + l!.Descricao.Trim() + "»";
            ResultadoLancamento = (opcao?.Id is null ? nome + " ficou sem categoria." : nome + " agora está em «" + opcao!.Nome.Trim() + "».")
                + AlertaDeApuracaoGravada(l!.Data)
                + dividendo
                + AprenderCategoria(l!.Descricao, opcao?.Id, id, daCelula: true);
            OnPropertyChanged(nameof(ResultadoLancamento));
        }
        catch (Exception ex)
        {
            ResultadoLancamento = "Não deu para gravar a categoria: " + MensagemDeErroDaBase.Para(ex, "gravação");
            OnPropertyChanged(nameof(ResultadoLancamento));
        }
    }

    /// <summary>
    /// Aprende o que o usuário ensinou: a descrição vai a regra «esta
    /// descrição → esta categoria» (as próximas importações já vêm com ela), e
    /// as linhas irmãs da mesma descrição ainda SEM categoria são OFERTADAS,
    /// nunca aplicadas sozinhas. Limpar (null) não aprende: o gesto é ambíguo.
    /// </summary>
    private string AprenderCategoria(string? descricao, long? categoriaId, long lancamentoId, bool daCelula = false)
    {
        LimparOfertaDeRegra();
        // Any previous offer is cleared first, so an early return also leaves no stale offer or
        // undo on screen.
        if (Barrado(out _) || categoriaId is null)
        {
            return "";
        }

        var chave = RegraDeCategoriaRepository.Normalizar(descricao);
        if (chave.Length == 0)
        {
            return "";
        }

        var cat = categoriaId.Value;
        // A regra que valia antes do ensino, para o «Desfazer» restaurar (sem
        // regra anterior, desfazer é remover).
        var anteriorPessoal = _regras.CategoriaDe(chave, ContaId);
        _regras.Definir(chave, cat, ContaId);
        try
        {
            // Looking up the row's company can fail on an older schema; only that failure is
            // tolerated, and the category rule already saved stays.
            var pj = new DividendoDoLancamento(_conn).DaLinha(lancamentoId);
            _regras.DefinirEmpresa(chave, pj?.PjId, ContaId);
        }
        catch (Microsoft.Data.Sqlite.SqliteException)
        {
            // Instalação antiga: a regra por categoria basta.
        }

        var nome = CategoriasDoLancamento.FirstOrDefault(c => c.Id == cat)?.Nome.Trim() ?? "a categoria";
        // The current entry is excluded, so the count only covers the other uncategorised entries
        // with the same key.
        var pendentes = _regras.SemCategoriaComAChave(chave, lancamentoId);
        var aplicada = $"Regra guardada: «{descricao!.Trim()}» → «{nome}» (as próximas importações e " +
                       "lançamentos já vêm com ela). Para desfazer: Cadastros, «Regras de categoria».";
        var guardada = $"Regra guardada: «{descricao!.Trim()}» → «{nome}» (as próximas importações e lançamentos já vêm com ela).";
        // Set after the rule is saved, so undo is offered only for a rule that was actually
        // written.
        _regraParaDesfazer = (chave, anteriorPessoal, descricao.Trim(), nome);
        if (pendentes.Count > 0)
        {
            _ofertaIds = pendentes;
            _ofertaCategoria = cat;
            // From the cell the rule notice is already in the returned text, so the offer only
            // asks about applying; from the form it repeats the saved rule before asking.
            OfertaDeRegra = daCelula
                ? $"Aplicar «{nome}» {(pendentes.Count == 1 ? "à outra linha" : $"às outras {pendentes.Count} linhas")} com a mesma " +
                  $"descrição que {(pendentes.Count == 1 ? "está" : "estão")} sem categoria (em todas as contas)? " +
                  "A regra já ficou guardada para as próximas."
                : guardada + $" Há {Plural.De(pendentes.Count, "outro lançamento", "outros lançamentos")} SEM categoria com essa " +
                  $"descrição (em todas as contas) — aplicar «{nome}» a eles também?";
        }
        else
        {
            OfertaDeRegra = guardada;
        }

        NotificarOfertaDeRegra();
        // The leading space separates this text from the message it is appended to.
        return " " + aplicada;
    }

    private void LimparOfertaDeRegra()
    {
        _regraParaDesfazer = null;
        _ofertaIds = Array.Empty<long>();
        _ofertaCategoria = null;
        OfertaDeRegra = null;
        NotificarOfertaDeRegra();
    }

    /// <summary>Avisa a tela de tudo o que depende da oferta de regra.</summary>
    private void NotificarOfertaDeRegra()
    {
        foreach (var p in new[] { nameof(OfertaDeRegra), nameof(TemOfertaDeRegra), nameof(PodeAplicarRegra),
                                  nameof(RotuloAplicarRegra), nameof(RotuloDispensarRegra), nameof(PodeDesfazerRegra) })
        {
            OnPropertyChanged(p);
        }
    }

    public CommunityToolkit.Mvvm.Input.RelayCommand AplicarRegraAosAnterioresCommand =>
        _cmdAplicarRegraAosAnterioresCommand ??= new(() =>
        {
            if (Barrado(out var raio))
            {
                OfertaDeRegra = raio;
                NotificarOfertaDeRegra();
                return;
            }

            if (_ofertaCategoria is not { } cat || _ofertaIds.Count == 0)
            {
                return;
            }

            var nome = CategoriasDoLancamento.FirstOrDefault(c => c.Id == cat)?.Nome.Trim() ?? "a categoria";
            var feitos = _regras.Aplicar(_ofertaIds, cat);
            // The offer is used once: the ids and category are cleared so a second click applies
            // nothing.
            _ofertaIds = Array.Empty<long>();
            _ofertaCategoria = null;
            Recarregar();
            OfertaDeRegra = $"«{nome}» aplicada a {Plural.De(feitos, "lançamento", "lançamentos")} que estavam sem categoria.";
            NotificarOfertaDeRegra();
        });

    public CommunityToolkit.Mvvm.Input.RelayCommand DesfazerRegraCommand =>
        _cmdDesfazerRegra ??= new(() =>
        {
            // With nothing stored to undo, the command does nothing.
            if (_regraParaDesfazer is not var (chave, anterior, descricao, nome))
            {
                return;
            }

            try
            {
                ExigirEscrita();
                // Undo brings back the personal rule that existed before teaching, or removes the
                // rule when there was none; entries already changed stay as they are.
                if (anterior is { } alvo)
                {
                    _regras.Definir(chave, alvo, ContaId);
                }
                else
                {
                    _regras.Remover(chave, ContaId);
                }

                _regraParaDesfazer = null;
                _ofertaIds = Array.Empty<long>();
                _ofertaCategoria = null;
                OfertaDeRegra = anterior is null
                    ? $"Regra desfeita: «{descricao}» não vem mais com «{nome}» nas próximas. Este lançamento continua como está."
                    : "Regra desfeita: «" + descricao + "» volta à regra de antes. Este lançamento continua como está.";
            }
            catch (Exception ex)
            {
                OfertaDeRegra = "Não deu para desfazer a regra: " + MensagemDeErroDaBase.Para(ex, "gravação");
            }

            // Runs on success and on failure, so the screen always shows the final message.
            NotificarOfertaDeRegra();
        });

    public CommunityToolkit.Mvvm.Input.RelayCommand DispensarOfertaDeRegraCommand =>
        _cmdDispensarOfertaDeRegraCommand ??= new(LimparOfertaDeRegra);
}
