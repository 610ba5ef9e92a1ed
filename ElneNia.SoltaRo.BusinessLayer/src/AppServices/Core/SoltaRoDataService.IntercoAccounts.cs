using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Transfer;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Metadata;
using ElneNia.SoltaRo.Framework.Data.Data;
using ElneNia.SoltaRo.Framework.Data.Interco;
using ElneNia.TM1.REST.Server.RESTUtils;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core
{
    public partial class SoltaRoDataService
    {
        /// <summary>
        /// Returns a list of intercompany account mappings. Accounts that do not have a corresponding account configured
        /// are skipped. Accounts that are not leaf members are flagged as invalid via the 'IsValid' property.
        /// </summary>
        /// <param name="server">Connection to the OLAP server.</param>
        /// <param name="subset">The subset of intercompany accounts to get from.</param>
        /// <param name="accountDimName">Name of the dimension that Intercompany accounts are part of.</param>
        /// <param name="jeAccTypeAttributeName">Name of the attribute that holds the account type for the generated journal entries by a counterpart account in an intercompany agreement</param>
        /// <param name="isICAcctAttributeName">Name of the attribute that designates whether an account is an Intercompany account.</param>
        /// <param name="checkAgreeAttributeName">Name of the attribute that designates whether an Intercompany account is a 'CheckAgree' account.</param>
        /// <param name="correspondingAcctAttributeName">
        /// Name of the attribute that holds the corresponding account to an intercompany account.
        /// </param>
        /// <param name="oobAcctAttributeName">
        /// Name of the attribute that designates whether the corresponding account of a 'CheckAgree' intercompany account, holds an out-of-balance
        /// account to report transaction differences to.
        /// </param>
        /// <param name="alias">Alias to apply against the listing</param>
        /// <returns>A list of filtered intercompany account mappings.</returns>
        private List<IntercoAccountMappingDto> GetICAccounts(
            IOLAPServerConnection server,
            SoltaRoSubsetDto subset,
            string accountDimName,
            string jeAccTypeAttributeName,
            string isICAcctAttributeName,
            string checkAgreeAttributeName,
            string correspondingAcctAttributeName,
            string oobAcctAttributeName,
            string alias
        )
        {
            _logger.Log(LogLevel.Debug, "Retrieve intercompany account mappings.");

            var encodedAccountDimName = RESTTools.EncodeBracketedObjectNameForMdx(accountDimName);
            var encodedIntercoAccountAttributeName = RESTTools.EncodeEntityNameForUrlString(isICAcctAttributeName);

            // Keeps only level-0 members of the subset whose flag is exactly 'T', 'True', 'Y' or
            // 'yes'; other spellings such as 'Yes' or 'true' do not match. DISTINCT drops
            // duplicate members in the subset.
            var intercoAccountMDXFilter = $"DISTINCT(FILTER( TM1FILTERBYLEVEL( TM1SUBSETTOSET( [{encodedAccountDimName}].[{encodedAccountDimName}], \"{RESTTools.EncodeEntityNameForUrlString(subset.Name)}\" ), 0), " +
                $"[{encodedAccountDimName}].CurrentMember.Properties('{encodedIntercoAccountAttributeName}') = 'T' OR " +
                $"[{encodedAccountDimName}].CurrentMember.Properties('{encodedIntercoAccountAttributeName}') = 'True' OR " +
                $"[{encodedAccountDimName}].CurrentMember.Properties('{encodedIntercoAccountAttributeName}') = 'Y' OR " +
                $"[{encodedAccountDimName}].CurrentMember.Properties('{encodedIntercoAccountAttributeName}') = 'yes' ))";

            var icAccounts = GetDimensionElementsFromMdx(server,
                                                        accountDimName,
                                                        intercoAccountMDXFilter,
                                                        alias
            );

            // Capacity is the flagged member count, an upper bound on the mappings kept.
            var intercoAccounts = new List<IntercoAccountMappingDto>(icAccounts.Count);
            foreach (var icAccount in icAccounts)
            {
                icAccount.AttributeValues.TryGetValue(correspondingAcctAttributeName, out var correspondingAccountName);
                icAccount.AttributeValues.TryGetValue(oobAcctAttributeName, out var oobAccountName);

                // Accounts without a counterpart are skipped entirely, so the result can be
                // shorter than the member list.
                if (!string.IsNullOrWhiteSpace(correspondingAccountName))
                {
                    var correspondingAccountIsLeaf = false;
                    var oobAccountIsLeaf = false;

                    // Counterparts are fetched one call per account and may be consolidated
                    // members; their leaf status decides IsValid rather than excluding them.
                    var correspondingAccount = server.GetSingleOLAPDimensionMember(accountDimName, correspondingAccountName, true, out var correspondingAccountIsLeafTemp);
                    correspondingAccountIsLeaf = correspondingAccountIsLeafTemp;

                    correspondingAccount.AttributeValues.TryGetValue(isICAcctAttributeName, out var correspondingIsIntercoAccount);

                    // The out-of-balance account is optional; when blank it stays null and
                    // oobAccountIsLeaf keeps false.
                    var oobAccount = !string.IsNullOrWhiteSpace(oobAccountName) ?
                        server.GetSingleOLAPDimensionMember(accountDimName, oobAccountName, true, out oobAccountIsLeaf)
                        : null;

                    icAccount.AttributeValues.TryGetValue(checkAgreeAttributeName, out var checkAgree);

                    // The counterpart's flag is checked by first letter only, so "Yes", "true" or
                    // "T" all warn; the mapping is still added and the counterpart is later
                    // filtered out if it is also listed as an account.
                    if (correspondingIsIntercoAccount?.StartsWith("y", StringComparison.InvariantCultureIgnoreCase) == true ||
                        correspondingIsIntercoAccount?.StartsWith("t", StringComparison.InvariantCultureIgnoreCase) == true)
                    {
                        _logger.Log(LogLevel.Warning,
                            $"The corresponding account '{correspondingAccount.DisplayName}' cannot also be flagged as an intercompany account using the '{isICAcctAttributeName}' attribute. " +
                            $"Please correct this in your attribute configuration. This account will only be used as a corresponding account."
                        );
                    }


                    intercoAccounts.Add(new IntercoAccountMappingDto
                    {
                        Account = GetIntercoAccountMemberFromMember(accountDimName, icAccount, true, jeAccTypeAttributeName),
                        CorrespondingAccount = GetIntercoAccountMemberFromMember(accountDimName, correspondingAccount, correspondingAccountIsLeaf, jeAccTypeAttributeName),
                        OutOfBalanceAccount = oobAccount != null ?
                            GetIntercoAccountMemberFromMember(accountDimName, oobAccount, oobAccountIsLeaf, jeAccTypeAttributeName) : null,
                        CheckAgree = checkAgree?.StartsWith("t", StringComparison.InvariantCultureIgnoreCase) == true ||
                            checkAgree?.StartsWith("y", StringComparison.InvariantCultureIgnoreCase) == true
                    });
                }
            }

            // Filter intercompany accounts that are also configured as corresponding accounts
            var intercoAccountNames = intercoAccounts.Select((IntercoAccountMappingDto icAccountMapping) => icAccountMapping.Account.Name).ToList();
            // Counterpart names are collected before any removal, so a mapping still counts as a
            // counterpart source even if its own account is later removed.
            var allCorrespondingAccountNames = intercoAccounts.Where((IntercoAccountMappingDto icAccountMapping) =>
            {
                return !string.IsNullOrWhiteSpace(icAccountMapping.CorrespondingAccount?.Name);
            }).Select((IntercoAccountMappingDto mapping) => mapping.CorrespondingAccount.Name).ToList();

            // Any() guards only the warning; RemoveAll would change nothing when no account name
            // is also a counterpart.
            if (intercoAccountNames.Any(icAccountName => allCorrespondingAccountNames.Contains(icAccountName)))
            {
                _logger.Log(LogLevel.Warning, "One or more intercompany accounts are defined as corresponding accounts and will be removed as Intercompany accounts.");

                // Removes every mapping whose account is anyone's counterpart, so with A->B and
                // B->C only A->B remains; mutual pairs A->B and B->A both drop out.
                intercoAccounts.RemoveAll((IntercoAccountMappingDto mapping) => allCorrespondingAccountNames.Contains(mapping.Account.Name));
            }
            _logger.Log(LogLevel.Debug, $"Finished retrieving {intercoAccounts.Count} intercompany account mappings.");
            return intercoAccounts;
        }

        private IntercoAccountMemberDto GetIntercoAccountMemberFromMember(string dimensionName, SoltaRoMemberDto member, bool isLeaf, string jeAccTypeAttributeName)
        {
            member.AttributeValues.TryGetValue(jeAccTypeAttributeName, out var jeAccountType);
            // A missing type attribute parses "1", so the account is debit; an unparsable value
            // leaves 0, also debit. Only exactly -1 marks a credit account.
            int.TryParse(jeAccountType ?? "1", out var parsedAccountType);

            return new IntercoAccountMemberDto
            {
                DimensionName = dimensionName,
                Name = member.Name,
                DisplayName = member.DisplayName,
                IsLeaf = isLeaf,
                IsCreditAccount = parsedAccountType == -1,
                IsValid = isLeaf
            };
        }
    }
}
