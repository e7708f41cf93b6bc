using System.IO;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;
using BRABELIX.Contracts;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// Extrato de uma conta (RF-05): os lançamentos em ordem de data com o saldo acumulado. A linha do saldo
/// inicial (abertura antes do período) vai na mesma grade, junto com os previstos ainda não baixados.
/// </summary>
public sealed partial class ExtratoViewModel : ViewModelBase, IOfereceSelecao
{
    /// <summary>
    /// Relê o extrato da conta no período e descarta o que havia para desfazer de uma exclusão.
    /// </summary>
    public void Recarregar()
    {
        // Any reload invalidates the undo buffers, because the rows they refer to may have
        // changed. PodeDesfazerExclusao is raised only when something was actually cleared.
        if (_ultimoExcluido is not null || _loteExcluido.Count > 0 || _transferenciaExcluida is not null)
        {
            _ultimoExcluido = null;
            _loteExcluido = new List<Lancamento>();
            _transferenciaExcluida = null;
            _compraExcluida = null;
            OnPropertyChanged(nameof(PodeDesfazerExclusao));
        }
        Linhas.Clear();
        var nomes = _contas.Listar().ToDictionary(c => c.Id, c => c.Nome);
        foreach (var r in _extrato.Extrato(ContaId, De, Ate))
            Linhas.Add(new LinhaExtratoVM(r.Lancamento, r.SaldoAcumulado, Contraparte(r.Lancamento, nomes)));

        var brt = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
        // Nome da categoria de cada id do recorte.
        var catNomes = _categorias.Listar().ToDictionary(k => k.Id, k => k.Nome);
        var tracos = IconesDaArvore.TracosPorCategoria(_categorias.Listar());
        // A single query covers tags for every loaded row. It must run after Linhas is filled,
        // since it reads their ids.
        var etiquetas = _tags.DosLancamentos(Linhas.Select(x => x.Id).ToList())
                             .GroupBy(e => e.LancamentoId, e => e.Nome)
                             .ToDictionary(g => g.Key, g => string.Join(" · ", g));     // várias 1:N → uma célula
        var deBaixa = _previsao.LancamentosDeBaixa(ContaId);
        var orfas = new CompraParceladaRepository(_conn).Orfas(ContaId);
        var divididos = _partes.DaConta(ContaId);
        var ligadosAAplicacao = LancamentosLigadosAAplicacao();
        // This set is read once per reload, so each row can check whether it pays an installment
        // without its own query.
        var pagamParcela = Dapper.SqlMapper.Query<long>(_conn, "SELECT lancamento_id FROM parcela WHERE lancamento_id IS NOT NULL").ToHashSet();
        var tronco = Linhas.Select(x => LinhaDoTroncoDoLancamento(x, brt, catNomes, tracos, etiquetas, deBaixa, orfas, divididos, ligadosAAplicacao, pagamParcela));
        var pendentes = _previsao.DaConta(ContaId, De, Ate).Where(pv => !pv.Baixado)
            .Select(pv => LinhaDoTroncoDoPrevisto(pv, brt, catNomes, tracos, etiquetas, deBaixa, orfas, divididos, ligadosAAplicacao, pagamParcela));
        // A linha do saldo inicial sai quando não há movimento antes do período e a primeira linha do recorte
        // já é da categoria de saldo inicial — duas linhas iguais no topo.
        bool temMovimentoAntes = _extrato.TemMovimentoAntes(ContaId, De);
        // This is only evaluated when nothing precedes the period. The earliest row is picked by
        // ordinal date then id, so ties on the same day go to the lowest id.
        bool outraNoRecorte = !temMovimentoAntes
            && Linhas.Count > 0
            && CategoriaDoSaldoInicial() is { } saldoIni
            && Linhas.OrderBy(x => x.Lancamento.Data, StringComparer.Ordinal).ThenBy(x => x.Id).First()
                .Lancamento.CategoriaId == saldoIni;
        var saldoInicial = new LinhaDoTronco(0, DateTime.TryParse(De, out var dDe) ? dDe.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture) : De, "",
            "", "Saldo Inicial", "", "", "", false, "", false, "",
            (temMovimentoAntes || !SemMovimento) ? _extrato.SaldoAbertura(ContaId, De).ToString("N2", brt) : "—");
        // Mapa (DataFmt → SaldoAcumuladoFmt): o saldo da última linha de cada dia.
        var saldosDoDia = new Dictionary<string, string>(StringComparer.Ordinal);
        // Rows are added in statement order, so the last write for each date leaves that day's
        // closing balance.
        foreach (var l in Linhas)
            saldosDoDia[l.DataFmt] = l.SaldoAcumuladoFmt;
        Tronco.SaldosDoDia = saldosDoDia;
        // The opening line always goes first, above the sort. Real rows and pending planned ones
        // are ordered by ISO date, and on the same date real rows come before planned ones because
        // false sorts before true.
        Tronco.Recarregar((outraNoRecorte ? Array.Empty<LinhaDoTronco>() : new[] { saldoInicial })
            .Concat(tronco.Concat(pendentes).OrderBy(l => l.OrdemIso, StringComparer.Ordinal).ThenBy(l => l.EhPrevisao)));
        RecarregarAvisoTortos();
        foreach (var p in new[] { nameof(SemMovimento), nameof(SaldoFinalFmt), nameof(SaldoProjetadoFmt), nameof(TemProjecao), nameof(AvisoDataImpossivel) })
            OnPropertyChanged(p);
        RecarregarGrafico();
        RecarregarLinhaDoSaldo();
        // Opções do seletor de categoria do lote (RF-04): o mesmo conjunto do editor inline.
        Tronco.CategoriasDoLote = CategoriasDoLancamento
            .Where(c => c.Id is long && !c.EhClasse && !c.DaLinhaEmEdicao)
            .Select(c => new TroncoDoExtratoVM.OpcaoDoLote(c.Id!.Value, c.Nome.Trim()))
            .ToList();
        Tronco.PertinenciaDoLote = PertinenciaDoLote;
        // Destinos de transferência no lote (RF-09).
        Tronco.ContasDoLote = ContasDestino
            .Select(c => new TroncoDoExtratoVM.OpcaoDoLote(c.Id, c.Nome))
            .ToList();
        RecarregarImportacoes();
        AtualizarConciliacao();
        Recarregou?.Invoke();
    }
    /// <summary>Se o aviso foi silenciado com «não avisar de novo» (RF-58).</summary>
    private bool AvisoSilenciado(string chave) => _prefs?.AvisoSilenciado(chave) ?? false;

    public void AlternarConciliadoPelaTela(long id)
    {
        // A blocked screen reports the reason and changes nothing.
        if (Barrado(out var motivoBarrado))
        {
            ResultadoLancamento = motivoBarrado;
            OnPropertyChanged(nameof(ResultadoLancamento));
            return;
        }
        var lanc = _lanc.Obter(id);
        if (lanc is null) return;
        // Unmarking needs two clicks on the same id. A click on a different id resets the pending
        // state. Marking, or unmarking when the warning has been silenced, happens on the first
        // click.
        if (lanc.Conciliado && _desmarcarConciliadoPendente != id && !AvisoSilenciado("extrato.desmarcar-conciliado"))
        {
            // RF-58: desmarcar a conferência contra o extrato derruba o saldo conferido — pede um segundo clique.
            _desmarcarConciliadoPendente = id;
            ResultadoLancamento = "Este lançamento está CONCILIADO — você conferiu que ele bate com o extrato. Clique de novo para desmarcar mesmo assim.";
        }
        else
        {
            // DefinirConciliado receives the inverted state read just above. The toggle therefore
            // depends on that read being current.
            _lanc.DefinirConciliado(id, !lanc.Conciliado);   // toque alterna (RF-12.5)
            _desmarcarConciliadoPendente = null;
            // lanc still holds the state from before the toggle, so true here means the row has
            // just been unmarked.
            ResultadoLancamento = lanc.Conciliado
                ? "Conciliação desfeita — a linha volta a contar como não conferida."
                : "Linha conciliada: ela bate com o extrato.";
        }
        OnPropertyChanged(nameof(ResultadoLancamento));
        Recarregar();
    }

    /// <summary>
    /// Anexar um comprovante a uma linha (RF-23): o arquivo vira blob na base e entra no próximo backup.
    /// Assíncrono por causa do seletor de arquivos do sistema.
    /// </summary>
    public async Task AnexarPelaTelaAsync(long id)
    {
        if (Seletor is null)
        {
            ResultadoLancamento = "O seletor de arquivos não está disponível nesta janela.";
            OnPropertyChanged(nameof(ResultadoLancamento));
            return;
        }
        string? caminho;
        try { caminho = await Seletor.EscolherAsync("Anexar comprovante", "Comprovantes (PDF e imagens)", "*.pdf", "*.jpg", "*.jpeg", "*.png"); }
        catch (Exception e)
        {
            ResultadoLancamento = e.Message;
            OnPropertyChanged(nameof(ResultadoLancamento));
            return;
        }
        // A null path means the picker was cancelled, so no message is shown.
        if (caminho is null) return;   // usuário cancelou
        AnexarArquivo(id, caminho);
    }

    /// <summary>Anexa o arquivo do caminho dado (o caminho do picker ou um chamado direto nos testes).</summary>
    public void AnexarArquivo(long id, string caminho)
    {
        // ExigirEscrita is called outside the try, so whatever it throws goes to the caller
        // instead of becoming a result message.
        ExigirEscrita();
        try
        {
            var bytes = File.ReadAllBytes(caminho);
            var nome = Path.GetFileName(caminho);
            var anexo = _anexos.Guardar(nome, MimeDe(nome), bytes);
            _anexos.VincularALancamento(id, anexo.Id);
            // Integer division means files under 1 KB are reported as 0 KB.
            ResultadoLancamento = $"Comprovante «{nome}» anexado ({anexo.Tamanho / 1024} KB) — ele vive na base e viaja no backup.";
            Recarregar();
        }
        catch (ArgumentException e) { ResultadoLancamento = MensagemDeErroDaBase.Para(e, "gravação"); }
        catch (Exception e) { ResultadoLancamento = "Não deu para anexar: " + MensagemDeErroDaBase.Para(e, "gravação"); }
        // The voice is flagged on both success and failure so LimparVozDeGesto can later clear
        // whichever message was published.
        NotificarVozAnexo();
    }

    internal static string? MimeDe(string nome) => Path.GetExtension(nome).ToLowerInvariant() switch
    {
        ".pdf" => "application/pdf",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        _ => null,
    };

    /// <summary>Onde o último «Abrir» exportou o comprovante.</summary>
    public string? UltimoAnexoExportado { get; private set; }

    /// <summary>
    /// Exporta o comprovante da linha para a pasta temporária do app e devolve o caminho — ou null com a
    /// mensagem no resultado se a linha não tem anexo ou o arquivo sumiu da base. Separado do «Abrir» de
    /// propósito: exportar é teste-amarrável; abrir no programa do sistema não é (dispara um processo externo).
    /// </summary>
    public string? ExportarAnexo(long id)
    {
        // The same message is given whether the row does not exist or has no attachment.
        var anexoId = _lanc.Obter(id)?.AnexoId;
        if (anexoId is not { } aid) { ResultadoLancamento = "Esta linha não tem comprovante anexado."; NotificarVozAnexo(); return null; }
        var info = _anexos.Info(aid);
        var conteudo = _anexos.Conteudo(aid);
        // Either half can be missing independently. Both are needed to write the file and report
        // its size.
        if (info is null || conteudo is null) { ResultadoLancamento = "O comprovante não foi encontrado na base."; NotificarVozAnexo(); return null; }
        // Pasta própria (BRABELIX/comprovantes) + faxina ao exportar (RF-65).
        var dir = Path.Combine(Path.GetTempPath(), "BRABELIX", "comprovantes");
        Directory.CreateDirectory(dir);
        // Cleanup runs before the new file is written. The new file's fresh write time keeps it
        // out of the sweep either way.
        LimparComprovantesAntigos(dir, DateTime.UtcNow);
        // The attachment id prefix keeps two receipts with the same stored name from overwriting
        // each other in the shared folder.
        var caminho = Path.Combine(dir, $"{aid}_{NomeSeguroDoAnexo(info.Nome)}");
        // A parte final do nome vem da base: o caminho resolvido tem de ficar dentro da pasta.
        string resolvido = Path.GetFullPath(caminho);
        // Appending the separator stops a sibling folder whose name starts with the same text from
        // passing the prefix test. For example, "…/comprovantes2/x" does not match
        // "…/comprovantes/". Case is ignored so that a differently cased temp path still matches.
        if (!resolvido.StartsWith(Path.GetFullPath(dir) + Path.DirectorySeparatorChar,
                                  StringComparison.OrdinalIgnoreCase))
        { ResultadoLancamento = "O nome do comprovante guardado na base não é um nome de arquivo válido."; NotificarVozAnexo(); return null; }
        File.WriteAllBytes(caminho, conteudo);
        UltimoAnexoExportado = caminho;
        ResultadoLancamento = $"Comprovante «{info.Nome}» aberto ({info.Tamanho / 1024} KB).";
        NotificarVozAnexo();
        return caminho;
    }

    /// <summary>
    /// Apaga da pasta de exportação os comprovantes mais velhos que <c>VidaDoComprovanteAberto</c> (RF-65),
    /// contra o relógio que o chamador der — o teste passa o passado, não dorme. Devolve quantos apagou; quem
    /// estiver em uso pelo sistema simplesmente não se apaga e fica para a próxima faxina.
    /// </summary>
    public static int LimparComprovantesAntigos(string pasta, DateTime agoraUtc)
    {
        int apagados = 0;
        try
        {
            foreach (var f in new DirectoryInfo(pasta).EnumerateFiles())
            {
                try
                {
                    // A file exactly at the age limit is kept. Only files strictly older than
                    // VidaDoComprovanteAberto are deleted.
                    if (agoraUtc - f.LastWriteTimeUtc <= VidaDoComprovanteAberto) continue;
                    f.Delete();
                    apagados++;
                }
                catch { }   // em uso, sem permissão — a próxima faxina cuida
            }
        }
        catch { }           // a pasta pode não existir ainda — nada a limpar
        return apagados;
    }

    /// <summary>
    /// Como o comprovante aberto é lido (RF-64): em produção abre no programa padrão do sistema (PDF e
    /// imagem); nos testes a ação é injetada para conferir o arquivo exportado sem disparar processo.
    /// </summary>
    public System.Action<string>? AbrirArquivo { get; set; }

    private static void AbrirArquivoPadrao(string caminho)
        => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(caminho) { UseShellExecute = true });

    /// <summary>RF-64: só PDF e imagem (JPG, PNG) são abertos; outro formato fica só salvo.</summary>
    public static bool ExtensaoQueAbre(string caminho)
    {
        var ext = Path.GetExtension(caminho).ToLowerInvariant();
        return ext == ".pdf" || ext == ".jpg" || ext == ".jpeg" || ext == ".png";
    }

    /// <summary>RF-64: só o NOME do arquivo, sem separador e sem caractere inválido — o nome guardado na
    /// base é dado do usuário e nunca pode virar caminho de escrita/execução.</summary>
    public static string NomeSeguroDoAnexo(string nome)
    {
        var semCaminho = (nome ?? "").Replace('\\', '/');
        // LastIndexOf returns -1 when there is no separator, so the slice starts at 0 and keeps
        // the whole name. For "a\\b/c.pdf" it keeps "c.pdf".
        semCaminho = semCaminho[(semCaminho.LastIndexOf('/') + 1)..];
        foreach (var c in Path.GetInvalidFileNameChars())
            semCaminho = semCaminho.Replace(c, '_');
        // Trimming can leave an empty name or a bare ".." (for example from "..."), so the
        // fallback test below runs after it.
        semCaminho = semCaminho.Trim().TrimEnd('.');        // Windows rejeita nome terminando em ponto
        // An empty, "." or ".." name would resolve to the folder itself or its parent, so it
        // becomes a fixed name instead.
        return semCaminho.Length == 0 || semCaminho == "." || semCaminho == ".."
            ? "comprovante" : semCaminho;
    }

    /// <summary>RF-64: exporta o comprovante (RF-65) e o entrega ao sistema; se o formato não é PDF/imagem,
    /// ele fica salvo sem abrir.</summary>
    public void AbrirAnexoPelaTela(long id)
    {
        var caminho = ExportarAnexo(id);
        if (caminho is null) return;
        // The exported file stays on disk even when its format is not opened, and its path is
        // shown to the user.
        if (!ExtensaoQueAbre(caminho))
        {
            ResultadoLancamento = $"O comprovante foi salvo em «{caminho}», mas não foi aberto: o BRABELIX só abre PDF e imagem (JPG, PNG).";
            NotificarVozAnexo();
            return;
        }
        // An injected AbrirArquivo takes precedence. Only when none is set does the shell open the
        // file with its default program.
        try { (AbrirArquivo ?? AbrirArquivoPadrao)(caminho); }
        catch (Exception e)
        {
            ResultadoLancamento = $"O comprovante foi exportado para «{caminho}», mas o sistema não o abriu: "
                + MensagemDeErroDaBase.Para(e, "gravação");
            NotificarVozAnexo();
        }
    }

    /// <summary>Tira o comprovante da linha.</summary>
    public void RemoverAnexoPelaTela(long id)
    {
        if (Barrado(out var motivoBarrado))
        {
            ResultadoLancamento = motivoBarrado;
            NotificarVozAnexo();
            return;
        }
        // The pattern binds anexoId but only null versus non-null matters. Desvincular works by
        // the row id.
        if (_lanc.Obter(id)?.AnexoId is not { } anexoId)
        {
            ResultadoLancamento = "Esta linha não tem comprovante para remover.";
            NotificarVozAnexo();
            return;
        }
        _anexos.Desvincular(id);
        ResultadoLancamento = "Comprovante removido — o arquivo saiu da base (e do próximo backup).";
        NotificarVozAnexo();
        Recarregar();
    }

    /// <summary>O resultado do anexar/abrir é a notificação da ação: marca a voz do gesto e publica o texto.</summary>
    private void NotificarVozAnexo()
    {
        _vozDeGesto = true;
        OnPropertyChanged(nameof(ResultadoLancamento));
    }

    // Apaga o resultado de um gesto de linha (conciliar, etiquetar, anexar) já publicado.
    private void LimparVozDeGesto()
    {
        // Only clears a message that a row gesture published, so other results are left untouched.
        if (!_vozDeGesto) return;
        _vozDeGesto = false;
        ResultadoLancamento = "";
        OnPropertyChanged(nameof(ResultadoLancamento));
    }
    /// <summary>Adiciona uma etiqueta a um lançamento (RF-07) — 1:N, sem sair da tela (RF-11).</summary>
    public void Etiquetar(long id, string nome)
    {
        ExigirEscrita();
        _tags.Etiquetar(id, nome);
        Recarregar();
    }

    /// <summary>Tira uma etiqueta de um lançamento (RF-07).</summary>
    public void Desetiquetar(long id, string nome)
    {
        ExigirEscrita();
        _tags.Desetiquetar(id, nome);
        Recarregar();
    }

    /// <summary>Etiqueta do pincel: a que o botão de etiqueta da linha aplica ou tira.</summary>
    public string TagPincel { get => _tagPincel; set => SetProperty(ref _tagPincel, value); }

    /// <summary>Etiqueta a linha com a etiqueta do pincel (RF-07) — o mesmo clique num botão da linha: quem já
    /// tem a etiqueta do pincel tem essa etiqueta TIRADA (o botão da linha vira toggle). Vazio no pincel só
    /// avisa.</summary>
    public void EtiquetarPelaTela(long id)
    {
        var nome = TagPincel.Trim();
        // An empty brush only shows guidance and never reaches the tag store.
        if (nome.Length == 0) { ResultadoLancamento = "Escreva a etiqueta no campo «Etiqueta (pincel)» e clique no botão de etiqueta da linha para aplicá-la — o mesmo clique numa linha que já a tem, remove."; OnPropertyChanged(nameof(ResultadoLancamento)); return; }
        try
        {
            ExigirEscrita();
            // `_tags.DoLancamento(id)` devolve o nome gravado na base (caixa original) e o pincel pode estar em
            // outra caixa — a busca ignora caixa.
            var jaMarcada = _tags.DoLancamento(id)
                .FirstOrDefault(t => string.Equals(t, nome, StringComparison.OrdinalIgnoreCase));
            // The name passed to Desetiquetar is the stored spelling, not the brush text. Removal
            // therefore matches the tag exactly even when the brush used different casing.
            if (jaMarcada is not null) { Desetiquetar(id, jaMarcada); ResultadoLancamento = $"Etiqueta «{jaMarcada}» removida da linha."; }
            else { Etiquetar(id, nome); ResultadoLancamento = $"Etiqueta «{nome}» aplicada à linha."; }
        }
        catch (Exception e) { ResultadoLancamento = "Não foi possível etiquetar" + MensagemDeErroDaBase.Tipo(e) + ": " + MensagemDeErroDaBase.Para(e, "gravação"); }
        // Raised again after the try because Etiquetar/Desetiquetar reload and the result text is
        // set after them.
        OnPropertyChanged(nameof(ResultadoLancamento));
    }

    /// <summary>Edita a observação (nota livre — RF-06) de um lançamento.</summary>
    public void DefinirObservacao(long id, string? texto)
    {
        ExigirEscrita();
        _lanc.DefinirObservacao(id, texto);
        Recarregar();
    }

    // ---------- Nova movimentação (RF-06/RF-09) ----------

    /// <summary>Nome da outra ponta quando o lançamento é uma perna de transferência; null nos demais.</summary>
    private string? Contraparte(Lancamento l, IReadOnlyDictionary<long, string> nomes)
    {
        if (l.TransferenciaId is not { } tid) return null;
        var t = _transf.Obter(tid);
        if (t is null) return null;
        // A row on neither end of the transfer still gets the origin account as its counterpart.
        var outra = l.ContaId == t.ContaOrigemId ? t.ContaDestinoId : t.ContaOrigemId;
        return nomes.TryGetValue(outra, out var nome) ? nome : null;
    }

    public BemOpcao? NovoBem { get => _novoBem; set => SetProperty(ref _novoBem, value); }   // bem a vincular (RF-37)

    /// <summary>Bens para o seletor «Bem» da linha (RF-37).</summary>
    private void RecarregarBens()
    {
        Bens.Clear();
        _bensSaidos.Clear();
        Bens.Add(new BemOpcao(null, "— sem imóvel —"));
        // Um bem que saiu (doado/vendido/baixado) não some: fica na lista com a situação e a data de saída.
        foreach (var b in _bens.Listar())
            if (b.Situacao != "ativo" && b.DataSaida is { Length: >= 10 } saida)
            {
                var como = b.Situacao switch { "doado" => "doado", "vendido" => "vendido", _ => "baixado" };
                var quando = DataDoDominio.ParaTela(b.DataSaida[..10]);
                _bensSaidos[b.Id] = $"{como} em {quando}";
                Bens.Add(new BemOpcao(b.Id, $"{b.Descricao} ({como} em {quando})"));
            }
            else Bens.Add(new BemOpcao(b.Id, b.Descricao));
        // The "no property" entry is always first, so the selection resets to none after every
        // reload.
        NovoBem = Bens[0];
    }

    /// <summary>
    /// Pertinência para um (sentido, categoria-de-base) (RF-04.6), guardada em cache por essa chave — a base
    /// do cálculo é o lançamento sendo editado. <c>atual</c> omitido vale para a inserção nova.
    /// </summary>
    public PertinenciaDeCategorias PertinenciaPara(string? sentido, long? atual = null)
    {
        // The key includes the original category, so each edited row gets its own cached entry. A
        // null pair is the batch or unknown-direction case.
        if (_pertinencias.TryGetValue((sentido, atual), out var emCache)) return emCache;
        try
        {
            // Lidas uma vez por tela: a árvore da taxonomia e as datas da conta.
            _arvoreDasCategorias ??= CategoriasPertinentes.LerArvore(_conn);
            // The account dates and category tree are read once per screen and kept even after
            // later failures.
            var (abertura, casamento) = _contaDaPertinencia ??= CategoriasPertinentes.LerConta(_conn, ContaId);
            return _pertinencias[(sentido, atual)] = CategoriasPertinentes.Calcular(
                _arvoreDasCategorias, new ContextoDoLancamento(abertura, casamento, sentido, atual));
        }
        catch (Exception)
        {
            // Falha de leitura = ausência de peso, nunca ausência de opção (RF-04.6): todas as categorias.
            return _pertinencias[(sentido, atual)] = PertinenciaDeCategorias.Todas;
        }
    }

    /// <summary>Sentido do formulário de novo lançamento agora — null se indeterminado (forma ruim, valor 0,
    /// tipo «Qualquer valor»).</summary>
    private string? SentidoDoFormulario()
    {
        // Without a type choice, the direction comes from the sign of the typed value. An
        // unparsable value gives null.
        if (!_sinalPeloTipo)
            return DinheiroDigitado.Ler(NovoValor ?? "").EhOk
                ? ContextoDoLancamento.SentidoDoValor(DinheiroDigitado.Ler(NovoValor ?? "").Valor) : null;
        // Type 2 (transfer) and any other value have no direction.
        return _tipoDoNovo switch { 1 => "receita", 0 => "despesa", _ => null };
    }

    /// <summary>Pertinência do formulário do topo («Valor» + tipo escolhido).</summary>
    public PertinenciaDeCategorias PertinenciaDoNovo => PertinenciaPara(SentidoDoFormulario());

    /// <summary>Pertinência do diálogo de lote: sem valor nem tipo — o lote escolhe categoria para várias
    /// linhas de sentidos possivelmente diferentes.</summary>
    public PertinenciaDeCategorias PertinenciaDoLote => PertinenciaPara(null);

    /// <summary>
    /// Pertinência da célula em edição inline (RF-04.6): o sentido e o <c>CategoriaId</c> original da LINHA
    /// que o usuário está editando — não do topo, que poderia ser outro formulário em edição sem relação
    /// nenhuma com a célula.
    /// </summary>
    public PertinenciaDeCategorias PertinenciaDaCelula => PertinenciaPara(_sentidoDaCelula, _categoriaDaCelulaAntes);

    /// <summary>
    /// Aba «Conciliação» (RF-12.5): fechar COM A INSTITUIÇÃO — você informa o extrato do banco e fica sabendo
    /// se ele bate com o que está no sistema, e se não bate, <em>quanto</em> falta achar. O saldo do programa
    /// vale <c>SaldoConciliado(conta, data)</c> — o que está marcado como conferido até a data do extrato —
    /// e a diferença pro informado é o que sobra conferir.
    /// </summary>
    public string? ConciliacaoData { get => _conciliacaoData; set => SetProperty(ref _conciliacaoData, value); }
    public string? ConciliacaoSaldoBanco { get => _conciliacaoSaldoBanco; set => SetProperty(ref _conciliacaoSaldoBanco, value); }
    public decimal? ConciliacaoDiferenca { get; private set; }

    public RelayCommand ConferirConciliacaoCommand => _cmdConferirConciliacao ??= new RelayCommand(() =>
    {
        _conciliacaoAtiva = true;
        AtualizarConciliacao();
    });

    private void AtualizarConciliacao()
    {
        // Nothing is computed until the first explicit check. After that, every Recarregar
        // refreshes the result.
        if (!_conciliacaoAtiva) return;
        var cultura = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
        var dataIso = DataDoDominio.LerParaIso(ConciliacaoData);
        if (dataIso is null)
        {
            ConciliacaoResultado = "Informe a data do extrato no formato dd/mm/aaaa.";
            ConciliacaoDiferenca = null;
        }
        else if (!DinheiroDigitado.Ler(ConciliacaoSaldoBanco).EhOk)
        {
            ConciliacaoResultado = "Informe o saldo que o extrato da instituição mostra nessa data (negativo se devedor).";
            ConciliacaoDiferenca = null;
        }
        else
        {
            var doBanco = DinheiroDigitado.Ler(ConciliacaoSaldoBanco).Valor;
            var doPrograma = _lanc.SaldoConciliado(ContaId, dataIso);
            // A positive difference means the bank shows more than the reconciled total. For
            // example, bank 1.000,00 minus program 950,00 leaves 50,00 still to find.
            var dif = doBanco - doPrograma;
            ConciliacaoDiferenca = dif;
            ConciliacaoResultado = dif == 0m
                ? $"Bate: o conciliado até {DataDoDominio.ParaTela(dataIso)} é {doPrograma.ToString("N2", cultura)}, igual ao extrato da instituição."
                : $"Conciliado até {DataDoDominio.ParaTela(dataIso)}: {doPrograma.ToString("N2", cultura)} · " +
                  $"instituição: {doBanco.ToString("N2", cultura)} · diferença: {dif.ToString("N2", cultura)} — marque como conferidas as linhas que estão no extrato até a diferença cair a zero.";
        }
        OnPropertyChanged(nameof(ConciliacaoResultado));
        OnPropertyChanged(nameof(ConciliacaoDiferenca));
    }

    // ---------- Aba "Transferências" (RF-09): criação de transferência ----------

    public DestinoDaLinha? TransferenciaDaLinha
    {
        get => _transferenciaDaLinha;
        set
        {
            // The side effects run only on an actual change, so setting the same destination does
            // not reload legs or flip the type.
            if (!SetProperty(ref _transferenciaDaLinha, value)) return;
            // Relê as pernas já existentes na moeda da conta de destino.
            RecarregarPernasNaOutraMoeda();
            // Em edição (RF-25), escolher a contraparte passa o tipo para transferência; esvaziá-la volta ao
            // sinal do valor como veio gravado.
            if (EmEdicaoDeLancamento && _sinalPeloTipo)
            {
                // Id 0 is treated like null, meaning no counterpart. Clearing it restores income
                // for a non-negative recorded sign and expense otherwise.
                if (value is { Id: > 0 } && _tipoDoNovo != 2)
                    EscolherTipoDoNovo(2);
                else if ((value is null || value.Id == 0) && _tipoDoNovo == 2)
                    EscolherTipoDoNovo(_sinalDaTransferenciaNaEdicao >= 0 ? 1 : 0);
            }
        }
    }

    /// <summary>Perna já existente da transferência no destino em outra moeda: o usuário confirma o valor em
    /// vez de digitar (RF-09).</summary>
    public PernaCandidata? PernaNaOutraMoeda
    {
        get => _pernaNaOutraMoeda;
        set { if (SetProperty(ref _pernaNaOutraMoeda, value)) OnPropertyChanged(nameof(PedeValorNaOutraMoeda)); }
    }

    /// <summary>Valor na outra moeda digitado na mão (RF-09) — obrigatório só sem a perna existente a
    /// confirmar.</summary>
    public string ValorNaOutraMoeda { get => _valorNaOutraMoeda; set => SetProperty(ref _valorNaOutraMoeda, value); }

    /// <summary>O destino da linha está em outra moeda? Compara a moeda da conta de destino com a da conta
    /// do extrato (RF-09).</summary>
    public bool DestinoEmOutraMoeda
    {
        get
        {
            if (TransferenciaDaLinha is not { Id: > 0 } d) return false;
            // A destination with no currency is treated as the same currency.
            if (d.Moeda is not { } m) return false;
            var origem = _contas.Obter(ContaId)?.Moeda;
            return !string.Equals(m, origem, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// A candidate leg with Id 0 counts as none, so a manual value is still required.
    /// </summary>
    public bool PedeValorNaOutraMoeda => DestinoEmOutraMoeda && PernaNaOutraMoeda is null or { Id: 0 };
}
