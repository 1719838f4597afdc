using System;

namespace Dalsanix.Salesforce.Tools
{
    /// <summary>
    /// Indicates that a particular property should be exported to Salesforce.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class SalesforceColumnAttribute : Attribute
    {
        /// <summary>
        /// A maxWidth of 0 and null name or default are what the shorter constructors pass when no
        /// value is given.
        /// </summary>
        public SalesforceColumnAttribute(bool includeIfNull, string columnName, int maxWidth, string defaultValue, bool isIdentity)
        {
            this.IncludeIfNullOrWhitespace = includeIfNull;
            this.Name = columnName;
            this.MaxWidth = maxWidth;
            this.DefaultValue = defaultValue;
            this.IsIdentity = isIdentity;
        }

        /// <summary>
        /// Only sets whether empty values are kept; the other settings take their unset values.
        /// </summary>
        public SalesforceColumnAttribute(bool includeIfNull)
            : this(includeIfNull, null, 0, null, false)
        { }

        /// <summary>
        /// By default null or whitespace values are left out.
        /// </summary>
        public SalesforceColumnAttribute()
            : this(false, null, 0, null, false)
        { }

        public bool IncludeIfNullOrWhitespace
        {
            get;
            set;
        }

        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// Indicates that the property is an identity (e.g. row ID)
        /// </summary>
        public bool IsIdentity
        {
            get;
            set;
        }


        public int MaxWidth
        {
            get;
            set;
        }

        /// <summary>
        /// The default value, as an expression to be sent to the database
        /// </summary>
        public string DefaultValue
        {
            get;
            set;
        }
    }
}
