/// <summary>
/// Holds the module name used to register and connect this server.
/// </summary>
struct Defines
{
    public const string ModuleName = "DMMIWAITINFO";
}
