/*
 * Checks that accounts and characters survive between logins: it logs in twice and reads back what
 * the first login stored.
 */
using ET;
using ET.Server;
using Xunit;

namespace Tests
{
    [Collection("server")]
    public class DatabaseTests
    {
        [Fact]
        public void AccountIsFoundAtTheNextLoginWithItsPassword()
        {
            string account = PlayerClient.NewAccount();
            R2C_Login first = PlayerClient.RealmLogin(account);
            R2C_Login again = PlayerClient.RealmLogin(account);

            Assert.Equal(0, again.Error);
            Assert.Equal(first.UserId, again.UserId);
            // The same account with another password is refused with 200009.
            Assert.Equal(200009, PlayerClient.RealmLogin(account, "wrong").Error);
            // The stored row is read straight from zone database 1, and indexing [0] throws if the
            // account was not saved.
            UserInfo stored = ServerFixture.OnMainAsync(async () => (await DBManagerComponent.Instance.GetZoneDB(1).Query<UserInfo>(u => u.Account == account))[0]);
            Assert.DoesNotContain("secret", stored.Password);
        }

        [Fact]
        public void CreatedCharacterIsListedAtTheNextGameLogin()
        {
            string account = PlayerClient.NewAccount();
            PlayerClient first = PlayerClient.LoginGame(account);
            G2C_CreatePlayer created = first.Game.Call<G2C_CreatePlayer>(new C2G_CreatePlayer { Name = "hero", Sex = 1, Pro = 2 });
            first.Game.Dispose();

            PlayerClient second = PlayerClient.LoginGame(account);

            // The character list sent at the second game login must include the character created
            // by the first, matched by id and name.
            Assert.Contains(second.GameLogin.Players, p => p.id == created.Player.id && p.name == "hero");
            second.Game.Dispose();
        }
    }
}
