/*
 * Exercises the user service against the local server. The tests cover credential checks, the
 * messages for a wrong password and for a server without security, the error when nothing listens,
 * creating and then updating a user, and the messages for a refused name or password. Every test
 * gets the service from a provider built over empty metadata, because these calls take the server
 * address and credentials as arguments.
 */
using Briraria.Platform.Search.Indexer.Services.Components.Indexer;
using Briraria.Platform.Search.Indexer.Services.Components.Metadata;
using Briraria.Platform.Search.Indexer.Services.Indexer.Elastic.Properties;
using Briraria.Platform.Storage.Exceptions;
using Example;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Platform.Search.Indexer.Services.Indexer.Elastic.Tests;

public class UserTests
{
    /// <summary>
    /// Empty metadata is enough here, since no entity is indexed or searched.
    /// </summary>
    private static IIndexerUserService Users(StubHost stub) =>
        stub.Services<SampleContext>(new SourceMetadata()).GetRequiredService<IIndexerUserService>();

    [Fact]
    public async Task CheckUserAcceptsTheRightPasswordAndNamesTheUserOfAWrongOne()
    {
        await using var stub = await StubHost.StartAsync();
        var users = Users(stub);

        Assert.True(await users.CheckUserAsync(stub.Url, "elastic", StubHost.Password));
        var wrong = await users.CheckUserWithDetails(stub.Url, "elastic", "wrong-password");
        Assert.False(wrong.CheckResult);
        // The message is the resource text formatted with the user name, which appears in quotes.
        Assert.Equal(string.Format(Resources.IncorrectCredentialsError, "elastic"), wrong.Message);
        Assert.Contains("'elastic'", wrong.Message);
    }

    [Fact]
    public async Task CheckUserExplainsThatSecurityIsOff()
    {
        await using var stub = await StubHost.StartAsync(security: false);
        // The node name is read straight from the server, because the expected message includes
        // it.
        var node = (await stub.Client.RootNodeInfoAsync()).Name;

        var result = await Users(stub).CheckUserWithDetails(stub.Url, "elastic", StubHost.Password);
        Assert.False(result.CheckResult);
        Assert.Equal(string.Format(Resources.SecuritySettingsError, "elastic", node), result.Message);
    }

    [Fact]
    public async Task CheckUserRethrowsWhenNothingListens()
    {
        var stub = await StubHost.StartAsync();
        var users = Users(stub);
        // The server is stopped before the call, so nothing listens at the address.
        await stub.DisposeAsync();

        // A connection failure is not turned into false; the HttpRequestException reaches the
        // caller.
        await Assert.ThrowsAsync<HttpRequestException>(() => users.CheckUserAsync(stub.Url, "elastic", StubHost.Password));
    }

    [Fact]
    public async Task UpdateOrCreateUserCreatesAMissingUserThenChangesItsPassword()
    {
        await using var stub = await StubHost.StartAsync();
        var users = Users(stub);

        Assert.True(await users.UpdateOrCreateUserAsync(stub.Url, "elastic", StubHost.Password, "indexer_1", "first-secret"));
        // A newly created user gets the superuser role.
        Assert.Equal(["superuser"], (await stub.Client.Security.GetUserAsync(u => u.Username("indexer_1"))).Users["indexer_1"].Roles);
        Assert.True(await users.CheckUserAsync(stub.Url, "indexer_1", "first-secret"));

        Assert.True(await users.UpdateOrCreateUserAsync(stub.Url, "elastic", StubHost.Password, "indexer_1", "second-secret"));
        // The second call changes the existing user's password, so the old one stops working.
        Assert.False(await users.CheckUserAsync(stub.Url, "indexer_1", "first-secret"));
        Assert.True(await users.CheckUserAsync(stub.Url, "indexer_1", "second-secret"));
    }

    [Theory]
    [InlineData("indexer_1", "short")]
    [InlineData("1 bad name", "long-enough")]
    public async Task UpdateOrCreateUserNamesTheRuleThatARefusedPasswordOrNameBreaks(string name, string password)
    {
        await using var stub = await StubHost.StartAsync();

        var error = await Assert.ThrowsAsync<BusinessLogicException>(() =>
            Users(stub).UpdateOrCreateUserAsync(stub.Url, "elastic", StubHost.Password, name, password));
        // The expected message joins a shared prefix with the rule that was broken: "short" has 5
        // characters, under 6, so it expects the password text, while "long-enough" has 11, so the
        // name text is expected. The server's refusal stays available as the inner
        // ElasticIndexerException.
        Assert.Equal(Resources.FailCredCheck + (password.Length < 6 ? Resources.UserPasswordIncorrect : Resources.UserNameIncorrect), error.Message);
        Assert.IsType<ElasticIndexerException>(error.InnerException);
    }
}
