namespace BRABELIX.App.Services;

/// <summary>Como terminou a procura de versão nova na abertura.</summary>
public enum DesfechoDaAtualizacao { EmDia, SemResposta, NaoSeAplica, Pulou, Recusada, Falhou, NaoConcluida, Reiniciando }
