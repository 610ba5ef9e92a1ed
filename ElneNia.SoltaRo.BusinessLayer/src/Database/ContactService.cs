/*
 * Keeps contacts in a contact repository and moves the whole set to and from an Excel workbook.
 * Export writes a header row of Id, Name and Tags. It then adds one "D_{distribution name}_{field
 * id}" column for each field of each enabled distribution plugin, and one "P_{name}" column for
 * each custom field found on any contact. Import reads those headers back, matches rows to stored
 * contacts by Id, creates contacts for unmatched rows, applies tags, distributor values and custom
 * fields, and then writes every contact back. Each lookup re-reads the full contact list from the
 * repository.
 */
using Aspose.Cells;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Contact;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.LinqExtensions.Net6;
using ElneNia.Utils.Static.Logging;

namespace ElneNia.SoltaRo.BusinessLayer.Database
{
    public class ContactService : IContactService
    {
        private readonly IContactRepositoryService _contactRepositoryService;
        private readonly ILogger _logger;

        /// <summary>
        /// The logger parameter defaults to null and is passed through LogUtils.GetLoggerOrDefault,
        /// so callers may omit it.
        /// </summary>
        public ContactService(IContactRepositoryService contactRepositoryService, ILogger<IContactService> logger = null)
        {
            _contactRepositoryService = contactRepositoryService;
            _logger = LogUtils.GetLoggerOrDefault<IContactService>(logger);
            _logger.LogConstruction(this, null);
        }

        /// <summary>
        /// Stores a contact holding only a fresh id and the given name, then returns that id; no
        /// duplicate-name check is made here.
        /// </summary>
        public string? Create(string name)
        {
            _logger.LogCall(this, new() { { "name", name } });
            string? id = Utility.CreateId();
            _contactRepositoryService.SetContact(new SaveContactModel { Id = id, Name = name }, true);
            return id;
        }

        public void RemoveCustomField(string customField)
        {
            _contactRepositoryService.RemoveCustomField(customField);
        }

        public void DeleteContact(string id)
        {
            _logger.LogCall(this, new() { { "id", id } });
            _contactRepositoryService.DeleteContact(id);
        }

        /// <summary>
        /// Both export and import start from this list, which is sorted by Name with the default
        /// string comparer.
        /// </summary>
        public List<ContactModel> GetContacts()
        {
            _logger.LogCall(this);
            List<ContactModel>? result = _contactRepositoryService.GetContacts()
                .Select(x =>
                {
                    return new ContactModel(x);
                })
                .OrderBy(x => x.Name)
                .ToList();
            return result;
        }

        public ContactModel GetContactByName(string name)
        {
            _logger.LogCall(this, new() { { "name", name } });
            // Both sides are lower-cased, so "Alice" finds "alice"; if several names differ only
            // by case, the first in repository order wins.
            SaveContactModel? contactSave = _contactRepositoryService.GetContacts()
                .FirstOrDefault(x => x.Name.ToLower() == name.ToLower());
            if (contactSave == null)
            {
                throw new Exception($"Missing contact '{name}'");
            }
            return new ContactModel(contactSave);
        }

        public ContactModel GetContact(string id)
        {
            _logger.LogCall(this, new() { { "id", id } });
            // The id must match exactly; a miss throws rather than returning null.
            SaveContactModel? contactSave = _contactRepositoryService.GetContacts()
                .FirstOrDefault(x => x.Id == id);
            if (contactSave == null)
            {
                throw new Exception($"Missing contact '{id}'");
            }
            return new ContactModel(contactSave);
        }

        public void SaveContact(ContactModel contact)
        {
            _logger.LogCall(this, new() { { "id", contact.Id } });
            _contactRepositoryService.SetContact(contact.ToSaveModel(), true);
        }

        /// <summary>
        /// The header row and every data row must be built in the same column order, or values land
        /// under the wrong header. For example, with one distribution "Mail" having fields "Addr"
        /// and "Cc", and one custom field "Phone", the columns are Id, Name, Tags, D_Mail_Addr,
        /// D_Mail_Cc, P_Phone.
        /// </summary>
        public MemoryStream ContactsExport(IDistributorRepositoryService distributorRepositoryService)
        {
            _logger.LogCall(this);
            // The licence is loaded from a file name before the workbook is created.
            var license = new License();
            license.SetLicense("Aspose.Cells.lic");
            var wb = new Workbook();
            Worksheet? sheet = wb.Worksheets[0];
            List<string>? colNames = new() { "Id", "Name", "Tags" };
            List<PluginDistributorInfo>? distributorInfos = PluginFactoryService.GetEnabledPluginDistributionInfos(distributorRepositoryService);
            foreach (PluginDistributorInfo? distributionInfo in distributorInfos)
            {
                foreach (DistributorField? field in distributionInfo.Fields)
                {
                    // The header carries the distribution name, while values are read by
                    // distribution id; import maps the name back to the id.
                    string colName = $"D_{distributionInfo.DistributionName}_{field.Id}";
                    colNames.Add(colName);
                }
            }
            List<ContactModel>? contacts = GetContacts();
            // Custom field names are collected across all contacts and de-duplicated, so a contact
            // that lacks a field still gets a cell under its column.
            List<string>? customFieldNames = contacts.SelectMany(x => x.GetCustomFieldNames()).Distinct()
                .ToList();
            foreach (string? customFieldName in customFieldNames)
            {
                colNames.Add("P_" + customFieldName);
            }
            // The header goes in row 0, and contacts start at row 1 through index.
            sheet.Cells.ImportArray(colNames.ToArray(), 0, 0, false);
            int index = 1;
            foreach (ContactModel? contact in contacts)
            {
                var colVals = new List<string?>();
                colVals.Add(contact.Id);
                colVals.Add(contact.Name);
                // Tags are joined with ", "; import splits on ',' and trims each tag.
                colVals.Add(contact.GetTags().ToDelimitedList(", "));
                foreach (PluginDistributorInfo? distributionInfo in distributorInfos)
                {
                    foreach (DistributorField? field in distributionInfo.Fields)
                    {
                        colVals.Add(contact.GetDistroValue(distributionInfo.DistributionId, field.Id));
                    }
                }
                foreach (string? customFieldName in customFieldNames)
                {
                    colVals.Add(contact.GetCustomField(customFieldName));
                }
                sheet.Cells.ImportArray(colVals.ToArray(), index, 0, false);
                index++;
            }
            // The stream is rewound so the caller can read the xlsx from its start.
            var excelStream = new MemoryStream();
            wb.Save(excelStream, SaveFormat.Xlsx);
            excelStream.Rewind();
            return excelStream;
        }

        /// <summary>
        /// The contact list and the raw save models are both read once, before any row is
        /// processed. Contacts created during the import are not in contactSaves, so they are
        /// appended to it further down.
        /// </summary>
        public void ContactsImport(MemoryStream stream, IDistributorRepositoryService distributorRepositoryService)
        {
            _logger.LogCall(this);
            List<ContactModel>? contacts = GetContacts();
            List<SaveContactModel>? contactSaves = _contactRepositoryService.GetContacts();
            var license = new License();
            license.SetLicense("Aspose.Cells.lic");
            // Only the first worksheet is read.
            Worksheet? sheet = AsposeUtils.LoadWorkbook(stream).Worksheets.FirstOrDefault();
            if (sheet == null)
            {
                throw new Exception("Missing Worksheet");
            }
            // -1 marks a column as not found. Header names must match exactly and
            // case-sensitively; if a header repeats, its last column wins.
            int idCol = -1;
            int nameCol = -1;
            int tagsCol = -1;
            // These are the last indices that hold data, so the loops below include them with <=.
            int maxCol = sheet.Cells.MaxDataColumn;
            int maxRow = sheet.Cells.MaxDataRow;
            for (int col = 0; col <= maxCol; col++)
            {
                string? val = sheet.Cells[0, col].Value?.ToString();
                if (val == "Id")
                {
                    idCol = col;
                }
                if (val == "Name")
                {
                    nameCol = col;
                }
                if (val == "Tags")
                {
                    tagsCol = col;
                }
            }
            // Id and Name columns are required, while Tags is optional.
            if (idCol == -1)
            {
                throw new Exception("Missing required Id column");
            }
            if (nameCol == -1)
            {
                throw new Exception("Missing required Name column");
            }
            List<PluginDistributorInfo>? distributorInfos = PluginFactoryService.GetEnabledPluginDistributionInfos(distributorRepositoryService);
            // Row 0 is the header. The row number in the error is this zero-based index. A throw
            // here stops the import: contacts created for earlier rows are already stored by
            // Create, but changes to existing contacts are written only by the final loop, which
            // is then not reached.
            for (int row = 1; row <= maxRow; row++)
            {
                string? id = sheet.Cells[row, idCol].Value?.ToString();
                string? name = sheet.Cells[row, nameCol].Value?.ToString();
                if (string.IsNullOrEmpty(name))
                {
                    throw new Exception($"Missing required name in row {row}");
                }
                // A blank or unknown Id creates a new contact with a fresh id, so the sheet's Id
                // is not kept. For an existing contact, the Name cell is only checked for
                // presence; its stored name is left as is.
                ContactModel? contact = contacts.FirstOrDefault(x => x.Id == id);
                if (contact == null)
                {
                    string? newId = Create(name);
                    // The new contact is read back from the repository so it can be changed like
                    // an existing one.
                    contact = GetContact(newId);
                }
                if (tagsCol != -1)
                {
                    string? val = sheet.Cells[row, tagsCol].Value?.ToString();
                    // An empty Tags cell yields null and leaves tags untouched. Otherwise the tags
                    // are replaced: "a, b,,c," becomes [a, b, c].
                    if (val != null)
                    {
                        contact.SetTags(val.Split(',', StringSplitOptions.TrimEntries)
                            .Where(x =>
                            {
                                // Empty entries from ",," or a trailing comma are dropped.
                                return !string.IsNullOrEmpty(x);
                            })
                            .ToList());
                    }
                }
                // Every column is scanned for every row, and the header is re-read to pick D_ or
                // P_ handling.
                for (int col = 0; col <= maxCol; col++)
                {
                    string? header = sheet.Cells[0, col].Value?.ToString() ?? string.Empty;
                    // An empty cell becomes an empty string, so blank D_ and P_ cells overwrite
                    // the stored values with "".
                    string? val = sheet.Cells[row, col].Value?.ToString() ?? string.Empty;
                    // Unlike Id, Name and Tags, the prefixes match case-insensitively.
                    if (header.StartsWith("D_", StringComparison.CurrentCultureIgnoreCase))
                    {
                        // Only headers that split into exactly two parts are used: "D_Mail_Addr"
                        // gives [Mail, Addr], while "D_My_Mail_Addr" gives three parts and is
                        // skipped. Names or ids containing '_' therefore never import.
                        string[] vals = header.Substring("D_".Length).Split('_');
                        if (vals.Length == 2)
                        {
                            string? distributorName = vals[0];
                            string? fieldId = vals[1];
                            // Columns for disabled or unknown distributions, or for unknown field
                            // ids, are ignored.
                            PluginDistributorInfo? distributorInfo = distributorInfos.FirstOrDefault(x => x.DistributionName == distributorName);
                            if (distributorInfo != null)
                            {
                                if (distributorInfo.Fields.Select(x => x.Id).ToList().Contains(fieldId))
                                {
                                    contact.SetDistroValue(distributorInfo.DistributionId, fieldId, val);
                                }
                            }
                        }
                    }
                    else if (header.StartsWith("P_", StringComparison.CurrentCultureIgnoreCase))
                    {
                        string? customFieldName = header.Substring("P_".Length);
                        contact.SetCustomField(customFieldName, val);
                    }
                }
                // Replaces the matching save model, or appends one for a contact created above.
                int idx = contactSaves.FindIndex(x => x.Id == contact.Id);
                if (idx >= 0)
                {
                    contactSaves[idx] = contact.ToSaveModel();
                }
                else
                {
                    contactSaves.Add(contact.ToSaveModel());
                }
            }
            // Every contact is written, including ones absent from the sheet and new ones already
            // stored by Create.
            foreach (SaveContactModel? contactSave in contactSaves)
            {
                _contactRepositoryService.SetContact(contactSave, true);
            }
        }
    }
}
