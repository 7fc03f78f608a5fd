namespace Quadavan.CaseStateApi.Model
{
    /// <summary>
    /// common Status Translation model which is used to fetch the data from SQL db.
    /// </summary>
    public class StatusTranslationRules
    {
        public string Sourcesystem
        {
            get; set;
        }

        public string Casestatus
        {
            get; set;
        }

        public string Businesstranslation
        {
            get; set;
        }
    }
}
