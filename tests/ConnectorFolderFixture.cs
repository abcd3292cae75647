using Melvavan.Connecteur;

namespace Melvavan.Tests;

/// <summary>Gives the tests of its collection an empty connector folder, and puts the one found back after them.</summary>
public sealed class ConnectorFolderFixture : IDisposable
{
    private readonly string _saved = ConnectorFolder.Location + ".avant-essais";

    public ConnectorFolderFixture()
    {
        if (Directory.Exists(ConnectorFolder.Location))
            Directory.Move(ConnectorFolder.Location, _saved);
        ConnectorFolder.Create(ConnectorFolder.Location);
    }

    public void Dispose()
    {
        Directory.Delete(ConnectorFolder.Location, recursive: true);
        if (Directory.Exists(_saved))
            Directory.Move(_saved, ConnectorFolder.Location);
    }
}

[CollectionDefinition(Name)]
public sealed class ConnectorFolderCollection : ICollectionFixture<ConnectorFolderFixture>
{
    public const string Name = "Dossier du connecteur";
}
