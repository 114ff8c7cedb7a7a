/*
 * Maps a product name to three database names and runs a query against one of them, returning the
 * first column of the first row as a string.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;

namespace OngoIntegration
{
    public class SQLModel
    {
        public string connectionString { get; set; }
        public string baseDbName {get;set;}
        public string TracDbName { get; set; }
        public string AudDbName { get; set; }
        public string productName { get; set; }

        public SQLModel(string productName) 
        {
            this.productName = productName;
            // Two product names have their own database sets; any other value, including null,
            // gets the third set.
            if (productName == "RPOS7")
            {
                baseDbName = "RPOS7";
                TracDbName = "RPOS7TracDB";
                AudDbName = "MedAudDBRPOS7";
            }
            else if(productName == "RPOS6")
            {
                baseDbName = "medishopdb";
                TracDbName = "RPOSTracDB";
                AudDbName = "rposauditdb";
            }
            else 
            {
                baseDbName = "RayMedi";
                TracDbName = "DETRACDB";
                AudDbName = "MedAudDBDE";
            }
        }
        
        /// <summary>
        /// A type of 'base' or 'trac' picks that database, and any other value picks the audit one.
        /// Credentials come from dbUser and dbPassword in the config file read by
        /// ApiClass.getAppSettings. No rows and any exception both give an empty string.
        /// </summary>
        public string fetchData(string query, String type)
        {
            try
            {
                string fetchDBName = "";
                if (type == "base")
                {
                    fetchDBName = baseDbName;
                }
                else if (type == "trac")
                {
                    fetchDBName = TracDbName;
                }
                else
                {
                    fetchDBName = AudDbName;
                }
                KeyValueConfigurationCollection appSettings = ApiClass.getAppSettings();
                connectionString = "Data Source=.\\gft;Initial Catalog=" + fetchDBName + ";User id=" + appSettings["dbUser"].Value + ";Password=" + appSettings["dbPassword"].Value + ";";
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    using (SqlCommand command = new SqlCommand(query, conn))
                    {
                        conn.Open();     
                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Returns inside the loop, so only the first row is read.
                                return reader[0].ToString();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {

            }

            return "";
        }
    }
}
