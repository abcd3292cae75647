/*
 * Drives RequestProcessor with envelopes built the way a client would: the credentials are
 * serialized to JSON and encrypted with RSA-OAEP SHA-256 under the connector's encryption key.
 * TestDirectory stands in for the directory. Three delegates connect the processor to the test:
 * two read the server scope and local scope from fields that each test may change, and one
 * collects out-of-scope reports. Answers are checked for their result and for an ECDSA signature.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Melvavan.Connecteur;

namespace Melvavan.Tests;

[Collection(ConnectorFolderCollection.Name)]
public sealed class RequestProcessorTests : IDisposable
{
    private const string Connector = "c-1";

    /// <summary>
    /// The keys live in the connector folder that the fixture empties before the collection runs.
    /// </summary>
    private readonly ConnectorKeys _keys = ConnectorKeys.OpenOrCreate();
    private readonly TestDirectory _directory = new();
    private readonly List<string> _outOfScope = [];
    /// <summary>
    /// The default server scope admits CORP\Bureau, the group in the directory's default answer.
    /// </summary>
    private AdScope? _scope = new() { Groups = [@"CORP\Bureau"] };
    private AdScope? _localScope;
    private readonly RequestProcessor _processor;

    /// <summary>
    /// The lambdas read the fields when called, so a test can change a scope after the processor is
    /// built.
    /// </summary>
    public RequestProcessorTests() =>
        _processor = new RequestProcessor(Connector, _keys, _directory, TimeProvider.System, () => _scope,
            (user, reason) => _outOfScope.Add(user + " : " + reason), () => _localScope);

    public void Dispose() => _keys.Dispose();

    [Fact]
    public void ValidSignInIsAnsweredAndSigned()
    {
        var response = _processor.Process(Request());

        Assert.Equal(("valide", @"CORP\alice", "n-1", "act-1"), (response.Result, response.User, response.Nonce, response.Activation));
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(_keys.SignatureKey), out _);
        // The signed text is the request id, a newline, and then the response JSON with an empty
        // Signature.
        var signed = "d-1\n" + JsonSerializer.Serialize(response with { Signature = "" });
        Assert.True(key.VerifyData(Encoding.UTF8.GetBytes(signed), Convert.FromBase64String(response.Signature), HashAlgorithmName.SHA256));
    }

    [Fact]
    public void RefusalLabelIsPassedOn()
    {
        // A directory refusal should reach the response as the same label, here verrouille.
        _directory.Answer = new DirectoryAnswer(DirectoryRefusals.Locked, "", @"CORP\alice", "", []);

        Assert.Equal("verrouille", _processor.Process(Request()).Result);
    }

    [Fact]
    public void AccountOutsideTheScopeIsRejected()
    {
        // With only CORP\Autres as a group and OU=Paris not in scope, neither the unit nor a group
        // matches.
        _directory.Answer = _directory.Answer with { Groups = [@"CORP\Autres"] };

        Assert.Throws<RequestRejectedException>(() => _processor.Process(Request()));
        Assert.Equal([@"CORP\alice : ni dans une unité ni dans un groupe de la portée"], _outOfScope);
    }

    [Fact]
    public void LocalScopeAndMissingScopeRestrictTheServerScope()
    {
        // The local scope excludes alice even though the server scope admits her through
        // CORP\Bureau.
        _localScope = new AdScope { Exclusions = [@"CORP\alice"] };
        Assert.Throws<RequestRejectedException>(() => _processor.Process(Request()));

        _localScope = null;
        _scope = null;
        // A new nonce makes the missing server scope, not the replay check, the reason for the
        // rejection.
        Assert.Throws<RequestRejectedException>(() => _processor.Process(Request(nonce: "n-2")));
        Assert.Equal([@"CORP\alice : portée locale : exclu par « CORP\alice »", @"CORP\alice : aucune portée reçue du serveur"], _outOfScope);
    }

    [Theory]
    [InlineData("vide")]
    [InlineData("illisible")]
    [InlineData("connecteur")]
    [InlineData("utilisateur")]
    [InlineData("horodatage")]
    [InlineData("rejeu")]
    public void EnvelopeChecksRejectTheRequest(string fault)
    {
        // Cases: an empty envelope; 512 zero bytes that do not decrypt; another connector id
        // inside; an outer user other than the sealed one; a timestamp six minutes old; and the
        // same nonce sent twice.
        var request = fault switch
        {
            "vide" => Request() with { Envelope = "" },
            "illisible" => Request() with { Envelope = Convert.ToBase64String(new byte[512]) },
            "connecteur" => Request(connector: "c-2"),
            "utilisateur" => Request() with { User = @"CORP\bob" },
            "horodatage" => Request(age: TimeSpan.FromMinutes(6)),
            _ => Request(),
        };
        // For a replay, the first pass is accepted and only the second must be rejected.
        if (fault == "rejeu")
            _processor.Process(request);

        Assert.Throws<RequestRejectedException>(() => _processor.Process(request));
        // Envelope faults are rejected without being reported as out of scope.
        Assert.Empty(_outOfScope);
    }

    [Fact]
    public void AccountSearchKeepsTheScopeAndSaysWhenTruncated()
    {
        _directory.Found =
        [
            Found(@"CORP\alice", @"CORP\Bureau"),
            Found(@"CORP\bob", @"CORP\Autres"),
        ];

        // The directory returns as many accounts as Max. The response should say truncated even
        // though the scope removes bob.
        var response = _processor.ProcessDirectory(
            new PendingRequest { Id = "d-2", Type = "annuaire", Search = "a", Max = 2 }, _directory);

        Assert.Equal([@"CORP\alice"], response.Accounts.Select(account => account.User));
        Assert.True(response.Truncated);
        // The search is expected to request groups, which the scope check needs.
        Assert.Equal(("a", 2, true), _directory.Searched);
        // A search made only of blanks is rejected.
        Assert.Throws<RequestRejectedException>(() =>
            _processor.ProcessDirectory(new PendingRequest { Id = "d-3", Type = "annuaire", Search = " " }, _directory));
    }

    /// <summary>
    /// user[5..] drops the five-character "CORP\" prefix to build the account's CN.
    /// </summary>
    private static FoundAccount Found(string user, string group) =>
        new(new DirectoryAccount { Identifier = user, User = user, DisplayName = user }, $"CN={user[5..]},DC=corp", [group]);

    private PendingRequest Request(string connector = Connector, TimeSpan age = default, string nonce = "n-1")
    {
        var credentials = new EncryptedCredentials
        {
            Password = "secret",
            User = @"CORP\alice",
            Connector = connector,
            Activation = "act-1",
            Timestamp = DateTimeOffset.UtcNow - age,
            Nonce = nonce,
        };
        using var rsa = RSA.Create();
        rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(_keys.EncryptionKey), out _);
        var envelope = rsa.Encrypt(JsonSerializer.SerializeToUtf8Bytes(credentials), RSAEncryptionPadding.OaepSHA256);
        // The outer user differs from the sealed one only in case and is still accepted, so the
        // two are compared without regard to case.
        return new PendingRequest { Id = "d-1", User = @"corp\ALICE", Envelope = Convert.ToBase64String(envelope) };
    }

    // Stands for Active Directory: one known account, and a fixed search result.
    private sealed class TestDirectory : IDirectory, IDirectorySearch
    {
        /// <summary>
        /// The default answer is valid, with alice in CORP\Bureau under OU=Paris, the same account
        /// the AdScope tests use.
        /// </summary>
        public DirectoryAnswer Answer { get; set; } =
            new("valide", "g-1", @"CORP\alice", "Alice", [@"CORP\Bureau"], "CN=alice,OU=Paris,DC=corp");

        public IReadOnlyList<FoundAccount> Found { get; set; } = [];

        public (string, int, bool)? Searched { get; private set; }

        /// <summary>
        /// Any password other than the one sealed in the envelope throws, so a bad decryption fails
        /// the test.
        /// </summary>
        public DirectoryAnswer Verify(string user, string password) =>
            password == "secret" ? Answer : throw new InvalidOperationException(password);

        public DirectoryAnswer Lookup(string user) => Answer;

        /// <summary>
        /// Records the arguments so a test can check the limit and the group flag passed by the
        /// processor.
        /// </summary>
        public IReadOnlyList<FoundAccount> Search(string text, int limit, bool withGroups)
        {
            Searched = (text, limit, withGroups);
            return Found;
        }
    }
}
