/*
 * Moves user and group records between Excel workbooks and the tenant's data services. An import
 * starts with ValidateImportRecordsFromStream. It reads the first sheet by header name into record
 * objects and checks the header row against the shape derived from the record type and the
 * tenant's languages. It then resolves organisation, role, group, status and group-type references
 * into ids written onto the records themselves. ImportRecords later turns those enriched records
 * into create or update calls, so validation has to run first. ExportRecords and
 * GenerateImportTemplate build workbooks with the same column naming: one column per language for
 * translated values, and numbered GroupReference/GroupRole pairs for group memberships.
 */
using System.Text.Json;
using ClosedXML.Excel;
using ExcelDataReader;
using Microsoft.Extensions.Logging;
using System.Data;
using Administration.Data.Contracts;
using Administration.Data.Models.DTO;
using Administration.Data.Utility;
using System.Reflection;
using Administration.Data.Models.Structure;
using System.Collections.Concurrent;
using Mkm.Tenant.Core.Models;
using System.ComponentModel.DataAnnotations;

namespace Administration.Data.Services
{
    /// <summary>
    /// Keeps no state between calls; every field is an injected service or option assigned once in
    /// the constructor, and each public method works only on its arguments and what the services
    /// return.
    /// </summary>
    public class ImportExportService : IImportExportService
    {
        private readonly IConnectionProvider _connectionProvider;
        private readonly JsonSerializerOptions _jsonSerializerOptions;
        private readonly IOrganisationDataService _organisationDataService;
        private readonly IGroupTypeDataService _groupTypeDataService;
        private readonly IUserDataService _userDataService;
        /// <summary>
        /// Used for group lookups during validation, for the export data, and for loading, creating
        /// and updating groups during import.
        /// </summary>
        private readonly IGroupDataService _groupDataService;
        private readonly IRoleDataService _roleDataService;
        private readonly IUserStatusDataService _userStatusDataService;
        private readonly ILogger _logger;
        /// <summary>
        /// Supplies the tenant's language list, which decides the translated columns on read, on
        /// export and in the template.
        /// </summary>
        private readonly ITenantDataService _tenantDataService;
        private readonly EFCoreODataProvider _dbContext;
        /// <summary>
        /// Stores each injected dependency as given; the logger is typed to this class so
        /// validation errors logged later are attributed to it.
        /// </summary>
        public ImportExportService(IConnectionProvider connectionProvider, JsonSerializerOptions jsonSerializerOptions, IOrganisationDataService organisationDataService, IGroupTypeDataService groupTypeDataService, IGroupDataService groupDataService, IUserDataService userDataService, IRoleDataService roleDataService, ITenantDataService tenantDataService, IUserStatusDataService userStatusDataService, EFCoreODataProvider dbContext, ILogger<ImportExportService> log)
        {
            _connectionProvider = connectionProvider;
            _jsonSerializerOptions = jsonSerializerOptions;
            _organisationDataService = organisationDataService;
            _groupTypeDataService = groupTypeDataService;
            _groupDataService = groupDataService;
            _userDataService = userDataService;
            _userStatusDataService = userStatusDataService;
            _roleDataService = roleDataService;
            _tenantDataService = tenantDataService;
            _dbContext = dbContext;
            _logger = log;
        }

        /// <summary>
        /// Returns one result per data row, or a single Error result with a default ImportObject
        /// when the header row does not match, so callers can tell a rejected sheet from per-row
        /// problems by that missing object.
        /// </summary>
        public async Task<List<ValidationResult<T>>> ValidateImportRecordsFromStream<T>(Stream stream, string tenantId) where T : IImportRecord, new()
        {
            var validationResults = new List<ValidationResult<T>>();

            using (var reader = ExcelReaderFactory.CreateReader(stream))
            {
                // UseHeaderRow turns the first sheet row into column names, so Rows holds only
                // data rows and every cell below is looked up by header text rather than by
                // position.
                var dataSet = reader.AsDataSet(new ExcelDataSetConfiguration()
                {
                    ConfigureDataTable = _ => new ExcelDataTableConfiguration()
                    {
                        UseHeaderRow = true
                    }
                });

                // Only the first worksheet is read; any further sheets are ignored.
                var worksheet = dataSet.Tables[0];
                var rowCount = worksheet.Rows.Count;

                // Read and parse the spreadsheet into a list of T
                var records = new List<T>();
                var properties = typeof(T).GetProperties();
                // Guid.Parse throws FormatException when tenantId is not a GUID. The languages
                // fetched here drive both the expected headers and which translated columns are
                // read for each row.
                List<LocalizationModel> languages = await _tenantDataService.GetTenantLanguages(Guid.Parse(tenantId));
                var actualHeaders = worksheet.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();

                // Validate headers
                var expectedHeaders = GetExpectedHeaders<T>(properties, languages, actualHeaders);
                // SequenceEqual needs the same headers in the same order, so correct columns in a
                // different order are rejected. For example, with languages en and fr and
                // properties Name (translated) then Email, the row must be exactly Name(en),
                // Name(fr), Email, followed by any complete GroupReference/GroupRole pairs.
                if (!expectedHeaders.SequenceEqual(actualHeaders))
                {
                    validationResults.Add(new ValidationResult<T>
                    {
                        ImportObject = default,
                        Messages = new List<ValidationMessage> { new ValidationMessage { MessageType = "Error", Message = "The Excel spreadsheet headers do not match the expected format." } }
                    });
                    return validationResults;
                }

                for (int row = 0; row < rowCount; row++)
                {
                    var dataRow = worksheet.Rows[row];
                    // A fresh T is built for every row and filled by reflection, so no property
                    // value carries over from the previous row.
                    var instance = new T();

                    foreach (var property in properties)
                    {
                        // Skip properties with ExcelIgnore attribute
                        if (property.GetCustomAttribute<ExcelIgnoreAttribute>() != null)
                        {
                            continue;
                        }

                        // A translated property gathers one cell per tenant language from columns
                        // named like Name(en). Blank cells are left out of the dictionary rather
                        // than stored as empty strings, so an empty default-language cell later
                        // fails the Required check in ValidateRecord.
                        if (property.PropertyType == typeof(TranslatedProperty))
                        {
                            // Handle translated properties for each language
                            var translatedProperty = new TranslatedProperty();

                            foreach (var lang in languages)
                            {
                                string columnName = $"{property.Name}({lang.Name})";

                                if (dataRow.Table.Columns.Contains(columnName))
                                {
                                    var value = dataRow[columnName];

                                    if (value != null && value != DBNull.Value)
                                    {
                                        translatedProperty[lang.Name] = value.ToString();
                                    }
                                }
                            }

                            property.SetValue(instance, translatedProperty);
                        }
                        // For a translated property the plain name is not among the validated
                        // headers, so this lookup finds no column and the TranslatedProperty set
                        // above stands.
                        var propertyColumnName = property.Name;
                        if (dataRow.Table.Columns.Contains(propertyColumnName))
                        {
                            var value = dataRow[propertyColumnName];

                            if (value != null && value != DBNull.Value)
                            {
                                // Dates are parsed with the current culture; a cell that does not
                                // parse leaves the property at its default instead of failing the
                                // row.
                                if (property.PropertyType == typeof(DateTimeOffset) || property.PropertyType == typeof(DateTimeOffset?))
                                {
                                    if (DateTimeOffset.TryParse(value.ToString(), out var dateValue))
                                    {
                                        property.SetValue(instance, dateValue);
                                    }
                                }
                                else
                                {
                                    // Every other property receives the cell's string form,
                                    // formatted by the current culture when the reader returns a
                                    // number or date. SetValue accepts this only for string-typed
                                    // properties, so non-date columns read here have to map to
                                    // string properties.
                                    property.SetValue(instance, value.ToString());
                                }
                            }
                        }
                    }
                    // Group memberships are not declared as columns of their own. They are
                    // collected from numbered column pairs starting at 1 and stopping at the first
                    // index where either column of the pair is missing. For example, a sheet with
                    // pairs 1 and 3 but no pair 2 yields only pair 1.
                    if (instance is UserRecord user)
                    {
                        var groupRoleDictionary = new Dictionary<string, string>();

                        // Dynamically find GroupReference{n} and GroupRole{n} columns
                        int i = 1;
                        while (true)
                        {
                            string groupReferenceColumn = $"GroupReference{i}";
                            string groupRoleColumn = $"GroupRole{i}";

                            // Break if either column is missing
                            if (!actualHeaders.Contains(groupReferenceColumn) || !actualHeaders.Contains(groupRoleColumn))
                                break;

                            // Retrieve values
                            var groupReference = dataRow[groupReferenceColumn]?.ToString();
                            var groupRole = dataRow[groupRoleColumn]?.ToString();

                            // A blank reference cell arrives as DBNull, whose string form is
                            // empty, so it is skipped here. A reference repeated across pairs
                            // keeps the role from the last pair. The role may be empty; it is
                            // checked in ValidateUserRecord.
                            if (!string.IsNullOrEmpty(groupReference))
                            {
                                groupRoleDictionary[groupReference] = groupRole; // Store mapping
                            }

                            i++;
                        }

                        user.GroupRoleDictionary = groupRoleDictionary; // Assign to import object
                    }
                    // Records are only collected here; validation runs once over the whole batch
                    // so organisation, role, status and group lookups are fetched once for all
                    // rows.
                    records.Add(instance);
                }
                // Validate the records
                validationResults.AddRange(await ValidateImportRecords(records, languages));
            }

            return validationResults;
        }
        /// <summary>
        /// Processes records one at a time in list order. An exception for one record becomes an
        /// Error message and the loop moves on, so a later failure does not undo records already
        /// created or updated. Successful results go to ImportedObjects alongside their messages.
        /// </summary>
        public async Task<ImportReturnResult> ImportRecords<T>(List<T> importObjects, string tenantId, string authToken) where T : IImportRecord
        {
            var importResult = new ImportReturnResult();

            foreach (var importObject in importObjects)
            {
                try
                {
                    // ImportObject returns null for a record that is neither type, or when its
                    // stored id no longer finds an entity. Such a record matches neither branch
                    // below and adds no message.
                    var importedObject = await ImportObject(importObject, tenantId, authToken);

                    // Languages are fetched again for every record; the first one flagged Default
                    // decides which translation of the name appears in the message.
                    var languages = await _tenantDataService.GetTenantLanguages(Guid.Parse(tenantId));
                    LocalizationModel? defaultLanguage = languages.Where(x => x.Default == true).FirstOrDefault();

                    // Check the type of importedObject and generate appropriate messages
                    if (importedObject is User user)
                    {
                        if (user != null)
                        {
                            var successMessage = new ImportReturnMessage
                            {
                                MessageType = "Success",
                                Message = $"{user.FirstName[defaultLanguage.Name]} {user.LastName[defaultLanguage.Name]} " + " successfully imported"
                            };
                            importResult.ImportedObjects.Add(importedObject);
                            importResult.Messages.Add(successMessage);
                        }
                        else
                        {
                            var failureMessage = new ImportReturnMessage
                            {
                                MessageType = "Error",
                                Message = $"Failed to create {user.FirstName[defaultLanguage.Name]} {user.LastName[defaultLanguage.Name]}"
                            };
                            importResult.Messages.Add(failureMessage);
                        }
                    }
                    else if (importedObject is Group group)
                    {
                        if (group != null)
                        {
                            var successMessage = new ImportReturnMessage
                            {
                                MessageType = "Success",
                                Message = $"{group.Name[defaultLanguage.Name]} successfully imported"
                            };
                            importResult.ImportedObjects.Add(importedObject);
                            importResult.Messages.Add(successMessage);
                        }
                        else
                        {
                            var failureMessage = new ImportReturnMessage
                            {
                                MessageType = "Error",
                                Message = $"Failed to create {group.Name[defaultLanguage.Name]}"
                            };
                            importResult.Messages.Add(failureMessage);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Handle exceptions and add an error message
                    var errorMessage = new ImportReturnMessage
                    {
                        MessageType = "Error",
                        Message = $"Error occurred while creating {typeof(T).Name}: {ex.Message}"
                    };
                    // The message names the record type, not the row, so several failures in one
                    // batch are told apart only by their exception text.
                    importResult.Messages.Add(errorMessage);
                }
            }

            return importResult;
        }
        /// <summary>
        /// Only UserRecord and GroupRecord are supported; any other T throws NotSupportedException
        /// before a workbook is built. The services' results are cast element by element, so they
        /// must already be of type T.
        /// </summary>
        public async Task<byte[]> ExportRecords<T>(Guid tenantId) where T : IImportRecord, new()
        {
            IEnumerable<T> records;

            if (typeof(T) == typeof(UserRecord))
            {
                var users = await _userDataService.GetUsersForBulkExport();
                records = users.Cast<T>();
            }
            else if (typeof(T) == typeof(GroupRecord))
            {
                var groups = await _groupDataService.GetGroupsForBulkExport();
                records = groups.Cast<T>();
            }
            else
            {
                throw new NotSupportedException($"Export for {typeof(T).Name} is not supported.");
            }

            List<LocalizationModel> languages = await _tenantDataService.GetTenantLanguages(tenantId);

            using (var workbook = new XLWorkbook())
            {
                // The sheet is named after the type with an s appended, for example UserRecords.
                var worksheet = workbook.Worksheets.Add($"{typeof(T).Name}s");

                // Get all properties of T
                var properties = typeof(T).GetProperties();

                int column = 1;
                foreach (var property in properties)
                {
                    // GroupRoleDictionary is exempt from the ExcelIgnore skip. Whatever its
                    // attributes, its entries are written as numbered GroupReference/GroupRole
                    // columns, the same pairs the reader collects on import.
                    if (property.GetCustomAttribute<ExcelIgnoreAttribute>() != null && property.Name != "GroupRoleDictionary")
                        continue;

                    if (property.PropertyType == typeof(TranslatedProperty))
                    {
                        foreach (var lang in languages)
                        {
                            worksheet.Cell(1, column).Value = $"{property.Name}({lang.Name})";
                            column++;
                        }
                    }
                    else if (property.Name == "GroupRoleDictionary")
                    {
                        // Find the maximum number of groups to dynamically create columns
                        int maxGroups = records
                            .Select(record => property.GetValue(record) as Dictionary<string, string>)
                            .Where(dict => dict != null)
                            .Max(dict => (int?)dict.Count) ?? 0;

                        // The header reserves as many pairs as the record with the most groups.
                        // For example, records with 1, 3 and 0 groups give pairs 1 to 3. With no
                        // records, or no dictionaries, Max over the nullable counts yields null,
                        // which becomes 0 pair columns.
                        for (int i = 1; i <= maxGroups; i++)
                        {
                            worksheet.Cell(1, column).Value = $"GroupReference{i}";
                            column++;
                            worksheet.Cell(1, column).Value = $"GroupRole{i}";
                            column++;
                        }
                    }
                    else
                    {
                        worksheet.Cell(1, column).Value = property.Name;
                        column++;
                    }
                }

                // Write data
                int row = 2;
                // Each row restarts at column 1 and walks the properties in the same order with
                // the same skip rule as the header row.
                foreach (var record in records)
                {
                    column = 1;
                    foreach (var property in properties)
                    {
                        if (property.GetCustomAttribute<ExcelIgnoreAttribute>() != null && property.Name != "GroupRoleDictionary")
                            continue;

                        var value = property.GetValue(record);

                        if (property.PropertyType == typeof(TranslatedProperty))
                        {
                            var translatedProperty = value as TranslatedProperty;
                            foreach (var lang in languages)
                            {
                                // A language missing from the record's translations gets an empty
                                // cell, so every translated property fills the same number of
                                // language columns in every row.
                                worksheet.Cell(row, column).Value = (translatedProperty != null && translatedProperty.ContainsKey(lang.Name))
                                    ? translatedProperty[lang.Name]
                                    : string.Empty;
                                column++;
                            }
                        }
                        else if (property.Name == "GroupRoleDictionary")
                        {
                            var groupRoleDictionary = value as Dictionary<string, string>;
                            if (groupRoleDictionary != null)
                            {
                                // Pairs are written in the dictionary's enumeration order, one
                                // reference cell followed by its role cell.
                                foreach (var item in groupRoleDictionary)
                                {
                                    worksheet.Cell(row, column).Value = item.Key; // Group Reference
                                    column++;
                                    worksheet.Cell(row, column).Value = item.Value; // Group Role
                                    column++;
                                }
                            }
                        }
                        else
                        {
                            // Other values are written through ToString, so dates become text
                            // formatted by the current culture rather than typed Excel dates, and
                            // nulls become empty cells.
                            worksheet.Cell(row, column).Value = value?.ToString() ?? string.Empty;
                            column++;
                        }
                    }
                    row++;
                }

                // Autofit columns for better readability
                worksheet.Columns().AdjustToContents();

                // Save the workbook to a memory stream and return as a byte array
                using (var stream = new MemoryStream())
                {
                    // The workbook is saved to an in-memory stream and the complete .xlsx bytes
                    // are returned. The stream and workbook are both disposed when the using
                    // blocks end.
                    workbook.SaveAs(stream);
                    return stream.ToArray();
                }
            }
        }

        /// <summary>
        /// Builds a header row with the same property order, ExcelIgnore skip and Name(lang) naming
        /// that GetExpectedHeaders uses. It then fills row 2 with sample values for the two
        /// supported record types; any other T gets headers only. A tenantId that is not a GUID
        /// makes Guid.Parse throw before anything is returned.
        /// </summary>
        public async Task<byte[]> GenerateImportTemplate<T>(string tenantId) where T : IImportRecord, new()
        {
            using (var workbook = new XLWorkbook())
            {
                var worksheet = workbook.Worksheets.Add($"{typeof(T).Name} Import Template");

                var properties = typeof(T).GetProperties();
                List<LocalizationModel> languages = await _tenantDataService.GetTenantLanguages(Guid.Parse(tenantId));

                int column = 1;
                foreach (var property in properties)
                {
                    // Skip properties with ExcelIgnore attribute
                    if (property.GetCustomAttribute<ExcelIgnoreAttribute>() != null)
                    {
                        continue;
                    }

                    if (property.PropertyType == typeof(TranslatedProperty))
                    {
                        // Add columns for each language with language code appended
                        foreach (var lang in languages)
                        {
                            worksheet.Cell(1, column).Value = $"{property.Name}({lang.Name})";
                            column++;
                        }

                    }
                    else
                    {
                        // A property named GroupReference or GroupRole is headed as the first
                        // numbered pair, for example GroupReference1.
                        if (property.Name == "GroupReference" || property.Name == "GroupRole")
                        {
                            worksheet.Cell(1, column).Value = $"{property.Name}1";
                            column++;
                        }
                        else
                        {
                            worksheet.Cell(1, column).Value = $"{property.Name}";
                            column++;
                        }
                    }
                }

                // Add example data in the second row based on the model type
                if (typeof(T) == typeof(GroupRecord))
                {
                    // The sample writers walk the same property array with the same skip rule as
                    // the loop above, so each sample value lands under the header written for it.
                    GenerateGroupData(worksheet, properties, languages);
                }
                if (typeof(T) == typeof(UserRecord))
                {
                    GenerateUserData(worksheet, properties, languages);
                }

                worksheet.Columns().AdjustToContents();

                using (var stream = new MemoryStream())
                {
                    workbook.SaveAs(stream);
                    return stream.ToArray();
                }
            }
        }
        /// <summary>
        /// Derives the header row an import sheet must have. Properties come in the order
        /// GetProperties returns them, with ExcelIgnore ones skipped and one Name(lang) column per
        /// language for translated properties. Then come as many GroupReference/GroupRole pairs as
        /// the actual sheet carries without a gap from 1. Any number of complete pairs is accepted.
        /// A lone GroupReference2 without GroupRole2 is left out of this list, so the later
        /// comparison fails.
        /// </summary>
        private List<string> GetExpectedHeaders<T>(PropertyInfo[] properties, List<LocalizationModel> languages, List<string> actualHeaders)
        {
            var expectedHeaders = new List<string>();

            // Add standard and translated headers
            foreach (var property in properties)
            {
                if (property.GetCustomAttribute<ExcelIgnoreAttribute>() != null)
                {
                    continue;
                }
                if (property.PropertyType == typeof(TranslatedProperty))
                {
                    foreach (var lang in languages)
                    {
                        expectedHeaders.Add($"{property.Name}({lang.Name})");
                    }
                }
                else
                {
                    expectedHeaders.Add(property.Name);
                }
            }

            // Dynamically add GroupReference{n} and GroupRole{n} columns
            int i = 1;
            while (true)
            {
                string groupReferenceColumn = $"GroupReference{i}";
                string groupRoleColumn = $"GroupRole{i}";

                // Break if either column is missing from actualHeaders
                if (!actualHeaders.Contains(groupReferenceColumn) || !actualHeaders.Contains(groupRoleColumn))
                    break;

                expectedHeaders.Add(groupReferenceColumn);
                expectedHeaders.Add(groupRoleColumn);

                i++;
            }

            return expectedHeaders;
        }

        /// <summary>
        /// Fetches every lookup once for the whole batch: organisations for the distinct references
        /// used, all user statuses, all roles, and the groups named by any UserRecord. It then
        /// validates records concurrently against these shared collections, mutating each record
        /// with its resolved ids. Task.WhenAll returns results in input order, whatever order they
        /// finish in.
        /// </summary>
        private async Task<List<ValidationResult<T>>> ValidateImportRecords<T>(IEnumerable<T> records, List<LocalizationModel> languages) where T : IImportRecord
        {

            // Distinct keeps one lookup key per organisation even when many rows share it.
            var adminOrgReferences = records.Select(r => r.GetOrganisationReference()).Distinct().ToList();

            var organisations = await _organisationDataService.GetOrganisationsByReferencesAsync(adminOrgReferences);

            var userStatusesInOrg = await _userStatusDataService.GetAllUserStatuses();
            var rolesInOrg = await _roleDataService.GetAllRoles();

            // For a batch of GroupRecord, OfType yields nothing, so the group lookup receives an
            // empty list.
            var allReferences = records.OfType<UserRecord>().SelectMany(u => u.GroupRoleDictionary.Keys).Distinct().ToList();
            var groups = await _groupDataService.GetGroupsByReferencesAsync(allReferences);

            // Create a semaphore - this limits the number of concurrent validations to 20
            var semaphore = new SemaphoreSlim(20);
            // Validate the records
            return (await Task.WhenAll(records.Select(async record =>
            {
                // The slot is taken before try and released in finally, so it is returned even
                // when validation throws and the 20-slot limit does not shrink over the batch.
                await semaphore.WaitAsync();
                try
                {
                    return await ValidateRecord(record, languages, organisations, rolesInOrg, groups, userStatusesInOrg);
                }
                finally
                {
                    semaphore.Release();
                }
            }))).ToList();
        }

        // Validation logic for required columns and language-specific validation
        private async Task<ValidationResult<T>> ValidateRecord<T>(T record, List<LocalizationModel> languages, Dictionary<string, Guid> organisations, List<Role> rolesInOrg, Dictionary<string, Guid> groups, List<UserStatus> userStatuses) where T : IImportRecord
        {
            // Messages are gathered into one result rather than stopping at the first problem, so
            // a row can report several errors at once. ImportObject keeps the original record, now
            // carrying any ids resolved below.
            ValidationResult<T> validationResult = new ValidationResult<T>
            {
                ImportObject = record,
                Messages = new List<ValidationMessage>()
            };

            try
            {
                // Validate OrgReference exists - assign organisation ID
                var adminOrgReference = record.GetOrganisationReference();
                // A reference missing from the lookup adds an Error. On a match the id is written
                // through reflection, so any record type with an OrganisationId property receives
                // it. A null reference makes TryGetValue throw, and the catch below turns that
                // into the generic message.
                if (organisations.TryGetValue(adminOrgReference, out var organisationId))
                {
                    // Assign the organisation ID to the record
                    var organisationIdProperty = record.GetType().GetProperty("OrganisationId");
                    organisationIdProperty?.SetValue(record, organisationId);
                }
                else
                {
                    validationResult.Messages.Add(new ValidationMessage
                    {
                        MessageType = "Error",
                        Message = $"OrgReference: No organisation can be found with this reference."
                    });
                }

                // Translated property validation
                var translatedProperties = typeof(T).GetProperties().Where(p => p.PropertyType == typeof(TranslatedProperty));

                // Only Required translated properties are checked, and only for the tenant's
                // default language; other languages may be blank. For example, with en as default,
                // a FirstName filled only for fr yields "FirstName is required for language: en".
                foreach (var property in translatedProperties)
                {
                    if (property.GetCustomAttributes(typeof(RequiredAttribute), false).Any())
                    {
                        // Records built by ValidateImportRecordsFromStream carry a
                        // TranslatedProperty here, possibly empty, because the reader assigns one
                        // for every translated property not marked ExcelIgnore.
                        var translatedProperty = (TranslatedProperty)property.GetValue(record);
                        foreach (var lang in languages)
                        {
                            if (lang.Default == true)
                            {
                                if (!translatedProperty.ContainsKey(lang.Name) || string.IsNullOrEmpty(translatedProperty[lang.Name]))
                                {
                                    validationResult.Messages.Add(new ValidationMessage
                                    {
                                        MessageType = "Error",
                                        Message = $"{property.Name} is required for language: {lang.Name}"
                                    });
                                }

                            }
                        }
                    }
                }

                // Specific validation for UserRecord
                if (record is UserRecord userRecord)
                {
                    // Type-specific checks append to the same result and are awaited one after the
                    // other, so their messages follow the organisation and translation messages.
                    await ValidateUserRecord(validationResult, userRecord, languages, rolesInOrg, groups, userStatuses);
                }

                // Specific validation for GroupRecord
                if (record is GroupRecord groupRecord)
                {
                    await ValidateGroupRecord(validationResult, groupRecord, languages);
                }

                // General DataAnnotations validation
                var validationContext = new System.ComponentModel.DataAnnotations.ValidationContext(record);
                var validationResults = new List<System.ComponentModel.DataAnnotations.ValidationResult>();
                // The final true argument validates all property attributes, not just Required;
                // each failure adds its own Error. A translated property is a non-null object
                // here, so Required passes and the default-language check above is not repeated.
                System.ComponentModel.DataAnnotations.Validator.TryValidateObject(record, validationContext, validationResults, true);

                foreach (var validationResultItem in validationResults)
                {
                    validationResult.Messages.Add(new ValidationMessage
                    {
                        MessageType = "Error",
                        Message = validationResultItem.ErrorMessage
                    });
                }
            }
            catch (Exception ex)
            {
                // Any exception from a lookup, reflection or a data service is logged in full
                // while the row shows only a generic message; messages added before the throw are
                // kept.
                _logger.LogError(ex, "An error occurred during import validation.");
                validationResult.Messages.Add(new ValidationMessage
                {
                    MessageType = "Error",
                    Message = "An unexpected error occurred during validation. Please try again."
                });
            }
            return validationResult;
        }

        /// <summary>
        /// Resolves the row's identity and references into ids on the UserRecord and reports each
        /// miss as a message; the record stays in the result whatever is found.
        /// </summary>
        private async Task<ValidationResult<T>> ValidateUserRecord<T>(ValidationResult<T> validationResult, UserRecord userRecord, List<LocalizationModel> languages, List<Role> rolesInOrg, Dictionary<string, Guid> groups, List<UserStatus> userStatuses) where T : IImportRecord
        {
            // An email match takes precedence: when it finds a user, the UserIdentifier lookup
            // below is skipped.
            var existingUser = await _userDataService.GetUserByEmail(userRecord.Email);
            if (existingUser != null)
            {
                userRecord.UserId = existingUser.UserId;
                validationResult.Messages.Add(new ValidationMessage { MessageType = "Information", Message = $"Email: A user with this email exists. This will update the existing user." });
            }

            // With no email match but an identifier given, UserId is replaced by the identifier
            // lookup, which may be null. A null UserId later makes ImportObject create a new user,
            // which is why the miss is only a Warning.
            if (userRecord.UserIdentifier != null && existingUser == null)
            {
                var existingUserId = await _userDataService.GetUserIdByIdentifier(userRecord.UserIdentifier);
                userRecord.UserId = existingUserId;
                if (existingUserId.HasValue)
                {
                    validationResult.Messages.Add(new ValidationMessage { MessageType = "Information", Message = $"UserIdentifier: A user with this identifier exists. This will update the existing user." });
                }
                else
                {
                    validationResult.Messages.Add(new ValidationMessage { MessageType = "Warning", Message = $"UserIdentifier: A user with this identifier doesn't exist. Please update or continue to create a new user" });
                }

            }

            // Map organisation role to user
            var roleMatch = rolesInOrg
                .FirstOrDefault(x => x.Reference == userRecord.OrganisationRole);

            // The organisation role is matched on the role's Reference; an unknown value leaves
            // RoleId unset and adds an Error.
            if (roleMatch != null)
            {
                userRecord.RoleId = roleMatch.RoleId;
            }
            else
            {
                validationResult.Messages.Add(new ValidationMessage { MessageType = "Error", Message = $"OrganisationRole: The role '{userRecord.OrganisationRole}' does not exist in the organisation." });
            }

            // Process UserGroups and map RoleId values
            foreach (var kvp in userRecord.GroupRoleDictionary)
            {
                var groupReference = kvp.Key;
                var roleReference = kvp.Value;

                // Validate and get RoleId for this group
                Guid? roleId = default;
                if (!string.IsNullOrEmpty(roleReference))
                {
                    // Group roles match on the role's translated name in any tenant language, not
                    // on Reference as the organisation role does. For example, a role named
                    // Teacher for en matches a GroupRole cell of Teacher.
                    roleId = rolesInOrg.FirstOrDefault(x => languages.Any(l => x.Name.ContainsKey(l.Name) && x.Name[l.Name] == roleReference))?.RoleId;
                    if (!roleId.HasValue)
                    {
                        validationResult.Messages.Add(new ValidationMessage { MessageType = "Error", Message = $"GroupRole: Role with reference {roleReference} doesn't exist or doesn't belong to the user's organisation." });
                    }
                }

                // A group is linked only when both its reference and its role resolve. A blank
                // role leaves the group unlinked without an error. An unknown group is reported
                // even when its role was valid.
                if (groups.TryGetValue(groupReference, out var groupId))
                {
                    // Add to GroupRoleIdDictionary only if role is valid
                    if (roleId.HasValue)
                    {
                        userRecord.GroupRoleIdDictionary[groupId] = roleId;
                    }
                }
                else
                {
                    validationResult.Messages.Add(new ValidationMessage { MessageType = "Error", Message = $"GroupReference: Group with reference {groupReference} doesn't exist." });
                }
            }

            // Assign UserStatusId if the UserStatusName is valid
            if (userRecord.UserStatusName != null)
            {
                // The status name matches any translation of a status name, and the first status
                // found wins. A null name skips the check and leaves UserStatusId unchanged.
                var statusMatch = userStatuses.FirstOrDefault(us => us.Name.Any(kvp => kvp.Value == userRecord.UserStatusName));
                if (statusMatch != null)
                {
                    userRecord.UserStatusId = statusMatch.UserStatusId;
                }
                else
                {
                    validationResult.Messages.Add(new ValidationMessage { MessageType = "Error", Message = $"UserStatus: The user status '{userRecord.UserStatusName}' does not exist." });
                }
            }
            return validationResult;
        }

        /// <summary>
        /// Runs after the organisation step in ValidateRecord, so OrganisationId holds the resolved
        /// id when the reference matched. Otherwise it keeps whatever value the record already had
        /// when the group types are fetched.
        /// </summary>
        private async Task<ValidationResult<T>> ValidateGroupRecord<T>(ValidationResult<T> validationResult, GroupRecord groupRecord, List<LocalizationModel> languages) where T : IImportRecord
        {

            // Validate GroupIdentifier exists
            if (!string.IsNullOrEmpty(groupRecord.GroupIdentifier))
            {
                // A matching identifier sets GroupId, which turns the later import into an update;
                // with no match GroupId is left as it was and the miss is only a Warning.
                var existingGroupId = await _groupDataService.GetGroupIdByReferenceAsync(groupRecord.GroupIdentifier);
                if (existingGroupId.HasValue)
                {
                    groupRecord.GroupId = existingGroupId;
                    validationResult.Messages.Add(new ValidationMessage { MessageType = "Information", Message = $"GroupIdentifier: A group with this identifier exists. This will update the existing group." });
                }
                else
                {
                    validationResult.Messages.Add(new ValidationMessage { MessageType = "Warning", Message = $"GroupIdentifier: A group with this identifier doesn't exist. Please update or continue to create a new group." });
                }
            }

            // Validate group type presence and match it by name
            var groupTypes = await _groupTypeDataService.GetGroupTypes(groupRecord.OrganisationId);
            if (groupTypes.Count > 0)
            {
                // The type name matches any translation of a group type's name. An empty type list
                // and a non-matching name give different errors, so the row shows which one is
                // wrong.
                var groupTypeMatch = groupTypes.FirstOrDefault(x =>
                    x.Name.Values.Contains(groupRecord.GroupTypeName)
                );

                if (groupTypeMatch != null)
                {
                    groupRecord.GroupTypeId = groupTypeMatch.GroupTypeId;
                }
                else
                {
                    validationResult.Messages.Add(new ValidationMessage { MessageType = "Error", Message = $"GroupTypeName: No group type with {groupRecord.GroupTypeName}" });
                }
            }
            else
            {
                validationResult.Messages.Add(new ValidationMessage { MessageType = "Error", Message = $"GroupTypeName: No group types found for the organisation with reference {groupRecord.OrgReference}." });
            }
            return validationResult;
        }
        /// <summary>
        /// Turns one validated record into a create or update call and returns the service's
        /// result. It depends on the ids ValidateRecord wrote: UserId or GroupId chooses update
        /// over create, and OrganisationId, RoleId and GroupRoleIdDictionary supply the links.
        /// </summary>
        private async Task<object?> ImportObject<T>(T importObject, string tenantId, string authToken) where T : IImportRecord
        {
            if (importObject is UserRecord userImport)
            {
                var groups = new List<Group>();
                if (userImport.GroupRoleIdDictionary.Count > 0)
                {
                    foreach (var group in userImport.GroupRoleIdDictionary)
                    {
                        // Each linked group is loaded and its GroupRoleId set to the role chosen
                        // for this user, so the Groups list carries the per-group role into the
                        // create or update.
                        var groupImport = await _groupDataService.GetGroupById(group.Key);
                        groupImport.GroupRoleId = group.Value;
                        groups.Add(groupImport);
                    }
                }
                if (userImport.UserId != null)
                {
                    var existingUser = await _userDataService.GetUserById(userImport.UserId.Value);
                    if (existingUser != null)
                    {
                        // The update replaces organisation, names, email, role, external
                        // identifier and the whole group list with the sheet's values. Only the
                        // status falls back to the stored one when validation resolved none.
                        existingUser.OrganisationId = userImport.OrganisationId;
                        existingUser.FirstName = userImport.FirstName;
                        existingUser.LastName = userImport.LastName;
                        existingUser.Email = userImport.Email;
                        existingUser.RoleId = userImport.RoleId;
                        existingUser.ExternalIdentifier = userImport.ExternalIdentifier;
                        existingUser.Groups = groups;
                        existingUser.UserStatusId = userImport.UserStatusId ?? existingUser.UserStatusId;
                        // existingUser.OrganisationId was just set from the record, so the update
                        // is made under the organisation named in the sheet.
                        return await _userDataService.UpdateUser(userImport.UserId.Value, existingUser, tenantId, existingUser.OrganisationId);
                    }

                }
                else
                {
                    // New users start unverified; whether a verification is sent follows the row's
                    // SendVerification value.
                    var newUser = new User
                    {
                        OrganisationId = userImport.OrganisationId,
                        UserStatusId = userImport.UserStatusId,
                        FirstName = userImport.FirstName,
                        LastName = userImport.LastName,
                        Email = userImport.Email,
                        RoleId = userImport.RoleId,
                        ExternalIdentifier = userImport.ExternalIdentifier,
                        Verified = false,
                        Groups = groups
                    };

                    return await _userDataService.CreateUser(newUser, authToken, tenantId, sendVerification: userImport.SendVerification);
                }

            }
            else if (importObject is GroupRecord groupImport)
            {
                // Check if the record already exists by ID, or create a new group entity
                if (groupImport.GroupId != null)
                {
                    // Retrieve and update existing group
                    var existingGroup = await _groupDataService.GetGroupById(groupImport.GroupId.Value);
                    if (existingGroup != null)
                    {
                        existingGroup.OrganisationId = groupImport.OrganisationId;
                        existingGroup.GroupTypeId = groupImport.GroupTypeId;
                        existingGroup.Name = groupImport.Name;
                        existingGroup.Description = groupImport.Description;
                        // Dates are parsed with DateTimeOffset.Parse in the current culture. An
                        // empty string clears the date, and unparseable text throws, which
                        // ImportRecords reports as an Error for this record.
                        existingGroup.StartDate = string.IsNullOrEmpty(groupImport.StartDate) ? null : DateTimeOffset.Parse(groupImport.StartDate);
                        existingGroup.EndDate = string.IsNullOrEmpty(groupImport.EndDate) ? null : DateTimeOffset.Parse(groupImport.EndDate);
                        return await _groupDataService.UpdateGroup(groupImport.GroupId.Value, existingGroup, tenantId);
                    }

                }
                else
                {
                    // New groups start unarchived, not integrated and with no users; in this
                    // service, memberships are attached only through the user branch above.
                    var newGroup = new Group
                    {
                        OrganisationId = groupImport.OrganisationId,
                        GroupTypeId = groupImport.GroupTypeId,
                        Name = groupImport.Name,
                        Description = groupImport.Description,
                        StartDate = string.IsNullOrEmpty(groupImport.StartDate) ? null : DateTimeOffset.Parse(groupImport.StartDate),
                        EndDate = string.IsNullOrEmpty(groupImport.EndDate) ? null : DateTimeOffset.Parse(groupImport.EndDate),
                        Archived = false,
                        Integrated = false,
                        Users = new List<User>(),
                        Role = null
                    };

                    return await _groupDataService.CreateGroup(newGroup, tenantId);
                }
            }

            return null;
        }
        /// <summary>
        /// Writes one sample row under the template header by walking the same property list with
        /// the same ExcelIgnore skip, so each value lands in its header's column. StartDate and
        /// EndDate are assigned as strings a week and a month after now, so they take the
        /// Convert.ToString branch, formatted by the current culture.
        /// </summary>
        private void GenerateGroupData(IXLWorksheet worksheet, PropertyInfo[] properties, List<LocalizationModel> languages)
        {
            int column = 1;
            GroupRecord instance = new()
            {
                Name = new TranslatedProperty(),
                Description = new TranslatedProperty(),
                StartDate = DateTimeOffset.Now.AddDays(7).ToString(),
                EndDate = DateTimeOffset.Now.AddDays(30).ToString(),
                OrgReference = "OrgRef1",
                GroupTypeName = "group"
            };

            foreach (var lang in languages)
            {
                instance.Name[lang.Name] = $"Example Group ({lang.Name})";
                instance.Description[lang.Name] = $"This is an example group ({lang.Name})";
            }
            column = 1;
            foreach (var property in properties)
            {
                // Skip properties with ExcelIgnore attribute
                if (property.GetCustomAttribute<ExcelIgnoreAttribute>() != null)
                {
                    continue;
                }
                var value = property.GetValue(instance); // Call GetValue once to avoid redundant calls

                if (value is TranslatedProperty translatedProperty)
                {
                    // Handle translated properties for each language
                    foreach (var lang in languages)
                    {
                        // Every tenant language was filled above, so the indexer finds each key.
                        worksheet.Cell(2, column).Value = translatedProperty[lang.Name];
                        column++;
                    }
                }
                else if (value is DateTimeOffset dateTimeOffsetValue)
                {
                    // Format DateTimeOffset for Excel compatibility
                    worksheet.Cell(2, column).Value = dateTimeOffsetValue.ToString("yyyy-MM-dd"); // Excel readable format
                    column++;
                }
                else
                {
                    // Handle non-translated properties and add to next column
                    worksheet.Cell(2, column).Value = Convert.ToString(value);
                    column++;
                }
            }
        }
        /// <summary>
        /// Writes one sample user row the same way as GenerateGroupData. It then appends one
        /// GroupReference1/GroupRole1 pair after the last property column, writing both the two
        /// headings and their sample values, because the numbered pair is what the reader collects
        /// into GroupRoleDictionary.
        /// </summary>
        private void GenerateUserData(IXLWorksheet worksheet, PropertyInfo[] properties, List<LocalizationModel> languages)
        {
            int column = 1;
            UserRecord instance = new()
            {
                UserIdentifier = "JohnDoe123",
                FirstName = new TranslatedProperty(),
                LastName = new TranslatedProperty(),
                Email = "john.doe@example.com",
                OrgReference = "OrgRef1",
                OrganisationRole = "Student",
                ExternalIdentifier = "ExtId123",
                SendVerification = false,
                UserStatusName = "Active",
            };

            foreach (var lang in languages)
            {
                instance.FirstName[lang.Name] = $"John ({lang.Name})";
                instance.LastName[lang.Name] = $"Doe ({lang.Name})";
            }
            column = 1;
            foreach (var property in properties)
            {
                // Skip properties with ExcelIgnore attribute
                if (property.GetCustomAttribute<ExcelIgnoreAttribute>() != null)
                {
                    continue;
                }
                var value = property.GetValue(instance); // Call GetValue once to avoid redundant calls

                if (value is TranslatedProperty translatedProperty)
                {
                    // Handle translated properties for each language
                    foreach (var lang in languages)
                    {
                        // Every tenant language was filled above, so each translated cell gets a
                        // value.
                        worksheet.Cell(2, column).Value = translatedProperty[lang.Name];
                        column++;
                    }
                }
                else
                {
                    // Handle non-translated properties and add to next column
                    worksheet.Cell(2, column).Value = Convert.ToString(value);
                    column++;
                }
            }
            // column now points just past the last property column, so the pair extends the header
            // row instead of overwriting it.
            worksheet.Cell(1, column).Value = "GroupReference1";
            worksheet.Cell(2, column).Value = "GroupRef1";
            column++;
            worksheet.Cell(1, column).Value = "GroupRole1";
            worksheet.Cell(2, column).Value = "Student";
        }
    }
}
