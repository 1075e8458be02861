/*
 * Builds the web API. It registers the connection provider, the database context and the data
 * services, and it makes sure the database exists before the app serves requests. It then maps the
 * same four spreadsheet endpoints for users and for groups. Each endpoint reads the tenant from a
 * request header.
 */
using System.Text;
using System.Text.Json;
using Administration.Data;
using Administration.Data.Contracts;
using Administration.Data.Models.DTO;
using Administration.Data.Services;
using Microsoft.AspNetCore.Mvc;

// ExcelDataReader reads with code pages that .NET has only through this provider
Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

var builder = WebApplication.CreateBuilder(args);
// A singleton, because services that build their own short-lived context read the connection
// string from it.
builder.Services.AddSingleton<IConnectionProvider, ConnectionProvider>();
// The context is scoped: one per request, shared by every scoped service in that request.
builder.Services.AddScoped<EFCoreODataProvider>();
// Web defaults: camelCase property names and case-insensitive matching when reading.
builder.Services.AddSingleton(new JsonSerializerOptions(JsonSerializerDefaults.Web));
// It can be a singleton because it depends only on configuration.
builder.Services.AddSingleton<ITenantDataService, TenantDataService>();
builder.Services.AddScoped<IOrganisationDataService, OrganisationDataService>();
builder.Services.AddScoped<IGroupTypeDataService, GroupTypeDataService>();
builder.Services.AddScoped<IRoleDataService, RoleDataService>();
builder.Services.AddScoped<IUserStatusDataService, UserStatusDataService>();
builder.Services.AddScoped<IUserDataService, UserDataService>();
builder.Services.AddScoped<IGroupDataService, GroupDataService>();
builder.Services.AddScoped<IImportExportService, ImportExportService>();

var app = builder.Build();
// The context is scoped, so it is resolved inside a scope that is disposed once the schema exists.
using (var scope = app.Services.CreateScope())
{
    // EnsureCreated creates the tables only when the database does not exist; it does not alter an
    // existing schema.
    scope.ServiceProvider.GetRequiredService<EFCoreODataProvider>().Database.EnsureCreated();
}

// The routes become /api/users/template, /validate, /import and /export, and the same under
// /api/groups.
MapImportExport<UserRecord>("users");
MapImportExport<GroupRecord>("groups");
app.Run();

// The template, validation, import and export of one kind of record
void MapImportExport<T>(string name) where T : IImportRecord, new()
{
    const string xlsx = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
    var records = app.MapGroup($"/api/{name}");
    records.MapGet("/template", async (IImportExportService service, [FromHeader] string tenantId) =>
        Results.File(await service.GenerateImportTemplate<T>(tenantId), xlsx, $"{name}-template.xlsx"));
    // The form file binding would otherwise ask for an antiforgery token.
    records.MapPost("/validate", async (IImportExportService service, [FromHeader] string tenantId, IFormFile file) =>
    {
        // The stream stays open until validation has finished, because the await sits inside the
        // using scope.
        using var stream = file.OpenReadStream();
        return await service.ValidateImportRecordsFromStream<T>(stream, tenantId);
    }).DisableAntiforgery();
    // The records arrive as a JSON list in the body, and the authorization header is passed on
    // with them.
    records.MapPost("/import", (IImportExportService service, [FromHeader] string tenantId, [FromHeader] string authorization, List<T> importObjects) =>
        service.ImportRecords(importObjects, tenantId, authorization));
    // Here tenantId binds as a Guid, so a header that is not a Guid fails binding before the
    // service runs.
    records.MapGet("/export", async (IImportExportService service, [FromHeader] Guid tenantId) =>
        Results.File(await service.ExportRecords<T>(tenantId), xlsx, $"{name}.xlsx"));
}
