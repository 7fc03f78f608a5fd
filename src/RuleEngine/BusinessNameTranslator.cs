/*
 * Keeps an in-memory map from source system and case status to a business translation, loaded from
 * the MappingTranslation configuration table. Instance creates one shared translator, and its
 * constructor loads the map at once. GetBusinessNameMap serves that map until more seconds than
 * the time-to-live have passed, then reloads it through LoadDataToMap, which reads rows via
 * GetDBData and builds keys with CaseStateApiUtils.ComposeMapKey.
 */
using System;
using System.Data.SqlClient;
using System.Collections.Generic;
using Quadavan.CaseStateApi.Exceptions;
using Quadavan.CaseStateApi.Utils;
using Dapper;
using Quadavan.CaseStateApi.Model;

namespace Quadavan.CaseStateApi.RuleEngine
{
    /// <summary>
    /// Business Name Translate between the Source and Presentation DTO's
    /// </summary>
    public class BusinessNameTranslator
    {
        private const string SearchTranslationRulesDbQuery = "SELECT Sourcesystem, Casestatus,Businesstranslation FROM [Config].[MappingTranslation];";
        private static Lazy<BusinessNameTranslator> lazy;
        private IDictionary<String, String> caseStateTranslationMap;
        private DateTime? lastUpdatedTime;
        private Int64 timeTolive;

        /// <summary>
        /// The first call's timeToLive fixes the reload interval; later calls get the same instance
        /// and their argument is not applied. If the first load throws, Lazy caches that exception
        /// and every later call rethrows it.
        /// </summary>
        public static BusinessNameTranslator Instance(Int64 timeToLive)
        {
            if (lazy == null)

                lazy = new Lazy<BusinessNameTranslator>(() =>
                {
                    return new BusinessNameTranslator(timeToLive);
                });
            return lazy.Value;

        }


        protected BusinessNameTranslator(Int64 timeToLive)
        {
            timeTolive = timeToLive;
            lastUpdatedTime = DateTime.Now;
            LoadDataToMap();
        }

        ~BusinessNameTranslator()
        {
            if (caseStateTranslationMap != null)
                caseStateTranslationMap.Clear();
        }
        private void LoadDataToMap()
        {
            // The cast holds because the query runs buffered, so Dapper hands back a list.
            IList<StatusTranslationRules> businessTranslationData = (IList<StatusTranslationRules>)GetDBData();
            // A fresh dictionary is built on every load and replaces the map only once it is full,
            // so a reload never mutates the one callers already hold.
            IDictionary<String, String> translationMap = new Dictionary<String, String>();
            if (businessTranslationData != null && businessTranslationData.Count > 0)
            {
               
                foreach (StatusTranslationRules businessTranslation in businessTranslationData)
                {
                    // Parts are trimmed and joined with a colon, so (" CRM", "Open ") gives
                    // "CRM:Open".
                    var conditionMapKey = CaseStateApiUtils.ComposeMapKey(businessTranslation.Sourcesystem,
                        businessTranslation.Casestatus);

                    // The first row for a key wins; later duplicates and rows with an empty
                    // translation are skipped.
                    if (!translationMap.ContainsKey(conditionMapKey) 
                        && CaseStateApiUtils.ComposeMapKey(businessTranslation.Sourcesystem,businessTranslation.Casestatus) != null 
                        && !string.IsNullOrEmpty(businessTranslation.Businesstranslation))
                    {
                        translationMap.Add(CaseStateApiUtils.ComposeMapKey(businessTranslation.Sourcesystem, businessTranslation.Casestatus), businessTranslation.Businesstranslation);
                    }
                }
            } 
            caseStateTranslationMap = translationMap;
        }
        /// <summary>
        /// Protected and virtual, so a subclass can supply rows without a database; any failure
        /// while opening or querying is wrapped in CaseStateApiException.
        /// </summary>
        protected virtual IEnumerable<StatusTranslationRules> GetDBData()
        {
            using (SqlConnection connection = new SqlConnection(CaseStateApiUtils.GetSqlDbConnectionString()))
            {
                try
                {
                    connection.Open();
                    // Buffering reads every row before the using block disposes the connection.
                    return connection.Query<StatusTranslationRules>(SearchTranslationRulesDbQuery, null, null, true, CaseStateApiUtils.GetSqlDbConnectionTimeout(), null);

                }
                catch (Exception ex)
                {
                    throw new CaseStateApiException("Error in BusinessNameTranslator:", ex);
                }
            }
        }
        public IDictionary<String, String> GetBusinessNameMap()
        {
            TimeSpan timeDiff = DateTime.Now.Subtract(lastUpdatedTime.Value);
            //Check the time to live
            int timeResult = (timeDiff.TotalSeconds).CompareTo(timeTolive); 
            // Example: with a time-to-live of 3600, exactly 3600 seconds elapsed still returns the
            // cache, while 3600.5 triggers a reload.
            if (timeResult <= 0)
            {
                return caseStateTranslationMap;
            }
            else if (timeResult > 0)
            {
                LoadDataToMap();
                // The timestamp is reset only after a successful load, so a failed reload throws
                // and the next call tries again.
                lastUpdatedTime = DateTime.Now;
            }
            return caseStateTranslationMap;
        }
    }
}
