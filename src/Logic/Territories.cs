/*
 * Resolves a service territory from a postal code and country, falling back to the territory
 * stored on the service account. Normalize defines the key: the caller's code and each candidate
 * record's name both pass through it, so spacing and letter case never affect the match.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace OpenFieldService.Plugins.Logic
{
    public sealed class Territories
    {
        private readonly IOrganizationService _service;

        public Territories(IOrganizationService service)
        {
            _service = service;
        }

        /// <summary>Upper-cased without its spaces. The lookup key is the spaceless name's
        /// normalized form, so a space never changes which record a code resolves to.</summary>
        public static string Normalize(string postalCode)
        {
            // Null, empty or all-whitespace input gives null, which For treats as no code.
            // Example: " ab1 2cd" becomes "AB12CD".
            return string.IsNullOrWhiteSpace(postalCode) ? null :
                new string(postalCode.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
        }

        /// <summary>The territory for a service account's postal code. Postal codes carry
        /// an owned country, so the search matches code and country together (country
        /// blank or unresolved stays unconstrained), and the account's own territory is
        /// only the fallback for an unmapped or unset code.</summary>
        public EntityReference For(string postalCode, string country, EntityReference serviceAccount)
        {
            var code = Normalize(postalCode);
            if (code != null)
            {
                // A null country becomes empty, and an empty one matches any record. Otherwise a
                // record with a non-blank country matches only when its trimmed value equals this
                // one, ignoring case.
                var dataverseCountry = (country ?? "").Trim();
                var query = new QueryExpression("ofs_postalcode")
                {
                    ColumnSet = new ColumnSet("ofs_name", "ofs_country", "ofs_serviceterritory")
                };
                // The LIKE condition built next only narrows the candidates. With no leading or
                // trailing wildcard, a name must start and end with the code's first and last
                // characters. Example: "AB12" becomes A%B%1%2, and an underscore in the code
                // becomes [_].
                query.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0);
                // The code's characters in order, anything allowed between them; pattern
                // characters in the code are escaped.
                query.Criteria.AddCondition("ofs_name", ConditionOperator.Like,
                    string.Join("%", code.Select(c => c == '%' || c == '_' || c == '['
                        ? "[" + c + "]" : c.ToString())));
                query.AddOrder("createdon", OrderType.Ascending);
                // The oldest record whose spaceless name equals the code and whose country
                // is blank or matches a given one wins.
                var exact = _service.RetrieveMultiple(query).Entities.FirstOrDefault(r =>
                    Normalize(r.GetAttributeValue<string>("ofs_name")) == code
                    && (dataverseCountry.Length == 0
                        || string.IsNullOrWhiteSpace(r.GetAttributeValue<string>("ofs_country"))
                        || string.Equals(r.GetAttributeValue<string>("ofs_country").Trim(), dataverseCountry,
                            StringComparison.OrdinalIgnoreCase)));
                // Only the first exact match is used: if it has no territory, the lookup falls
                // back to the account without trying later matches.
                var territory = exact?.GetAttributeValue<EntityReference>("ofs_serviceterritory");
                if (territory != null) return territory;
            }
            // No account gives null; otherwise the account is read and its territory, which may
            // itself be null, is returned.
            return serviceAccount == null ? null : _service.Retrieve(
                "account", serviceAccount.Id, new ColumnSet("ofs_serviceterritory"))
                .GetAttributeValue<EntityReference>("ofs_serviceterritory");
        }
    }
}
