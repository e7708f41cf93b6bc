/*
 * Refreshes the Open Finance screen from the server: first the contracted-limit counters, then
 * LerHerdaveisAsync, then the connection list. The list is reconciled in place: connections the
 * server no longer returns are removed, known ones are updated, and new ones are added, so
 * surviving row objects stay the same. After that, connections are remembered locally, institution
 * logos are stored, and the header is notified.
 */
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;
using Microsoft.Data.Sqlite;
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace BRABELIX.App.ViewModels;

public sealed partial class OpenFinanceViewModel : ViewModelBase
{
    // Pergunta ao servidor o limite contratado e as conexões, e põe a lista
    // da tela em dia com o que ele devolveu.
    private async Task CarregarDoServidorAsync()
    {
        // Without a client nothing is requested; only the reason is recorded and the header is
        // refreshed.
        if (_cliente == null)
        {
            _razaoDoServidor = "servidor-mudo";
            NotificarCabecalho();
            return;
        }

        var limite = await _cliente.LimiteAsync(Jwt, InstallId, default);
        _servidorRespondeu = limite.Ok;
        _razaoDoServidor = limite.Razao;
        // On failure the earlier counters are kept, and only the responded flag and reason change.
        if (limite.Ok)
        {
            _contratadas = limite.Contratadas;
            _emUso = limite.EmUso;
            _suspensas = limite.Suspensas;
            _fase = limite.Fase;
            _consentimentoRegistrado = limite.Consentimento;
            _revogadas = limite.RevogadasPorLicenca;
            _revogadaEm = limite.RevogadaEm;
            _consentimentoVersao = limite.ConsentimentoVersao;
        }

        await LerHerdaveisAsync();

        var itens = await _cliente.ItensAsync(Jwt, InstallId, default);
        if (itens.Ok)
        {
            // Ordinal set of the returned ids. For example, with A, B, C on screen and A, C, D
            // returned, B is removed, A and C are updated, and D is added.
            var vindos = itens.Itens.Select(i => i.ItemId).ToHashSet(StringComparer.Ordinal);

            // Conexões que o servidor não devolveu mais saem da lista.
            foreach (var sumiu in Itens.Where(x => !vindos.Contains(x.ItemId)).ToList())
            {
                // Selection and detail are cleared before removal so they never point at a row
                // that has left the list.
                if (ItemSelecionado == sumiu) ItemSelecionado = null;
                if (LinhaEmDetalhe?.Conexao == sumiu) LinhaEmDetalhe = null;
                Itens.Remove(sumiu);
            }

            foreach (var i in itens.Itens)
            {
                var existente = Itens.FirstOrDefault(x => x.ItemId == i.ItemId);
                if (existente != null) existente.ReceberDoServidor(i);
                else Itens.Add(new ConexaoOfVM(i));
            }

            UltimasConexoes = itens.Itens.ToList();
            UltimaContagem = (itens.EmUso, itens.Contratadas);
            AplicarFoco();

            // A failure to remember connections is swallowed so the refresh still goes on.
            try
            {
                _cfg?.LembrarConexoes(itens.Itens,
                    DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture));
            }
            catch
            {
            }

            try
            {
                LogosBaixados = await LogosDasInstituicoes.GuardarDosConectoresAsync(_conn, itens.Itens,
                    _cliente.BaixarImagemAsync,
                    DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                    default);
            }
            catch (Exception)
            {
                // A failed logo pass reports zero instead of stopping the refresh.
                LogosBaixados = 0;
            }

            _daUltimaVez = null;

            // Reatribui a conexão selecionada para que ela seja lida de novo,
            // salvo quando já há contas na tela e a leitura pode ser pulada.
            var selecionada = ItemSelecionado;
            if (selecionada != null && (Contas.Count <= 0 || !PodePularLeitura(selecionada)))
            {
                // Clearing the backing field makes the next assignment a change from null rather
                // than a same-value assignment.
                _itemSelecionado = null;
                ItemSelecionado = selecionada;
            }
        }

        // Runs whether or not the item list came back, so the header reflects the limit result
        // either way.
        NotificarCabecalho();
    }
}
