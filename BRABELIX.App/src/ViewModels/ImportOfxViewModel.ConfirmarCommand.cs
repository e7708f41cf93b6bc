/*
 * Adds the import confirmation command to the OFX import screen. One click runs at most one step,
 * in this order: check that a preview exists, map the chosen account, stop for review when the
 * mapping exposes new transfers to merge, and otherwise write the entries and build a one-line
 * summary. Early exits raise their own notification before returning. Every other path reaches the
 * final notification after the try block.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using BRABELIX.App.Services;
using BRABELIX.Contracts;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

public sealed partial class ImportOfxViewModel : ViewModelBase
{
    /// <summary>
    /// The command is created on first access and cached in _cmdConfirmarCommand, so every binding
    /// shares one instance.
    /// </summary>
    public RelayCommand ConfirmarCommand => _cmdConfirmarCommand ??= new RelayCommand(() =>
    {
        // A faixa fica limpa a cada tentativa — sem resíduo de tentativa anterior.
        ResultadoImport = null;
        // Resets the previous-result state together with ResultadoImport, so the banner can't show
        // an outcome from an earlier attempt.
        _resultadoDoAnterior = false;
        NotificarResultadoAnterior();
        try
        {
            // This early return skips the final OnPropertyChanged, so the notification has to be
            // raised here.
            if (Previa is null) { ResultadoImport = "Analise um arquivo antes de importar."; OnPropertyChanged(nameof(ResultadoImport)); return; }
            // O "um passo por vez": a conta já conhecida do arquivo é padrão — mas quem quer
            // troca pela lista antes do primeiro passo.
            var candidatosAntes = CandidatosTransferencia;
            // A value of 0 or less means no account was picked from the list. A value equal to
            // ContaMapeada means the mapping is already applied, so the database check and
            // remapping are skipped. On the second click after a review stop, the account no
            // longer differs, CandidatosTransferencia stays equal to candidatosAntes, and the flow
            // falls through to the write.
            if (ContaParaMapear > 0 && ContaParaMapear != ContaMapeada)
            {
                // A conta escolhida na lista: tem de existir, estar ativa e não arquivada —
                // confere na hora de gravar.
                if (_conn.ExecuteScalar<long>(
                        "SELECT count(*) FROM conta WHERE id=@id AND ativa=1 AND arquivada_em IS NULL",
                        new { id = ContaParaMapear }) == 0)
                { ResultadoImport = "A conta escolhida não existe (ou foi arquivada) — escolha outra na lista."; OnPropertyChanged(nameof(ResultadoImport)); return; }
                // Runs only after the SQL count confirmed an active, unarchived account. It can
                // change PrecisaMapear and CandidatosTransferencia, and both are read just below.
                DefinirMapeamento(ContaParaMapear);
            }
            // Evaluated after DefinirMapeamento, so this reflects the mapping just applied and not
            // the state at the click.
            if (PrecisaMapear)
                { ResultadoImport = "Informe a conta que vai receber estes lançamentos."; NotificarRotuloDoConfirmar(); }
            else if (CandidatosTransferencia > candidatosAntes)
            {
                // A conta escolhida trouxe transferências a unir: para aqui, sem gravar nada,
                // para o(a) usuário(a) conferir antes.
                ParouParaConferir = true;
                // The message below quotes RotuloDoConfirmar after ParouParaConferir is set, so
                // the label is refreshed first.
                NotificarRotuloDoConfirmar();
                // The counts show what the next click would do. Nothing has been written on this
                // path.
                ResultadoImport = $"Conferido: {Plural.De(Marcados, "lançamento marcado", "lançamentos marcados")} · {Plural.De(TransferenciasAUnir, "transferência será unida", "transferências serão unidas")} à linha que já existe noutra conta " +
                    $"(veja as linhas rotuladas: desligue «unir» para importar sem unir) — confira e clique «{RotuloDoConfirmar}». Nada foi gravado ainda.";
            }
            else
            {
                // Confirmar performs the write. Its report is kept in UltimoRelatorio, and the
                // next lines also read counters it leaves behind on the view model and on _import.
                var r = Confirmar(); UltimoRelatorio = r;
                // Marks the new write as not undone, paired with _contaGravada below, so
                // "Desfazer" targets this import.
                _ultimaDesfeita = false;
                // Onde ficou gravada — para o "Desfazer" de agora.
                _contaGravada = ContaParaMapear;
                // Each segment is added only when its counter is non-zero or its list is
                // non-empty. Name lists are capped with Take: three items for commitments and
                // already-merged pairs, two for refused splits. Only the commitments list adds "…"
                // when more than three exist.
                ResultadoImport = $"{Plural.De(r.Gravados, "lançamento importado", "lançamentos importados")}" +
                    (r.Categorizados > 0 ? $" · {r.Categorizados} com categoria" : "") +
                    (r.Pulados > 0 ? $" · {Plural.De(r.Pulados, "pulado", "pulados")}" : "") +
                    (r.ParesAdotados > 0 ? $" · {Plural.De(r.ParesAdotados, "transferência unida", "transferências unidas")}" : "") +
                    (r.ParcelasCasadas > 0 ? $" · {Plural.De(r.ParcelasCasadas, "parcela já estava", "parcelas já estavam")} no cartão (ficaram conferidas, não entraram de novo)" : "") +
                    (r.JaLancados > 0 ? $" · {r.JaLancados} já estavam na conta por outra fonte (ficaram ligadas, não entraram de novo)" : "") +
                    (_import.UltimosCompromissosQuitados.Count > 0
                        ? $" · {Plural.De(_import.UltimosCompromissosQuitados.Count, "compromisso da Agenda quitado", "compromissos da Agenda quitados")}: {string.Join("; ", _import.UltimosCompromissosQuitados.Take(3))}" +
                          (_import.UltimosCompromissosQuitados.Count > 3 ? "…" : "")
                        : "") +
                    (UltimosPagamentosNoCartao > 0 ? " · " + Plural.De(UltimosPagamentosNoCartao, "pagamento de fatura registrado no cartão", "pagamentos de fatura registrados no cartão") + ", sem categoria" : "") +
                    (UltimosPagamentosAdotados > 0 ? $" ({Plural.De(UltimosPagamentosAdotados, "ligado ao «Pagamento recebido» que a fatura já tinha trazido", "ligados aos «Pagamento recebido» que a fatura já tinha trazido")}, sem outra linha no cartão)" : "") +
                    (UltimosPagamentosSoltos > 0 ? " · " + Plural.De(UltimosPagamentosSoltos, "pagamento de fatura entrou solto", "pagamentos de fatura entraram soltos") + ", sem categoria (unir ao cartão depois)" : "") +
                    (UltimosPagamentosJaUnidos.Count > 0 ? $" · Atenção: {Plural.De(UltimosPagamentosJaUnidos.Count, "pagamento de fatura ficou solto", "pagamentos de fatura ficaram soltos")}, sem criar outra linha no cartão, porque o lado do cartão já está unido a outra conta ({string.Join("; ", UltimosPagamentosJaUnidos.Take(3))}). Confira na tela do cartão antes de unir" : "") +
                    (UltimasTransferenciasJaUnidas.Count > 0 ? $" · Atenção: {Plural.De(UltimasTransferenciasJaUnidas.Count, "transferência entrou sem criar o outro lado", "transferências entraram sem criar o outro lado")}, porque a linha do outro extrato já está unida a outra conta ({string.Join("; ", UltimasTransferenciasJaUnidas.Take(3))}). Confira lá antes de unir" : "") +
                    // Os ligados a aplicações: os escolhidos na prévia e os que a regra ligou.
                    (UltimosLigadosNaPrevia > 0 ? " · " + Plural.De(UltimosLigadosNaPrevia, "ligado à aplicação escolhida na prévia", "ligados à aplicação escolhida na prévia") : "") +
                    (UltimosLigadosAAplicacao > 0 ? " · " + Plural.De(UltimosLigadosAAplicacao, "ligado à aplicação pela regra", "ligados à aplicação pela regra") : "") +
                    (UltimosProventos > 0 ? " · " + Plural.De(UltimosProventos, "provento registrado", "proventos registrados") + " em Investimentos › Proventos que chegaram, ligados aos lançamentos" : "") +
                    FraseDosDividendos() + FraseDosEmprestimos() + FraseDoExterior() +
                    // Os lançamentos que entraram já divididos entre as pessoas da casa — e, se algum não
                    // bateu, a recusa, para o(a) usuário(a) ficar sabendo em vez de achar que entrou inteiro.
                    (UltimasDivisoes > 0 ? " · " + Plural.De(UltimasDivisoes, "linha dividida entre pessoas", "linhas divididas entre pessoas") : "") +
                    (UltimasDivisoesRecusadas.Count > 0 ? " · Atenção: " + Plural.De(UltimasDivisoesRecusadas.Count, "divisão não foi gravada", "divisões não foram gravadas") + ": " + string.Join("; ", UltimasDivisoesRecusadas.Take(2)) : "") +
                    (UltimasNotasAmarradas > 0 ? " · " + Plural.De(UltimasNotasAmarradas, "nota de corretagem ligada", "notas de corretagem ligadas") + " à liquidação da bolsa do extrato" : "") +
                    (_import.UltimosDatadosPeloExtrato > 0 ? " · " + Plural.De(_import.UltimosDatadosPeloExtrato, "lançado à mão passou", "lançados à mão passaram") + " para a data do extrato (a data digitada ficou na observação)" : "") +
                    // O cartão lançado à mão que já estava na conta ganha a data da fatura.
                    (_import.UltimasFaturasPreenchidas > 0 ? " · " + Plural.De(_import.UltimasFaturasPreenchidas, "linha do cartão já na conta ganhou", "linhas do cartão já na conta ganharam") + " a data da fatura" : "");
                // E o saldo que veio no arquivo, guardado para a conta.
                var frase = GuardarSaldoDoArquivo(Previa, ContaParaMapear);
                // GuardarSaldoDoArquivo returns null when there is no sentence to show, and then
                // nothing is appended.
                if (frase is not null)
                    ResultadoImport += " · " + frase;
                // Appends the automatic-application sentence only when one was produced.
                var cont = UltimaFraseDaAplicacaoAutomatica;
                if (cont is not null)
                    ResultadoImport += " · " + cont;
                // Notifies categorization state, which the write may have changed.
                NotificarCategorizar();
                // Clears the review stop, since the write that the review was waiting for has
                // happened.
                ParouParaConferir = false;
                // The file name is read from Previa here because LimparPrevia below discards it.
                var arquivoGravadoNome = Previa?.ArquivoNome;
                // Uses the preview's own file name when it is non-empty, and otherwise the file
                // name from CaminhoArquivo.
                ResultadoDoArquivoAtual(arquivoGravadoNome is { Length: > 0 } ? arquivoGravadoNome : Path.GetFileName(CaminhoArquivo));
                // Runs after everything that reads Previa, including the balance save and the file
                // name.
                LimparPrevia(); RecontarRevisao();
                // Passes the report on last, once the screen state is already settled.
                AoGravarNaFila(r);
            }
        }
        catch (Exception ex) { ResultadoImport = "Não deu para importar: " + ex.Message; }
        // Single notification for the mapping prompt, review, success and exception paths.
        OnPropertyChanged(nameof(ResultadoImport));
    });
}
