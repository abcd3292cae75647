/*
 * xUnit creates this fixture once for all test classes marked with the collection name below, and
 * disposes it after the last of them has run.
 */
using Melvavan.Connecteur;

namespace Melvavan.Tests;

// Gives the tests of its collection an empty connector folder, and puts the one found back after them.
public sealed class ConnectorFolderFixture : IDisposable
{
    private readonly string _saved = ConnectorFolder.Location + ".avant-essais";
    private readonly string _parent = Path.GetDirectoryName(ConnectorFolder.Location)!;
    /// <summary>
    /// Records whether the parent existed before, so Dispose removes the parent only when nothing
    /// was saved and the parent was absent at the start.
    /// </summary>
    private readonly bool _parentFound;

    public ConnectorFolderFixture()
    {
        _parentFound = Directory.Exists(_parent);
        if (Directory.Exists(ConnectorFolder.Location))
            Directory.Move(ConnectorFolder.Location, _saved);
        ConnectorFolder.Create(ConnectorFolder.Location);
    }

    public void Dispose()
    {
        // The test folder is deleted first because Directory.Move fails when its target already
        // exists.
        Directory.Delete(ConnectorFolder.Location, recursive: true);
        if (Directory.Exists(_saved))
            Directory.Move(_saved, ConnectorFolder.Location);
        else if (!_parentFound)
            Directory.Delete(_parent);
    }
}

[CollectionDefinition(Name)]
public sealed class ConnectorFolderCollection : ICollectionFixture<ConnectorFolderFixture>
{
    public const string Name = "Dossier du connecteur";
}
