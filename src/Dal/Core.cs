/*
 * Plain classes for doctors, patients, cards and addresses, plus GlobalInfo, static state for the
 * current session. All database access here goes through SqlConnectionObject.Query, which runs a
 * parameterized Npgsql command and buffers every row. EFConnectionHelper gives each database one
 * helper instance holding its connection string. CoreSetting loads and saves any settings class as
 * XML in the setting table, keyed by class name, so SqlConnectionObject.ConnectionString must be
 * set before any setting is read or saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Npgsql;

namespace Talmevik.Common.Utility
{
    public static class StringExtensions
    {
        /// <summary>
        /// Returns true for null, for empty and for all-whitespace strings such as "  ".
        /// </summary>
        public static bool IsNullOrEmptyWhitespace(this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }
    }
}

namespace Talmevik.Core.Dal
{
    using System.Data.EntityClient;

    public class HealthIdentifier
    {
        public string IHINumber { get; set; }
    }

    public class Address
    {
        public string Address1 { get; set; }
        /// <summary>The street line, the same as Address1.</summary>
        public string StreetAddress => Address1;
        public string Suburb { get; set; }
        public string State { get; set; }
        public string Postcode { get; set; }
    }

    public class Card
    {
        public string Code { get; set; }
        public string Colour { get; set; }
        public int? Order { get; set; }
        public DateTime? Expire { get; set; }
    }

    public class Doctor
    {
        public HealthIdentifier HI { get; set; }
        public string PrescriberNum { get; set; }
        public int? GroupId { get; set; }
        public string Specialist { get; set; }
        public string SurName { get; set; }
        public string FirstName { get; set; }
        public string Title { get; set; }
        public string Qualifications { get; set; }
        public string WorkPhone { get; set; }
        public string Email { get; set; }
        public string Mobile { get; set; }
        public string HomePhone { get; set; }
        public bool MASameAddress { get; set; }
        public Address ResidentAddress { get; set; }
        public Address MailingAddress { get; set; }
    }

    public class Patient
    {
        /// <summary>
        /// A new Doctor starts with HI and both addresses null, but a new Patient has every
        /// sub-object created empty, so callers can set their fields at once.
        /// </summary>
        public HealthIdentifier HI { get; set; } = new HealthIdentifier();
        public Guid ContactGUID { get; set; }
        public Card MedicareCard { get; set; } = new Card();
        public Card PensionCard { get; set; } = new Card();
        public Card VeteranCard { get; set; } = new Card();
        public Card SafetyNetCard { get; set; } = new Card();
        public string Title { get; set; }
        public string SurName { get; set; }
        public string FirstName { get; set; }
        public string Gender { get; set; }
        public DateTime? Dob { get; set; }
        public string HomePhone { get; set; }
        public string Email { get; set; }
        public string Mobile { get; set; }
        public Address ResidentAddress { get; set; } = new Address();
    }

    public class Location
    {
        public Address BusinessAddress { get; set; }
    }

    /// <summary>The practice the user logged into.</summary>
    public class Provider : Location
    {
    }

    public class UserInfo
    {
        public string Name { get; set; } = string.Empty;
    }

    /// <summary>Who is logged in and whose record is open; set by the practice program.</summary>
    public static class GlobalInfo
    {
        public static Doctor CurrentDoctor { get; set; }
        public static Provider CurrentProvider { get; set; }
        /// <summary>
        /// UserInfo starts as an object with an empty name, while the doctor, provider and patient
        /// stay null until set.
        /// </summary>
        public static UserInfo UserInfo { get; set; } = new UserInfo();
        public static Patient CurrentPatient { get; set; }
    }

    public static class SqlConnectionObject
    {
        /// <summary>The core database that the readers below use.</summary>
        public static string ConnectionString { get; set; }

        /// <summary>Runs sql with values bound to @p0, @p1, ... and returns the rows it gives.</summary>
        public static List<object[]> Query(string connectionString, string sql, params object[] values)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(connectionString))
            using (NpgsqlCommand command = new NpgsqlCommand(sql, connection))
            {
                // Value i is bound as parameter p{i}, matching @p{i} in the sql, so the values'
                // text never enters the sql itself.
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("p" + i, values[i]);
                }
                connection.Open();
                List<object[]> rows = new List<object[]>();
                using (NpgsqlDataReader reader = command.ExecuteReader())
                {
                    // Every row is copied out before the connection closes. A statement that
                    // returns no rows, such as the INSERT in Save, gives an empty list.
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        // GetValues stores DBNull.Value, not null, for a NULL column.
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                }
                return rows;
            }
        }
    }

    public class DoctorGroup
    {
        public int Id { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// Each read runs the query again and builds a new list; the casts need id to come back as
        /// an int and name as a string.
        /// </summary>
        public static List<DoctorGroup> DoctorGroupList =>
            SqlConnectionObject.Query(SqlConnectionObject.ConnectionString, "SELECT id, name FROM doctorgroup")
                               .Select(row => new DoctorGroup { Id = (int)row[0], Name = (string)row[1] }).ToList();
    }

    public class CoreCommon
    {
        public static CoreCommon Instance { get; } = new CoreCommon();

        /// <summary>The state of a postcode and suburb from the content database; empty when it has none.</summary>
        public string GetState(string postcode, string suburb)
        {
            // Queries the content database, matching postcode exactly and suburb without regard to
            // case, and takes the first match: ("2000", "sydney") finds a row whose suburb is
            // "SYDNEY". With no row, FirstOrDefault gives null, which becomes an empty string.
            return SqlConnectionObject.Query(ClinNet.Content.DAL.EFContentConnectionHelper.Instance.ProviderConnectionString,
                                             "SELECT state FROM postcode WHERE postcode = @p0 AND upper(suburb) = upper(@p1)", postcode, suburb)
                                      .Select(row => (string)row[0]).FirstOrDefault() ?? string.Empty;
        }
    }

    /// <summary>The provider connection string of one database, and the entity connection string built from it.</summary>
    public abstract class EFConnectionHelper<T> where T : EFConnectionHelper<T>, new()
    {
        /// <summary>
        /// A static field of a generic class exists once per closed type, so each helper subclass
        /// has its own single instance.
        /// </summary>
        public static T Instance { get; } = new T();

        public string ProviderConnectionString { get; set; }

        public string EntityConnectionString =>
            new EntityConnectionStringBuilder { Provider = "Npgsql", ProviderConnectionString = ProviderConnectionString }.ConnectionString;
    }

    public class EFCoreConnectionHelper : EFConnectionHelper<EFCoreConnectionHelper>
    {
    }

    /// <summary>Settings kept as XML in the core database's setting table, one row per settings class.</summary>
    public abstract class CoreSetting<T> where T : CoreSetting<T>, new()
    {
        /// <summary>
        /// Nothing is cached: each read queries the table and deserializes a new object, and with
        /// no row for the class it returns a new T with default values.
        /// </summary>
        public static T Instance
        {
            get
            {
                string xml = SqlConnectionObject.Query(SqlConnectionObject.ConnectionString, "SELECT value FROM setting WHERE name = @p0", typeof(T).Name)
                                                .Select(row => (string)row[0]).FirstOrDefault();
                return xml == null ? new T() : (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(xml));
            }
        }

        /// <summary>
        /// An upsert on the class name. The row takes this object's whole XML, and XmlSerializer
        /// omits null strings, so a property left unset here erases its stored value.
        /// </summary>
        public void Save()
        {
            StringWriter writer = new StringWriter();
            new XmlSerializer(typeof(T)).Serialize(writer, this);
            SqlConnectionObject.Query(SqlConnectionObject.ConnectionString,
                                      "INSERT INTO setting (name, value) VALUES (@p0, @p1) ON CONFLICT (name) DO UPDATE SET value = @p1",
                                      typeof(T).Name, writer.ToString());
        }
    }
}
