/*
 * Turns an entity object into a partner-API sObject by reflection. The class attribute supplies
 * the object type, each property with a column attribute becomes one XML element, and the property
 * flagged as identity supplies the Id. Values are turned into text with the invariant culture, and
 * DateTime values become hyphenated year-month-day dates. The elements are produced lazily and
 * collected into an array in ToSObject.
 */
namespace Dalsanix.SalesforceTools
{
    #region Namespaces

    using System;
    using System.Linq;
    using System.Reflection;
    using System.Xml;
    using System.Collections.Generic;
    using System.Globalization;
    using Dalsanix.Salesforce.Tools;
    using Dalsanix.Salesforce.Tools.SFPartner;

    #endregion


    public static class ExtensionMethods
    {
        public static sObject ToSObject(this ISalesforceEntity entity)
        {
            // Only attributes declared on the runtime type itself are found, because inherit is
            // false.
            SalesforceEntitiyAttribute att = entity.GetType().GetCustomAttributes(typeof(SalesforceEntitiyAttribute), false).OfType<SalesforceEntitiyAttribute>().FirstOrDefault();
            if (att == null)
            {
                throw new InvalidOperationException("the specified type does not have a SalesforceEntityAttribute");
            }

            return new sObject
            {
                type = att.SObjectType,
                Any = BuildLineItems(entity).ToArray(),
                Id = GetIdentity(entity)
            };
        }

        private static string GetIdentity(ISalesforceEntity entity)
        {
            // The first property whose column attribute has IsIdentity set wins. Its position
            // depends on the order GetProperties returns.
            var identityInfo = entity.GetType()
                .GetProperties()
                .SelectMany(p => p.GetCustomAttributes(typeof(SalesforceColumnAttribute), false).OfType<SalesforceColumnAttribute>(), (p, att) => new { p, att })
                .Where(e => e.att.IsIdentity)
                .Select(e => new { e.p, e.att }).FirstOrDefault();

            // With no identity column the Id stays null. With one whose value is null, the Id
            // becomes an empty string instead.
            if (identityInfo == null)
            {
                return null;
            }

            object val = identityInfo.p.GetValue(entity, null);
            return val == null ? string.Empty : val.ToString();
        }

        private static IEnumerable<XmlElement> BuildLineItems(ISalesforceEntity entity)
        {
            var doc = new XmlDocument();
            // Only the first column attribute on each property is read, and properties without one
            // produce no element.
            foreach (var prop in entity.GetType().GetProperties().Select(prop => new { prop, att = prop.GetCustomAttributes(typeof(SalesforceColumnAttribute), false).OfType<SalesforceColumnAttribute>().FirstOrDefault() }).Where(x => x.att != null))
            {
                string value = GetStringValue(entity, prop.prop);

                bool isBlank = string.IsNullOrEmpty(value);
                // A DefaultValue replaces a null or empty value. Whitespace-only text counts as
                // not blank, because IsNullOrEmpty is the test.
                if (isBlank && !string.IsNullOrEmpty(prop.att.DefaultValue))
                {
                    value = prop.att.DefaultValue;
                    isBlank = false;
                }

                // A blank value with no default is dropped unless the attribute asks for it, in
                // which case it becomes an empty element.
                if (isBlank && !prop.att.IncludeIfNullOrWhitespace)
                {
                    continue;
                }

                // For example, MaxWidth 5 cuts "Seattle" to "Seatt". A MaxWidth of zero or less
                // means no limit.
                if (prop.att.MaxWidth > 0 && !isBlank && value.Length > prop.att.MaxWidth)
                {
                    value = value.Substring(0, Math.Min(value.Length, prop.att.MaxWidth));
                }

                var tag = prop.att.Name ?? prop.prop.Name;
                var currElement = doc.CreateElement(tag);
                currElement.InnerText = value ?? string.Empty;

                yield return currElement;
            }
        }

        private static string GetStringValue(ISalesforceEntity entity, PropertyInfo property)
        {
            object valRaw = property.GetValue(entity, null);
            // Only exact DateTime or DateTime? property types are formatted as dates.
            if (property.PropertyType == typeof(DateTime))
            {
                return ToYYYYMMDD((DateTime)valRaw);
            }
            else if (property.PropertyType == typeof(DateTime?))
            {
                return ToYYYYMMDD((DateTime?)valRaw);
            }

            // Null becomes an empty string. Numbers format without locale, so 1.5 gives "1.5"
            // everywhere.
            return Convert.ToString(valRaw ?? string.Empty, CultureInfo.InvariantCulture);
        }

        public static string ToYYYYMMDD(this DateTime date)
        {
            // Any time of day is discarded, leaving a four-digit year, month and day joined by
            // hyphens.
            return date.Date.ToString(@"yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        public static string ToYYYYMMDD(this DateTime? date)
        {
            return date.HasValue ? ToYYYYMMDD(date.Value) : string.Empty;
        }
    }
}
