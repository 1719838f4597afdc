/*
 * Maps each Salesforce fieldType to a SQL Server column type and to the .NET type used for it,
 * through two dictionaries. The static constructor fills both before any lookup runs. SFFieldInfo
 * uses the SQL map to size and compare columns, and SFTableInfo uses the .NET map to type
 * DataTable columns. The two entries for any fieldType must stay consistent so that loaded values
 * fit the created columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Dalsanix.Salesforce.Tools.SFPartner;

namespace Dalsanix.salesforceExtensions
{
    public static class SFTypeConverter
    {
        /// <summary>
        /// Both maps are only read after the static constructor and hold the same set of fieldType
        /// keys.
        /// </summary>
        private static Dictionary<fieldType, SqlDbType> _toSqlDBTypes;
        private static Dictionary<fieldType, Type> _toTypes;

        /// <summary>
        /// Any fieldType missing from the map makes this indexer throw KeyNotFoundException; for
        /// example, currency returns Decimal.
        /// </summary>
        public static SqlDbType ConvertToSqlDBType(fieldType SFtype) {
            return _toSqlDBTypes[SFtype];
        } 
        public static Type ConvertToType(fieldType SFtype) {
            return _toTypes[SFtype];
        }

        /// <summary>
        /// Runs once before first use; Dictionary.Add throws on a repeated key, so adding a
        /// fieldType twice to one map would make the type fail to initialize on every later access.
        /// </summary>
        static SFTypeConverter() {
            _toSqlDBTypes = new Dictionary <fieldType,SqlDbType>();
            _toTypes = new Dictionary <fieldType,Type>();

            // All text-like types map to NVarChar here; their widths come from SFFieldInfo, not
            // from this map.
            _toSqlDBTypes.Add(fieldType.anyType,SqlDbType.NVarChar);
            _toSqlDBTypes.Add(fieldType.base64,SqlDbType.VarBinary);
            _toSqlDBTypes.Add(fieldType.boolean,SqlDbType.Bit);
            _toSqlDBTypes.Add(fieldType.combobox,SqlDbType.NVarChar);
            _toSqlDBTypes.Add(fieldType.currency,SqlDbType.Decimal);
            _toSqlDBTypes.Add(fieldType.datacategorygroupreference,SqlDbType.NVarChar);
            _toSqlDBTypes.Add(fieldType.date,SqlDbType.DateTime);
            _toSqlDBTypes.Add(fieldType.datetime,SqlDbType.DateTime);
            // Double is stored as Decimal with the field's own precision and scale, matching
            // decimal in the .NET map below.
            _toSqlDBTypes.Add(fieldType.@double,SqlDbType.Decimal);
            _toSqlDBTypes.Add(fieldType.email,SqlDbType.NVarChar);
            _toSqlDBTypes.Add(fieldType.encryptedstring,SqlDbType.NVarChar);
            _toSqlDBTypes.Add(fieldType.id,SqlDbType.NVarChar);
            _toSqlDBTypes.Add(fieldType.@int,SqlDbType.Int);
            _toSqlDBTypes.Add(fieldType.multipicklist,SqlDbType.NVarChar);
            // Percent maps to Float here and to double in the .NET map; these two must agree for
            // loaded rows to fit.
            _toSqlDBTypes.Add(fieldType.percent,SqlDbType.Float);
            _toSqlDBTypes.Add(fieldType.phone,SqlDbType.NVarChar);
            _toSqlDBTypes.Add(fieldType.picklist,SqlDbType.NVarChar);
            _toSqlDBTypes.Add(fieldType.reference,SqlDbType.NVarChar);
            _toSqlDBTypes.Add(fieldType.@string,SqlDbType.NVarChar);
            _toSqlDBTypes.Add(fieldType.textarea,SqlDbType.NVarChar);
            _toSqlDBTypes.Add(fieldType.url,SqlDbType.NVarChar);
            _toSqlDBTypes.Add(fieldType.time,SqlDbType.NVarChar);
            
            // The .NET map, used for DataTable columns, mirrors the SQL map key for key.
            _toTypes.Add(fieldType.anyType,typeof (string));
            _toTypes.Add(fieldType.base64,typeof (byte[]));
            _toTypes.Add(fieldType.boolean,typeof (bool));
            _toTypes.Add(fieldType.combobox,typeof (string));
            _toTypes.Add(fieldType.currency,typeof (decimal));
            _toTypes.Add(fieldType.date,typeof (DateTime));
            _toTypes.Add(fieldType.datetime,typeof (DateTime));
            _toTypes.Add(fieldType.datacategorygroupreference,typeof (string));
            // Double maps to decimal rather than double so that values line up with the Decimal
            // SQL column above.
            _toTypes.Add(fieldType.@double,typeof (decimal));
            _toTypes.Add(fieldType.email,typeof (string));
            _toTypes.Add(fieldType.encryptedstring,typeof (string));
            _toTypes.Add(fieldType.id,typeof (string));
            _toTypes.Add(fieldType.@int,typeof (int));
            _toTypes.Add(fieldType.multipicklist,typeof (string));
            _toTypes.Add(fieldType.percent,typeof (double));
            _toTypes.Add(fieldType.phone,typeof (string));
            _toTypes.Add(fieldType.picklist,typeof (string));
            _toTypes.Add(fieldType.reference,typeof (string));
            _toTypes.Add(fieldType.@string,typeof (string));
            _toTypes.Add(fieldType.textarea,typeof (string));
            _toTypes.Add(fieldType.url,typeof (string));
            _toTypes.Add(fieldType.time,typeof (string));
        }

    }
}
