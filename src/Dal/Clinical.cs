/*
 * Connection helpers for the security, content and clinical databases, each a singleton holding
 * its connection string through EFConnectionHelper, together with the clinical entities and one
 * settings class. ClinicalModel reads the clinical helper's entity connection string when it is
 * constructed, so that helper's ProviderConnectionString must be set first. ClinNetGlobalSetting
 * loads and saves as a row of the core setting table.
 */
using System;
using System.Data.Objects;
using System.Globalization;
using Talmevik.Core.Dal;

namespace Talmevik.Security.Data.DAL
{
    public class EFSecurityConnectionHelper : EFConnectionHelper<EFSecurityConnectionHelper>
    {
        /// <summary>
        /// Rebuilt from ProviderConnectionString on each read.
        /// </summary>
        public string SecurityConnectionString => EntityConnectionString;
    }

    public static class ContextManager
    {
        public static string ConnectionString { get; set; }
    }
}

namespace ClinNet.Content.DAL
{
    public class EFContentConnectionHelper : EFConnectionHelper<EFContentConnectionHelper>
    {
    }
}

namespace ClinNet.DAL
{
    public class EFClincalConnectionHelper : EFConnectionHelper<EFClincalConnectionHelper>
    {
    }

    public class Measure
    {
        public Guid PatientGUID { get; set; }
        public Guid? DeletedGUID { get; set; }
        public string TYPE { get; set; }
        public string MEASUREMENT { get; set; }
        public DateTime MEASUREMENT_DATETIME { get; set; }

        /// <summary>The measurement as a number, 0 when it is not one.</summary>
        public double ConvertToDouble()
        {
            double value;
            // Parsing uses the invariant culture and NumberStyles.Float. "72.5" gives 72.5 and
            // "1e3" gives 1000, while "72,5", plain text and null all fail, leaving value at 0.
            double.TryParse(MEASUREMENT, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            return value;
        }
    }

    /// <summary>The clinical database.</summary>
    public class ClinicalModel : ObjectContext
    {
        public ClinicalModel() : base(EFClincalConnectionHelper.Instance.EntityConnectionString)
        {
        }

        /// <summary>
        /// Being expression-bodied, this calls CreateObjectSet again on every access.
        /// </summary>
        public ObjectSet<Measure> MeasureSet => CreateObjectSet<Measure>("MeasureSet");
    }

    /// <summary>One prescribed item of a script.</summary>
    public class Prescription
    {
        public string SCRIPT_NO { get; set; }
        public string DRUG_NAME { get; set; }
        /// <summary>The quantity with its unit, such as "30 Tablets".</summary>
        public string QUANTITY { get; set; }
        public int REPEATS { get; set; }
        public string DIRECTIONS { get; set; }
    }
}

namespace ClinNetSetting
{
    public class ClinNetGlobalSetting : CoreSetting<ClinNetGlobalSetting>
    {
        public string MedClaimsCustomerID { get; set; }
        public string Hl7ClinicName { get; set; }
        public string ClinicRoleCode { get; set; }
        public string ClinicRoleDescription { get; set; }
    }
}
