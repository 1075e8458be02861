/*
 * Checks the validation and import rules through the API, packing several failing rows into one
 * sheet so that one call covers many cases. Each row starts from a valid ApiFixture row with one
 * column changed by With, so it should raise exactly one message, checked in order by
 * AssertOneMessageEach. Import tests cover updating existing users and groups in place and
 * carrying on past a record that fails.
 */
using Administration.Data.Models.DTO;

namespace Welrovio.Services.Data.Tests
{
    // The rules that validation and import rest on, several cases to a sheet
    public class RulesTests : IClassFixture<ApiFixture>
    {
        private readonly ApiFixture _api;

        public RulesTests(ApiFixture api)
        {
            _api = api;
        }

        /// <summary>
        /// Changes the array in place; UserRow and GroupRow build a new array on each call, so no
        /// change reaches another row.
        /// </summary>
        private static string[] With(string[] row, int column, string value)
        {
            row[column] = value;
            return row;
        }

        // Each record has one message, which starts as expected
        private static void AssertOneMessageEach<T>(List<ValidationResult<T>> results, params string[] expected)
        {
            Assert.Equal(expected.Length, results.Count);
            for (var i = 0; i < expected.Length; i++)
            {
                var message = Assert.Single(results[i].Messages);
                // Matches type and text joined by a space: the expected "Error OrgReference:" fits
                // type Error with text starting "OrgReference:".
                Assert.StartsWith(expected[i], $"{message.MessageType} {message.Message}");
            }
        }

        [Fact]
        public async Task Validate_HeadersThatDoNotMatch_GiveOneErrorAndNoRecords()
        {
            // Without Email the sheet has 11 headers against 12-cell rows.
            var headers = ApiFixture.UserHeaders.Where(h => h != "Email").ToArray();

            var results = await _api.Validate<UserRecord>("users", ApiFixture.Sheet(headers, ApiFixture.UserRow("h@example.com")));

            // A header mismatch yields one result with one Error and no object, not one result per
            // row.
            AssertOneMessageEach(results, "Error The Excel spreadsheet headers do not match");
            Assert.Null(results[0].ImportObject);
        }

        [Fact]
        public async Task ValidateUsers_ReportsUnknownReferencesMissingNamesAndExistingUsers()
        {
            // Rows 1 to 6 each break one column by index: OrgReference, OrganisationRole,
            // GroupReference1, GroupRole1, UserStatusName and FirstName(English). Row 7 is the
            // seeded email, and row 8 an unknown identifier.
            var sheet = ApiFixture.Sheet(ApiFixture.UserHeaders,
                With(ApiFixture.UserRow("r1@example.com"), 6, "Nope"),
                With(ApiFixture.UserRow("r2@example.com"), 7, "Nope"),
                With(ApiFixture.UserRow("r3@example.com"), 10, "Nope"),
                With(ApiFixture.UserRow("r4@example.com"), 11, "Nope"),
                With(ApiFixture.UserRow("r5@example.com"), 9, "Nope"),
                With(ApiFixture.UserRow("r6@example.com"), 1, ""),
                ApiFixture.UserRow("existing@example.com"),
                With(ApiFixture.UserRow("r8@example.com"), 0, "nobody"));

            var results = await _api.Validate<UserRecord>("users", sheet);

            // Results keep sheet order. The existing email gives Information and the unknown
            // identifier a Warning, not Errors.
            AssertOneMessageEach(results, "Error OrgReference:", "Error OrganisationRole:", "Error GroupReference:", "Error GroupRole:",
                "Error UserStatus:", "Error FirstName is required for language: English", "Information Email:", "Warning UserIdentifier:");
            // Matching the stored user by email puts that user's UserId on the record.
            Assert.NotNull(results[6].ImportObject!.UserId);
        }

        [Fact]
        public async Task ValidateGroups_ReportsUnknownGroupTypesAndIdentifiers()
        {
            // R1 names an unknown type, R2 uses Org2, which has none, R3 the existing G1, and R4
            // an unknown identifier.
            var sheet = ApiFixture.Sheet(ApiFixture.GroupHeaders,
                With(ApiFixture.GroupRow("R1"), 8, "Nope"),
                With(ApiFixture.GroupRow("R2"), 7, "Org2"),
                With(ApiFixture.GroupRow("R3"), 0, "G1"),
                With(ApiFixture.GroupRow("R4"), 0, "Nope"));

            var results = await _api.Validate<GroupRecord>("groups", sheet);

            AssertOneMessageEach(results, "Error GroupTypeName: No group type with", "Error GroupTypeName: No group types found",
                "Information GroupIdentifier:", "Warning GroupIdentifier:");
        }

        [Fact]
        public async Task ImportUsers_ExistingEmail_UpdatesTheUserWithoutANewRow()
        {
            var validated = await _api.Validate<UserRecord>("users", ApiFixture.Sheet(ApiFixture.UserHeaders, ApiFixture.UserRow("existing@example.com")));

            var result = await _api.Import("users", validated);

            Assert.Equal("Success", Assert.Single(result.Messages).MessageType);
            // Single shows that the import updated the user rather than adding a second one.
            var user = Assert.Single(_api.Db(db => db.Users.Where(u => u.Email == "existing@example.com").ToList()));
            // The English first name now comes from the sheet, replacing Old.
            Assert.Equal("First existing@example.com", user.FirstName["English"]);
            // The user ends with exactly one membership, in G1.
            Assert.Equal(_api.G1.GroupId, Assert.Single(_api.Db(db => db.UserGroups.Where(m => m.UserId == user.UserId).ToList())).GroupId);
        }

        [Fact]
        public async Task ImportGroups_ExistingIdentifier_UpdatesTheGroupWithoutANewRow()
        {
            // Identifier G1 makes the row target the seeded group.
            var validated = await _api.Validate<GroupRecord>("groups", ApiFixture.Sheet(ApiFixture.GroupHeaders, With(ApiFixture.GroupRow("Renamed"), 0, "G1")));

            var result = await _api.Import("groups", validated);

            Assert.Equal("Success", Assert.Single(result.Messages).MessageType);
            var group = Assert.Single(_api.Db(db => db.Groups.Where(g => g.Reference == "G1").ToList()));
            Assert.Equal((_api.G1.GroupId, "Renamed"), (group.GroupId, group.Name["English"]));
        }

        [Fact]
        public async Task Import_RecordThatThrows_GivesAnErrorWhileTheOthersImport()
        {
            // Bad has a StartDate that cannot be read as a date; Good is valid.
            var validated = await _api.Validate<GroupRecord>("groups", ApiFixture.Sheet(ApiFixture.GroupHeaders, With(ApiFixture.GroupRow("Bad"), 5, "not a date"), ApiFixture.GroupRow("Good")));

            var result = await _api.Import("groups", validated);

            // Messages keep record order, and the failure of Bad does not stop Good.
            Assert.Equal(["Error", "Success"], result.Messages.Select(m => m.MessageType));
            Assert.StartsWith("Error occurred while creating GroupRecord", result.Messages[0].Message);
            // Only Good was stored; Bad left no group behind.
            Assert.Equal(["Good"], _api.Db(db => db.Groups.AsEnumerable().Select(g => g.Name["English"]).Where(n => n is "Bad" or "Good").ToList()));
        }
    }
}
