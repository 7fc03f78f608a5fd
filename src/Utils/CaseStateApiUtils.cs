/*
 * Reads process environment settings for the database connection string, the command timeout and
 * two cache lifetimes, and falls back to built-in defaults when a value is unset or not an
 * integer. It also builds the colon-joined keys used by the translation map. Nothing is cached, so
 * each getter reads the environment on every call.
 */
using System;
using System.Text;

namespace Quadavan.CaseStateApi.Utils
{
    /// <summary>
    /// Utility class for all case state api related methods
    /// </summary>
    public static class CaseStateApiUtils
    {
        private const String SqlDbConnectionString = "SQLDB_CONNECTION_STRING";
        private const String SqlDbCommandConnectionTimeout = "SQLDB_CONNECTION_TIMEOUT";
        private const String StatsCacheTTL = "STATS_CACHE_TTL";
        private const String TranslationCacheTTL = "TRANSLATION_CACHE_TTL";
        private const int DefaultDbConnectionTimeout = 60;
        private const int DefaultStatsCacheTTL = 3600;
        private const int DefaultTranslationCacheTTL = 7776000;
        private const String TranslationmapKeyConnector = ":";

        /// <summary>
        /// Returns the environment variables for database connection string
        /// </summary>
        /// <returns></returns>
        public static String GetSqlDbConnectionString()
        {
            // Returns null when the variable is unset.
            return GetEnvironmentVariableValue(SqlDbConnectionString);
        }

        /// <summary>
        /// Returns the environment variables for database connection timeout
        /// </summary>
        /// <returns></returns>
        public static int GetSqlDbConnectionTimeout()
        {
            // Unset, empty, non-numeric or out-of-range values all leave the default of 60; for
            // example "abc" or "5000000000" returns 60.
            int dbConnTimeOut = DefaultDbConnectionTimeout;
            String envDbConnTimeOut = GetEnvironmentVariableValue(SqlDbCommandConnectionTimeout);
            if (!String.IsNullOrEmpty(envDbConnTimeOut))
                try
                {
                     dbConnTimeOut = int.Parse(envDbConnTimeOut);
                     return dbConnTimeOut;
                }catch(Exception ex)
                {
                }
    
            return dbConnTimeOut;
        }

        public static String GetEnvironmentVariableValue(String envKey)
        {
            // Only process-level variables are read; an unset variable yields null.
            return Environment.GetEnvironmentVariable(envKey, EnvironmentVariableTarget.Process);
        }

        public static int GetStatsCacheTTL()
        {
            int envStatsTTL = DefaultStatsCacheTTL;
            String envStats = GetEnvironmentVariableValue(StatsCacheTTL);
            // int.Parse format and overflow failures are swallowed, so a bad value returns the
            // default 3600 instead of raising an error.
            try
            {
                if (!String.IsNullOrEmpty(envStats))
                {                    
                    envStatsTTL = int.Parse(envStats);
                    return envStatsTTL;
                }
            } catch (Exception e)
            {
            }
            return envStatsTTL;
        }

        public static int GetTranslationCacheTTL()
        {
            int envTranslationTTL = DefaultTranslationCacheTTL;
            String envTranslation = GetEnvironmentVariableValue(TranslationCacheTTL);
            // Same fallback as GetStatsCacheTTL, with 7776000 as the default.
            try
            {
                if (!String.IsNullOrEmpty(envTranslation))
                {
                    envTranslationTTL = int.Parse(envTranslation);
                    return envTranslationTTL;
                }
            }
            catch (Exception e)
            {
            }
            return envTranslationTTL;
        }

        /// <summary>
        /// common method to get the key for both business rule map cache
        /// </summary>
        /// <param name="input"></param>
        /// <returns>passed input will be concatenated to perform key or return null, 
        /// if the input is not perfect</returns>
        public static String ComposeMapKey(params String[] input)
        {
            // Fewer than two parts gives null rather than a key.
            if (input == null || input.Length < 2)
                return null;
            var compositeKey = new StringBuilder();
            for(int i=0,len=input.Length; i<len; i++)
            {
                // A colon follows each non-empty part except the last, and empty or null parts are
                // dropped: ("A", "B") gives "A:B" and ("", "B") gives "B", but ("A", "") gives
                // "A:" because the colon is written before the empty last part is reached.
                if (!String.IsNullOrEmpty(input[i]) && i < (len-1))
                    compositeKey.Append(input[i].Trim()).Append(TranslationmapKeyConnector);
                else if (!String.IsNullOrEmpty(input[i]))
                    compositeKey.Append(input[i].Trim());
            }

            return compositeKey.ToString();
        }
    }
}
