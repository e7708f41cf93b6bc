using BRABELIX.Data.Migration;
using BRABELIX.Data.Provider;

namespace BRABELIX.App.Services;

/// <summary>
/// A decisão da partida: reabre a última base usada, já migrada, e vai ao Cockpit; sem base
/// lembrada, é a primeira vez; com a base lembrada que não abre, a escolha da base com a escada
/// da falha. Nunca levanta.
/// </summary>
public sealed class AberturaInicial
{
    private readonly SessaoBanco _sessao;
    private readonly PreferenciasService _prefs;
    private readonly MigracaoAoAbrir _abertura;
    private readonly IReadOnlyList<IMigration> _migracoes;

    public AberturaInicial(SessaoBanco sessao, PreferenciasService prefs, MigracaoAoAbrir abertura,
        IReadOnlyList<IMigration> migracoes)
    {
        _sessao = sessao;
        _prefs = prefs;
        _abertura = abertura;
        _migracoes = migracoes;
    }

    public VereditoDaPartida Decidir()
    {
        var caminho = _prefs.Atual.UltimoBanco;
        if (string.IsNullOrWhiteSpace(caminho))
            return new VereditoDaPartida(Partida.PrimeiraVez, null,
                "Bem-vindo ao BRABELIX. Crie a sua base de dados, ou abra uma que você já tem.", null);
        try
        {
            // A missing file gets its ladder from the classifier, like any other refusal.
            if (!File.Exists(caminho)) throw new FileNotFoundException(caminho);
            var resultado = _abertura.Abrir(caminho, null, _migracoes, Path.GetDirectoryName(caminho),
                PerfilDoProcesso.Relogio().Agora);
            resultado.Conexao.Close();
            _sessao.Abrir(caminho, null);
            return new VereditoDaPartida(Partida.Cockpit, caminho, resultado.Migrou
                ? $"Base aberta e ATUALIZADA (da versão {resultado.VersaoAntes} para a {resultado.VersaoDepois}): {caminho}. "
                  + $"Uma cópia de antes ficou guardada: {resultado.BackupPreMigracao}"
                : "Base aberta: " + caminho, null);
        }
        catch (Exception ex)
        {
            var tipo = EscadaFalha.Classificar(caminho, ex);
            if (tipo is not (TipoFalha.NaoEncontrado or TipoFalha.Trancado))
                RegistroDeFalhas.Gravar(ex, "partida: abrir a base");
            var mensagem = ex is DowngradeBlockedException dg
                ? EscadaFalha.MensagemMaisNova(dg)
                : EscadaFalha.Para(tipo).Mensagem;
            return new VereditoDaPartida(Partida.SaudeDaBase, caminho,
                $"A última base usada não abriu ({caminho}). {mensagem}", tipo);
        }
    }
}
