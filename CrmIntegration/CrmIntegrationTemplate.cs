using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CrmIntegration
{
    /// <summary>
    /// Represents XML, used to configure a CRM Integration Add-On.
    /// </summary>
    [XmlRoot(ElementName = "Crm")]
    public class CrmIntegrationTemplate
    {
        /// <summary>
        /// Collections and Authentication start non-null so that a template whose XML leaves out
        /// Parameters, Scenarios or Authentication can still be enumerated without null checks.
        /// </summary>
        public CrmIntegrationTemplate()
        {
            // Array.Empty returns a shared zero-length instance, so these defaults cost nothing
            // until the XmlSerializer replaces them with the parsed arrays.
            Parameters = Array.Empty<ProtocolParameter>();
            Scenarios = Array.Empty<ProtocolScenario>();
            Authentication = new ProtocolAuthentication();
        }

        /// <summary>
        /// ISO-2 country code, for example, DE, UK, US
        /// </summary>
        /// <remarks>
        /// Used to put the country name to UI (optional)
        /// </remarks>
        [XmlAttribute(AttributeName = nameof(Country))]
        public string Country { get; set; }

        /// <summary>
        /// Name of the integration, which will be displayed in the Integrations page
        /// </summary>
        [XmlAttribute(AttributeName = nameof(Name))]
        public string Name { get; set; }

        /// <summary>
        /// Integration add-on version
        /// </summary>
        [XmlAttribute(AttributeName = nameof(Version))]
        public int Version { get; set; }

        /// <summary>
        /// Whether emoji characters are supported in the integration
        /// </summary>
        /// <remarks>
        /// Useful when name checking is used
        /// </remarks>
        [XmlAttribute(AttributeName = nameof(SupportsEmojis))]
        public bool SupportsEmojis { get; set; }

        /// <summary>
        /// Number options
        /// </summary>
        [XmlElement(ElementName = "Number")]
        public NumberOptions NumberOptions { get; set; }

        /// <summary>
        /// Connection options
        /// </summary>
        [XmlElement(ElementName = "Connection")]
        public ConnectionOptions ConnectionOptions { get; set; }

        /// <summary>
        /// Protocol parameters
        /// </summary>
        /// <remarks>
        /// Protocol parameters are items that are displayed under the "Parameters" tab when the integration is being configured. Filled in by the administrator and used within the integration logic.
        /// </remarks>
        [XmlArray(nameof(Parameters))]
        [XmlArrayItem("Parameter")]
        public ProtocolParameter[] Parameters { get; set; }

        /// <summary>
        /// Protocol authentication options
        /// </summary>
        [XmlElement(ElementName = nameof(Authentication))]
        public ProtocolAuthentication Authentication { get; set; }

        /// <summary>
        /// Protocol scenarios configuration
        /// </summary>
        [XmlArray(nameof(Scenarios))]
        [XmlArrayItem("Scenario")]
        public ProtocolScenario[] Scenarios { get; set; }

        /// <summary>
        /// Returns Name only, so a template with no Name attribute shows as null in lists and logs.
        /// </summary>
        public override string ToString() => Name;
    }

    /// <summary>
    /// Holds the attributes of the Number element; both are left at their defaults (enum zero and
    /// null) when the element or attribute is absent.
    /// </summary>
    public class NumberOptions
    {
        /// <summary>
        /// International prefix to handle
        /// </summary>
        [XmlAttribute(AttributeName = nameof(Prefix)), JsonConverter(typeof(StringEnumConverter))]
        public InternationalPrefix Prefix { get; set; }

        /// <summary>
        /// Maximum accepted length of the incoming phone number
        /// </summary>
        [XmlAttribute(AttributeName = nameof(MaxLength))]
        public string MaxLength { get; set; }
    }

    /// <summary>
    /// The C# property name is misspelled but the XML attribute is MaxConcurrentRequests, so
    /// renaming the property is safe for XML while JSON output would change its key.
    /// </summary>
    public class ConnectionOptions
    {
        /// <summary>
        /// Maximum number of parallel requests to an external system (even when multiple incoming calls arrive)
        /// </summary>
        [XmlAttribute(AttributeName = "MaxConcurrentRequests")]
        public int MaxCouncurrentRequests { get; set; }
    }

    /// <summary>
    /// A scenario is used to describe every communication step that is required for the CRM Integration Add-On to get all the required data from an external system that stores CRM data
    /// </summary>
    [XmlRoot(ElementName = "Scenario")]
    public class ProtocolScenario
    {
        /// <summary>
        /// Every sub-object is created up front, so Request, Query and Command are never null even
        /// though only one of them is serialized for a given ScenarioType.
        /// </summary>
        public ProtocolScenario()
        {
            // REST is the default, so a Scenario element without a Type attribute is treated as a
            // REST request.
            ScenarioType = ScenarioType.REST;
            Request = new ScenarioRequest();
            Query = new ScenarioQuery();
            Command = new ScenarioCommand();
            RuleGroups = Array.Empty<MatchingRuleGroup>();
            Variables = Array.Empty<ScenarioVariable>();
            Outputs = new ScenarioOutputs();
        }

        /// <summary>
        /// The scenario ID
        /// </summary>
        [XmlAttribute(AttributeName = nameof(Id))]
        public string Id { get; set; }

        /// <summary>
        /// Scenario type: REST, MongoDB-, MSSQL- or MySQL- database
        /// </summary>
        [XmlAttribute(AttributeName = "Type"), JsonConverter(typeof(StringEnumConverter))]
        public ScenarioType ScenarioType { get; set; }

        /// <summary>
        /// EntityId is an unconstrained string attribute; no meaning is attached to it in this
        /// file.
        /// </summary>
        [XmlAttribute(AttributeName = nameof(EntityId))]
        public string EntityId { get; set; }

        /// <summary>
        /// EntityOrder is kept as a raw string; no parsing or ordering happens here.
        /// </summary>
        [XmlAttribute(AttributeName = nameof(EntityOrder))]
        public string EntityOrder { get; set; }

        /// <summary>
        /// REST request options
        /// </summary>
        [XmlElement(ElementName = "Request")]
        public ScenarioRequest Request { get; set; }

        /// <summary>
        /// SQL Query options
        /// <remarks>Can only be used with Database scenario types, CommandType option is used with NoSQL databases</remarks>
        /// </summary>
        [XmlElement(ElementName = "Query")]
        public ScenarioQuery Query { get; set; }

        /// <summary>
        /// NoSQL Query options
        /// <remarks>Can only be used with NoSQL databases. For SQL databases, please, use Query option</remarks>
        /// </summary>
        [XmlElement(ElementName = "Command")]
        public ScenarioCommand Command { get; set; }

        /// <summary>
        /// Rules for matching the result
        /// </summary>
        [XmlElement(ElementName = "Rules")]
        public MatchingRuleGroup[] RuleGroups { get; set; }

        /// <summary>
        /// Variables
        /// </summary>
        [XmlArray(ElementName = "Variables")]
        [XmlArrayItem("Variable")]
        public ScenarioVariable[] Variables { get; set; }

        /// <summary>
        /// Scenario outputs
        /// </summary>
        [XmlElement(ElementName = "Outputs")]
        public ScenarioOutputs Outputs { get; set; }

        // Conditionally serialize these attributes that should not appear in the XML when they are not required by scenario

        public bool ShouldSerializeRequest() => ScenarioType == ScenarioType.REST;

        /// <summary>
        /// The XmlSerializer calls ShouldSerializeX by naming convention; renaming the method or
        /// property silently breaks the pairing and the element is always written.
        /// </summary>
        public bool ShouldSerializeQuery() => ScenarioType == ScenarioType.SQLDatabase;

        /// <summary>
        /// Only NoSQL scenarios write the Command element; for REST or SQL it is dropped on output
        /// even if it was filled in.
        /// </summary>
        public bool ShouldSerializeCommand() => ScenarioType == ScenarioType.NoSQLDatabase;
    }

    /// <summary>
    /// Options defining what should be done with scenario result
    /// </summary>
    public class ScenarioOutputs
    {
        /// <summary>
        /// Items starts empty so an Outputs element with no Output children yields a zero-length
        /// array rather than null.
        /// </summary>
        public ScenarioOutputs()
        {
            Items = Array.Empty<ScenarioOutput>();
        }

        /// <summary>
        /// Outputs
        /// </summary>
        [XmlElement(ElementName = "Output")]
        public ScenarioOutput[] Items { get; set; }

        /// <summary>
        /// Scenario to switch to after the current is finished
        /// </summary>
        [XmlAttribute(AttributeName = nameof(Next))]
        public string Next { get; set; }

        /// <summary>
        /// Whether empty result should be taken as success
        /// </summary>
        [XmlAttribute(AttributeName = nameof(AllowEmpty))]
        public bool AllowEmpty { get; set; }
    }

    /// <summary>
    /// Variable describes what to do based on received result of scenario's request
    /// </summary>
    public class ScenarioVariable
    {
        /// <summary>
        /// Filter defaults to empty, meaning a variable without a Filter element has no rules to
        /// match.
        /// </summary>
        public ScenarioVariable()
        {
            Filter = Array.Empty<MatchingRule>();
        }

        /// <summary>
        /// Variable name starting with a character and alphanumeric characters or _ that can be used for further logical operations or to populate fields as part of the CRM Add-On variables
        /// </summary>
        [XmlAttribute(AttributeName = nameof(Name))]
        public string Name { get; set; }

        /// <summary>
        /// Path of element in the received data set
        /// </summary>
        [XmlText]
        public string PathInternal { get; set; }

        /// <summary>
        /// Value to be used as filter in the data source
        /// <remarks>
        /// For relational databases it becomes just part of the SQL query, but for the REST calls it becomes query string parameter to the original REST call
        /// </remarks>
        /// </summary>
        [XmlAttribute(AttributeName = nameof(LookupValue))]
        public string LookupValue { get; set; }

        /// <summary>
        /// Alternate API to PathInternal
        /// </summary>
        [XmlAttribute(AttributeName = nameof(Path))]
        public string PathAttribute { get; set; }

        /// <summary>
        /// Path to the value to be used as the variable
        /// <remarks>
        /// Starts with a '$' and uses following node names like following: $.objectWithArrays[?(@.props[?(@.name=="test")])].props[?(@.name=="name")].value
        /// </remarks>
        /// </summary>
        public string Path => PathAttribute ?? PathInternal;

        /// <summary>
        /// List of rules that the variable must match to be considered not-null
        /// </summary>
        [XmlArray(ElementName = "Filter")]
        [XmlArrayItem(ElementName = "Rule")]
        public MatchingRule[] Filter { get; set; }
    }

    /// <summary>
    /// Rule group describes what to do based on received data content
    /// </summary>
    public class MatchingRuleGroup
    {
        /// <summary>
        /// Rules defaults to empty; the XmlElement mapping below makes Rule elements direct
        /// children of Rules with no wrapping array element.
        /// </summary>
        public MatchingRuleGroup()
        {
            Rules = Array.Empty<MatchingRule>();
        }
        /// <summary>
        /// Because this is XmlElement, not XmlArray, each Rule appears directly inside the Rules
        /// element.
        /// </summary>
        [XmlElement("Rule")]
        public MatchingRule[] Rules { get; set; }
    }

    /// <summary>
    /// Method matches received data by provided rule
    /// </summary>
    public class MatchingRule
    {
        /// <summary>
        /// A parameterless constructor is required by XmlSerializer; all properties stay null or
        /// default until deserialized.
        /// </summary>
        public MatchingRule()
        {
        }

        /// <summary>
        /// Path of element in the received data set
        /// </summary>
        /// <remarks>
        /// Starts with a '$' and uses following node names like following: $.objectWithArrays[?(@.props[?(@.name=="test")])].props[?(@.name=="name")].value
        /// </remarks>
        [XmlText]
        public string Path { get; set; }

        /// <summary>
        /// Type of the matching operation
        /// </summary>
        [XmlAttribute(AttributeName = nameof(Type)), JsonConverter(typeof(StringEnumConverter))]
        public MatchingType MatchingType { get; set; }

        /// <summary>
        /// Expected value
        /// </summary>
        [XmlAttribute(AttributeName = nameof(Ethalon))]
        public string Ethalon { get; set; }
    }

    /// <summary>
    /// One Output element of a scenario; Passes and Value are read as attributes and OutputType
    /// maps to the Type attribute.
    /// </summary>
    public class ScenarioOutput
    {
        /// <summary>
        /// Kept public and parameterless for XmlSerializer; Passes defaults to 0 when the attribute
        /// is absent.
        /// </summary>
        public ScenarioOutput()
        {
        }

        /// <summary>
        /// Type of the output
        /// <remarks>
        /// Should be resolved later, check the integration template for possible values used in Attributes
        /// </remarks>
        /// </summary>
        [XmlAttribute(AttributeName = "Type")]
        public string OutputType { get; set; }

        /// <summary>
        /// Number of Outputs from previous scenario to pass (-1 pass all)
        /// </summary>
        [XmlAttribute(AttributeName = nameof(Passes))]
        public int Passes { get; set; }

        /// <summary>
        /// Variable that will be used as the output
        /// </summary>
        [XmlAttribute(AttributeName = nameof(Value))]
        public string Value { get; set; }
    }

    /// <summary>
    /// Scenario that operates with SQL queries
    /// </summary>
    [XmlRoot(ElementName = "Query")]
    public class ScenarioQuery
    {
        /// <summary>
        /// Parameterless for XmlSerializer; DatabaseType falls to the enum's zero value when not
        /// given.
        /// </summary>
        public ScenarioQuery()
        {
        }

        /// <summary>
        /// Condition evaluated before the query is performed with the phone number replaced for evaluation
        /// <remarks>One of the few fields that support string replacement</remarks>
        /// </summary>
        [XmlAttribute(AttributeName = nameof(SkipIf))]
        public string SkipIf { get; set; }

        /// <summary>
        /// Type of the SQL database used
        /// </summary>
        [XmlAttribute(AttributeName = nameof(DatabaseType)), JsonConverter(typeof(StringEnumConverter))]
        public SQLDatabaseType DatabaseType { get; set; }

        /// <summary>
        /// The database connection string
        /// </summary>
        /// <remarks>Can contain some of the properties encrypted using DataProtector passing a string "<code>&lt;Property&gt;":"ProtectedData.Protect(value)</code>" to the configuration controller</remarks>
        [XmlAttribute(AttributeName = nameof(ConnectionString))]
        public string ConnectionString { get; set; }

        /// <summary>
        /// Number of still pending statements allowed when the next query is taken
        /// </summary>
        [XmlAttribute(AttributeName = nameof(StatementPasses))]
        public int StatementPasses { get; set; }

        /// <summary>
        /// The SQL query to evaluate with replacement support
        /// </summary>
        [XmlAttribute(AttributeName = nameof(Statement))]
        public string Statement { get; set; }
    }

    /// <summary>
    /// Scenario that is operating with NoSQL database
    /// </summary>
    [XmlRoot(ElementName="Command")]
    public class ScenarioCommand
    {
        /// <summary>
        /// CommandData is pre-created so ShouldSerializeCommandData can test it without a null
        /// guard in the common case.
        /// </summary>
        public ScenarioCommand()
        {
            // An empty RequestObject has no content, so CommandData is not written back unless it
            // gains values, objects or arrays.
            CommandData = new RequestObject();
        }

        /// <summary>
        /// Condition evaluated before the query is performed with the phone number replaced for evaluation
        /// <remarks>One of the few fields that support string replacement</remarks>
        /// </summary>
        [XmlAttribute(AttributeName = nameof(SkipIf))]
        public string SkipIf { get; set; }

        /// <summary>
        /// Type of the NoSQL database used
        /// </summary>
        [XmlAttribute(AttributeName = nameof(DatabaseType)), JsonConverter(typeof(StringEnumConverter))]
        public NoSQLDatabaseType DatabaseType { get; set; }

        /// <summary>
        /// The database connection string
        /// </summary>
        /// <remarks>Can contain some of the properties encrypted using DataProtector passing a string "<code>&lt;Property&gt;":"ProtectedData.Protect(value)</code>" to the configuration controller</remarks>
        [XmlAttribute(AttributeName = nameof(ConnectionString))]
        public string ConnectionString { get; set; }

        /// <summary>
        /// The Database name to be used (in case Database is not part of the URL)
        /// <remarks>Can be replaced with <code>$(Variable)</code> notation</remarks>
        /// </summary>
        [XmlAttribute(AttributeName = nameof(Database))]
        public string Database { get; set; }

        /// <summary>
        /// Database collection to be used for operations
        /// <remarks>Can be replaced with <code>$(Variable)</code> notation</remarks>
        /// </summary>
        [XmlAttribute(AttributeName = nameof(Collection))]
        public string Collection { get; set; }

        /// <summary>
        /// Number of still pending statements allowed when the next query is taken
        /// </summary>
        [XmlAttribute(AttributeName = nameof(CommandPasses))]
        public int CommandPasses { get; set; }

        /// <summary>
        /// Type of the command used within <see cref="Command"/>
        /// </summary>
        [XmlAttribute(AttributeName = nameof(CommandType)), JsonConverter(typeof(StringEnumConverter))]
        public NoSQLDatabaseCommandType CommandType { get; set; }

        /// <summary>
        /// Statement of the command to be used, MongoDB CRUD or plain, Redis JSON (BSON)
        /// </summary>
        /// <remarks>Can be replaced with <code>$(Variable)</code> notation</remarks>
        [XmlAttribute(AttributeName = nameof(Command))]
        public string Command { get; set; }

        /// <summary>
        /// Complex object that defines the datastructure of the request to be made
        /// </summary>
        [XmlElement(ElementName = "CommandData")]
        public RequestObject CommandData { get; set; }

        /// <summary>
        /// HasContent also returns false for null, so setting CommandData to null just omits the
        /// element.
        /// </summary>
        public bool ShouldSerializeCommandData() => CommandData.HasContent();
    }

    /// <summary>
    /// Scenario that operates with REST requests
    /// </summary>
    [XmlRoot(ElementName="Request")]
    public class ScenarioRequest
    {
        /// <summary>
        /// Headers and PostValues start empty so their ShouldSerialize methods omit them for
        /// requests that do not use them.
        /// </summary>
        public ScenarioRequest()
        {
            // ShouldSerializeHeaders calls Any on this array, so assigning null would throw during
            // serialization.
            Headers = Array.Empty<RequestValue>();
            // An empty PostValues object is not written back, keeping simple GET requests free of
            // an empty PostValues element.
            PostValues = new RequestObject();
        }

        /// <summary>
        /// Condition evaluated before the query is performed with the phone number replaced for evaluation
        /// <remarks>One of the few fields that support string replacement</remarks>
        /// </summary>
        [XmlAttribute(AttributeName = nameof(SkipIf))]
        public string SkipIf { get; set; }

        /// <summary>
        /// The URL of request
        /// <remarks>Can be replaced with <code>$(Variable)</code> notation</remarks>
        /// </summary>
        [XmlAttribute(AttributeName = nameof(Url))]
        public string Url { get; set; }

        /// <summary>
        /// Number of still pending requests allowed when the next request is taken
        /// </summary>
        /// <remarks>
        /// This option allows implementing subsequent requests without SkipIf but with request timeout control
        /// </remarks>
        [XmlAttribute(AttributeName = nameof(MessagePasses))]
        public int MessagePasses { get; set; }

        /// <summary>
        /// The POST content of the request (if any)
        /// <remarks>Can be replaced with <code>$(Variable)</code> notation</remarks>
        /// </summary>
        [XmlAttribute(AttributeName = nameof(Message))]
        public string Message { get; set; }

        /// <summary>
        /// The Content-Type HTTP header of the request (if any)
        /// </summary>
        [XmlAttribute(AttributeName = nameof(RequestContentType))]
        public string RequestContentType { get; set; }

        /// <summary>
        /// Character encoding of request sent
        /// </summary>
        [XmlAttribute(AttributeName = nameof(RequestEncoding)), JsonConverter(typeof(StringEnumConverter))]
        public RequestEncodingType RequestEncoding { get; set; }

        /// <summary>
        /// Type of request to make: POST, GET, DELETE, PUT, PATCH, etc
        /// </summary>
        [XmlAttribute(AttributeName = nameof(RequestType)), JsonConverter(typeof(StringEnumConverter))]
        public RequestType RequestType { get; set; }

        /// <summary>
        /// The ContentType that is expected from the request
        /// </summary>
        [XmlAttribute(AttributeName = nameof(ResponseType)), JsonConverter(typeof(StringEnumConverter))]
        public ResponseType ResponseType { get; set; }

        /// <summary>
        /// List of extra HTTP headers to be included in the request
        /// </summary>
        [XmlArray(ElementName = "Headers")]
        [XmlArrayItem("Value")]
        public RequestValue[] Headers { get; set; }

        /// <summary>
        /// The structured POST request values
        /// </summary>
        [XmlElement(ElementName = "PostValues")]
        public RequestObject PostValues { get; set; }

        /// <summary>
        /// Unlike HasContent, this does not guard against null: Headers must stay non-null when
        /// serialising.
        /// </summary>
        public bool ShouldSerializeHeaders() => Headers.Any();
        /// <summary>
        /// Null-tolerant because HasContent checks for null first.
        /// </summary>
        public bool ShouldSerializePostValues() => PostValues.HasContent();
    }

    /// <summary>
    /// Common base for the nodes of a structured request body; Key, If and SkipIf apply equally to
    /// values, objects and arrays.
    /// </summary>
    public abstract class RequestItem
    {
        /// <summary>
        /// Key of the value, use '@' for list items (not required)
        /// </summary>
        [XmlAttribute(AttributeName = nameof(Key))]
        public string Key { get; set; }

        /// <summary>
        /// Condition to test before the value is added to output
        /// <remarks>Can be replaced with Replacement notation $(Value)</remarks>
        /// </summary>
        [XmlAttribute(AttributeName = nameof(If))]
        public string If { get; set; }

        /// <summary>
        /// Condition to check to skip value/object if true
        /// <remarks>Can be replaced with Replacement notation $(Value)</remarks>
        /// </summary>
        [XmlAttribute(AttributeName = nameof(SkipIf))]
        public string SkipIf { get; set; }

        /// <summary>
        /// Protected so only the three concrete item kinds can be created, which matches the
        /// element names RequestArray can deserialize.
        /// </summary>
        protected RequestItem() { }
    }

    /// <summary>
    /// A node with named children; Values, Objects and Arrays are serialized as repeated Value,
    /// Object and Array elements in that member order.
    /// </summary>
    public class RequestObject : RequestItem
    {
        /// <summary>
        /// All three child arrays start empty, so HasContent can call Any on them without a null
        /// check after default construction.
        /// </summary>
        public RequestObject()
        {
            // XmlSerializer replaces these arrays when it reads matching child elements; they stay
            // empty when there are none.
            Values = Array.Empty<RequestValue>();
            Objects = Array.Empty<RequestObject>();
            Arrays = Array.Empty<RequestArray>();
        }

        /// <summary>
        /// Values are written before Objects and Arrays, so the order between different kinds of
        /// children is not kept on a round trip.
        /// </summary>
        [XmlElement(ElementName = "Value")]
        public RequestValue[] Values { get; set; }

        /// <summary>
        /// Objects nest recursively, so a body can be any depth of objects.
        /// </summary>
        [XmlElement(ElementName = "Object")]
        public RequestObject[] Objects { get; set; }

        /// <summary>
        /// Arrays allow mixed item kinds, unlike the typed arrays here.
        /// </summary>
        [XmlElement(ElementName = "Array")]
        public RequestArray[] Arrays { get; set; }
    }

    /// <summary>
    /// Unlike RequestObject, Items holds mixed kinds in one array, so the document order of Value,
    /// Object and Array children is kept.
    /// </summary>
    public class RequestArray : RequestItem
    {
        /// <summary>
        /// Starts empty so an Array element with no children reads as a zero-length list.
        /// </summary>
        public RequestArray()
        {
            // The element type is the abstract base; the XmlElement attributes below decide which
            // concrete class each child becomes.
            Items = Array.Empty<RequestItem>();
        }

        /// <summary>
        /// Each element name maps to one concrete type; a child with any other name is not read
        /// into Items.
        /// </summary>
        [XmlElement(ElementName = "Value", Type = typeof(RequestValue))]
        [XmlElement(ElementName = "Object", Type = typeof(RequestObject))]
        [XmlElement(ElementName = "Array", Type = typeof(RequestArray))]
        public RequestItem[] Items { get; set; }
    }

    /// <summary>
    /// Leaf of a request body: the element text is the value and Type says how it is converted.
    /// </summary>
    public class RequestValue : RequestItem
    {
        /// <summary>
        /// Parameterless for XmlSerializer; ValueType defaults to the enum's zero value and Passes
        /// to 0.
        /// </summary>
        public RequestValue()
        {
        }

        /// <summary>
        /// Number of still pending statements allowed when the next query is taken
        /// <remarks>Only applicable to commands/queries, not to requests</remarks>
        /// </summary>
        [XmlAttribute(AttributeName = nameof(Passes))]
        public int Passes { get; set; }

        /// <summary>
        /// Value contents to be serialized
        /// <remarks>Can be replaced with Replacement notation $(Value)</remarks>
        /// </summary>
        [XmlText]
        public string Value { get; set; }

        /// <summary>
        /// Value contents Type (default - String)
        /// </summary>
        [XmlAttribute(AttributeName = "Type"), JsonConverter(typeof(StringEnumConverter))]
        public ValueType ValueType { get; set; }
    }

    /// <summary>
    /// Authentication parameters of the Integration Add-On
    /// </summary>
    public class ProtocolAuthentication
    {
        /// <summary>
        /// Defaults to AuthenticationType.No with no values, so a template without an
        /// Authentication element authenticates as no-auth.
        /// </summary>
        public ProtocolAuthentication()
        {
            // Values must stay non-null for callers that enumerate them; an empty array means no
            // dynamic algorithms.
            Values = Array.Empty<string>();
            // Set explicitly rather than relying on the enum's zero value.
            Type = AuthenticationType.No;
        }

        /// <summary>
        /// Type of the authentication the adapter uses when interrogating external system
        /// </summary>
        [XmlAttribute(AttributeName = nameof(Type)), JsonConverter(typeof(StringEnumConverter))]
        public AuthenticationType Type { get; set; }

        /// <summary>
        /// Names of the dynamic algorithms to use when performing authentication
        /// </summary>
        [XmlElement(ElementName = "Value")]
        public string[] Values { get; set; }
    }

    /// <summary>
    /// Add-On parameter values to be set by the CRM Adapter administrator
    /// </summary>
    public class ProtocolParameter
    {
        /// <summary>
        /// Parameterless for XmlSerializer; every attribute is optional and stays null or default
        /// when absent.
        /// </summary>
        public ProtocolParameter()
        {
        }

        /// <summary>
        /// Internal name that can be used in the protocol for replacement (spaces are replaced with non-breaking spaces)
        /// </summary>
        /// <remarks>Can be later used as <code>$(Variable)</code> and even with properties <code>$(Variable.Property)</code></remarks>
        [XmlAttribute(AttributeName = nameof(Name))]
        public string Name { get; set; }

        /// <summary>
        /// Data type of the parameter
        /// </summary>
        [XmlAttribute(AttributeName = nameof(Type)), JsonConverter(typeof(StringEnumConverter))]
        public ParameterType Type { get; set; }

        /// <summary>
        /// Refers to the id of another parameter that must be checked as a bool when displaying this parameter (only available details are shown)
        /// </summary>
        [XmlAttribute(AttributeName = nameof(Parent))]
        public string Parent { get; set; }

        /// <summary>
        /// Parameter editor type
        /// <remarks>
        /// Some editors might force always input parameters to be protected (encrypted) for the user, like <see cref="EditorType.Credentials"/>
        /// </remarks>
        /// </summary>
        [XmlAttribute(AttributeName = nameof(Editor)), JsonConverter(typeof(StringEnumConverter))]
        public EditorType Editor { get; set; }

        /// <summary>
        /// The title in the ADD-ON to display
        /// </summary>
        [XmlAttribute(AttributeName = nameof(Title))]
        public string Title { get; set; }

        /// <summary>
        /// Regular expression for input values. Not checked against <see cref="Type"/> having <see cref="ListValues"/>.
        /// </summary>
        [XmlAttribute(AttributeName = nameof(Validation))]
        public string Validation { get; set; }

        /// <summary>
        /// Default value
        /// </summary>
        [XmlAttribute(AttributeName = nameof(Default))]
        public string Default { get; set; }

        /// <summary>
        /// Defines the list of possible values (xml serialization)
        /// </summary>
        [XmlAttribute(AttributeName = nameof(ListValues))]
        public string ListValuesText { get; set; }

        /// <summary>
        /// Possible values (normal serialization)
        /// </summary>
        [XmlIgnore]
        public string[] ListValues => ListValuesText?.Split(',') ?? new string[0];

        /// <summary>
        /// RequestUrl is a raw attribute string; nothing here builds or checks it.
        /// </summary>
        [XmlAttribute(AttributeName = nameof(RequestUrl))]
        public string RequestUrl { get; set; }

        /// <summary>
        /// Kept as a single unparsed string attribute.
        /// </summary>
        [XmlAttribute(AttributeName = nameof(RequestUrlParameters))]
        public string RequestUrlParameters { get; set; }

        /// <summary>
        /// Stored as a string; no check here that a scenario with this Id exists.
        /// </summary>
        [XmlAttribute(AttributeName = nameof(ResponseScenario))]
        public string ResponseScenario { get; set; }
    }

    /// <summary>
    /// Flat contact record built from scenario outputs; every field may be null when the source
    /// gives no value.
    /// </summary>
    public class CrmSearchResult
    {
        /// <summary>
        /// Name fields are optional individually; HasName treats the contact as named if any of
        /// first, last or company name is set.
        /// </summary>
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string ContactUrl { get; set; }
        public string CompanyName { get; set; }
        public string PhotoUrl { get; set; }

        /// <summary>
        /// ContactType is an enum, so it defaults to its zero value when no output sets it.
        /// </summary>
        public ContactType ContactType { get; set; }
        public string PhoneBusiness { get; set; }
        public string PhoneBusiness2 { get; set; }
        public string PhoneHome { get; set; }
        public string PhoneHome2 { get; set; }
        public string PhoneMobile { get; set; }
        public string PhoneMobile2 { get; set; }
        public string PhoneOther { get; set; }
        public string FaxBusiness { get; set; }
        public string FaxHome { get; set; }
        public string Pager { get; set; }

        /// <summary>
        /// Contact raw response
        /// </summary>
        public string ContactRawData { get; set; }

        /// <summary>
        /// Outputs that have not been parsed
        /// </summary>
        public readonly Dictionary<string, string> UnparsedOutputs = new Dictionary<string, string>();

        /// <summary>
        /// Yields only non-empty numbers, in a fixed order: business, home, mobile, other, then fax
        /// and pager. A contact with no numbers yields an empty sequence.
        /// </summary>
        internal IEnumerable<string> GetAllPhoneNumbers()
        {
            // Lazy iterator: the properties are read when enumerated, not when the method is
            // called, so later changes show up.
            if (!String.IsNullOrEmpty(PhoneBusiness)) yield return PhoneBusiness;
            if (!String.IsNullOrEmpty(PhoneBusiness2)) yield return PhoneBusiness2;
            if (!String.IsNullOrEmpty(PhoneHome)) yield return PhoneHome;
            if (!String.IsNullOrEmpty(PhoneHome2)) yield return PhoneHome2;
            if (!String.IsNullOrEmpty(PhoneMobile)) yield return PhoneMobile;
            if (!String.IsNullOrEmpty(PhoneMobile2)) yield return PhoneMobile2;
            if (!String.IsNullOrEmpty(PhoneOther)) yield return PhoneOther;
            if (!String.IsNullOrEmpty(FaxBusiness)) yield return FaxBusiness;
            if (!String.IsNullOrEmpty(FaxHome)) yield return FaxHome;
            if (!String.IsNullOrEmpty(Pager)) yield return Pager;
        }

        /// <summary>
        /// A company name alone counts as a name, so company-only records pass this check.
        /// </summary>
        internal bool HasName()
        {
            // Whitespace-only values count as present, since only null and empty are rejected.
            return !string.IsNullOrEmpty(FirstName) || !string.IsNullOrEmpty(LastName) || !string.IsNullOrEmpty(CompanyName);
        }
    }
}
