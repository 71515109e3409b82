/// <summary>
/// Declares no members of its own.
/// </summary>
internal class Program
{
}
