namespace CrmIntegration
{
    // The member names are the template format: XML attributes hold them, case-sensitive.

    public enum InteractionTypes { InboundCall, OutboundCall, Chat }

    public enum EntityTypes { Contact, Lead, Account }

    public enum CFDQueryTypes { LookupNumber, LookupID, Search }

    /// <summary>
    /// Its name is the [CallType] variable of the ReportCall scenario.
    /// </summary>
    public enum CallType { Unknown, Inbound, Outbound, Missed, Notanswered }

    public enum ScenarioType { REST, SQLDatabase, NoSQLDatabase }

    public enum RequestType { GET, POST, PUT, PATCH, DELETE }

    public enum ResponseType { Json, Xml, PlainText }

    public enum RequestEncodingType { UTF8, ASCII, Unicode }

    public enum MatchingType { Any, Number, Equals }

    public enum AuthenticationType { No, Basic, Scenario }

    public enum SQLDatabaseType { MsSQL, MySQL, PostgreSQL }

    public enum NoSQLDatabaseType { MongoDB }

    public enum NoSQLDatabaseCommandType { Filter, Insert }

    public enum EditorType { Default, Text, Password, Credentials, List, Checkbox }

    public enum ParameterType { String, Boolean, Integer, List, OAuth }

    /// <summary>
    /// No output sets it, so every search result is a Company contact.
    /// </summary>
    public enum ContactType { Company, Personal }

    public enum ChatParticipantTypes { Agent, Visitor }

    public enum InternationalPrefix { None, Plus, DoubleZero }

    /// <summary>
    /// How a request value is written into a JSON body.
    /// </summary>
    public enum ValueType { String, Number, Boolean, Null, Json }

    public enum OutputType
    {
        FirstName, LastName, CompanyName, ContactUrl, PhotoUrl, PhoneBusiness, PhoneBusiness2, PhoneHome, PhoneHome2,
        PhoneMobile, PhoneMobile2, PhoneOther, FaxBusiness, FaxHome, Pager, Email, EntityId, EntityType,
        Bearer, BearerExpiration, HeaderName, HeaderValue, RefreshToken
    }

    public enum CrmPhonebookPriority { AlwaysQuery, NotQueryIfInPhonebookFound }
}
