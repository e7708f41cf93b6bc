using static BRABELIX.Data.Services.CasamentoDeCompromisso;
using BRABELIX.Data.Repositories;

namespace BRABELIX.Data.Services;

/// <summary>
/// O compromisso tem com que casar a sua data e o seu dinheiro por um
/// lado, e velhas sugestões de casamento do outro — e não é um nem são as
/// outras. Sem esta trava, o sistema baixava o compromisso como não-pago e
/// gravava o lançamento por fora: era a alternativa de painel amarelo em
/// forma automática, que o princípio do casamento de dinheiro proíbe. A
/// trava existe no sistema, não no chat, porque a frase que pode estar
/// errada pode ser a do próprio assistente — e a data, como a conta, não é
/// responsabilidade de um pedido. O sistema confere o que o assistente
/// olhou antes de acreditar no que o assistente disse.
/// </summary>
public sealed class PagamentoTalvezNoExtratoException : InvalidOperationException
{
    public long PrevistoId { get; }
    public IReadOnlyList<LinhaParaLigar> Candidatos { get; }

    public PagamentoTalvezNoExtratoException(Previsto p,
        IReadOnlyList<LinhaParaLigar> candidatos)
        : base(Frase(p, candidatos))
    {
        // Keeping the id and the candidates lets the caller offer a link without parsing the
        // message.
        PrevistoId = p.Id;
        Candidatos = candidatos;
    }

    // A frase diz o que o sistema encontrou e deixa a porta da resposta
    // certa aberta: ligar ao pagamento que está lá, ou confirmar que ele
    // não está no extrato — e aí sim o lançamento por fora é legítimo.
    static string Frase(Previsto p, IReadOnlyList<LinhaParaLigar> c)
    {
        // Assumes Data starts as yyyy-MM-dd and reorders it to dd/MM/yyyy, e.g. "2025-03-07"
        // becomes "07/03/2025". Strings shorter than ten characters are shown as they are, so
        // slicing cannot throw.
        var quando = p.Data.Length >= 10
            ? $"{p.Data[8..10]}/{p.Data[5..7]}/{p.Data[..4]}" : p.Data;
        // Only a positive Valor reads as income. Zero and negative values are both worded as a
        // payment.
        var sabor = p.Valor > 0m ? "recebimento" : "pagamento";
        return $"Antes de baixar: o extrato desta conta tem " +
            $"{(c.Count == 1 ? "um " + sabor : $"{c.Count} {sabor}s")} " +
            $"perto de {quando} que {(c.Count == 1 ? "pode ser" : "podem ser")} " +
            $"este compromisso ({string.Join("; ", c.Take(3).Select(x => x.Rotulo))}" +
            $"{(c.Count > 3 ? "; …" : "")}). " +
            "Ligue o compromisso ao pagamento certo, ou diga que ele não está no extrato. " +
            "Nada foi gravado.";
    }
}
