// Stand-in for Windows.ApplicationModel.Package, the package identity Windows gives an app installed
// from an MSIX package. This machine has no such host, so it behaves as Windows does for a process
// without package identity: Package.Current throws InvalidOperationException.
using System;

namespace Windows.ApplicationModel;

public sealed class Package
{
    public static Package Current =>
        throw new InvalidOperationException("The process has no package identity.");

    public PackageId Id { get; } = new();
}

public sealed class PackageId
{
    public PackageVersion Version { get; }
}

public struct PackageVersion
{
    public ushort Major;
    public ushort Minor;
    public ushort Build;
    public ushort Revision;
}
