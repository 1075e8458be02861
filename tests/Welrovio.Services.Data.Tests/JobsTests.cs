/*
 * Drives each users and groups endpoint end to end: template, validate, import and export. The
 * tests share one ApiFixture and its database, so each uses its own emails or group names (a to e,
 * A to E) and none relies on another's rows. Import tests feed validation output straight into
 * import. Export tests feed the downloaded workbook back into validation.
 */
using Administration.Data.Models.DTO;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;

namespace Welrovio.Services.Data.Tests
{
    // Each job of the back end, through the web API, for users and for groups
    public class JobsTests : IClassFixture<ApiFixture>
    {
        private readonly ApiFixture _api;

        public JobsTests(ApiFixture api)
        {
            _api = api;
        }

        /// <summary>
        /// Opens the first worksheet of the workbook that the URL returns.
        /// </summary>
        private static async Task<IXLWorksheet> Download(HttpClient client, string url)
        {
            return new XLWorkbook(await client.GetStreamAsync(url)).Worksheet(1);
        }

        [Theory]
        [InlineData("users", "FirstName", "John (English)")]
        [InlineData("groups", "Name", "Example Group (English)")]
        public async Task Template_HasLanguageColumnsAndAnExampleRow(string kind, string translated, string example)
        {
            var worksheet = await Download(_api.Client(), $"/api/{kind}/template");

            // CellsUsed skips blank cells, so this reads the header names in order.
            var headers = worksheet.Row(1).CellsUsed().Select(c => c.GetString()).ToList();
            Assert.Equal(kind == "users" ? ApiFixture.UserHeaders : ApiFixture.GroupHeaders, headers);
            // Finds the English column by its header, for example FirstName(English) at index 1,
            // and reads row 2, the example row.
            Assert.Equal(example, worksheet.Cell(2, headers.IndexOf($"{translated}(English)") + 1).GetString());
        }

        [Fact]
        public async Task Users_FilledSheetValidatesWithTheIds()
        {
            // Two rows, so results[1] shows that ids are resolved past the first row.
            var results = await _api.Validate<UserRecord>("users", ApiFixture.Sheet(ApiFixture.UserHeaders, ApiFixture.UserRow("a@example.com"), ApiFixture.UserRow("b@example.com")));

            Assert.Equal(2, results.Count);
            Assert.All(results, r => Assert.Empty(r.Messages));
            var user = results[1].ImportObject!;
            // Org1, Teacher and Active in the sheet resolve to their seeded ids.
            Assert.Equal((_api.Org1.OrganisationId, _api.Teacher.RoleId, _api.Active.UserStatusId), (user.OrganisationId, user.RoleId, user.UserStatusId!.Value));
            // GroupReference1 G1 with GroupRole1 Teacher becomes G1's group id mapped to Teacher's
            // role id.
            Assert.Equal(_api.Teacher.RoleId, user.GroupRoleIdDictionary[_api.G1.GroupId]);
        }

        [Fact]
        public async Task Users_ImportCreatesUsersWithTheirGroupRoles()
        {
            var validated = await _api.Validate<UserRecord>("users", ApiFixture.Sheet(ApiFixture.UserHeaders, ApiFixture.UserRow("c@example.com"), ApiFixture.UserRow("d@example.com")));

            // Import gets the records exactly as validation filled them, ids included.
            var result = await _api.Import("users", validated);

            Assert.Equal(["Success", "Success"], result.Messages.Select(m => m.MessageType));
            // Joins the two new users to their memberships: one each, since each row names only G1
            // as Teacher.
            var memberships = _api.Db(db => db.Users.Where(u => u.Email == "c@example.com" || u.Email == "d@example.com")
                .Join(db.UserGroups, u => u.UserId, m => m.UserId, (u, m) => m).ToList());
            Assert.Equal(2, memberships.Count);
            Assert.All(memberships, m => Assert.Equal((_api.G1.GroupId, _api.Teacher.RoleId), (m.GroupId, m.RoleId!.Value)));
        }

        [Fact]
        public async Task Users_ExportHoldsThemAndValidatesAgain()
        {
            // Imports this email first so that the export holds a known row.
            await _api.Import("users", await _api.Validate<UserRecord>("users", ApiFixture.Sheet(ApiFixture.UserHeaders, ApiFixture.UserRow("e@example.com"))));

            var response = await _api.Client().GetByteArrayAsync("/api/users/export");

            // Column 6 is Email, so this finds the imported user; Single also shows that the user
            // appears once.
            var row = new XLWorkbook(new MemoryStream(response)).Worksheet(1).RowsUsed().Single(r => r.Cell(6).GetString() == "e@example.com");
            // Columns 2 to 12 equal the sheet row without its first cell, the UserIdentifier that
            // was left blank on import.
            Assert.Equal(ApiFixture.UserRow("e@example.com").Skip(1), row.Cells(2, 12).Select(c => c.GetString()));
            var results = await _api.Validate<UserRecord>("users", response);
            // Validating the export again may raise other message types, but no Error.
            Assert.DoesNotContain(results.SelectMany(r => r.Messages), m => m.MessageType == "Error");
        }

        [Fact]
        public async Task Groups_FilledSheetValidatesWithTheIds()
        {
            var results = await _api.Validate<GroupRecord>("groups", ApiFixture.Sheet(ApiFixture.GroupHeaders, ApiFixture.GroupRow("A"), ApiFixture.GroupRow("B")));

            Assert.Equal(2, results.Count);
            Assert.All(results, r => Assert.Empty(r.Messages));
            // GroupTypeId resolves from Class in Org1, the same type that G1 has.
            Assert.Equal((_api.Org1.OrganisationId, _api.G1.GroupTypeId), (results[1].ImportObject!.OrganisationId, results[1].ImportObject!.GroupTypeId));
        }

        [Fact]
        public async Task Groups_ImportCreatesThem()
        {
            var validated = await _api.Validate<GroupRecord>("groups", ApiFixture.Sheet(ApiFixture.GroupHeaders, ApiFixture.GroupRow("C"), ApiFixture.GroupRow("D")));

            var result = await _api.Import("groups", validated);

            Assert.Equal(["Success", "Success"], result.Messages.Select(m => m.MessageType));
            // Filters after loading, on the English entry of each name.
            var created = _api.Db(db => db.Groups.AsEnumerable().Where(g => g.Name["English"] is "C" or "D").ToList());
            Assert.Equal(2, created.Count);
            // The sheet's EndDate comes back as midnight UTC of that day.
            Assert.All(created, g => Assert.Equal((_api.G1.GroupTypeId, new DateTimeOffset(2027, 6, 30, 0, 0, 0, TimeSpan.Zero)), (g.GroupTypeId, g.EndDate!.Value)));
        }

        [Fact]
        public async Task Groups_ExportHoldsThemAndValidatesAgain()
        {
            await _api.Import("groups", await _api.Validate<GroupRecord>("groups", ApiFixture.Sheet(ApiFixture.GroupHeaders, ApiFixture.GroupRow("E"))));

            var response = await _api.Client().GetByteArrayAsync("/api/groups/export");

            // Column 2 is Name(English), matching the GroupHeaders order.
            var row = new XLWorkbook(new MemoryStream(response)).Worksheet(1).RowsUsed().Single(r => r.Cell(2).GetString() == "E");
            // The Dutch name and both description languages survive the round trip.
            Assert.Equal(["E NL", "About", "Over"], row.Cells(3, 5).Select(c => c.GetString()));
            Assert.Equal(["Org1", "Class"], row.Cells(8, 9).Select(c => c.GetString()));
            var results = await _api.Validate<GroupRecord>("groups", response);
            // At least one exported row must raise Information, as the existing identifier G1 does
            // in RulesTests.
            Assert.Contains(results, r => r.Messages.Any(m => m.MessageType == "Information"));
            Assert.DoesNotContain(results.SelectMany(r => r.Messages), m => m.MessageType == "Error");
        }
    }
}
