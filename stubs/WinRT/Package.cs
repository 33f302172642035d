/*
 * Stand-in for Windows.ApplicationModel.Package of the WinRT projection. A process started outside
 * Windows has no package identity, so Current throws as it does on Windows for such a process.
 */
namespace Windows.ApplicationModel;

public sealed class Package
{
    public static Package Current => throw new InvalidOperationException("El proceso no tiene identidad de paquete");
    public PackageId Id { get; } = new();
}

public sealed class PackageId
{
    public string FamilyName { get; } = "";
}
