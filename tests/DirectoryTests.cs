/*
 * Checks the two directory managers against the seeded directory: AzureADManager through Graph
 * calls, and SamlADManager through the SharePoint people picker plus the directory. The tests
 * cover creating, updating, searching and deleting users, listing and searching groups, and role
 * checks that follow nested groups. They also cover mapping picker entities to users, and
 * VerifyConnection failing with a message when pointed at a port from Services.FreePort.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using Briretro.BLL.Factories;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Briretro.IL;
using Xunit;

namespace Tests
{
    public class AzureADManagerTests
    {
        /// <summary>
        /// Ids of the two seeded groups; ben's own groups hold only Editors yet he has the Admins
        /// role, so these checks rely on Editors being nested in Admins.
        /// </summary>
        public static readonly Guid Admins = Guid.Parse("00000000-0000-0000-0000-000000000010");
        public static readonly Guid Editors = Guid.Parse("00000000-0000-0000-0000-000000000011");
        private readonly AzureADManager _manager = new AzureADManager(Services.Settings, Services.Cache(), new Logger(), Services.Toggles);

        [Fact]
        public void CreatedUserIsFoundUpdatedAndDeleted()
        {
            _manager.CreateUser(new AzureUser { DisplayName = "Dora New", Email = "dora@guest.test", Department = "HR", Password = "Secret1!", PrincipalName = "dora@tenant.test" });
            var created = _manager.GetUser("dora@tenant.test");
            // Enabled is expected true though the created user never set it.
            Assert.Equal(("dora@guest.test", "HR", true), (created.Email, created.Department, created.Enabled));
            Assert.Equal("Dora New", _manager.GetUser(created.Id).DisplayName);

            created.Department = "Finance";
            _manager.UpdateUser(created);
            Assert.Equal("Finance", _manager.GetUser("dora@tenant.test").Department);
            Assert.Equal("dora@tenant.test", _manager.SearchUsers("Dora").Single().PrincipalName);
            // An unknown name is left out, not returned as null.
            Assert.Single(_manager.GetUsers(new[] { "dora@tenant.test", "nobody@tenant.test" }));

            _manager.DeleteUser(created);
            Assert.Null(_manager.GetUser("dora@tenant.test"));
        }

        [Fact]
        public void GroupsAndRolesIncludeNestedGroups()
        {
            Assert.Equal(new[] { "Editors", "Noticeboard admins" }, _manager.GetGroups().Select(g => g.DisplayName).OrderBy(n => n));
            Assert.Equal("Editors", _manager.SearchGroups("edit").Single().DisplayName);
            Assert.True(_manager.UserIsInRole("ben@tenant.test", Admins));
            Assert.False(_manager.UserIsInRole("carl@tenant.test", Admins));
            Assert.Equal(2, _manager.UserRoles("ben@tenant.test").Count());
            Assert.Equal(new[] { "Editors" }, _manager.GetUsersGroupDisplayName("ben@tenant.test"));
            // ben is listed under Admins though his own groups hold only Editors, so members of
            // nested groups are included.
            Assert.Contains("ben@tenant.test", _manager.GetGroupUsers(new[] { Admins }).Single().Users.Select(u => u.PrincipalName));
            Assert.True(_manager.IsUserInNested(new[] { Admins }, "ben@tenant.test"));
            Assert.False(_manager.IsUserInNested(new[] { Admins }, "carl@tenant.test"));
            Assert.True(_manager.IsUserInNested(new[] { Editors, Admins }, "anna@tenant.test"));
        }

        [Fact]
        public void VerifyConnectionFailsWithMessageOnClosedPort()
        {
            Assert.True(_manager.VerifyConnection(out _));
            var graphUrl = AzureAD.GraphUrl;
            // GraphUrl is static, so it is put back in finally; otherwise later tests would call
            // the unused port.
            AzureAD.GraphUrl = $"http://127.0.0.1:{Services.FreePort()}/";
            try
            {
                Assert.False(new AzureADManager(Services.Settings, Services.Cache(), new Logger(), Services.Toggles).VerifyConnection(out var message));
                Assert.NotEmpty(message);
            }
            finally
            {
                AzureAD.GraphUrl = graphUrl;
            }
        }
    }

    public class SamlADManagerTests
    {
        private readonly SamlADManager _manager = Manager(Services.Settings);

        /// <summary>
        /// The picker's settings are passed apart from the manager's, so a test can point only the
        /// picker at another AppUrl.
        /// </summary>
        private static SamlADManager Manager(IAppSettingsManager pickerSettings)
        {
            return new SamlADManager(Services.Settings, Services.Cache(), new Logger(), Services.Toggles, new SharepointContextFactory(pickerSettings));
        }

        [Fact]
        public void PickerEntitiesMapToUsers()
        {
            var ben = _manager.SearchUsers("ben").Single();
            Assert.Equal((Guid.Parse("00000000-0000-0000-0000-000000000002"), "ben@guest.test", "ben@tenant.test", "Sales", "Ben Nested"),
                (ben.Id, ben.Email, ben.PrincipalName, ben.Department, ben.DisplayName));
            Assert.Equal("anna@example.test", _manager.GetUser("anna@example.test").Email);
            Assert.Null(_manager.GetUser("nobody@example.test"));
            // Null is expected although anna@example is a prefix of anna's address, which the
            // picker search matches by prefix.
            Assert.Null(_manager.GetUser("anna@example"));
            Assert.Equal(new[] { "anna@tenant.test" }, _manager.GetUsers(new[] { "anna@tenant.test", "nobody@tenant.test" }).Select(u => u.userPrincipalName));
        }

        [Fact]
        public void GroupsComeFromPickerAndDirectory()
        {
            Assert.Equal(AzureADManagerTests.Editors, _manager.SearchGroups("Edit").Single().Id);
            Assert.Equal(2, _manager.GetGroups().Count());
            Assert.True(_manager.UserIsInRole("ben@tenant.test", AzureADManagerTests.Admins));
            Assert.True(_manager.IsUserInNested(new[] { AzureADManagerTests.Editors, AzureADManagerTests.Admins }, "anna@tenant.test"));
        }

        [Fact]
        public void VerifyConnectionFailsWithMessageWhenAppUrlIsUnreachable()
        {
            Assert.True(_manager.VerifyConnection(out _));
            // Only AppUrl is set, and only the picker gets these settings.
            var unreachable = new AppSettingsManager(new NameValueCollection { { "AppUrl", $"http://127.0.0.1:{Services.FreePort()}" } });
            Assert.False(Manager(unreachable).VerifyConnection(out var message));
            Assert.NotEmpty(message);
        }
    }
}
