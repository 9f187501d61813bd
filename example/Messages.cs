namespace LORVAFEN.ErrorHandling.AspNetCore.Example;

/// <summary>
/// The example's message catalogue: Messages.resx (English) and Messages.de.resx (German).
/// </summary>
public sealed class Messages
{
}
