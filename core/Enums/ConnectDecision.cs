namespace FenraRio.Core.Enums;

/// <summary>
/// The host's answer to a connect request or a password; NaoEncontrado comes from the server.
/// </summary>
public enum ConnectDecision
{
    Aprovado,
    Rejeitado,
    SenhaRequerida,
    NaoEncontrado,
    Ocupado
}
