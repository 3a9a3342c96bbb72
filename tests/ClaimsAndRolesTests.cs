/*
 * Runs admin flows over HTTP as root, then reads the JSON envelope each endpoint returns: the
 * payload sits under "data", and failures carry a string "errorCode" such as "400" or "404". One
 * test follows a claim through add, update, the All, Pages and Details views, then removal. One
 * checks that duplicate type and value pairs are refused. One attaches a claim to the PE role and
 * checks that PE users see it in CurrentUser.
 */
namespace FenbeRen.One.WebApi.Tests;

public class ClaimsAndRolesTests : ApiTest
{
    [Fact]
    public async Task Added_updated_and_removed_claims_show_in_All_Pages_and_Details()
    {
        var root = await LoginAsync();
        var added = await PostAsync(root, Admin + "Claims/Add", new { claimType = "perm", claimValue = "orders.read" });
        var id = (int)added["data"]!["id"]!;
        await PostAsync(root, Admin + "Claims/Update", new { id, claimType = "perm", claimValue = "orders.write" });
        Assert.Equal("orders.write", (string)(await GetAsync(root, Admin + $"Claims/Details?id={id}"))["data"]!["claimValue"]!);
        Assert.Contains(await GetAsync(root, Admin + "Claims/All"), c => (string)c["value"]! == "orders.write");
        var nonRole = await GetAsync(root, Admin + "Claims/Pages?nonRole=true");
        // With nonRole=true, only claims that are not roles are expected, in this order: the
        // seeded SysAdmin value and then the updated one.
        Assert.Equal(new[] { "SysAdmin", "orders.write" }, nonRole["data"]!.Select(c => (string)c["claimValue"]!));

        await PostAsync(root, Admin + "Claims/Remove", new { id });
        // Removal is soft: Details still returns the record, flagged isDeleted.
        Assert.True((bool)(await GetAsync(root, Admin + $"Claims/Details?id={id}"))["data"]!["isDeleted"]!);
        // The test expects Pages to total 6 after the removal, while All no longer lists the
        // value.
        Assert.Equal(6, (int)(await GetAsync(root, Admin + "Claims/Pages"))["total"]!);
        Assert.DoesNotContain(await GetAsync(root, Admin + "Claims/All"), c => (string)c["value"]! == "orders.write");
        // Removing an already removed id is answered with 404, the same as an id that does not
        // exist.
        var again = await PostAsync(root, Admin + "Claims/Remove", new { id });
        Assert.Equal("404", (string)again["errorCode"]!);
    }

    [Fact]
    public async Task The_same_claim_cannot_be_added_twice()
    {
        var root = await LoginAsync();
        await PostAsync(root, Admin + "Claims/Add", new { claimType = "perm", claimValue = "a" });
        var twice = await PostAsync(root, Admin + "Claims/Add", new { claimType = "perm", claimValue = "a" });
        Assert.Equal("400", (string)twice["errorCode"]!);
        var other = (int)(await PostAsync(root, Admin + "Claims/Add", new { claimType = "perm", claimValue = "b" }))["data"]!["id"]!;
        // Update checks uniqueness too: renaming claim b to the value a, which is already taken,
        // gives 400.
        var clash = await PostAsync(root, Admin + "Claims/Update", new { id = other, claimType = "perm", claimValue = "a" });
        Assert.Equal("400", (string)clash["errorCode"]!);
    }

    [Fact]
    public async Task A_child_of_role_PE_is_held_by_PE_users_until_removed()
    {
        // The user created with role: 1 is the one the test expects to hold PE's children.
        await CreateUserAsync("pe", "pw", role: 1);
        var root = await LoginAsync();
        var claimId = (int)(await PostAsync(root, Admin + "Claims/Add", new { claimType = "perm", claimValue = "orders.read" }))["data"]!["id"]!;
        var pe = (int)(await GetAsync(root, Admin + "Roles/Pages?claimValue=PE"))["data"]!.Single()["id"]!;

        var children = await PostAsync(root, Admin + "Roles/AddChild", new { roleId = pe, claimEntityId = claimId });
        // AddChild returns the role's child list after the insert, here the one new claim.
        Assert.Equal("orders.read", (string)children["data"]!.Single()["claimValue"]!);
        Assert.Single((await GetAsync(root, Admin + $"Roles/Children?id={pe}"))["data"]!);
        var twice = await PostAsync(root, Admin + "Roles/AddChild", new { roleId = pe, claimEntityId = claimId });
        Assert.Equal("400", (string)twice["errorCode"]!);
        // With the ids swapped, roleId points at a plain claim, so no role is found and the answer
        // is 404.
        var notRole = await PostAsync(root, Admin + "Roles/AddChild", new { roleId = claimId, claimEntityId = pe });
        Assert.Equal("404", (string)notRole["errorCode"]!);

        // Each check logs in again as pe, so the claims are read from a new session made after the
        // change.
        var current = await GetAsync(await LoginAsync("pe", "pw"), "api/Login/CurrentUser");
        Assert.Contains(current["data"]!["claims"]!, c => (string)c["claimValue"]! == "orders.read");

        var removed = await PostAsync(root, Admin + "Roles/RemoveChild", new { roleId = pe, claimEntityId = claimId });
        // RemoveChild also returns the remaining children, which are empty once the only one is
        // gone.
        Assert.Empty(removed["data"]!);
        current = await GetAsync(await LoginAsync("pe", "pw"), "api/Login/CurrentUser");
        Assert.DoesNotContain(current["data"]!["claims"]!, c => (string)c["claimValue"]! == "orders.read");
    }
}
