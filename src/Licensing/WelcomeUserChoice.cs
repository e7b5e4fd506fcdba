namespace RalviLia.Licensing;

/// <summary>
/// Resultado do diálogo de boas-vindas.
/// </summary>
public enum WelcomeUserChoice
{
    /// <summary>Iniciar trial.</summary>
    Trial,

    /// <summary>Fazer login com conta existente.</summary>
    Login
}
