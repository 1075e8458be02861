/*
 * Hosts the web API in memory on a SQLite file that belongs to this fixture alone, and seeds that
 * file in the constructor. Tests build workbooks with Sheet, send them through Validate, then hand
 * the results to Import. Db reaches the database directly on a fresh context, and disposal deletes
 * the file.
 */
using System.Net.Http.Json;
using Administration.Data;
using Administration.Data.Models.DTO;
using Administration.Data.Models.Structure;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace Welrovio.Services.Data.Tests
{
    // The web API on a SQLite file of its own, with reference data: organisation Org1 (group type "Class",
    // group G1), Org2 (no group types), role Teacher, status Active and the user existing@example.com
    public class ApiFixture : WebApplicationFactory<Program>
    {
        public const string Tenant = "3f2c8a4e-6b1d-4c7e-9a25-0d8e7f1b2c3a";
        /// <summary>
        /// The exact header row the users template must have: one column per language for each
        /// translated field, written Name(Language), and one GroupReference/GroupRole pair at the
        /// end.
        /// </summary>
        public static readonly string[] UserHeaders = ["UserIdentifier", "FirstName(English)", "FirstName(Dutch)", "LastName(English)", "LastName(Dutch)", "Email", "OrgReference", "OrganisationRole", "ExternalIdentifier", "UserStatusName", "GroupReference1", "GroupRole1"];
        public static readonly string[] GroupHeaders = ["GroupIdentifier", "Name(English)", "Name(Dutch)", "Description(English)", "Description(Dutch)", "StartDate", "EndDate", "OrgReference", "GroupTypeName"];
        /// <summary>
        /// A valid user row aligned with UserHeaders that names only seeded data: Org1, Teacher,
        /// Active and G1 as Teacher. Tests change one column by index, for example column 6 for
        /// OrgReference.
        /// </summary>
        public static string[] UserRow(string email) => ["", $"First {email}", "Voornaam", "Last", "Achternaam", email, "Org1", "Teacher", "ext", "Active", "G1", "Teacher"];
        /// <summary>
        /// A valid group row aligned with GroupHeaders, in Org1 with its Class type. The argument
        /// is the English name, by which tests find the group.
        /// </summary>
        public static string[] GroupRow(string name) => ["", name, $"{name} NL", "About", "Over", "2027-01-01", "2027-06-30", "Org1", "Class"];
        /// <summary>
        /// A unique temp file per fixture keeps test classes from sharing data.
        /// </summary>
        private readonly string _database = Path.Combine(Path.GetTempPath(), $"administration-{Guid.NewGuid()}.db");
        public readonly Organisation Org1 = new() { OrganisationId = Guid.NewGuid(), Reference = "Org1" };
        public readonly Role Teacher = new() { RoleId = Guid.NewGuid(), Reference = "Teacher", Name = new() { ["English"] = "Teacher", ["Dutch"] = "Leraar" } };
        public readonly UserStatus Active = new() { UserStatusId = Guid.NewGuid(), Name = new() { ["English"] = "Active" } };
        public readonly Group G1;

        public ApiFixture()
        {
            // Class belongs to Org1 only, which leaves Org2 with no group types.
            var classType = new GroupType { GroupTypeId = Guid.NewGuid(), OrganisationId = Org1.OrganisationId, Name = new() { ["English"] = "Class" } };
            G1 = new() { GroupId = Guid.NewGuid(), OrganisationId = Org1.OrganisationId, GroupTypeId = classType.GroupTypeId, Reference = "G1", Name = new() { ["English"] = "Group one" } };
            var existing = new User { OrganisationId = Org1.OrganisationId, RoleId = Teacher.RoleId, Email = "existing@example.com", FirstName = new() { ["English"] = "Old" }, LastName = new() { ["English"] = "User" } };
            Db(db =>
            {
                db.AddRange(Org1, new Organisation { OrganisationId = Guid.NewGuid(), Reference = "Org2" }, Teacher, Active, classType, G1, existing);
                return true;
            });
        }

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            // Runs when Services is first used, which is the Db call in the constructor, so the
            // seed data already goes to this file.
            builder.UseSetting("ConnectionStrings:Administration", $"Data Source={_database}");
        }

        // Runs on a context of its own and saves what it changed
        public T Db<T>(Func<EFCoreODataProvider, T> action)
        {
            // Each call gets a new scope and context, so entities tracked by one call don't carry
            // into the next; SaveChanges then stores what the action changed.
            using var scope = Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<EFCoreODataProvider>();
            var result = action(db);
            db.SaveChanges();
            return result;
        }

        public HttpClient Client()
        {
            var client = CreateClient();
            // Every request from this client carries the tenant id and a bearer token.
            client.DefaultRequestHeaders.Add("TenantId", Tenant);
            client.DefaultRequestHeaders.Add("Authorization", "Bearer token");
            return client;
        }

        /// <summary>
        /// Builds an xlsx in memory: row index r and column index c land in cell (r+1, c+1), and
        /// every value is a string.
        /// </summary>
        public static byte[] Sheet(params string[][] rows)
        {
            using var workbook = new XLWorkbook();
            var worksheet = workbook.AddWorksheet("Sheet1");
            for (var row = 0; row < rows.Length; row++)
            {
                for (var column = 0; column < rows[row].Length; column++)
                {
                    worksheet.Cell(row + 1, column + 1).Value = rows[row][column];
                }
            }
            using var stream = new MemoryStream();
            workbook.SaveAs(stream);
            return stream.ToArray();
        }

        public async Task<List<ValidationResult<T>>> Validate<T>(string kind, byte[] sheet)
        {
            var form = new MultipartFormDataContent { { new ByteArrayContent(sheet), "file", "sheet.xlsx" } };
            var response = await Client().PostAsync($"/api/{kind}/validate", form);
            response.EnsureSuccessStatusCode();
            return (await response.Content.ReadFromJsonAsync<List<ValidationResult<T>>>())!;
        }

        public async Task<ImportReturnResult> Import<T>(string kind, IEnumerable<ValidationResult<T>> validated)
        {
            // Posts only each result's ImportObject, so validation messages never reach the
            // import.
            var response = await Client().PostAsJsonAsync($"/api/{kind}/import", validated.Select(v => v.ImportObject).ToList());
            response.EnsureSuccessStatusCode();
            return (await response.Content.ReadFromJsonAsync<ImportReturnResult>())!;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // The file is deleted after base.Dispose has shut the host down.
            File.Delete(_database);
        }
    }
}
