using BRABELIX.App.ViewModels;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// Os editores das contas abertas na janela, um <see cref="ExtratoViewModel"/> por conta, criado na primeira
/// vez que a conta é pedida e reaproveitado depois.
/// <para>
/// Cada editor recebe o período do ano de <c>hojeIso</c>, o tronco (quando houver) e o aviso de recarga. A
/// cada pedido, o editor recebe de novo o guarda de escrita e passa a ser o editor da linha do tronco.
/// </para>
/// </summary>
/// <param name="tronco">O tronco compartilhado, ou <b>null</b> quando não há tronco. Se houver, cada editor
/// novo o recebe como <c>TroncoEspelho</c>, e o último editor pedido vira o <c>EditorDaLinha</c> dele.</param>
/// <param name="guarda">Fornece o guarda de escrita entregue ao editor a cada pedido.</param>
public sealed class EditoresPorConta(SqliteConnection conn, string hojeIso, TroncoDoExtratoVM? tronco,
    Action aoRecarregar, Func<GuardaDeEscrita> guarda)
{
    private readonly Dictionary<long, ExtratoViewModel> _editores = new();
    public ExtratoViewModel Para(long contaId)
    {
        // An editor is built only on the first request for an account. The period, the trunk and
        // the Recarregou handler are set once and are not refreshed when the editor is reused.
        if (!_editores.TryGetValue(contaId, out var editor))
        {
            // "tudo do ano atual": o período inicial é o ano de hojeIso (2000 se a data vier curta).
            var ano = hojeIso.Length >= 4 ? hojeIso[..4] : "2000";
            editor = new ExtratoViewModel(conn, contaId, ano + "-01-01", ano + "-12-31", hojeIso, null);
            if (tronco != null)
                editor.TroncoEspelho = tronco;
            // The handler is subscribed only when the editor is created, so repeated requests
            // never add aoRecarregar to it again.
            editor.Recarregou += aoRecarregar;
            _editores[contaId] = editor;
        }
        // The guard is replaced on every request, including for an editor that already exists, so
        // the editor always holds the latest guard.
        editor.Guarda = guarda();
        // Whichever account was requested last becomes the trunk's line editor, so the order of
        // requests decides which editor the trunk follows.
        if (tronco != null)
            tronco.EditorDaLinha = editor;
        return editor;
    }

    /// <summary>O editor resolvido pelo último pedido feito pela tela (editar, excluir ou incluir).</summary>
    public ExtratoViewModel? Atual { get; private set; }

    /// <summary>Os atos pedidos pela tela numa conta: cada um resolve o editor da conta (ver
    /// <see cref="Para"/>), guarda-o em <see cref="Atual"/> e repassa o pedido a ele.</summary>
    public void EditarPelaTela(long contaId, long lancamentoId)
    {
        Atual = Para(contaId);
        Atual.EditarLancamentoPelaTela(lancamentoId);
    }
    public void ExcluirPelaTela(long contaId, long lancamentoId)
    {
        Atual = Para(contaId);
        Atual.ExcluirPelaTela(lancamentoId);
    }
    public void IncluirPelaTela(long contaId)
    {
        Atual = Para(contaId);
        Atual.ComecarInclusaoNaLinha();
    }
}
